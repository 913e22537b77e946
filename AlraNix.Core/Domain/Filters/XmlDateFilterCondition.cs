/*
 * Filters tasks by a date held in one field of one task type, and carries that filter between an
 * HTML form, a query string, a LINQ query and an SQL fragment. The constructor splits its column
 * argument into a column prefix, a task type id and a field id; together these form the suffix of
 * every form key that Render writes, Init reads back and ToString emits. Init sets the condition
 * type (1 equal, 2 between inclusive, 3 between exclusive, 4 defined, 5 undefined) and up to two
 * dates, with DateTime.MinValue meaning no date. Filter then narrows an IQueryable through a
 * database function, while ToSQLString builds a WHERE fragment over the XML Data column.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Globalization;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.Filters
{
    public class XmlDateFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        /// <summary>
        /// DateTime.MinValue marks a date the user left empty; every method tests for it before
        /// using either date.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Condition code chosen in the form: 0 means none, and 1 to 5 match the positions of
        /// _types plus one.
        /// </summary>
        private int _type;
        /// <summary>
        /// Parsed from the constructor's column argument; a part that fails to parse leaves 0.
        /// </summary>
        private int _fieldId;
        private int _taskTypeId;
        private readonly TimeZoneInfo _userTimeZoneInfo;
        private readonly AlraNixDataContext _dc; 
        /// <summary>
        /// Labels for the select options, in the order of the type codes 1 to 5, so reordering them
        /// changes what each code means.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"), ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        /// <summary>
        /// Setting this replaces only the column prefix of the form keys; the task type and field
        /// ids stay as the constructor parsed them.
        /// </summary>
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// True only when a type is chosen and at least one date is set, so types 4 and 5 without
        /// any date report false here even though Filter still applies them.
        /// </summary>
        public bool Active
        {
            get { return (_type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue)); }
        }

        /// <summary>
        /// The column argument must hold at least three underscore-separated parts, such as
        /// prefix_type_field, because ParseInitialData indexes the second and third parts directly.
        /// </summary>
        public XmlDateFilterCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            // Overwrites the _column assigned just above with the first part of the split.
            this.ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        /// <summary>
        /// Takes the time zone before the caption, unlike the main constructor, and passes no extra
        /// CSS classes.
        /// </summary>
        public XmlDateFilterCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) :
            this(dc, column, caption, userTimeZoneInfo, "")
        {
        }



        /// <summary>
        /// Every branch that filters also keeps only tasks of _taskTypeId; the date value comes
        /// from uf_GetDateTaskAttribute for each task and field.
        /// </summary>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // The lambdas below capture these locals rather than the fields, so the zone shift
            // further down reaches the queries without altering the condition's state.
            var _date1 = this._date1;
            var _date2 = this._date2;
            // Types 4 and 5 ignore both dates and compare the attribute with 1 January 1900: type
            // 4 keeps tasks whose value differs from it, type 5 those whose value equals it.
            if (_type == 4)
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) != new DateTime(1900, 1, 1));

            if (_type == 5)
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) == new DateTime(1900, 1, 1));

            // With no date at all the list is returned unfiltered for types 1 to 3.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return list;
            // Taken before the zone shift, so they reflect what the user typed; a value at exactly
            // midnight counts as a whole day, and seconds are not looked at. For example, a user's
            // midnight shifted three hours back becomes 21:00 the day before, yet still matches
            // the full 24-hour window.
            var date1IsTime = _date1.Hour > 0 || _date1.Minute > 0;
            var date2IsTime = _date2.Hour > 0 || _date2.Minute > 0;


            // Only when the user's zone differs from the server zone are both dates shifted into
            // server-local time. Only local copies are shifted, so every later branch compares
            // against the shifted values while the fields keep the user's. An empty date stays
            // empty.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (_type)
            {
                // Equal: with a time the match is exact; without one the window is the 24 hours
                // starting at the shifted _date1.
                case 1:
                    if (_date1 == DateTime.MinValue) return list;

                    if (date1IsTime)
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) == _date1);

                    // Projecting the attribute into an anonymous object lets the two bounds below
                    // read one computed value.
                    return (from task in list.Select(l => new
                                                              {
                                                                  task = l,
                                                                  par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                                                              }) where task.task.TypeId == _taskTypeId && task.par >= _date1 && task.par < _date1.AddDays(1) select task.task);
                // Between inclusive: each missing bound leaves that side open.
                case 2:
                    // Equal bounds act like type 1, which also catches two identical dates.
                    if (_date1 == _date2)
                    {
                        if (date1IsTime) return
                            list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) == _date1);
                        return (from task in list.Select(l => new
                        {
                            task = l,
                            par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                        }) where task.task.TypeId == _taskTypeId && task.par >= _date1 && task.par < _date1.AddDays(1) select task.task);
                    }

                    // Only an upper bound: a date-only _date2 admits its whole day by comparing
                    // below the next midnight.
                    if (_date1 == DateTime.MinValue && _date2 != DateTime.MinValue)
                    {
                        if (date2IsTime) return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) <= _date2);
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) < _date2.AddDays(1));
                    }
                    // Only a lower bound: both branches use the same comparison because _date1 is
                    // already the start of its day when it has no time.
                    if (_date1 != DateTime.MinValue && _date2 == DateTime.MinValue)
                    {
                        if (date1IsTime) return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) >= _date1);
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) >= _date1);
                    }
                    // If either bound has a time, both are compared as exact instants. Otherwise
                    // the range runs from _date1 to the end of _date2's day, so days 1 to 3 keep
                    // everything up to just before day 4.
                    if (date1IsTime || date2IsTime)
                        return (from task in list.Select(l => new
                        {
                            task = l,
                            par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                        }) where task.task.TypeId == _taskTypeId && task.par >= _date1 && task.par <= _date2 select task.task);
                    return (from task in list.Select(l => new
                    {
                        task = l,
                        par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                    }) where task.task.TypeId == _taskTypeId && task.par >= _date1 && task.par < _date2.AddDays(1) select task.task);

                // Between exclusive: date-only bounds exclude their whole day, while bounds with a
                // time exclude just that instant.
                case 3:
                    // Equal bounds fall back to the type 1 match rather than an empty range.
                    if (_date1 == _date2)
                    {
                        if (date1IsTime) return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) == _date1);
                        return (from task in list.Select(l => new
                        {
                            task = l,
                            par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                        }) where task.task.TypeId == _taskTypeId && task.par >= _date1 && task.par < _date1.AddDays(1) select task.task);
                    }
                    // Only an upper bound: below _date2 in both branches, since a date-only _date2
                    // is the midnight that starts the excluded day.
                    if (_date1 == DateTime.MinValue && _date2 != DateTime.MinValue)
                    {
                        if (date2IsTime) return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) < _date2);
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) < _date2);
                    }
                    // Only a lower bound: without a time, the search starts at the next midnight,
                    // skipping the whole of _date1's day.
                    if (_date1 != DateTime.MinValue && _date2 == DateTime.MinValue)
                    {
                        if (date1IsTime) return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) > _date1);
                        return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetDateTaskAttribute(l.Id, _fieldId) >= _date1.AddDays(1));
                    }
                    // With a time on either bound, both ends are strict.
                    if (date1IsTime || date2IsTime)
                        return (from task in list.Select(l => new
                        {
                            task = l,
                            par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                        }) where task.task.TypeId == _taskTypeId && task.par > _date1 && task.par < _date2 select task.task);
                    // Date-only bounds: day 1 to day 4 keeps only days 2 and 3.
                    return (from task in list.Select(l => new
                    {
                        task = l,
                        par = _dc.uf_GetDateTaskAttribute(l.Id, _fieldId)
                    }) where task.task.TypeId == _taskTypeId && task.par >= _date1.AddDays(1) && task.par < _date2 select task.task);

                // Type 0 and any unknown code leave the list unchanged.
                default: return list;
            }
        }

        /// <summary>
        /// Produces one filter block: a label, a select of condition types and two date inputs
        /// whose names match the keys Init reads.
        /// </summary>
        public string Render()
        {
            StringBuilder result = new StringBuilder();

            // _classes comes from the base class and is added to the outer div.
            result.Append(string.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {4}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt1{0}_{2}_{3}"">{1}</label></td>", _column, _caption, _taskTypeId, _fieldId, _classes));
            // The first option has value 0 and no text, giving a choice that makes the condition
            // inactive.
            result.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype fttdate"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />", _column, _taskTypeId, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                // Option values are index plus one, so they line up with the codes Filter and
                // ToSQLString switch on.
                result.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            result.Append(@"</select></td>");


            // The first input is hidden for types 4 and 5, and the span holding the second input
            // shows only for types 2 and 3. Each input carries the display form of its date as
            // value and the invariant form in the date attribute.
            result.Append(
                string.Format(CultureInfo.InvariantCulture,
                              @"<td class=""tdvalue""><input class=""form-control datePicker date fltdate {3}"" type=""text"" id=""flt1{0}_{6}_{7}"" name=""flt1{0}_{6}_{7}"" value=""{1}"" isdate=""1"" date=""{8}"" /> <span class=""date2 {4}""> {5} <input class=""datePicker date"" type=""text"" id=""flt2{0}_{6}_{7}"" name=""flt2{0}_{6}_{7}"" value=""{2}"" date=""{9}"" isdate=""1""/></span></td></tr></table></div>",
                              _column, DateValue(_date1), DateValue(_date2),
                              _type == 4 || _type == 5 ? "hidden" : "",
                              (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "",
                              ResourceHelper.GeneralResource("Filter", "And", "и"), _taskTypeId, _fieldId, InvariantFormat(_date1), InvariantFormat(_date2)));

            return result.ToString();
        }

        /// <summary>
        /// Display form used in the visible inputs; an empty date renders as an empty string.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue) return "";
            return FormatHelper.ToDateString(date);
        }

        public void Init(NameValueCollection req)
        {
            // A failed parse sets the field to MinValue, so an unparsable date reads as "not
            // entered". An empty or missing key leaves the current value unchanged.
            if (!string.IsNullOrEmpty(req["flt1" + _column + "_" + _taskTypeId + "_" + _fieldId]))
                _date1 = FormatHelper.ToFilterDate(req["flt1" + _column + "_" + _taskTypeId + "_" + _fieldId]);

            if (!string.IsNullOrEmpty(req["flt2" + _column + "_" + _taskTypeId + "_" + _fieldId]))
                _date2 = FormatHelper.ToFilterDate(req["flt2" + _column + "_" + _taskTypeId + "_" + _fieldId]);

            // int.TryParse sets _type to 0 when the text is not a number, which turns the
            // condition off; a missing key keeps the current type.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId]))
                int.TryParse(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId], out _type);
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Splits on underscores; any parts after the third are ignored.
        /// </summary>
        private void ParseInitialData(string str)
        {
            var parts = str.Split('_');
            _column = parts[0];
            int.TryParse(parts[1], out _taskTypeId);
            int.TryParse(parts[2], out _fieldId);
        }

        /// <summary>
        /// Serializes the state as query-string pairs under the same keys Render and Init use, and
        /// returns an empty string when no type is chosen.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0) return string.Empty;
            // Empty dates appear as empty values, so the pair names are always present.
            return string.Format("ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", _column, _type, InvariantFormat(_date1), InvariantFormat(_date2), _taskTypeId, _fieldId);
        }

        /// <summary>
        /// Locale-independent form used in ToString and in the date attribute written by Render.
        /// </summary>
        private static string InvariantFormat(DateTime date)
        {
            if (date == DateTime.MinValue) return "";
            return FormatHelper.ToDateStringInvariant(date);
        }


        /// <summary>
        /// Builds a condition on TypeId and on the value found in the XML Data column under the
        /// field id, cast to text and read with CONVERT style 103 (dd/mm/yyyy). An empty return
        /// adds no condition.
        /// </summary>
        public string ToSQLString()
        {
            // Defined and undefined test only whether the field's text is empty, without any date
            // conversion.
            if (_type == 4)
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != ''", _taskTypeId, _fieldId);

            if (_type == 5)
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);

            // Unlike Filter, this assigns the shifted dates back to the fields, and .Date drops
            // their time, so later calls to Filter, Render or ToString see the changed values.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
            }
            // Checked after the shift because a shifted empty date stays MinValue.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return string.Empty;

            // After a zone shift the time has been cut off, so this is false and the day unit is
            // used. When only _date2 is set, _date1 is MinValue, so the day unit is used there
            // too.
            var date1IsTime = _date1.Hour > 0 || _date1.Minute > 0;
            switch (_type)
            {
                case 1://equal
                    if (_date1 == DateTime.MinValue) return string.Empty;
                    // DATEDIFF(unit, stored, given) counts given minus stored in minutes ("n") or
                    // days ("dd"); zero means the same minute or the same day.
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                         @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date1.ToSqlDate());
                case 2://between (including)
                    if (_date1 == _date2)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                              @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // DATEDIFF(stored, _date2) >= 0 means the stored value is on or before _date2.
                    if (_date1 == DateTime.MinValue && _date2 != DateTime.MinValue)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                             @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) >= 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date2.ToSqlDate());
                    }
                    // DATEDIFF(stored, _date1) <= 0 means the stored value is on or after _date1.
                    if (_date1 != DateTime.MinValue && _date2 == DateTime.MinValue)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                             @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) <= 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Argument 4 is _date1 and argument 3 is _date2, so the first DATEDIFF sets
                    // the lower bound and the second the upper one.
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)) != '' AND " +
                                         @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) <= 0" +
                                         @" AND " +
                                         @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) >= 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());

                // Same layout as type 2 with strict comparisons; in day units, day 1 to day 4
                // keeps only days 2 and 3.
                case 3: //between (excluding)
                    if (_date1 == _date2)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                             @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0",
                                             _taskTypeId, _fieldId, date1IsTime ? "n" : "dd",
                                             _date1.ToSqlDate());
                    }
                    // A difference above zero keeps values strictly before _date2.
                    if (_date1 == DateTime.MinValue && _date2 != DateTime.MinValue)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                             @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) > 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date2.ToSqlDate());
                    }
                    if (_date1 != DateTime.MinValue && _date2 == DateTime.MinValue)
                    {
                        return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND " +
                                             @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) < 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Argument order matches type 2: argument 4 is _date1 with < 0, and argument 3
                    // is _date2 with > 0.
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)) != '' AND " +
                                         @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) < 0" +
                                         @" AND " +
                                         @" DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=""{1}""])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) > 0", _taskTypeId, _fieldId, date1IsTime ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());

                // Type 0 and unknown codes add no SQL condition.
                default:
                    return string.Empty;
            }
        }
    }
}
