/*
 * Filters tasks by their place in the parent/child hierarchy, using a three-state yes/no choice.
 * Init reads the chosen state from request values under "ftt" plus SafeColumn. Filter turns that
 * state into a Where clause, and Render writes the matching select list with the current state
 * marked as selected. The state lives in _type, so Init must run before Filter, Render or ToString
 * reflect any choice.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;

using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    public class TaskHierarchyBoolFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        private string _column;
        private readonly string _caption;
        /// <summary>
        /// Holds the chosen state. 0 means no filtering, 1 means yes and 2 means no, matching the
        /// option values that Render writes.
        /// </summary>
        private int _type;
        private bool _isParent;

        public string Column
        {
            set { _column = value; }
            get { return _column; }
        }

        public bool Active
        {
            get { return _type > 0; }
        }

        public bool IsParentMode
        {
            get { return _isParent; }
            set { _isParent = value; }
        }

        public string SafeColumn
        {
            // Dots become underscores, so "Parent.Id" yields "Parent_Id". Init and Render both
            // build their "ftt" key from this value, which keeps them in step.
            get { return _column.Replace('.', '_'); }
        }

        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"),
                                             ResourceHelper.GeneralResource("Filter", "No", "Нет") };

        public TaskHierarchyBoolFilterCondition(string caption, string classes, bool isParentMode = false)
            : base(classes)
        {
            // The column name only labels the field and request key. Filter chooses its clause by
            // IsParentMode, not by this name.
            _column = isParentMode ? "HasParent" : "HasChildren";
            _isParent = isParentMode;
            _caption = caption;
        }

        public TaskHierarchyBoolFilterCondition(string caption, bool isParentMode = false)
            : this(caption, "", isParentMode) { }

        public void Init(NameValueCollection req)
        {
            // A missing or empty value leaves _type as it was. A non-numeric value makes TryParse
            // set _type to 0, which turns the filter off.
            if (!string.IsNullOrEmpty(req["ftt" + SafeColumn]))
                int.TryParse(req["ftt" + SafeColumn], out _type);
        }

        public string GroupName { get; set; }

        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            switch (_type)
            {
                // For yes in parent mode, keep tasks that have a ParentId; otherwise, keep tasks
                // with at least one child in Tasks.
                case 1:
                    return IsParentMode
                        ? list.Where(x => x.ParentId.HasValue)
                        : list.Where(t => t.Tasks.Any());
                case 2:
                    return IsParentMode
                        ? list.Where(x => !x.ParentId.HasValue)
                        : list.Where(t => !t.Tasks.Any());
                // Zero, or any state other than 1 and 2, returns the query unchanged.
                default:
                    return list;
            }
        }

        public string Render()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                    "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}",
                                    SafeColumn, _caption, _classes));
            sb.Append("</td>");
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                                    "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />",
                                    SafeColumn));
            // Option values are the array index plus one, so "Yes" posts 1 and "No" posts 2, which
            // are the two cases Filter handles. The leading empty option posts 0.
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                                        "<option value=\"{0}\" {2}>{1}</option>",
                                        i + 1, _types[i], _type == (i + 1) ? " selected" : ""));
            }
            sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return sb.ToString();
        }

        public override string ToString()
        {
            // Produces a query-string pair such as "fttHasChildren=2", or an empty string when the
            // filter is off.
            return _type > 0
                ? string.Format("ftt{0}={1}", _column, _type)
                : string.Empty;
        }

        /// <summary>
        /// Adds nothing to SQL text. This condition works only through the LINQ query in Filter.
        /// </summary>
        public string ToSQLString()
        {
            return string.Empty;
        }
    }
}
