/*
 * Filters users by whether they have at least one executor-role entry among their
 * ServiceUserSimplyViews that is neither archived nor deleted, using a blank/Yes/No choice. Init
 * reads the choice from the request key "ftt" plus the column, and Filter turns it into a LINQ
 * condition on the query. Render writes the matching select box with the current choice marked,
 * and ToString writes the same key=value pair back so that Init can restore it.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.UserFilter
{
    public class UserExecutorRoleFilterCondition : BaseFilterCondition, IFilterCondition<User>
    {
        private string _column;
        public string Column { get { return _column; } set { _column = value; } }
        /// <summary>
        /// True for any positive parsed value, but Filter acts only on 1 and 2.
        /// </summary>
        public bool Active { get { return _type > 0; } }

        private readonly string _caption;
        private int _type;
        /// <summary>
        /// Index 0 is rendered as option value 1 (Yes) and index 1 as value 2 (No), matching the
        /// cases in Filter.
        /// </summary>
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

        public UserExecutorRoleFilterCondition(string caption, string classes = "")
            : base(classes)
        {
            // Because the column is fixed here, the request key is always "fttServiceUserSimply".
            _column = "ServiceUserSimply";
            _caption = caption;
        }

        public void Init(NameValueCollection req)
        {
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                // Text that does not parse makes TryParse write 0, so the filter becomes inactive;
                // a missing or empty value leaves _type as it was.
                int.TryParse(req["ftt" + _column], out _type);
            }
        }
        public string GroupName { get; set; }
        public IQueryable<User> Filter(IQueryable<User> list)
        {
            switch (_type)
            {
                case 1:
                    // Case 2 is the exact complement: it keeps only users with no such active
                    // executor entry.
                    return list.Where(x => x.ServiceUserSimplyViews.Any(s => !s.IsArchive && !s.IsDeleted && s.RoleType == (int)Enums.RoleType.Executor));
                case 2:
                    return list.Where(x => !x.ServiceUserSimplyViews.Any(s => !s.IsArchive && !s.IsDeleted && s.RoleType == (int)Enums.RoleType.Executor));
            }
            // A value of 0 or any other unhandled value returns the query unchanged.
            return list;
        }
        public string Render()
        {
            var result = new StringBuilder();
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}</label>", _column, _caption, _classes));
            result.Append("</td>");
            // The leading option with value 0 is the blank "no filter" choice.
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            for (int i = 0; i < _types.Length; i++)
            {
                // For example, with _type 2 the second option, "No" with value 2, is the one
                // marked selected.
                result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == (i + 1) ? " selected" : ""));
            }
            result.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return result.ToString();
        }
        public override string ToString()
        {
            if (_type > 0)
            {
                // Produces, for example, "fttServiceUserSimply=1", which is the same key Init
                // reads.
                return string.Format("ftt{0}={1}", _column, _type);
            }

            return string.Empty;
        }
        public string ToSQLString()
        {
            // Contributes no SQL text, so only the LINQ Filter applies this condition.
            return string.Empty;
        }
    }
}
