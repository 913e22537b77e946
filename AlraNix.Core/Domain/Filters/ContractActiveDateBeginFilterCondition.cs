/*
 * Filters companies by the begin date of their active contract documents and renders the matching
 * filter controls. Init reads the operator and two dates from request values keyed "ftt", "flt1"
 * and "flt2" plus the column, and Render writes inputs with those same names, so a posted form
 * feeds back into Init. Filter turns the stored state into a LINQ predicate over CompanyDocuments,
 * ToSQLString turns it into a SQL Server condition on [t0].{column}, and ToString writes it back
 * as query-string pairs. Fields start as MinValue dates and operator 0, so Init must run before
 * the other methods for them to do anything.
 */
using AlraNix.Common.Filter;
using System;
using System.Text;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using System.Collections.Specialized;
using ExtentionMethods = AlraNix.Common.Helpers.ExtentionMethods;
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Filters
{
    public class ContractActiveDateBeginFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Suffix for every form field name and the column name in ToSQLString; Filter does not
        /// read it and always tests CompanyDocuments.DateBegin.
        /// </summary>
        private string _column;
        private readonly string _caption;
        private readonly bool _nullable;

        /// <summary>
        /// DateTime.MinValue marks an unset date in every method below; a single bound is allowed
        /// by leaving the other at MinValue.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// Operator code: 0 is none, and 1 to 3 are the entries of _types (option value = index +
        /// 1); Render and ToSQLString also handle 4 and 5.
        /// </summary>
        private int _type;
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"), ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно") };

        public string Column
        {
            get { return _column; }
            set{ _column = value; }
        }

        /// <summary>
        /// Needs both an operator and at least one date, e.g. _type 2 with only _date1 set is
        /// active, while _type 0 with both dates set is not.
        /// </summary>
        public bool Active { get { return _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue); } }

        /// <summary>
        /// The other constructors chain here with nullable false and empty classes.
        /// </summary>
        public ContractActiveDateBeginFilterCondition(string column, string caption, bool nullable, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _nullable = nullable;
        }

        public ContractActiveDateBeginFilterCondition(string column, string caption) : this(column, caption, false, "")
        {

        }

        public ContractActiveDateBeginFilterCondition(string column, string caption, string classes) : this(column, caption, false, classes)
        {

        }

        public ContractActiveDateBeginFilterCondition(string column, string caption, bool nullable) : this(column, caption, nullable, "")
        {

        }

        /// <summary>
        /// Both dates unset returns the query unchanged; otherwise the operator picks a predicate,
        /// and every predicate also requires IsActive to be true.
        /// </summary>
        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return list;
            }

            // Time of day is dropped so bounds fall on midnight, e.g. a parsed 10:30 on day D
            // becomes D 00:00; the branch tests below still compare the untruncated fields.
            DateTime date1 = new DateTime(_date1.Year, _date1.Month, _date1.Day);
            DateTime date2 = new DateTime(_date2.Year, _date2.Month, _date2.Day);

            switch (_type)
            {
                case 1:
                    if(_date1 == DateTime.MinValue)
                    {
                        return list;
                    }
                    // Half-open window [D, D+1 day) matches any time on day D.
                    return list.Where(t => t.CompanyDocuments.Any(cd =>cd.IsActive!=null && cd.IsActive.Value && cd.DateBegin >= date1 && cd.DateBegin < date1.AddDays(1)));
                case 2:
                    // Equal dates collapse to the single-day window whatever the operator.
                    if (_date1 == _date2)
                    {
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin >= date1 && cd.DateBegin < date1.AddDays(1)));
                    }
                    else if(_date1 == DateTime.MinValue)
                    {
                        // Only an upper bound: everything before midnight after date2, so date2's
                        // whole day is included.
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin < date2.AddDays(1)));
                    }
                    else if (_date2 == DateTime.MinValue)
                    {
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin >= date1));
                    }
                    // Inclusive range [date1, date2 + 1 day): from D1 00:00 up to the end of D2.
                    return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin >= date1 && cd.DateBegin < date2.AddDays(1)));
                case 3:
                    if (_date1 == _date2)
                    {
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin >= date1 && cd.DateBegin < date1.AddDays(1)));
                    }
                    else if (_date1 == DateTime.MinValue)
                    {
                        // Exclusive upper bound stops at date2 midnight, so date2's day is left
                        // out.
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin < date2));
                    }
                    else if (_date2 == DateTime.MinValue)
                    {
                        return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin > date1));
                    }
                    // Both end days are excluded: with D1 and D1+3 days, only documents on D1+1
                    // and D1+2 match.
                    return list.Where(t => t.CompanyDocuments.Any(cd => cd.IsActive != null && cd.IsActive.Value && cd.DateBegin >= date1.AddDays(1) && cd.DateBegin < date2));
                // Any other code, including 0, 4 and 5, leaves the query unfiltered.
                default:
                    return list;
            }
        }

        public string Render()
        {
            StringBuilder builder = new StringBuilder();
            // Invariant culture keeps the formatted option values and attributes independent of
            // the thread culture.
            CultureInfo others = System.Globalization.CultureInfo.InvariantCulture; 

            // {0} ties the label to the flt1 input, {2} adds the base class's extra classes; the
            // [?] link shows and hides the #datebeginhint popup through jQuery handlers.
            builder.Append(string.Format(others, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#datebeginhint').show();\" onmouseout=\"$('#datebeginhint').hide();\" onclick=\"return false;\">[?]</a></label>", _column, _caption, _classes));
            builder.Append("<div class=\"popupwrapper3 indent20 hidden\" id=\"datebeginhint\">")
                .Append("<div class=\"popup\">")
                .Append("<div class=\"details\">");
            builder.Append("<span>").Append(ResourceHelper.GeneralResource("Filter.ContractDateBegin")).Append("</span>");
            builder.Append("</div></div></div></td>");

            // Option value 0 lets the user clear the operator; Init then stores 0 and Filter
            // returns the list as is.
            builder.Append(string.Format(others, "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\">" +
                "<option value=\"0\" />", _column));

            for (var i = 0; i < _types.Length; i++)
            {
                // Re-selects the current operator so a re-rendered form keeps the user's choice.
                builder.Append(string.Format(others,"<option value=\"{0}\" {2}>{1}</option>",(i + 1), _types[i],(_type == (i + 1) ? " selected" : "")));
            }
            builder.Append("</select></td>");

            // The first input is hidden for types 4 and 5; the second date's span is hidden unless
            // the type is 2 or 3, so only the between-operators show two dates. value gets the
            // display form, the date attribute the invariant form.
            builder.Append(string.Format(others, "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" isdate=\"1\" date=\"{6}\" /> <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" isdate=\"1\" date=\"{7}\"/></span></td></tr></table></div>", _column, DateValue(_date1), DateValue(_date2), (_type == 4 || _type == 5 ? "hidden" : ""), (_type <= 1 || _type == 4 || _type == 5 ? "hidden" : ""), ResourceHelper.GeneralResource("Filter", "And", "и"), InvariantFormat(_date1), InvariantFormat(_date2)));

            return builder.ToString();
        }

        /// <summary>
        /// Unset dates render as an empty box; others go through EndOfDay before ToDateString.
        /// </summary>
        static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "";
            }
            return date.EndOfDay().ToDateString();
        }

        /// <summary>
        /// Empty for unset, otherwise the helper's invariant form for the date attribute.
        /// </summary>
        static string InvariantFormat(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "";
            }
            return date.ToDateStringInvariant();
        }

        /// <summary>
        /// Dates parse with the ru-RU format, so day-month order follows that culture. A failed
        /// TryParse writes MinValue into the field, which is the unset marker, and a failed
        /// int.TryParse writes 0. Missing or empty keys leave the current value untouched.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            CultureInfo culture = new CultureInfo("ru-RU");

            if (!string.IsNullOrEmpty(req["flt1" + _column]))
            {
                DateTime.TryParse(req["flt1" + _column], culture.DateTimeFormat, DateTimeStyles.None, out _date1);
            }
            if (!string.IsNullOrEmpty(req["flt2" + _column]))
            {
                DateTime.TryParse(req["flt2" + _column], culture.DateTimeFormat, DateTimeStyles.None, out _date2);
            }

            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// No operator gives an empty string; otherwise the pairs use the same keys Init reads, so
        /// the output can be parsed back.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }

            DateTime date1 = _date1;
            DateTime date2 = _date2;

            return $"ftt{_column}={_type}&flt1{_column}={date1.ToDateString()}&flt2{_column}={date2.ToDateString()}";
        }

        /// <summary>
        /// Builds T-SQL over [t0].{_column}. DATEDIFF with unit "n" counts minutes from the column
        /// to the constant, so "&lt;= 0" means column &gt;= constant and "&gt; 0" means column &lt;
        /// constant; CONVERT style 103 reads the constant as day/month/year.
        /// </summary>
        public string ToSQLString()
        {
            // Null checks come before the date tests so types 4 and 5 work with no dates entered.
            if (_type == 4)
            {
                return $"[t0].{_column} IS NOT NULL";
            }

            if (_type == 5)
            {
                return $"[t0].{_column} IS NULL";
            }

            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return string.Empty;
            }

            // A date counts as having a time when hour or minute is non-zero; seconds are not
            // checked, so 00:00:30 counts as no time.
            bool timeSpecified1 = _date1.Hour > 0 || _date1.Minute > 0;
            bool timeSpecified2 = _date2.Hour > 0 || _date2.Minute > 0;

            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Empty;
                    }
                    if (!timeSpecified1)
                    {
                        // No time: column in [D, D+1 day). With a time: exact minute match.
                        return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.AddDays(1).ToSqlDate()}',103)) > 0";
                    }
                    else
                    {
                        return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) = 0";
                    }
                case 2:
                    if (_date1 == _date2)
                    {
                        if (!timeSpecified1)
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.AddDays(1).ToSqlDate()}',103)) > 0";
                        }
                        else
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) = 0";
                        }
                    }
                    else if (_date1 == DateTime.MinValue)
                    {
                        if (timeSpecified2)
                        {
                            // With a time the bound is column <= date2 to the minute; without one,
                            // column < date2 + 1 day covers the whole day.
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.ToSqlDate()}',103)) >= 0";
                        }
                        else
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.AddDays(1).ToSqlDate()}',103)) > 0";
                        }
                    }
                    else if (_date2 == DateTime.MinValue)
                    {
                        // Lower bound only: column >= date1.
                        return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0";
                    }
                    else
                    {
                        // Any given time switches both bounds to minute precision: date1 <= column
                        // <= date2.
                        if (timeSpecified1 | timeSpecified2)
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.ToSqlDate()}',103)) >= 0";
                        }
                        else
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.AddDays(1).ToSqlDate()}',103)) > 0";
                        }
                    }
                case 3:
                    if (_date1 == _date2)
                    {
                        if (timeSpecified1)
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) = 0";
                        }
                        else
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.AddDays(1).ToSqlDate()}',103)) > 0";
                        }
                    }
                    else if (_date1 == DateTime.MinValue)
                    {
                        // Exclusive upper bound: column < date2.
                        return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.ToSqlDate()}',103)) > 0";
                    }
                    else if (_date2 == DateTime.MinValue)
                    {
                        // Exclusive lower bound: column > date1.
                        return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) < 0";
                    }
                    else
                    {
                        if (timeSpecified1 | timeSpecified2)
                        {
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.ToSqlDate()}',103)) < 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.ToSqlDate()}',103)) > 0";
                        }
                        else
                        {
                            // No times: column in [date1 + 1 day, date2), so neither end day
                            // matches.
                            return $"DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date1.AddDays(1).ToSqlDate()}',103)) <= 0 AND DATEDIFF({"n"},[t0].{_column},CONVERT(datetime,'{_date2.ToSqlDate()}',103)) > 0";
                        }
                    }
                // Unknown operator codes produce no condition.
                default: return string.Empty;
            }
        }

    }
}
