/*
 * Builds a filter on one date-valued custom field of companies, keyed by a column prefix and a
 * numeric field id that are both parsed from the column string. Init reads the condition type and
 * up to two dates from request values. Filter turns them into a LINQ predicate over
 * CompanyFieldValues, and ToSQLString builds a matching SQL fragment against an XML Data column.
 * Render and ToString write the same state back out as form HTML and as a query string. All of
 * these share three request keys, ftt, flt1 and flt2, each followed by column, underscore and
 * field id; a date equal to DateTime.MinValue counts as not set.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    public class CompanyFieldDateFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Holds the whole column string passed to the constructor only until ParseInitialData
        /// replaces it with the part before the first underscore.
        /// </summary>
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Condition code: 0 none, 1 equal, 2 between inclusive, 3 between exclusive, 4 defined, 5
        /// undefined; any other value makes Filter return the list unchanged.
        /// </summary>
        private int _type;
        /// <summary>
        /// Numeric part of the column string, used both to match CompanyFieldValues.FieldId and to
        /// build the form and query keys; stays 0 if that part is not a number.
        /// </summary>
        private int _fieldId;
        private readonly TimeZoneInfo _userTimeZoneInfo;
        private readonly AlraNixDataContext _dc;
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
        /// <summary>
        /// Доступен ли данный фильтр для текущих значений. 
        /// Если нет, то НЕ ДОЛЖЕН вызываться Filter
        /// </summary>
        public bool Active
        {
            // Requires at least one parsed date for every type code, including 4 and 5, which
            // Filter itself handles without dates.
            get { return _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue); }
        }

        /// <summary>
        /// MinValue is the "not set" marker tested by Active, Filter, DateValue and ToSQLString,
        /// and it is also what a failed DateTime.TryParse in Init leaves behind.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;


        /// <summary>
        /// Labels for codes 1 to 5: index i is rendered as option value i + 1, so the order here
        /// must match the codes tested in Filter and ToSQLString.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
        ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
        ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
        ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
        ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };


        public CompanyFieldDateFilterCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            // Runs after _column is assigned and overwrites it, so Column ends up holding only the
            // prefix, e.g. "Fld_12" leaves Column "Fld" and field id 12.
            ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        public CompanyFieldDateFilterCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) :
            this(dc, column, caption, userTimeZoneInfo, "")
        {
        }

        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // Locals shadow the fields so the time-zone conversion below does not change the
            // object, and the query lambdas capture these values.
            var _date1 = this._date1;
            var _date2 = this._date2;
            if (_type == 4)
                return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue.HasValue == true));

            if (_type == 5)
                return list.Where(p => !p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue.HasValue == true));

            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return list;
            // Computed before conversion, so a whole day chosen by the user stays a whole-day
            // range even if the shift to server time gives it a nonzero hour; seconds are ignored
            // here.
            var isExactTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isExactTime2 = _date2.Hour > 0 || _date2.Minute > 0;

            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // Only the local copies are converted, so a later Render or ToString still sees
                // the user's values. A whole day becomes the user's day expressed in server time;
                // an empty date stays empty.
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }
            // равно
            if (_type == 1)
            {
                if (_date1 == DateTime.MinValue) return list;
                // A whole day D matches values from D 00:00 up to but not including D+1 00:00,
                // while an exact time such as 14:30 must match the stored value exactly.
                if (isExactTime1)
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                else
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));

            }
            // между включительно
            if (_type == 2)
            {
                // Both dates are known to be set here, since the both-empty case already returned,
                // so an equal pair acts like type 1.
                if (_date1 == _date2)
                {
                    if (isExactTime1)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                    else
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                }
                // т.е. до даты
                else if (_date1 == DateTime.MinValue)
                {
                    // Only an end date is set; a whole end day is kept in full by using the next
                    // midnight as an exclusive bound.
                    if (_date2 != DateTime.MinValue && isExactTime2)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue <= _date2));
                    else
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2.AddDays(1)));
                }
                // и от даты
                else if (_date2 == DateTime.MinValue)
                {
                    if (_date1 != DateTime.MinValue && isExactTime1)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1));
                    else
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1));
                }
                else
                {
                    // If either bound carries a time, both bounds are used as given; otherwise the
                    // end day is widened to its next midnight, so whole days 1 to 4 match
                    // everything from day 1 00:00 to the end of day 4.
                    if (isExactTime1 || isExactTime2)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue <= _date2));
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date2.AddDays(1)));
                }
            }
            // между исключительно
            if (_type == 3)
            {
                if (_date1 == _date2)
                {
                    if (isExactTime1)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                    else
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                }
                // т.е. до
                if (_date1 == DateTime.MinValue)
                {
                    if (_date2 != DateTime.MinValue && isExactTime2)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2));
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue < _date2));
                }
                // то от
                if (_date2 == DateTime.MinValue)
                {
                    if ((_date1 != DateTime.MinValue) && isExactTime1)
                        return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue > _date1));

                    // With a whole start day, "after" means from the following midnight, so
                    // nothing on the start day itself matches.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1.AddDays(1)));
                }
                if (isExactTime1 || isExactTime2)
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue > _date1 && pp.DateValue < _date2));
                // For whole days both end days are excluded: days 1 and 4 match only values on
                // days 2 and 3.
                return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue >= _date1.AddDays(1) && pp.DateValue < _date2));
            }
            return list;
        }

        public string Render()
        {
            StringBuilder sb = new StringBuilder();

            // Element ids built here must stay equal to the keys Init reads, or posted values will
            // not be found.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}\">{1}</label></td>", _column, _caption, _fieldId, _classes));
            sb.Append(
                string.Format(CultureInfo.InvariantCulture,
                "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", _column, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(
                    string.Format(CultureInfo.InvariantCulture,
                    "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],
                        _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");
            // The first date box is hidden for "defined" and "undefined"; the second one is shown
            // only for the two "between" codes, 2 and 3.
            sb.Append(
                string.Format(CultureInfo.InvariantCulture,
                    "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" isdate=\"1\" type=\"text\" id=\"flt1{0}_{6}\" name=\"flt1{0}_{6}\" value=\"{1}\" /> <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}_{6}\" isdate=\"1\" name=\"flt2{0}_{6}\" value=\"{2}\" /></span></td></tr></table></div>",
                    _column, DateValue(_date1), DateValue(_date2), _type == 4 || _type == 5 ? "hidden" : "", _type <= 1 || _type == 4 || _type == 5 ? "hidden" : "",
                    ResourceHelper.GeneralResource("Filter", "And", "и"), _fieldId));

            return sb.ToString();
        }

        private static string DateValue(DateTime date)
        {
            // An unset date renders as an empty box rather than the MinValue year.
            if (date == DateTime.MinValue)
                return "";
            // Time is shown only when hour, minute or second is nonzero, giving dd.MM.yyyy HH:mm
            // or dd.MM.yyyy; both forms can be parsed back by the ru-RU parse in Init.
            if ((date.Hour > 0) || (date.Minute > 0) || (date.Second > 0))
                return date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public void Init(NameValueCollection req)
        {
            // ru-RU date order is day.month.year, which matches the format written by DateValue.
            CultureInfo ruRu = new CultureInfo("ru-RU");
            // Missing or empty keys leave the previous values alone; an unparsable date becomes
            // MinValue, and an unparsable type becomes 0.
            if (!string.IsNullOrEmpty(req["flt1" + _column + "_" + _fieldId.ToString()]))
                DateTime.TryParse(req["flt1" + _column + "_" + _fieldId.ToString()], ruRu.DateTimeFormat, DateTimeStyles.None, out _date1);
            if (!string.IsNullOrEmpty(req["flt2" + _column + "_" + _fieldId.ToString()]))
                DateTime.TryParse(req["flt2" + _column + "_" + _fieldId.ToString()], ruRu.DateTimeFormat, DateTimeStyles.None, out _date2);
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId.ToString()]))
                int.TryParse(req["ftt" + _column + "_" + _fieldId.ToString()], out _type);
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // The column string must contain an underscore, since indexing [1] throws
            // IndexOutOfRangeException otherwise; any further underscore-separated parts are
            // ignored.
            var fieldIdParts = str.Split('_');
            _column = fieldIdParts[0];
            int.TryParse(fieldIdParts[1], out _fieldId);
        }

        public override string ToString()
        {
            // Type 0 yields no query-string part at all, while a set type always writes all three
            // keys, even for empty dates.
            if (_type <= 0)
                return string.Empty;
            return string.Format("ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", _column, _type, _date1.ToDateString(), _date2.ToDateString(), _fieldId);
        }


        public string ToSQLString()
        {
            // Codes 4 and 5 compare the string value of the field node in the XML Data column with
            // empty and need no dates.
            if (_type == 4)
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            if (_type == 5)
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            // Unlike Filter, this conversion writes to the fields themselves and truncates to the
            // date, so Render and ToString called afterwards see the converted days.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
                _date2 = _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
            }
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return string.Empty;

            // Only the first date decides the unit; after the time-zone step above, .Date has
            // cleared the time, so then this is false and days are compared.
            var isExactTime = _date1.Hour > 0 || _date1.Minute > 0;
            // равно
            if (_type == 1)
            {
                if (_date1 == DateTime.MinValue) return string.Empty;
                // DATEDIFF in unit n (minutes) or dd (days) being 0 means the same minute or the
                // same day; style 103 in CONVERT reads day/month/year text.
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0",
                            _fieldId,
                            isExactTime ? "n" : "dd",
                            _date1.ToSqlDate());
            }
            // между включительно
            if (_type == 2)
            {
                if (_date1 == _date2)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0",
                            _fieldId, isExactTime ? "n" : "dd", _date1.ToSqlDate());
                // Only an end date: DATEDIFF from the stored value to the end date is positive
                // when the end is later, so >= 0 keeps values up to the end unit.
                if (_date1 == DateTime.MinValue)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) >= 0",
                            _fieldId, isExactTime ? "n" : "dd", _date2.ToSqlDate());
                if (_date2 == DateTime.MinValue)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) <= 0",
                            _fieldId, isExactTime ? "n" : "dd", _date1.ToSqlDate());
                // Placeholder {2} is the end date and {3} the start date, so the first DATEDIFF
                // requires the stored value at or after the start and the second requires it at or
                // before the end.
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND "
                                     + " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) <= 0 AND "
                                     + " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) >= 0",
                                     _fieldId, isExactTime ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
            }
            // между исключительно
            if (_type == 3)
            {
                if (_date1 == _date2)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0",
                            _fieldId, isExactTime ? "n" : "dd", _date1.ToSqlDate());
                // Strict > 0 and < 0 below exclude the boundary unit, so in days the whole end
                // days are left out.
                if (_date1 == DateTime.MinValue)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) > 0",
                            _fieldId, isExactTime ? "n" : "dd", _date2.ToSqlDate());
                if (_date2 == DateTime.MinValue)
                    return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND " +
                        " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) < 0",
                            _fieldId, isExactTime ? "n" : "dd", _date1.ToSqlDate());
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND "
                                     + " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) < 0 AND "
                                     + " DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) > 0",
                                     _fieldId, isExactTime ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
            }
            return string.Empty;
        }
    }
}
