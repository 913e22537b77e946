/*
 * Implements a yes/no filter on one field of a task type's attribute data. The column string is
 * split into a column name, a task type id and a field id, and a request value sets the state: 0
 * is off, 1 is yes (field non-empty) and 2 is no (field empty). Filter, ToSQLString, Render and
 * ToString all read that state, so Init must run before they can reflect a choice.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using AlraNix.Helpers;

namespace AlraNix.Domain.Filters
{
    public class XmlBoolFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        private string _column;
        private readonly string _caption;
        private int _type;
        /// <summary>
        /// Array index i becomes option value i + 1, so Yes maps to state 1 and No to state 2.
        /// </summary>
        private readonly string[] _types = new string[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };
        public string Column { get { return _column; } set { _column = value; } }
        public bool Active { get { return (_type > 0); } }
        public string SafeColumn { get { return _column.Replace('.', '_'); } }
        private int _fieldId;
        private int _taskTypeId;
        private readonly AlraNixDataContext _dc;

        public XmlBoolFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            // The column must hold at least two underscores. For example, "Status_5_12" gives
            // column "Status", task type 5 and field 12, and replaces the name stored just above.
            ParseInitialData(column);
            _dc = dc;
        }

        public XmlBoolFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        {
        }

        public void Init(NameValueCollection req)
        {
            // The dot-replaced key is tried first, then the raw column. For column "a.b", type 5
            // and field 12, that is "ftta_b_5_12", then "ftta.b_5_12".
            string key = "ftt" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId;
            if (string.IsNullOrEmpty(req[key]))
                key = "ftt" + _column + "_" + _taskTypeId + "_" + _fieldId;
            // A non-numeric value makes TryParse set the state to 0.
            if (!string.IsNullOrEmpty(req[key]))
                int.TryParse(req[key], out _type);
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            string[] arr = str.Split('_');
            _column = arr[0];
            int.TryParse(arr[1], out _taskTypeId);
            int.TryParse(arr[2], out _fieldId);
        }

        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            switch (_type)
            {
                // Both cases drop tasks of other types. The attribute comes from a data context
                // function per task, and null and "" both count as empty.
                case 1: return list.Select(task => new { task = task, par = _dc.uf_GetTaskAttribute(task.Id, task.TypeId, _taskTypeId, _fieldId, null) }).Where(item => item.task.TypeId == _taskTypeId && item.par != null && item.par != "").Select(item => item.task);
                case 2: return list.Select(task => new { task = task, par = _dc.uf_GetTaskAttribute(task.Id, task.TypeId, _taskTypeId, _fieldId, null) }).Where(item => item.task.TypeId == _taskTypeId && (item.par == null || item.par == "")).Select(item => item.task);
            }
            return list;
        }

        public string Render()
        {
            var result = new StringBuilder();
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}_{3}\">{1}</label></td>",
                SafeColumn, _caption, _taskTypeId, _fieldId, _classes));

            // This name matches the first key Init reads. Option 0 leaves the filter off.
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",
                SafeColumn, _taskTypeId, _fieldId));
            for (int i = 0; i < _types.Length; i++)
                result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", (i + 1), _types[i], ((_type == i + 1) ? " selected" : "")));
            result.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return result.ToString();
        }

        public override string ToString()
        {
            // Uses the raw column, which Init still accepts through its fallback key.
            return _type > 0 ? string.Format("ftt{0}_{2}_{3}={1}", _column, _type, _taskTypeId, _fieldId) : string.Empty;
        }

        public string ToSQLString()
        {
            switch (_type)
            {
                // The XQuery takes the text of the field element whose id matches.
                case 1: return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _taskTypeId, _fieldId);
                case 2: return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);
            }
            return string.Empty;
        }
    }
}
