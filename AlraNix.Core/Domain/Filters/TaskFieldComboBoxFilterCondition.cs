/*
 * Filters tasks by one combo-box custom field. The constructor splits the key into column, task
 * type id and field id. Init reads an operator code and a comma-separated list of option paths
 * from request values; it must run before Filter, OrFilter or ToString can act. Render writes an
 * operator select and a multi-select of options ordered as a tree. Filter and OrFilter apply the
 * same operator cases, as a query filter or as a specification.
 */
namespace AlraNix.Domain.Filters;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using AlraNix.Web.Toolkit;
using Task = AlraNix.Domain.Models.Task;

public class TaskFieldComboBoxFilterCondition : BaseFilterCondition, IFilterCondition<Models.Task>, IOrFilterCondition<Models.Task> {
    /// <summary>
    /// Operator code: 0 means no condition, and 1 to 6 are positions in _types plus one.
    /// </summary>
    int _type;
    string _column;
    readonly string _caption;
    string _value;

    public string Column {
        get => _column;
        set => _column = value;
    }

    /// <summary>
    /// Operators 5 and 6 (defined, undefined) need no value; the others count only when paths were
    /// chosen.
    /// </summary>
    public bool Active => _type == 5 || _type == 6 || (_type > 0 && !string.IsNullOrEmpty(_value));

    /// <summary>
    /// The order is significant: entry i is shown as operator code i + 1, which Filter and OrFilter
    /// interpret.
    /// </summary>
    readonly string[] _types = new string[]
    {
        HtmlHelper.Resource("Filter", "Equal", "равно"),
        HtmlHelper.Resource("Filter", "EqualOrChild", "равно или дочернее"),
        HtmlHelper.Resource("Filter", "IsIn", "входит в"),
        HtmlHelper.Resource("Filter", "NotIsIn", "не входит в"),
        HtmlHelper.Resource("Filter", "Defined", "задано"),
        HtmlHelper.Resource("Filter", "Undefined", "не задано")
    };
    readonly IQueryable<TaskTypeComboBox> _dictionary;
    int _fieldId;
    int _taskTypeId;
    readonly AlraNixDataContext _dc;

    /// <summary>
    /// column is expected as name_taskTypeId_fieldId, so "cf_12_34" gives _column "cf", _taskTypeId
    /// 12 and _fieldId 34.
    /// </summary>
    public TaskFieldComboBoxFilterCondition(AlraNixDataContext dc, string column, string caption, IQueryable<TaskTypeComboBox> dictionary, string classes) : base(classes) {
        _caption = caption;
        ParseInitialData(column);
        _dictionary = dictionary;
        _dc = dc;
    }

