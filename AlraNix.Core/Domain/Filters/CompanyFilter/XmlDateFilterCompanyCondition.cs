/*
 * Filters companies by a date held in a per-company attribute identified by a numeric field id. It
 * offers five conditions: equal, between inclusive, between exclusive, defined and undefined. Init
 * reads the condition code and up to two dates from request values, Render writes HTML controls
 * with the same names, and ToString serialises the state into the same keys. Filter turns the
 * state into a LINQ query through the data context function uf_GetDateCompanyAttribute, and
 * ToSQLString builds a comparable SQL predicate over an XML Data column. Dates are entered in the
 * user's time zone and converted to the server's local zone before any comparison.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    /// <summary>
    /// Класс фильтра по дате
    /// </summary>
    public class XmlDateFilterCompanyCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="column"></param>
        /// <param name="caption"></param>
        /// <param name="userTimeZoneInfo"></param>
        /// <param name="classes"></param>
        public XmlDateFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes) : base(classes)
        {
            // _column first gets the whole argument, but ParseInitialData then splits it and keeps
            // only the part before the first underscore.
            _column = column;
            _caption = caption;
            ParseInitialData(column);
            _userTimeZoneInfo = userTimeZoneInfo;
            _dc = dc;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="column"></param>
        /// <param name="caption"></param>
        /// <param name="userTimeZoneInfo"></param>
        public XmlDateFilterCompanyCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) : this(dc, column, caption, userTimeZoneInfo, "") { }

        /// <summary>
        /// Колонка таблицы на которую действует фильтр
        /// </summary>
        public string Column { get { return _column; } set { _column = value; } }

        /// <summary>
        /// Спписок типов фильтров
        /// </summary>
        readonly string[] _types = {
                                       ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                       ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
                                       ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
                                       ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                       ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                   };

        /// <summary>
        /// Prefix used in input names and request keys; after construction it holds only the
        /// segment before the first underscore of the constructor's column argument.
        /// </summary>
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Condition code: 0 means none, and 1 to 5 follow the entries of _types in order (1 equal,
        /// 2 between inclusive, 3 between exclusive, 4 defined, 5 undefined).
        /// </summary>
        private int _type;
        /// <summary>
        /// Taken from the segment after the underscore; it is the attribute id passed to the
        /// database and also part of every input name.
        /// </summary>
        private int _fieldId;
        private readonly TimeZoneInfo _userTimeZoneInfo;
        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Активен ли фильтр
        /// </summary>
        public bool Active
        { get { return _type == 4 || _type == 5 || (_type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue)); } }

        /// <summary>
        /// DateTime.MinValue marks an empty bound, both here and wherever the dates are tested.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// Builds one filter row: a label, a select whose blank first option has value 0 and whose
        /// other options carry values 1 to 5, and two date inputs whose names Init reads back after
        /// a post.
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            // The label targets the first date input through its id, flt1 plus column, underscore
            // and field id.
            sb.Append(String.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {3}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt1{0}_{2}"">{1}</label></td>",
                                    _column, _caption, _fieldId, _classes));
            sb.Append(String.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype fttdate"" id=""ftt{0}_{1}"" name=""ftt{0}_{1}""><option value=""0"" />", _column, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                // The option value is the index plus one, so it matches the _type codes, and the
                // current type is marked selected.
                sb.Append(String.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", (i + 1), _types[i], _type == i + 1 ? " selected" : ""));
            }

            sb.Append("</select></td>");
            // Both date inputs are hidden for types 4 and 5, which need no date; the second date
            // and its 'and' label are also hidden for types 0 and 1, which use one date at most.
            sb.Append(String.Format(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><input class=""form-control datePicker date fltdate {3}"" isdate=""1"" type=""text"" id=""flt1{0}_{6}"" name=""flt1{0}_{6}"" value=""{1}"" /> <span class=""date2 {4}""> {5} <input class=""datePicker date"" type=""text"" id=""flt2{0}_{6}"" isdate=""1"" name=""flt2{0}_{6}"" value=""{2}"" /></span></td></tr></table></div>",
                                _column, DateValue(_date1), DateValue(_date2), _type == 4 || _type == 5 ? "hidden" : "", _type <= 1 || _type == 4 || _type == 5 ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"), _fieldId));
            return sb.ToString();
        }

        /// <summary>
        /// Фильтр
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // These locals shadow the fields, so every lambda below captures the copies rather
            // than the fields.
            var _date1 = this._date1;
            var _date2 = this._date2;
            // Type 4 keeps companies whose function result differs from 1900-01-01, and type 5
            // keeps those equal to it. Neither uses the dates.
            if (_type == 4)
            {
                return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) != new DateTime(1900, 1, 1) );
            }
            if (_type == 5)
            {
                return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) == new DateTime(1900, 1, 1));
            }

            // With no bound at all, types 1 to 3 leave the list unchanged even though a type is
            // chosen.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return list;
            }

            // A bound with a nonzero hour or minute is matched to the minute; a bound at midnight
            // stands for a whole day. Seconds are not checked here, unlike DateValue.
            var firstTime = _date1.Hour > 0 || _date1.Minute > 0;
            var secondTime = _date2.Hour > 0 || _date2.Minute > 0;

            // Only local copies are converted, so the fields keep the user's dates, and an empty
            // date stays empty. The time flags are taken before conversion because a shift can
            // give a date-only value a nonzero hour.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : FormatHelper.ConvertToTimeZone(_date1, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : FormatHelper.ConvertToTimeZone(_date2, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }

            switch (_type)
            {
                case 1:
                    if(_date1 == DateTime.MinValue)
                    {
                        return list;
                    }
                    // With a time the match is exact; without one the range from D 00:00 up to,
                    // but not including, D+1 00:00 covers every time on day D.
                    if (firstTime)
                    {
                        return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) == _date1);
                    }
                    // The projection computes the attribute once per row, so both range
                    // comparisons use the same value.
                    return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id,_fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.company);

                case 2:
                    // Equal bounds use the same single-day or exact test as type 1.
                    if (_date1 == _date2)
                    {
                        if (firstTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) == _date1);
                        }
                        return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.company);
                    }
                    // Open start: with a time, values up to and including the end; without one,
                    // values before the next midnight, so the whole end day counts.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (secondTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) <= _date2);
                        }
                        return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) < _date2.AddDays(1));
                    }
                    // Open end: both branches keep every value at or after the start.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (firstTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) >= _date1);
                        }
                        return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) >= _date1);
                    }
                    // If either bound has a time, both bounds are compared exactly. Otherwise the
                    // end moves to the next midnight: start day 3 and end day 5 keep values from
                    // day 3 00:00 up to, but not including, day 6 00:00.
                    if (firstTime || secondTime)
                    {
                        return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute <= _date2).Select(x => x.company);
                    }
                    return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date2.AddDays(1)).Select(x => x.company);

                case 3:
                    // Equal bounds fall back to the inclusive single-day or exact test.
                    if (_date1 == _date2)
                    {
                        if (firstTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) == _date1);
                        }
                        return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1 && x.attribute < _date1.AddDays(1)).Select(x => x.company);
                    }
                    // Open start: values strictly before the end, with or without a time.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (secondTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) < _date2);
                        }
                        return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) < _date2);
                    }
                    // Open end: with a time, values strictly after it; without one, the whole
                    // start day is skipped by starting at the next midnight.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (firstTime)
                        {
                            return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) > _date1);
                        }
                        return list.Where(l => _dc.uf_GetDateCompanyAttribute(l.Id, _fieldId) >= _date1.AddDays(1));
                    }
                    // With a time on either bound, both limits are strict.
                    if (firstTime || secondTime)
                    {
                        return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute > _date1 && x.attribute < _date2).Select(x => x.company);
                    }

                    // Date-only bounds exclude both whole days: start day 1 and end day 4 keep
                    // values from day 2 00:00 up to, but not including, day 4 00:00, which is days
                    // 2 and 3.
                    return list.Select(x => new { company = x, attribute = _dc.uf_GetDateCompanyAttribute(x.Id, _fieldId) }).Where(x => x.attribute >= _date1.AddDays(1) && x.attribute < _date2).Select(x => x.company);
            }

            // Type 0 and any unknown code leave the list unchanged.
            return list;
        }

        /// <summary>
        /// Formats a bound for an input value. MinValue gives an empty string. A nonzero hour,
        /// minute or second adds the time, so 14:30 gives "dd.MM.yyyy 14:30"; otherwise only the
        /// date is shown.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date <= DateTime.MinValue)
                return "";
            return date.Hour > 0 || date.Minute > 0 || date.Second > 0
                       ? date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                       : date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the three values that Render names by column and field id, parsing dates with
        /// Russian day-month-year rules. A missing key keeps the previous value. Text that fails to
        /// parse sets the bound to MinValue, because TryParse writes the default to its out
        /// argument, and a non-numeric type becomes 0, which makes Active false.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            var ci = new CultureInfo("ru-RU");
            if (!String.IsNullOrEmpty(req["flt1" + _column + "_" + _fieldId.ToString()]))
            {
                DateTime.TryParse(req["flt1" + _column + "_" + _fieldId.ToString()], ci.DateTimeFormat, DateTimeStyles.None,
                                  out _date1);
            }

            if (!String.IsNullOrEmpty(req["flt2" + _column + "_" + _fieldId.ToString()]))
            {
                DateTime.TryParse(req["flt2" + _column + "_" + _fieldId.ToString()], ci.DateTimeFormat, DateTimeStyles.None,
                                  out _date2);
            }
            if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId.ToString()]))
            {
                int.TryParse(req["ftt" + _column + "_" + _fieldId.ToString()], out _type);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Expects the argument as prefix_fieldId, so "Date_12" gives _column "Date" and _fieldId
        /// 12. The string needs at least one underscore for elements[1] to exist. Only the second
        /// segment is parsed, and a non-numeric one leaves _fieldId at 0.
        /// </summary>
        private void ParseInitialData(string str)
        {
            var elements = str.Split('_');
            _column = elements[0];
            int.TryParse(elements[1], out _fieldId);
        }

        public override string ToString()
        {
            // Returns nothing when no condition is chosen; otherwise it uses the keys Init reads,
            // so the string can be posted back to restore the filter.
            if (_type <= 0) return string.Empty;
            return string.Format("ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", _column, _type, FormatHelper.ToDateString(_date1),
                                 FormatHelper.ToDateString(_date2), _fieldId);
        }

        /// <summary>
        /// Expresses the conditions as SQL text over the XML Data column. The field's text is read
        /// by id, converted with style 103 (dd/mm/yyyy) and compared with DATEDIFF in minutes ('n')
        /// or days ('dd'), and each date test also requires the text to be nonempty.
        /// </summary>
        public string ToSQLString()
        {
            switch (_type)
            {
                case 4:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
                
                case 5:
                    return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }
            // Unlike Filter, this writes the converted values back to the fields and cuts them to
            // midnight with .Date. After a conversion firstTime is therefore false, and the
            // comparison is by day.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = FormatHelper.ConvertToTimeZone(_date1, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
                _date2 = FormatHelper.ConvertToTimeZone(_date2, _userTimeZoneInfo.Id, TimeZoneInfo.Local.Id).Date;
            }
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return string.Empty;
            }

            // Only the first bound picks the DATEDIFF unit, and that unit applies to both bounds.
            var firstTime = _date1.Hour > 0 || _date1.Minute > 0;
            switch (_type)
            {
                case 1:                    
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Empty;
                    }
                    // DATEDIFF(unit, stored, given) is positive when the given date is later, and
                    // zero means the same minute or day.
                    return String.Format(
                        "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId,
                        firstTime ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                case 2:
                    if (_date1 == _date2)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date1));
                    }
                    // Open start: DATEDIFF(stored, end) >= 0 keeps stored values up to the end;
                    // for example, stored day 5 and end day 7 give 2.
                    if (_date1 == DateTime.MinValue)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) >= 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date2));
                    }
                    // Open end: DATEDIFF(stored, start) <= 0 keeps values on or after the start.
                    if (_date2 == DateTime.MinValue)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) <= 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date1));
                    }
                    // Here {3} is the start, tested with <= 0, and {2} is the end, tested with >=
                    // 0.
                    return String.Format(
                        "CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) <= 0 AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) >= 0", _fieldId,
                        firstTime ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                case 3:
                    if (_date1 == _date2)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) = 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date1));
                    }
                    // A result > 0 keeps only values strictly before the end.
                    if (_date1 == DateTime.MinValue)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{2}',103)) > 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date2));
                    }
                    // A result < 0 keeps only values strictly after the start.
                    if (_date2 == DateTime.MinValue)
                    {
                        return String.Format(
                            "CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{2}',103)) < 0", _fieldId, firstTime ? "n" : "dd",
                            FormatHelper.ToSqlDate(_date1));
                    }
                    // Both tests are strict, so with day units the start and end days themselves
                    // are excluded.
                    return String.Format(
                        "CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) != '' AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) < 0 AND  DATEDIFF({1},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{2}',103)) > 0", _fieldId,
                        firstTime ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
            }
            // Type 0 and any unknown code give no predicate.
            return string.Empty;
        }
    }
}
