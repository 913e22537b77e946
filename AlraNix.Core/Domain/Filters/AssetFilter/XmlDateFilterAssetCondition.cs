/*
 * Filters assets by a date held in one attribute field of one asset type, in five modes: equal,
 * inclusive range, exclusive range, set and not set. The column string passed in carries the
 * column, asset type id and field id joined by underscores. Init reads the mode and two dates from
 * request fields named from these three parts, the same names Render writes into the form and
 * ToString writes into a query string. Filter turns that state into a LINQ query over
 * uf_GetDateAssetAttribute, and ToSQLString turns it into SQL text over the XML Data column. Both
 * shift the dates from the user's time zone to the server's on local copies, so the fields keep
 * what the user entered.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using System.Linq.Expressions;

namespace AlraNix.Domain.Filters.AssetFilter
{
    public class XmlDateFilterAssetCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        /// <summary>
        /// After construction this holds only the first underscore-separated part of the column
        /// string, since ParseInitialData overwrites it.
        /// </summary>
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// DateTime.MinValue marks a date that was not given; every method tests against it rather
        /// than against null.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// Selected mode: 0 none, then 1 to 5 in the order of _types, because Render emits option
        /// value i + 1 for _types[i].
        /// </summary>
        private int _type = 0;
        /// <summary>
        /// Option labels, localised through ResourceHelper with a built-in fallback text; their
        /// order fixes the numeric codes that Filter and ToSQLString switch on.
        /// </summary>
        private readonly string[] _types = new string[] { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"), ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
        /// <summary>
        /// Id of the attribute field inside the asset's data, taken from the third part of the
        /// column string.
        /// </summary>
        private int _fieldId;
        /// <summary>
        /// Asset type id from the second part of the column string; every query also restricts
        /// TypeId to it.
        /// </summary>
        private int _assetTypeId;
        /// <summary>
        /// Zone the user typed dates in; null means the dates are used unconverted.
        /// </summary>
        private readonly TimeZoneInfo _userTimeZoneInfo;

        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// Set and not set (4 and 5) are active without a date, as Filter applies them so; the
        /// other types need at least one date.
        /// </summary>
        public bool Active
        {
            get { return _type == 4 || _type == 5 || (_type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue)); }
        }

        /// <summary>
        /// The column string must hold at least two underscores, as in name_type_field; the time
        /// zone is stored after parsing but is not needed by it.
        /// </summary>
        public XmlDateFilterAssetCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes)
            : base(classes)
        {
            this._column = column;
            this._caption = caption;
            // Splits the column into _column, _assetTypeId and _fieldId before any other member
            // builds field names from them.
            this.ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        /// <summary>
        /// Same as the main constructor with an empty classes string; note the caption and time
        /// zone come in the opposite order here.
        /// </summary>
        public XmlDateFilterAssetCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption)
            : this(dc, column, caption, userTimeZoneInfo, "")
        {
        }

        /// <summary>
        /// Applies the condition to a query. Each branch first keeps assets of _assetTypeId, then
        /// compares the attribute value that uf_GetDateAssetAttribute returns for the asset and
        /// _fieldId. An inactive or unknown mode returns the list unchanged.
        /// </summary>
        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Local copies shadow the fields, so the zone shift below changes only this query and
            // not the state that Render and ToString show.
            DateTime _date1 = this._date1, _date2 = this._date2;
            // Modes 4 and 5 need no dates: the attribute is set when it differs from 1900-01-01
            // and unset when it equals it, so that date stands for the empty value here.
            if (_type == 4)
            {
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) != new DateTime(1900, 1, 1));
            }
            if (_type == 5)
            {
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) == new DateTime(1900, 1, 1));
            }

            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return list;


            // A date counts as having a time when its hour or minute is non-zero; these flags come
            // from the typed values, before the zone shift.
            bool withTime1 = (_date1.Hour > 0 || _date1.Minute > 0);
            bool withTime2 = (_date2.Hour > 0 || _date2.Minute > 0);


            // Zone ids are compared case-insensitively, and the shift runs only when they differ.
            // Every given date is shifted, including one without a time.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                if (_date1 != DateTime.MinValue) _date1 = _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                if (_date2 != DateTime.MinValue) _date2 = _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (_type)
            {
                // Equal: with a time it matches that exact moment; without one it matches the
                // whole day. For a day D, that means values from D 00:00 up to, but not including,
                // D+1 00:00.
                case 1:
                    if (_date1 == DateTime.MinValue) return list;
                    if (withTime1)
                        return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) == _date1);
                    else
                        return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.task);
                // Inclusive range. A whole-day end date covers its full day through < date2 + 1
                // day, while an end date with a time is the last moment allowed.
                case 2:
                    // Two identical dates behave like Equal, so a single-day range keeps the whole
                    // day.
                    if (_date1 == _date2)
                    {
                        if (withTime1)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) == _date1);
                        else
                            return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.task);
                    }
                    // Only the upper bound was given.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (withTime2)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) <= _date2);
                        return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) < _date2.AddDays(1));
                    }
                    // Only the lower bound was given; both branches keep values from _date1
                    // onward.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (withTime1)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) >= _date1);
                        return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) >= _date1);
                    }
                    // If either date has a time, both bounds are compared as exact moments, e.g.
                    // 09:00 to 17:30 keeps 17:30 but not 17:31.
                    if (withTime1 || withTime2)
                        return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute <= _date2).Select(x => x.task);
                    return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date2.AddDays(1)).Select(x => x.task);
                // Exclusive range. Whole-day bounds drop both end days: the lower bound moves to
                // _date1 + 1 day and the upper stays at _date2 00:00.
                case 3:
                    // Identical dates still keep that one day, as in mode 2, rather than an empty
                    // range.
                    if (_date1 == _date2)
                    {
                        if (withTime1)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) == _date1);
                        else
                            return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.task);
                    }
                    // Only the upper bound; values strictly before _date2 are kept.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (withTime2)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) < _date2);
                        return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) < _date2);
                    }
                    // Only the lower bound. With a time, values strictly after it are kept; a
                    // whole day excludes itself by starting at the next midnight.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (withTime1)
                            return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) > _date1);
                        return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetDateAssetAttribute(l.Id, _fieldId) >= _date1.AddDays(1));
                    }
                    if (withTime1 || withTime2)
                        return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute > _date1 && x.attribute < _date2).Select(x => x.task);
                    // Worked case: whole days D and D+3 keep values from D+1 00:00 up to, but not
                    // including, D+3 00:00, which covers days D+1 and D+2.
                    return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { task = x, attribute = _dc.uf_GetDateAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1.AddDays(1) && x.attribute < _date2).Select(x => x.task);
                default:
                    return list;
            }
        }
        /// <summary>
        /// Builds the filter's HTML: a label, a select for the mode, and two date inputs. Every id
        /// and name ends in _column_assetTypeId_fieldId, so Init can read them back.
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                       "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>",
                                       _column, _caption, _assetTypeId, _fieldId, _classes));

            // The leading option with value 0 is the empty choice that leaves the filter inactive.
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                       "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />", _column, _assetTypeId, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                                           "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],
                                           _type == (i + 1) ? " selected" : ""));
            }
            sb.Append("</select></td>");
            // The first date input is hidden for modes 4 and 5, which take no date. The second,
            // inside the date2 span, is hidden for modes 0, 1, 4 and 5, so it shows only for the
            // two range modes.
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                       "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" isdate=\"1\" type=\"text\" id=\"flt1{0}_{6}_{7}\" name=\"flt1{0}_{6}_{7}\" value=\"{1}\" /> " +
                                       "<span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}_{6}_{7}\" isdate=\"1\" name=\"flt2{0}_{6}_{7}\" value=\"{2}\" /></span></td></tr></table></div>",
                                       _column, DateValue(_date1), DateValue(_date2), (_type == 4 || _type == 5) ? "hidden" : "", (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"), _assetTypeId, _fieldId));

            return sb.ToString();
        }

        /// <summary>
        /// Formats a date for an input box: empty for MinValue, dd.MM.yyyy for a whole day, and
        /// dd.MM.yyyy HH:mm otherwise. Seconds trigger the long form but are not printed.
        /// </summary>
        static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
                return "";
            if (date.Hour > 0 || date.Minute > 0 || date.Second > 0)
                return date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads state from posted or query values. A key that is missing or empty leaves the
        /// current field unchanged. A date that fails to parse becomes DateTime.MinValue through
        /// TryParse, so it counts as not given.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // Dates are parsed with Russian formats, which accept the dd.MM.yyyy and dd.MM.yyyy
            // HH:mm text that DateValue writes.
            CultureInfo ci = new CultureInfo("ru-RU");
            if ((!string.IsNullOrEmpty(req["flt1" + _column + "_" + _assetTypeId + "_" + _fieldId])))
                DateTime.TryParse(req["flt1" + _column + "_" + _assetTypeId + "_" + _fieldId], ci.DateTimeFormat, DateTimeStyles.None, out _date1);
            if ((!string.IsNullOrEmpty(req["flt2" + _column + "_" + _assetTypeId + "_" + _fieldId])))
                DateTime.TryParse(req["flt2" + _column + "_" + _assetTypeId + "_" + _fieldId], ci.DateTimeFormat, DateTimeStyles.None, out _date2);
            // A non-numeric mode makes TryParse set _type to 0, which turns the filter off.
            if ((!string.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId])))
                int.TryParse(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId], out _type);
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // An input without two underscores makes subs[1] or subs[2] throw
            // IndexOutOfRangeException. A non-numeric part leaves that id at 0.
            string[] subs = str.Split('_');
            _column = subs[0];
            int.TryParse(subs[1], out _assetTypeId);
            int.TryParse(subs[2], out _fieldId);
        }

        /// <summary>
        /// Serialises the state as query-string pairs with the same keys Init reads, or returns an
        /// empty string when no mode is chosen.
        /// </summary>
        public override string ToString()
        {
            return _type <= 0 ? string.Empty : String.Format("ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", _column, _type, _date1.ToDateString(), _date2.ToDateString(), _assetTypeId, _fieldId);
        }

        public string ToSQLString()
        {
            // Local copies so that the zone shift below does not alter the fields.
            DateTime _date1 = this._date1, _date2 = this._date2;
            if (_type == 4)
            {
                // Set and not set test only whether the field's text is empty; unlike Filter, no
                // date is parsed.
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId);
            }
            if (_type == 5)
            {
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);
            }

            // DATEDIFF runs in minutes ("n") when the compared date was given a time and in days
            // ("dd") otherwise; with two dates a time on either compares both by minutes. The flags
            // are taken from what the user typed, before the shift.
            bool withTime = (_date1.Hour > 0 || _date1.Minute > 0);
            bool withTime2 = (_date2.Hour > 0 || _date2.Minute > 0);
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // A date with a time moves to the server's zone with its time, into the local
                // copies, so the fields keep what the user entered; a whole day stays as typed.
                if (_date1.TimeOfDay != TimeSpan.Zero) _date1 = _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                if (_date2.TimeOfDay != TimeSpan.Zero) _date2 = _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // This check runs after the shift, which never turns a given date into MinValue, so it
            // still reflects the input.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return string.Empty;
            switch (_type)
            {
                // DATEDIFF(unit, stored, given) counts the given date minus the stored one, so 0
                // means the same day or minute. For example, a stored 10:00 against a given 10:30
                // gives 30 in minutes and 0 in days.
                case 1:
                    if (_date1 == DateTime.MinValue) return string.Empty;
                    return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                         " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _assetTypeId, _fieldId, (withTime ? "n" : "dd"), _date1.ToSqlDate());
                case 2:
                    if (_date1 == _date2)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _assetTypeId, _fieldId, (withTime ? "n" : "dd"), _date1.ToSqlDate());
                    }
                    // Only an upper bound: DATEDIFF >= 0 keeps stored values up to and including
                    // _date2 at day or minute precision.
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) >= 0", _assetTypeId, _fieldId, (withTime2 ? "n" : "dd"), _date2.ToSqlDate());
                    }
                    // Only a lower bound: DATEDIFF <= 0 keeps stored values from _date1 on.
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) <= 0", _assetTypeId, _fieldId, (withTime ? "n" : "dd"), _date1.ToSqlDate());
                    }
                    // Format slot {4} is _date1 and {3} is _date2. The first DATEDIFF keeps values
                    // at or after _date1, and the second keeps values at or before _date2.
                    return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND " +
                                         " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) <= 0 AND " +
                                         " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) >= 0", _assetTypeId, _fieldId, (withTime || withTime2 ? "n" : "dd"), _date2.ToSqlDate(), _date1.ToSqlDate());
                // Exclusive range: the same shapes with strict comparisons. In days, > 0 and < 0
                // drop both end days, matching the whole-day branch of Filter.
                case 3:
                    if (_date1 == _date2)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _assetTypeId, _fieldId, (withTime ? "n" : "dd"), _date1.ToSqlDate());
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) > 0", _assetTypeId, _fieldId, (withTime2 ? "n" : "dd"), _date2.ToSqlDate());
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                             " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) < 0", _assetTypeId, _fieldId, (withTime ? "n" : "dd"), _date1.ToSqlDate());
                    }
                    // Both bounds use minutes if either date has a time. Otherwise, with days,
                    // whole days D and D+3 keep only D+1 and D+2.
                    return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND " +
                                         " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) < 0 AND " +
                                         " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) > 0", _assetTypeId, _fieldId, (withTime || withTime2 ? "n" : "dd"), _date2.ToSqlDate(), _date1.ToSqlDate());
                default:
                    return string.Empty;
            }

        }
    }
}
