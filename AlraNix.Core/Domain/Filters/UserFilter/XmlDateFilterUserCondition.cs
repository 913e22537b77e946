/*
 * Filters users by a date stored in one field of their XML attribute data, driven by a web filter
 * form. The constructor splits a column key of the form "name_id" into a column name and a numeric
 * field id, and these two parts make up the names of the three form inputs. Init reads the
 * condition type and up to two dates from posted values, Render writes them back as HTML inputs,
 * and ToString turns them into a query string. Either Filter, as a LINQ query over a database
 * function, or ToSQLString, as SQL text over the Data XML column, applies the condition. Type
 * codes are 1 equal, 2 between inclusive, 3 between exclusive, 4 set and 5 not set, with 0 meaning
 * no condition.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.UserFilter
{
    /// <summary>
    /// Проверка по дате из xml поля
    /// </summary>
    public class XmlDateFilterUserCondition : BaseFilterCondition, IFilterCondition<User>
    {
        /// <summary>
        /// Поле
        /// </summary>
        private string _column;
        /// <summary>
        /// After construction this holds only the name part, because ParseInitialData replaces the
        /// full key with the text before the first '_'.
        /// </summary>
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
        /// <summary>
        /// Types 1 to 3 are active only when at least one date was parsed. A type of 0 or below is
        /// never active.
        /// </summary>
        public bool Active
        {
            // Set and not set (4 and 5) count as active without a date, because
            // they ignore the dates.
            get { return _type == 4 || _type == 5 || (_type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue)); }
        }

        private readonly string _caption;
        /// <summary>
        /// Дата или дата1 (для интервала)
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        /// <summary>
        /// Дата2 (для интервала)
        /// </summary>
        private DateTime _date2 = DateTime.MinValue;
        
        /// <summary>
        /// Stays 0 until Init reads a parsable ftt value. Render marks the option whose value
        /// equals it as selected.
        /// </summary>
        private int _type;
        /// <summary>
        /// Comes from the text after the first '_' of the column key, and is 0 if that text is not
        /// a number. It selects the field in the database function call and in the XPath of
        /// ToSQLString, and it suffixes every input name.
        /// </summary>
        private int _fieldId;
        
        /// <summary>
        /// Zone in which the user typed the dates. When it differs from the server's local zone,
        /// Filter and ToSQLString convert the dates to local time before comparing. When it is
        /// null, no conversion happens.
        /// </summary>
        private readonly TimeZoneInfo _userTimeZoneInfo;

        /// <summary>
        /// Labels for option values 1 to 5 in this order, so array index plus one is the type code.
        /// Reordering the array changes what each posted code means.
        /// </summary>
        private readonly string[] _types = new[]{ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
            ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};

        /// <summary>
        /// Filter calls this context's uf_GetDateUserAttribute inside every query it builds.
        /// </summary>
        private readonly AlraNixDataContext _dc;
        /// <summary>
        /// The key must contain '_', because ParseInitialData reads the second part by index.
        /// </summary>
        public XmlDateFilterUserCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        /// <summary>
        /// Uses no extra CSS classes. Caption and time zone arrive here in the opposite order to
        /// the main constructor.
        /// </summary>
        public XmlDateFilterUserCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) : this(dc, column, caption, userTimeZoneInfo, "")
        {
        }

        /// <summary>
        /// Types 4 and 5 ignore the dates, and types 1 to 3 with no date return the list unchanged.
        /// A date without a time stands for its whole day. For type 2 from the 10th to the 12th,
        /// matching values run from the 10th at midnight up to, but not including, the 13th at
        /// midnight.
        /// </summary>
        public IQueryable<User> Filter(IQueryable<User> list)
        {
            if (_type == 4)
            {
                // The fixed date built here is treated as no value, so "set" means any other date.
                return list.Where(l => _dc.uf_GetDateUserAttribute(l.Id, _fieldId) != new DateTime(1900, 1, 1));
            }
            if (_type == 5)
            {
                return list.Where(l => _dc.uf_GetDateUserAttribute(l.Id, _fieldId) == new DateTime(1900, 1, 1));
            }
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return list;
            // A date carries a time when its hour or minute is non-zero, so seconds are ignored.
            // These flags are computed before the zone conversion, so a date typed at midnight
            // stays a whole-day match even if conversion shifts its hour.
            bool useTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            bool useTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            // Zone ids are compared case-insensitively. The converted values are written back into
            // _date1 and _date2, so any later Render or ToString shows the converted dates.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : FormatHelper.ConvertToTimeZone(_date1, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : FormatHelper.ConvertToTimeZone(_date2, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue)
                        return list;
                    if (useTime1)
                        return list.Where(l => _dc.uf_GetDateUserAttribute(l.Id, _fieldId) == _date1);
                    // The projection fetches the attribute once per user, and both bounds compare
                    // that same value within the range from date1 up to date1 plus one day.
                    return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.user);
                case 2:
                    // Equal bounds behave like type 1.
                    if (_date1 == _date2)
                    {
                        if (useTime1)
                            return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) == _date1);
                        return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.user);
                    }
                    // With only an upper bound, a bound with a time is inclusive at that moment;
                    // otherwise the whole last day counts.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (useTime2)
                            return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) <= _date2);
                        return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) < _date2.AddDays(1));
                    }
                    // With only a lower bound, the comparison is inclusive in both branches.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (useTime1)
                            return list.Where(l => _dc.uf_GetDateUserAttribute(l.Id, _fieldId) >= _date1);
                        return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) >= _date1);
                    }
                    // When either bound has a time, both bounds are compared exactly and
                    // inclusively. Otherwise the end stretches to the close of the last day.
                    if (useTime1 | useTime2)
                        return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute <= _date2).Select(x => x.user);
                    return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date2.AddDays(1)).Select(x => x.user);
                case 3:
                    // Even in type 3, equal bounds still match a single day or moment inclusively.
                    if (_date1 == _date2)
                    {
                        if (useTime1)
                            return list.Where(l => _dc.uf_GetDateUserAttribute(l.Id, _fieldId) == _date1);
                        return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.user);
                    }
                    // Open-ended bounds are strict here: values strictly before date2, or strictly
                    // after date1.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (useTime2)
                            return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) < _date2);
                        return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) < _date2);
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        if (useTime1)
                            return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) > _date1);
                        return list.Where(l =>  _dc.uf_GetDateUserAttribute(l.Id, _fieldId) > _date1);
                    }
                    if (useTime1 | useTime2)
                        return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute > _date1 && x.attribute < _date2).Select(x => x.user);
                    // Exclusive whole days skip both end days. From the 10th to the 12th only
                    // values on the 11th match, and two adjacent days give an empty result.
                    return list.Select(x => new { user = x, attribute = _dc.uf_GetDateUserAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1.AddDays(1) && x.attribute < _date2).Select(x => x.user);
            }
            // Any other type code leaves the query unchanged.
            return list;
        }

        /// <summary>
        /// The input names match the keys Init reads, so posting the rendered form restores this
        /// state.
        /// </summary>
        public string Render()
        {
            var rslt = new StringBuilder();
            rslt.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}\">{1}</label></td>", _column, _caption, _fieldId, _classes));
            // Option 0 is the empty choice, meaning no condition.
            rslt.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", _column, _fieldId));
            for (int pos = 0; pos < _types.Length; pos++)
            {
                rslt.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", pos + 1, _types[pos], _type == pos + 1 ? " selected" : ""));
            }
            rslt.Append("</select></td>");
            // The first date box is hidden for set and not set. The second box, with its "and"
            // label, is also hidden for no type and for equal, so among the listed types it shows
            // only for 2 and 3.
            rslt.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" isdate=\"1\" type=\"text\" id=\"flt1{0}_{6}\" name=\"flt1{0}_{6}\" value=\"{1}\" /> <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}_{6}\" isdate=\"1\" name=\"flt2{0}_{6}\" value=\"{2}\" /></span></td></tr></table></div>",
            _column,
            DateValue(_date1),
            DateValue(_date2),
            (_type == 4 || _type == 5) ? "hidden" : "",
            (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "",
            ResourceHelper.GeneralResource("Filter", "And", "и"),
            _fieldId));
            return rslt.ToString();
        }

        /// <summary>
        /// An unset date renders as empty text. A value with any hour, minute or second shows hours
        /// and minutes, in day.month.year order to match the ru-RU parse in Init.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
                return "";
            if (date.Hour > 0 || date.Minute > 0 || date.Second > 0)
                return date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public void Init(NameValueCollection req)
        {
            // Parses with the Russian day-first format. A failed parse sets the date to
            // DateTime.MinValue, which the other methods treat as unset. An absent or empty input
            // keeps the current value.
            var ruRu = new CultureInfo("ru-RU");
            if (!string.IsNullOrEmpty(req["flt1" + _column + "_" + _fieldId]))
            {
                DateTime.TryParse(req["flt1" + _column + "_" + _fieldId], ruRu.DateTimeFormat, DateTimeStyles.None, out _date1);
            }
            if (!string.IsNullOrEmpty(req["flt2" + _column + "_" + _fieldId]))
            {
                DateTime.TryParse(req["flt2" + _column + "_" + _fieldId], ruRu.DateTimeFormat, DateTimeStyles.None, out _date2);
            }
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
            {
                // An unparsable type sets _type to 0, which turns the condition off.
                int.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
            }
        }
        public string GroupName { get; set; }

        /// <summary>
        /// Splits on every '_' but uses only the first two parts. "name_12" gives column "name" and
        /// id 12, and a key with no '_' makes strs[1] throw.
        /// </summary>
        private void ParseInitialData(string str)
        {

            string[] strs = str.Split('_');
            _column = strs[0];
            int.TryParse(strs[1], out _fieldId);
        }

        /// <summary>
        /// Produces query-string pairs whose keys are the ones Init reads, so the result can be
        /// read back. Types of 0 or below give an empty string.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
                return string.Empty;
            return string.Format("ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", _column, _type, _date1.ToDateString(), _date2.ToDateString(), _fieldId);
        }

        /// <summary>
        /// Builds SQL text rather than a LINQ query. The field text is read by XPath, must be
        /// non-empty, is converted with style 103 (day first) and is compared with DATEDIFF. The
        /// unit is minutes when date1 has a time and days otherwise. DATEDIFF(unit, value, bound)
        /// &gt;= 0 means the value is at or before the bound.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 4)
            {
                // Set and not set test whether the field text is empty, not a fixed date as Filter
                // does.
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            }
            if (_type == 5)
            {
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }
            // After conversion the time is cut off with .Date, so useTime1 below is false and
            // comparisons use days whenever the zones differ.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : FormatHelper.ConvertToTimeZone(_date1, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
                _date2 = _date2 == DateTime.MinValue ? _date2 : FormatHelper.ConvertToTimeZone(_date2, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
            }
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return string.Empty;
            // Only date1's time chooses the unit. In the upper-bound-only branches date1 is
            // MinValue, so the unit there is always days.
            bool useTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue)
                        return string.Empty;
                    // A DATEDIFF of zero means the same day, or the same minute when a time was
                    // given.
                    return
                        string.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId, useTime1 ? "n" : "dd", _date1.ToSqlDate());
                case 2:
                    if (_date1 == _date2)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId, useTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) >= 0", _fieldId, useTime1 ? "n" : "dd", _date2.ToSqlDate());
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) <= 0", _fieldId, useTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Both bounds are inclusive here. DATEDIFF to date1 <= 0 puts the value on or
                    // after date1, and DATEDIFF to date2 >= 0 puts it on or before date2.
                    // Placeholder {2} is date2 and {3} is date1.
                    return
                        string.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) <= 0 AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) >= 0", _fieldId, useTime1 ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
                case 3:
                    if (_date1 == _date2)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId, useTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) > 0", _fieldId, useTime1 ? "n" : "dd", _date2.ToSqlDate());
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return
                            string.Format(
                                "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) < 0", _fieldId, useTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Same shape with strict comparisons. With day units, the 10th to the 12th
                    // matches only values on the 11th.
                    return
                        string.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) < 0 AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) > 0", _fieldId, useTime1 ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
            }
            // Any other type code adds no predicate.
            return string.Empty;
        }
    }
}