    public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list) {

        // Undefined keeps only tasks of this type that either have no value row for the field or
        // have one with no combo-box id.
        if (_type == 6)
        {
            return list.Where<Task>(p => p.TypeId == _taskTypeId && (!p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId) || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.ComboboxId.HasValue)));
        }

        // Defined does not restrict the task type, only the presence of a chosen combo-box id for
        // the field.
        if (_type == 5)
        {
            return list.Where<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId.HasValue));
        }

        if (_type < 1 || string.IsNullOrEmpty(_value)) return list;

        var ids = _value.Split(',');
        // Operators 1 and 2 use only the first selected path: 1 needs an exact match, 2 a prefix
        // match, so selecting "1.2" also matches "1.2.5".
        if (_type <= 2)
        {
            if (ids.Length == 0) return list;

            if (_type == 1)
            {
                return list.Where<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.TaskTypeComboBox.Path == ids[0]));
            }
            return list.Where<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.TaskTypeComboBox.Path.StartsWith(ids[0])));
        }
        if (ids.Length != 0)
        {
            // Operator 3 needs a value row whose path is in the list. Operator 4 needs a row whose
            // path is not, so tasks with no row for the field are excluded.
            if (_type == 3)
            {
                return list.Where<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && ids.Contains(pp.TaskTypeComboBox.Path)));
            }
            if (_type == 4)
            {
                return list.Where<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !ids.Contains(pp.TaskTypeComboBox.Path)));
            }
        }

        // Any other code leaves the query unchanged.
        return list;
    }

    public string Render() {
        var sb = new StringBuilder();
        sb.AppendFormat("<div class=\"filterfield {0}\">", _classes)
            .Append("<table><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");

        // The id and name pattern must match the key Init reads; option value 0 stands for no
        // operator.
        sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype ftttree\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />", _column, _taskTypeId, _fieldId));
        for (int i = 0; i < _types.Length; i++)
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        sb.Append("</select></td>");

        // Paths are compared exactly as stored by Init, which HTML-encoded them.
        var selectedPaths = !string.IsNullOrEmpty(_value) ? _value.Split(',') : null;

        var dictionary = GenerateDictionary();

        sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div><select id=\"flt{0}_{2}_{3}\" name=\"flt{0}_{2}_{3}\" multiple=\"multiple\" title=\"{1}\" class=\"flttree multipleselect form-control multitree\">", Column, FormatHelper.RemoveTags(_caption), _taskTypeId, _fieldId);
        foreach (DataRow dr in dictionary.Rows) {
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                Convert.ToString(dr["Path"], CultureInfo.InvariantCulture), Convert.ToString(dr["FullName"], CultureInfo.InvariantCulture), selectedPaths != null && selectedPaths.Contains(Convert.ToString(dr["Path"], CultureInfo.InvariantCulture)) ? "selected=\"true\"" : ""));
        }

        sb.Append("</select></div></td></tr></table></div>");
        return sb.ToString();
    }

    /// <summary>
    /// Rows hold Path as the option value and BreadCrumbs as the visible text.
    /// </summary>
    private DataTable GenerateDictionary()
    {
        var dt = new DataTable();
        dt.Columns.Add("Path");
        dt.Columns.Add("FullName");
        AddColumnsToDictionary(dt, _dictionary.OrderBy(x => x.SortOrder), false);
        return dt;
    }

    /// <summary>
    /// With a hierarchy, the top call keeps only roots and walks depth-first, each entry followed
    /// by its children sorted by SortOrder; roots A (order 1, child A1) and B (order 2) give rows
    /// A, A1, B. A flat list is only sorted.
    /// </summary>
    private void AddColumnsToDictionary(DataTable dt, IEnumerable<TaskTypeComboBox> list, bool isRecursion = false)
    {
        // Materialized once so Any and Where do not re-enumerate the query.
        IList<TaskTypeComboBox> safeList = list as IList<TaskTypeComboBox> ?? list?.ToList();

        if (list == null || !safeList.Any())
            return;

        if (safeList.Any(x => x.ParentId.HasValue))
        {
            // Recursive calls already receive one parent's children, so they skip the root filter.
            if (!isRecursion)
                safeList = safeList.Where(x => !x.ParentId.HasValue).ToList();

            foreach (var item in safeList)
            {
                dt.Rows.Add(ConvertToDataRow(dt, item));
                AddColumnsToDictionary(dt, item.TaskTypeComboBoxes.OrderBy(s => s.SortOrder), true);
            }
            return;
        }

        safeList.OrderBy(x => x.SortOrder).ToList().ForEach(it => {
            dt.Rows.Add(ConvertToDataRow(dt, it));
            });
    }

    private DataRow ConvertToDataRow(DataTable dt, TaskTypeComboBox item)
    {
        var dr = dt.NewRow();
        dr["Path"] = item.Path;
        dr["FullName"] = item.BreadCrumbs;
        return dr;
    }

    /// <summary>
    /// The value is HTML-encoded on read. An empty or missing operator key clears the value and
    /// keeps the previous _type; an unparsable one sets _type to 0.
    /// </summary>
    public void Init(System.Collections.Specialized.NameValueCollection req) {
        _value = req["flt" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()];
        _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
        if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()])) {
            int.TryParse(req["ftt" + _column + "_" + _taskTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
        } else {
            _value = null;
        }
    }

    public string GroupName { get; set; }

    /// <summary>
    /// The key needs at least three underscore-separated parts or indexing throws; non-numeric ids
    /// become 0.
    /// </summary>
    private void ParseInitialData(string str)
    {
        var splittedValues = str.Split('_');
        _column = splittedValues[0];
        int.TryParse(splittedValues[1], out _taskTypeId);
        int.TryParse(splittedValues[2], out _fieldId);
    }

    /// <summary>
    /// Produces the same keys Init reads, so state survives a round trip: column "cf", type 3,
    /// value "1,2", ids 12 and 34 give "fttcf_12_34=3&amp;fltcf_12_34=1,2".
    /// </summary>
    public override string ToString() {
        return _type > 0 ? String.Format("ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}", _column, _type, _value, _taskTypeId, _fieldId) : String.Empty;
    }

    public string ToSQLString() {
        return string.Empty;
    }

    /// <summary>
    /// Where Filter would return the list unchanged, this returns null instead of a specification.
    /// </summary>
    public ISpecification<Task> OrFilter()
    {
        if (_type == 6) return new Specification<Task>(p => p.TypeId == _taskTypeId && (!p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId) || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.ComboboxId.HasValue)));

        if (_type == 5) return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId.HasValue));

        if (_type < 1 || string.IsNullOrEmpty(_value)) return null;

        var ids = _value.Split(',');
        if (_type <= 2)
        {
            if (ids.Length == 0) return null;

            if (_type == 1)
            {
                return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.TaskTypeComboBox.Path == ids[0]));
            }

            return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.TaskTypeComboBox.Path.StartsWith(ids[0])));
        }

        if (ids.Length != 0)
        {
            if (_type == 3)
            {
                return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && ids.Contains(pp.TaskTypeComboBox.Path)));
            }

            if (_type == 4)
            {
                return new Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !ids.Contains(pp.TaskTypeComboBox.Path)));
            }
        }

        return null;
    }
}
