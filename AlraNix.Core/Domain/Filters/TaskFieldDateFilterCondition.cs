/*
 * Filters tasks by one custom date field, named by a column key of the form
 * name_taskTypeId_fieldId, and carries the filter state through an HTML form and a query string.
 * Init reads the operator and up to two dates from request keys that Render writes and ToString
 * reproduces, so these three methods must agree on the ftt, flt1 and flt2 prefixes and the shared
 * suffix. The same state becomes a condition in three forms: Filter narrows an IQueryable of
 * tasks, OrFilter returns the predicate as a specification, and ToSQLString builds SQL text over
 * an XML Data column. All three handle operators 4 and 5 as presence checks before any date logic,
 * and drop the condition when both dates are unset. They shift dates from the user's time zone to
 * the server's, and compare by minute when a time was typed and by whole day otherwise.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Operator codes in _type are 0 for none and 1 to 5 for the rendered options: 1 matches one
    /// day or minute, 2 is an inclusive range, 3 an exclusive range, 4 requires a value and 5
    /// requires its absence.
    /// </summary>
    public class TaskFieldDateFilterCondition : BaseFilterCondition, IFilterCondition<Task>, IOrFilterCondition<Task>
    {
        /// <summary>
        /// After construction this holds only the name part, because ParseInitialData replaces the
        /// full key the constructor stores first.
        /// </summary>
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Entry i is rendered as option value i + 1, so this order must match the operator numbers
        /// tested in Filter, OrFilter and ToSQLString.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"), ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
        /// <summary>
        /// Zero means no operator is chosen; Init sets it from the request, and a value that fails
        /// to parse becomes 0.
        /// </summary>
        private int _type;
        /// <summary>
        /// Taken from the third part of the column key, and left at 0 if that part is not an
        /// integer.
        /// </summary>
        private int _fieldId;
        /// <summary>
        /// Taken from the second part of the column key, and left at 0 if that part is not an
        /// integer.
        /// </summary>
        private int _taskTypeId;
        /// <summary>
        /// MinValue marks a date as unset, and every method checks for it before using the date.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// When null, no time-zone shift is done.
        /// </summary>
        private readonly TimeZoneInfo _userTimeZoneInfo;
        private readonly AlraNixDataContext _dc;

        public string Column { get => _column; set => _column = value; }

        /// <summary>
        /// Types 4 and 5 need no date and are active without one; other types need a date.
        /// </summary>
        public bool Active { get => _type == 4 || _type == 5 || _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue); }

        /// <summary>
        /// The column key must have at least three underscore-separated parts, or ParseInitialData
        /// throws IndexOutOfRangeException; parts beyond the third are ignored.
        /// </summary>
        public TaskFieldDateFilterCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, String classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        /// <summary>
        /// The caption and time-zone arguments come in the opposite order to the main constructor,
        /// and no extra CSS classes are added.
        /// </summary>
        public TaskFieldDateFilterCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) : this(dc, column, caption, userTimeZoneInfo, "")
        {

        }

        /// <summary>
        /// Adds Where clauses over the task's TaskFieldValues rows with the parsed FieldId; the
        /// query comes back unchanged when no operator, an unknown one, or no usable date is set.
        /// </summary>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // Local copies, so the time-zone shift below leaves the fields as the user entered them.
            DateTime _date1 = this._date1;
            DateTime _date2 = this._date2;
            if (_type == 4)
            {
                // Operator 4 needs only a value with a non-null DateValue, so dates are ignored.
                return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue.HasValue == true));
            }
            else if (_type == 5)
            {
                // Because && binds tighter than ||, this reads as (task of this type with no row
                // for the field) or (any task with a row whose DateValue is null); the second
                // alternative has no type test.
                return list.Where(p => p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId) || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue.HasValue == false));
            }
            // Operators 1 to 3 with no date at all add no condition.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return list;
            }

            // Only hours and minutes count: 00:00 means a whole day, 09:30 an exact minute. The
            // flags are taken before the shift, so if the user's zone is 3 hours ahead, midnight
            // becomes 21:00 on the previous server day but still gets a 24-hour window covering
            // the user's day.
            bool haveDate1Time = _date1.Hour > 0 || _date1.Minute > 0;
            bool haveDate2Time = _date2.Hour > 0 || _date2.Minute > 0;
            // Таск создаётся в зоне сервера или зоне пользователя в случае, когда пользователь заносит данные сам.
            // И в том, и в другом случае мы должны в БД сохранить через поиск с точностью до дня или часа, в зависимости
            // от того, введены ли нами прямо часы и минуты
            // Но фильтр производим на основе часового пояса пользователя...
            // Надо привести к часовому поясу сервера
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // The converted values go into the local copies, so the fields keep the dates the
                // user entered; an unset date stays MinValue, as the checks below expect.
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // Each case below compares the local copies, which are already in the server's zone.
            switch (_type)
            {
                case 1:                    
                    // Equality uses only the first date; a second date alone adds no condition.
                    if (_date1 == DateTime.MinValue)
                    {
                        return list;
                    }
                    if (haveDate1Time)
                    {
                        // A typed time needs an exact match, so stored seconds or ticks must also
                        // agree.
                        return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                    }
                    else
                    {
                        // The half-open window from date1 to one day later takes the whole day,
                        // whatever time of day is stored.
                        return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                    }
                case 2:
                    // Both unset returned above, so equal here means the same set date, handled as
                    // operator 1.
                    if (_date1 == _date2)
                    {
                        if (haveDate1Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                        }
                    }
                    // Only an upper bound: with a time it is inclusive at that minute; otherwise
                    // adding a day keeps all of the last day.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (haveDate2Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue <= _date2));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2.AddDays(1)));
                        }
                    }
                    // Only a lower bound: both branches use the same inclusive comparison.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (haveDate1Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1));
                        }
                    }
                    // A time on either date makes both ends exact instants, e.g. a midnight date1
                    // and a date2 at 18:00 give date1 00:00 through date2 18:00.
                    if (haveDate1Time | haveDate2Time)
                    {
                        return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue <= _date2));
                    }
                    // Whole days: from the start of date1 up to the start of the day after date2,
                    // so both end days are included.
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date2.AddDays(1)));
                case 3:
                    // Equal dates give a one-day or one-minute match here too, not an empty range.
                    if (_date1 == _date2)
                    {
                        if (haveDate1Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                        }
                    }
                    // Both branches use a strict bound, so a whole-day date2 leaves out that
                    // entire day.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (haveDate2Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2));
                        }
                    }
                    // Both branches use a strict comparison against date1 as stored.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (haveDate1Time)
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue > _date1));
                        }
                        else
                        {
                            return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue > _date1));
                        }
                    }
                    // With a time on either date both ends are strict instants.
                    if (haveDate1Time | haveDate2Time)
                    {
                        return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue > _date1 && pp.DateValue < _date2));
                    }
                    // Whole days, both excluded: with date1 on day 1 and date2 on day 4, values
                    // from the start of day 2 up to the start of day 4 match, so days 2 and 3.
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1.AddDays(1) && pp.DateValue < _date2));
                // Operator 0 or any unknown code adds no condition.
                default:
                    return list;
            }
        }

        /// <summary>
        /// Builds the filter's markup: a label, an operator select and two date inputs, all with
        /// ids ending in column_taskTypeId_fieldId, which Init later reads back.
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>", _column, _caption, _taskTypeId, _fieldId, _classes));
            // The empty option with value 0 lets the user clear the operator, which makes the
            // condition inactive.
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />", _column, _taskTypeId, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                // Options start at value 1, so _types[0] is operator 1.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");
            // The first date is hidden for operators 4 and 5; the second also for 0 and 1, since
            // only ranges use it. The visible value uses the display format, while the date
            // attribute carries the invariant form.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}_{6}_{7}\" name=\"flt1{0}_{6}_{7}\" value=\"{1}\" isdate=\"1\" date=\"{8}\" /> <span class=\"date2 {4}\"> {5} <input class=\"form-control datePicker date\" type=\"text\" id=\"flt2{0}_{6}_{7}\" name=\"flt2{0}_{6}_{7}\" value=\"{2}\" date=\"{9}\" isdate=\"1\"/></span></td></tr></table></div>", _column, DateValue(_date1), DateValue(_date2), (_type == 4 || _type == 5) ? "hidden" : "", (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"), _taskTypeId, _fieldId, InvariantFormat(_date1), InvariantFormat(_date2)));
            return sb.ToString();
        }

        /// <summary>
        /// Unset dates render as an empty input rather than MinValue.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "";
            }
            return date.ToDateString();
        }

        /// <summary>
        /// Each key that is present and non-empty overrides the current value; missing keys keep
        /// what the fields already hold. The keys depend on the ids parsed in the constructor.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            NameValueCollection query = req;
            if (!String.IsNullOrEmpty(query["flt1" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]))
            {
                // Read as the input shows the date, else in the invariant form that ToString writes,
                // the same on any server culture.
                _date1 = FormatHelper.ToFilterDate(query["flt1" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]);
            }
            if (!String.IsNullOrEmpty(query["flt2" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]))
            {
                _date2 = FormatHelper.ToFilterDate(query["flt2" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]);
            }
            if (!String.IsNullOrEmpty(query["ftt" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()]))
            {
                // TryParse writes 0 on failure, so a bad operator value leaves the condition
                // inactive.
                Int32.TryParse(query["ftt" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Splits the key on '_' into name, task type id and field id, in that order.
        /// </summary>
        private void ParseInitialData(string str)
        {
            string[] arrStr = str.Split('_');
            _column = arrStr[0];
            Int32.TryParse(arrStr[1], out _taskTypeId);
            Int32.TryParse(arrStr[2], out _fieldId);
        }

        /// <summary>
        /// Produces the same keys Init reads, so an active filter can be rebuilt from a URL; with
        /// no operator it yields nothing.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
            {
                return String.Empty;
            }
            // Unset dates become empty values, which Init skips, so they stay MinValue on a fresh
            // instance.
            return String.Format("ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", _column, _type, InvariantFormat(_date1), InvariantFormat(_date2), _taskTypeId, _fieldId);
        }

        /// <summary>
        /// Invariant text, so ToString output reads the same whatever the server culture.
        /// </summary>
        private static string InvariantFormat(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "";
            }
            return date.ToDateStringInvariant();
        }

        /// <summary>
        /// Returns a SQL condition that reads the field's text from the XML Data column by field
        /// id; an empty string means no condition.
        /// </summary>
        public string ToSQLString()
        {
            // Local copies, so the time-zone shift below leaves the fields as the user entered them.
            DateTime _date1 = this._date1;
            DateTime _date2 = this._date2;
            if (_type == 4)
            {
                // Operator 4 requires non-empty text for the field within the task type.
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _taskTypeId, _fieldId);
            }
            else if (_type == 5)
            {
                // Operator 5 requires empty text for the field within the task type.
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);
            }
            // Таск создаётся в зоне сервера или зоне пользователя в случае, когда пользователь заносит данные сам
            // И в том и в другом случае мы должны в БД сохранить через поиск с точностью до дня или часа, в зависимости
            // от того, введены ли нами прямо часы и минуты
            // Но фильтр производим на основе часового пояса пользователя...
            // Надо привести к часовому поясу сервера

            // As in Filter, the compared date decides between minutes ("n") and days ("dd"), and
            // with two dates a time on either compares both by minutes; the flags are taken from
            // what the user typed, before the shift.
            bool haveDate1Time = _date1.Hour > 0 || _date1.Minute > 0;
            bool haveDate2Time = _date2.Hour > 0 || _date2.Minute > 0;
            // Here only dates with a time of day are shifted. TimeOfDay includes seconds while the
            // flags do not, so a date at 00:00:30 is shifted yet still compared by days.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // A date with a time moves to the server's zone with its time, to be compared by
                // minutes; a whole day, compared by days, and an unset date stay as typed.
                _date1 = _date1.TimeOfDay == TimeSpan.Zero ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2.TimeOfDay == TimeSpan.Zero ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            // Checked after the shift; MinValue has no time of day, so it is never shifted and
            // this test still holds.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return String.Empty;
            }

            // DATEDIFF(unit, stored, bound) counts bound minus stored in days ("dd") or minutes
            // ("n"); both are parsed with style 103, so the stored text and the ToSqlDate literal
            // must be in that form. E.g. stored on day 5 and bound on day 7 by days gives 2.
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue)
                    {
                        return String.Empty;
                    }
                    // Zero difference means the same day or the same minute.
                    return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _taskTypeId, _fieldId, haveDate1Time ? "n" : "dd", _date1.ToSqlDate());
                case 2:
                    // Equal dates match one day or minute, as in operator 1.
                    if (_date1 == _date2)
                    {
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _taskTypeId, _fieldId, haveDate1Time ? "n" : "dd", _date1.ToSqlDate());
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        // A non-negative difference means the stored value is on or before date2.
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) >= 0", _taskTypeId, _fieldId, haveDate2Time ? "n" : "dd", _date2.ToSqlDate());
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        // A non-positive difference means the stored value is on or after date1.
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) <= 0", _taskTypeId, _fieldId, haveDate1Time ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Placeholder {3} is date2 and {4} is date1: the first test keeps values on or
                    // after date1, the second those on or before date2.
                    return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) <= 0 AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) >= 0", _taskTypeId, _fieldId, haveDate1Time || haveDate2Time ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
                case 3:
                    // Equal dates match one day or minute here too, not an empty range.
                    if (_date1 == _date2)
                    {
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0", _taskTypeId, _fieldId, haveDate1Time ? "n" : "dd", _date1.ToSqlDate());
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        // A strictly positive difference means the stored value is before date2,
                        // e.g. a stored day 5 against date2 on day 5 gives 0 and fails.
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) > 0", _taskTypeId, _fieldId, haveDate2Time ? "n" : "dd", _date2.ToSqlDate());
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        // A strictly negative difference means the stored value is after date1.
                        return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) < 0", _taskTypeId, _fieldId, haveDate1Time ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Same placeholder order as the inclusive case, with both tests strict.
                    return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) < 0 AND  DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) > 0", _taskTypeId, _fieldId, haveDate1Time || haveDate2Time ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Mirrors Filter but returns the predicate as a specification; null means no condition, so
        /// callers must handle it.
        /// </summary>
        public ISpecification<Task> OrFilter()
        {
            // Local copies, so the time-zone shift below leaves the fields as the user entered them.
            DateTime _date1 = this._date1;
            DateTime _date2 = this._date2;
            if (_type == 4)
            {
                // These lambdas capture this, so the field id is read when the expression is
                // evaluated, not when it is built.
                return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue.HasValue == true));
            }
            else if (_type == 5)
            {
                return new Specification<Task>(p => p.TypeId == this._taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId) || p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue.HasValue == false));
            }
            // Null here matches Filter returning the query unchanged.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return null;
            }

            // Taken before the shift, for the same reason as in Filter.
            bool haveDate1Time = _date1.Hour > 0 || _date1.Minute > 0;
            bool haveDate2Time = _date2.Hour > 0 || _date2.Minute > 0;
            // Таск создаётся в зоне сервера или зоне пользователя в случае, когда пользователь заносит данные сам.
            // И в том, и в другом случае мы должны в БД сохранить через поиск с точностью до дня или часа, в зависимости
            // от того, введены ли нами прямо часы и минуты
            // Но фильтр производим на основе часового пояса пользователя...
            // Надо привести к часовому поясу сервера
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (_type)
            {
                case 1:
                    // Equality uses only the first date.
                    if (_date1 == DateTime.MinValue)
                    {
                        return null;
                    }
                    if (haveDate1Time)
                    {
                        // The lambdas read the local copies, so the values used are the converted
                        // ones while the fields keep what the user entered.
                        return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue == _date1));
                    }
                    else
                    {
                        // The half-open one-day window covers the whole day.
                        return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                    }
                case 2:
                    if (_date1 == _date2)
                    {
                        if (haveDate1Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue == _date1));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                        }
                    }
                    // Only an upper bound: exact with a time, otherwise through the end of that
                    // day.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (haveDate2Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue <= _date2));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue < _date2.AddDays(1)));
                        }
                    }
                    // Only a lower bound: both branches are the same inclusive comparison.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (haveDate1Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1));
                        }
                    }
                    // A time on either date makes both ends exact instants.
                    if (haveDate1Time | haveDate2Time)
                    {
                        return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1 && pp.DateValue <= _date2));
                    }
                    // Whole days, inclusive of both end days.
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1 && pp.DateValue < _date2.AddDays(1)));
                case 3:
                    if (_date1 == _date2)
                    {
                        if (haveDate1Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue == _date1));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                        }
                    }
                    // Only an upper bound, strict in both branches.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (haveDate2Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue < _date2));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue < _date2));
                        }
                    }
                    // Only a lower bound, strict in both branches.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (haveDate1Time)
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue > _date1));
                        }
                        else
                        {
                            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue > _date1));
                        }
                    }
                    if (haveDate1Time | haveDate2Time)
                    {
                        return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue > _date1 && pp.DateValue < _date2));
                    }
                    // Whole days with both end days excluded, as in Filter.
                    return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == this._fieldId && pp.DateValue >= _date1.AddDays(1) && pp.DateValue < _date2));
                default:
                    // An unknown operator yields null rather than an always-true specification.
                    return null;
            }
        }
    }
}
