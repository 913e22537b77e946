/*
 * Filters tasks by the dates of their expenses. Init reads a mode and up to two dates from request
 * values, and Render writes the matching HTML controls so that a submitted form restores that
 * state. Filter keeps tasks that have at least one matching expense, and FilterExpenses applies
 * the same test to the expenses themselves. ToSQLString and ExpansesToSqlString emit equivalent
 * T-SQL text. All of them read the shared fields _type, _date1 and _date2, so Init must run first
 * for a request's values to apply; DateTime.MinValue marks a date that was not entered.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq;
using System.Text;

namespace AlraNix.Domain.Filters
{
    public class TaskExpensesDateFilterCondition : BaseFilterCondition, IFilterCondition<Models.Task>
    {
        private string _column;
        private readonly string _caption;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
        public bool Active
        {
            // Setting a mode is not enough: at least one date must also be set, so modes 4 and 5
            // with no dates report inactive even though Filter still applies them.
            get { return _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue); }
        }

        /// <summary>
        /// MinValue means the bound was not entered; every filter method tests against it before
        /// comparing, and a single missing bound turns a range into an open-ended one.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// 0 means no mode, 1 equal, 2 between inclusive, 3 between exclusive, 4 has any expense, 5
        /// has none; these numbers are the option values Render writes.
        /// </summary>
        private int _type;

        /// <summary>
        /// Captions in mode order: entry i is offered with option value i + 1, so reordering them
        /// changes what each stored _type means.
        /// </summary>
        readonly string[] _types = {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "BetweenInc", "между, включительно"),
             ResourceHelper.GeneralResource("Filter", "BetweenExc", "между, исключительно"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
            };

        /// <summary>
        /// column becomes the suffix of the ftt, flt1 and flt2 request keys and of the HTML ids, so
        /// two conditions on one page need different columns.
        /// </summary>
        public TaskExpensesDateFilterCondition(string column, string caption, string classes)
            :base(classes)
        {
            _column = column;
            _caption = caption;
        }

        public TaskExpensesDateFilterCondition(string column, string caption)
            : this(column, caption, "")
        {
        }


        /// <summary>
        /// For modes 1 to 3, tasks with no expenses never match. A mode or date combination that
        /// yields no usable condition returns the query unchanged.
        /// </summary>
        public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
        {
            // Modes 4 and 5 are tested before the empty-date return, so they filter even when no
            // date was entered.
            if (_type == 4)
                return list.Where(t => t.TaskExpenses.Any(tl => 1 == 1));
            if (_type == 5)
                return list.Where(t => !t.TaskExpenses.Any());

            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return list;

            // Midnight counts as date-only: only hour and minute are checked, so a value at
            // 00:00:30 still compares by day.
            var isTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            switch (_type)
            {
                case 1:
                    // Equality needs the first date; with only the second date entered, the query
                    // is returned unfiltered.
                    if (_date1 == DateTime.MinValue) return list;
                    return !isTime1
                               ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date == _date1.Date))
                               : list.Where(t => t.TaskExpenses.Any(tl => tl.Date == _date1));
                case 2:
                    // Equal bounds collapse to a single-date match. This is reached only when both
                    // bounds are set, because the case where both are MinValue returned earlier.
                    if (_date1 == _date2)
                    {
                        return !isTime1
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date == _date1.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date == _date1));
                    }
                    // With no lower bound the range is open below and uses the second date's time
                    // flag; the next branch mirrors this for a missing upper bound.
                    if (_date1 == DateTime.MinValue)
                    {
                        return !isTime2
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date <= _date2.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date <= _date2));
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return !isTime1
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date >= _date1.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date >= _date1));
                    }
                    // A time on either bound compares exact DateTime values. With D1 at 00:00 and
                    // D2 at 14:30, an expense at 16:00 on D2 is excluded; with both bounds
                    // date-only it would match, because its .Date equals D2.
                    if (isTime1|| isTime2)
                    {
                        return list.Where(t => t.TaskExpenses.Any(tl => tl.Date >= _date1 && tl.Date <= _date2));
                    }
                    return list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date >= _date1.Date && tl.Date.Date <= _date2.Date));
                case 3:
                    // As in mode 2, equal bounds match that single date rather than an empty
                    // range.
                    if (_date1 == _date2)
                    {
                        return !isTime1
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date == _date1.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date == _date1));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return !isTime2
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date < _date2.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date < _date2));
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return !isTime1
                                   ? list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date > _date1.Date))
                                   : list.Where(t => t.TaskExpenses.Any(tl => tl.Date > _date1));
                    }
                    // The comparisons are strict: with date-only bounds, expenses on either bound
                    // day fall outside, because their .Date equals the bound.
                    if (isTime1 | isTime2)
                    {
                        return list.Where(t => t.TaskExpenses.Any(tl => tl.Date > _date1 && tl.Date < _date2));
                    }
                    return list.Where(t => t.TaskExpenses.Any(tl => tl.Date.Date > _date1.Date && tl.Date.Date < _date2.Date));
                default:
                    return list;
            }
        }

        /// <summary>
        /// Builds one filter row: a label with a hover hint, a mode select and two date inputs
        /// whose names are the keys Init reads.
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                    "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}\">{1}&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#expviewhint').show();\" onmouseout=\"$('#expviewhint').hide();\" onclick=\"return false;\">[?]</a></label>", _column, _caption, _classes));

            sb.Append("<div class=\"popupwrapper indent20 hidden\" id=\"expviewhint\">")
                .Append(
                    "<div class=\"popup\">")
                .Append(
                    "<div class=\"details\">");
            sb.Append("<span>")
                .Append(
                    "<p style=\"width:600px;\">" + ResourceHelper.GeneralResource("Filter.ExpensesDateWarning"))
                .Append("</p></span>");
            sb.Append("</div></div></div></td>");

            // The blank option has value 0, which Init parses back to _type 0, switching the
            // filter off.
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                    "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />",
                                    _column));
            for (var i = 0; i < _types.Length; ++i)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                                        "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],
                                        _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");
            // The first input is hidden for modes 4 and 5, which need no date. The second is also
            // hidden for modes 0 and 1, so it shows only in the two between modes. The date
            // attribute carries the invariant form beside the displayed value.
            sb.Append(
                string.Format(CultureInfo.InvariantCulture,
                              "<td class=\"tdvalue\"><input  isdate=\"1\"  class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}\" name=\"flt1{0}\" value=\"{1}\" date=\"{5}\" /> <span class=\"date2 {4}\">и <input  isdate=\"1\" class=\"datePicker date\" type=\"text\" id=\"flt2{0}\" name=\"flt2{0}\" value=\"{2}\" date=\"{6}\" /></span></td></tr></table></div>",
                              _column, DateValue(_date1),
                              DateValue(_date2), _type == 4 || _type == 5 ? "hidden" : "",
                              _type <= 1 || _type == 4 || _type == 5 ? "hidden" : "", InvariantFormat(_date1),
                              InvariantFormat(_date2)));
            return sb.ToString();
        }

        /// <summary>
        /// An unset date yields an empty string, so the attribute stays blank.
        /// </summary>
        private static string InvariantFormat(DateTime date)
        {
            return date == DateTime.MinValue ? "" : FormatHelper.ToDateStringInvariant(date);
        }

        /// <summary>
        /// Unlike the isTime checks in the filters, a non-zero second alone also selects the format
        /// with hours and minutes.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue) return "";
            if (date.Hour > 0 || date.Minute > 0 || date.Second > 0) return date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        #region Parsing from queries

        /// <summary>
        /// Only keys that are present and non-empty overwrite fields, so absent keys keep earlier
        /// values. A non-numeric ftt value sets _type to 0, because TryParse assigns 0 on failure.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            if (!string.IsNullOrEmpty(req["flt1" + _column]))
                _date1 = FormatHelper.ToFilterDate(req["flt1" + _column]);
            if (!string.IsNullOrEmpty(req["flt2" + _column]))
                _date2 = FormatHelper.ToFilterDate(req["flt2" + _column]);
            if (!string.IsNullOrEmpty(req["ftt" + _column])) int.TryParse(req["ftt" + _column], out _type);
        }
        #endregion

        #region Serialization stuff
        public string GroupName { get; set; }

        /// <summary>
        /// Same branch structure as Filter, but each predicate tests the expense itself instead of
        /// asking whether a task has any matching expense.
        /// </summary>
        public IQueryable<TaskExpense> FilterExpenses(IQueryable<TaskExpense> list)
        {
            if (_type == 4)
                return list.Where(tl => true);
            if (_type == 5)
                return list.Where(t => false); //список не может быть пустым, поэтому выводим нулевое условие
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return list;

            var isTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue) return list;
                    return !isTime1
                               ? list.Where(tl => tl.Date.Date == _date1.Date)
                               : list.Where(tl => tl.Date == _date1);
                case 2:
                    if (_date1 == _date2)
                    {
                        return !isTime1
                                   ? list.Where(tl => tl.Date.Date == _date1.Date)
                                   : list.Where(tl => tl.Date == _date1);
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return !isTime2
                                   ? list.Where(tl => tl.Date.Date <= _date2.Date)
                                   : list.Where(tl => tl.Date <= _date2);
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return !isTime1
                                   ? list.Where(tl => tl.Date.Date >= _date1.Date)
                                   : list.Where(tl => tl.Date >= _date1);
                    }
                    if (isTime1 | isTime2)
                    {
                        return  list.Where(tl => tl.Date >= _date1 && tl.Date <= _date2);
                    }
                    return list.Where(tl => tl.Date.Date >= _date1.Date && tl.Date.Date <= _date2.Date);
                case 3:
                    if (_date1 == _date2)
                    {
                        return !isTime1
                                   ? list.Where(tl => tl.Date.Date == _date1.Date)
                                   : list.Where(tl => tl.Date == _date1);
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        return !isTime2
                                   ? list.Where(tl => tl.Date.Date < _date2.Date)
                                   : list.Where(tl => tl.Date < _date2);
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        return !isTime1
                                   ? list.Where(tl => tl.Date.Date > _date1.Date)
                                   : list.Where(tl => tl.Date > _date1);
                    }
                    if (isTime1 | isTime2)
                    {
                        return list.Where(tl => tl.Date > _date1 && tl.Date < _date2);
                    }
                    return list.Where(tl => tl.Date.Date > _date1.Date && tl.Date.Date < _date2.Date);
                default:
                    return list;
            }
        }

        /// <summary>
        /// Query-string form using the same keys Init reads. Both dates are written even when one
        /// is unset, and the result is empty when no mode is chosen.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0) return string.Empty;
            return string.Format("ftt{0}={1}&flt1{0}={2}&flt2{0}={3}", _column, _type, FormatHelper.ToDateStringInvariant(_date1), FormatHelper.ToDateStringInvariant(_date2));
        }

        /// <summary>
        /// Returns a parenthesised EXISTS or NOT EXISTS subquery over TaskExpenses, tied to the
        /// outer row through [t0].[Id]. It must therefore be embedded where tasks are aliased [t0],
        /// and an empty string means no condition.
        /// </summary>
        public string ToSQLString()
        {
            var sb = new StringBuilder();
            // Mode 5, and any larger value, gets NOT EXISTS; values above 5 later fall to the
            // empty default anyway.
            if (_type < 5)
            {
                sb.Append("(EXISTS")
                .Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskExpenses] AS [te] ");
            }
            else
            {
                sb.Append("(NOT EXISTS")
                .Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskExpenses] AS [te] ");
            }


            if (_type == 4 || _type == 5)
            {
                // Modes 4 and 5 need no date test, only the task link, and this closes both the
                // subquery and the EXISTS parenthesis.
                sb.Append(" WHERE [te].[TaskId] = [t0].[Id]))");
                return sb.ToString();
            }
            sb.Append(" WHERE (");
            // Reached after the builder already holds text; returning string.Empty discards it.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return string.Empty;

            // As in Filter, the compared date decides between minutes ("n") and days ("dd"), and
            // with two dates a time on either compares both by minutes.
            var isTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue) return string.Empty;
                    // DATEDIFF counts unit boundaries from [te].[Date] to the literal, so 0 means
                    // the same day with dd or the same minute with n. An expense at 10:15
                    // therefore matches a bound of 10:15:40 by minutes. Style 103 reads the
                    // literal as day/month/year.
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                    // The closing parentheses end the WHERE group, the subquery and the EXISTS, in
                    // that order.
                    sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                    return sb.ToString();
                case 2:
                    if (_date1 == _date2)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        // DATEDIFF(expense, D2) >= 0 means the expense is not after D2 in the
                        // chosen unit, which is the open-ended form of the inclusive range.
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) >= 0", isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        // A result of at most zero means the expense is on or after the first
                        // date.
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) <= 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    // Placeholder {2} is the first date and {1} the second. The result is at most
                    // zero toward D1 (expense on or after D1) and at least zero toward D2 (expense
                    // on or before D2); a time on either bound switches both tests to minutes.
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{2}',103)) <= 0 AND DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) >= 0",
                                    isTime1 || isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                    return sb.ToString();
                case 3:
                    if (_date1 == _date2)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        // Strict form for the exclusive mode: > 0 keeps expenses strictly before
                        // D2 in the chosen unit, so with dd an expense on D2 itself is dropped.
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) > 0", isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) < 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                    // Same placeholder swap as mode 2, with strict signs on both sides.
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{2}',103)) < 0 AND DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) > 0",
                                    isTime1 || isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    sb.Append("AND [te].[TaskId] = [t0].[Id])))");
                    return sb.ToString();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Emits only " WHERE " and a date condition on [te].[Date], without the task link or the
        /// EXISTS wrapper, so the caller's query must alias TaskExpenses as [te]. Modes 4 and 5
        /// reach the default and give an empty string.
        /// </summary>
        public string ExpansesToSqlString()
        {
            var sb = new StringBuilder();
            sb.Append(" WHERE ");
            // Checked after " WHERE " is appended; the builder is dropped and an empty string is
            // returned.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue) return string.Empty;

            var isTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var isTime2 = _date2.Hour > 0 || _date2.Minute > 0;
            switch (_type)
            {
                case 1:
                    // As in ToSQLString, mode 1 needs the first date and otherwise yields no
                    // condition.
                    if (_date1 == DateTime.MinValue) return string.Empty;
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                    return sb.ToString();
                case 2:
                    if (_date1 == _date2)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        return sb.ToString();
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) >= 0", isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2));
                        return sb.ToString();
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) <= 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        return sb.ToString();
                    }
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{2}',103)) <= 0 AND DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) >= 0",
                                    isTime1 || isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    return sb.ToString();
                case 3:
                    if (_date1 == _date2)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) = 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        return sb.ToString();
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) > 0", isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2));
                        return sb.ToString();
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) < 0", isTime1 ? "n" : "dd", FormatHelper.ToSqlDate(_date1));
                        return sb.ToString();
                    }
                    sb.AppendFormat("DATEDIFF({0},[te].[Date],CONVERT(datetime,'{2}',103)) < 0 AND DATEDIFF({0},[te].[Date],CONVERT(datetime,'{1}',103)) > 0",
                                    isTime1 || isTime2 ? "n" : "dd", FormatHelper.ToSqlDate(_date2), FormatHelper.ToSqlDate(_date1));
                    return sb.ToString();
                default:
                    return string.Empty;
            }
        }
        #endregion
    }
}
