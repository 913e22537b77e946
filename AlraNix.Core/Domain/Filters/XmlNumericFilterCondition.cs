/*
 * Filters tasks of one task type by a numeric field. It reads the chosen operator and values from
 * request data, renders the HTML controls for them, and turns the result into a LINQ predicate, a
 * query string or a SQL WHERE fragment. The constructor splits the column string into column name,
 * task type id and field id. These three make the shared suffix of every control name, so Render,
 * Init and ToString agree on names. Until Init reads a non-zero operator, _type stays 0, the
 * condition is inactive, and Filter and ToSQLString change nothing.
 */
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using System;
using AlraNix.Common.Helpers;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;

namespace AlraNix.Domain.Filters;

public class XmlNumericFilterCondition : BaseFilterCondition, IFilterCondition<Task>, IFilterCondition
{
    private string _column;
    private readonly string _caption;
    /// <summary>
    /// Label at index i is rendered as option value i+1, so this order must match the case numbers
    /// used in Filter and ToSQLString.
    /// </summary>
    private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "Greater", "больше"), ResourceHelper.GeneralResource("Filter", "Lower", "меньше"), ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "Between", "между"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };
    private float _value1;
    private float _value2;
    /// <summary>
    /// Raw list text, used only by the "is in" operator (type 4).
    /// </summary>
    private string _values = string.Empty;
    /// <summary>
    /// 0 means inactive; 1 equal, 2 greater, 3 lower, 4 is in, 5 between, 6 defined, 7 undefined.
    /// </summary>
    private int _type;
    private int _fieldId;

    private int _taskTypeId;

    private readonly AlraNixDataContext _dc;

    public string Column
    {
        get { return _column; }
        set { _column = value; }
    }

    public bool Active => _type > 0;
    /// <summary>
    /// Form control names use underscores in place of dots, e.g. "Task.Cost" becomes "Task_Cost".
    /// </summary>
    public string SafeColumn => Column.Replace('.', '_');
    public XmlNumericFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) :
        base(classes)
    {
        _column = column;
        _caption = caption;
        // Overwrites the _column set just above. The string must hold at least two underscores,
        // e.g. "Cost_3_12" gives column "Cost", task type 3, field 12; with fewer parts the array
        // indexing throws.
        ParseInitialData(column);

        _dc = dc;
    }

    public XmlNumericFilterCondition(AlraNixDataContext dc, string column, string caption) :
        this(dc, column, caption, "")
    {
    }

    public IQueryable<Task> Filter(IQueryable<Task> list)
    {
        switch (_type)
        {
            case 0:
                return list;
            case 1:
                // Every active case also restricts rows to _taskTypeId, so tasks of other types
                // never match.
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(l.Id, _fieldId) == _value1);
            case 2:
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(l.Id, _fieldId) > _value1);
            case 3:
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(l.Id, _fieldId) < _value1);
            case 4:
                // Parsed once outside the query; the predicate then tests membership in this list.
                var inputIds = RequestHelper.GetNumberFloatFromString(_values);
                // Projects the attribute once per task so it is reused; nulls are dropped before
                // the cast to float.
                return list.Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                    .Where(h => h.task.TypeId == _taskTypeId && h.par != null && inputIds.Contains((float)h.par)).Select(h => h.task);
            case 5:
                // Inclusive on both ends; if _value1 exceeds _value2 no task matches.
                return list.Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                    .Where(h => h.task.TypeId == _taskTypeId && (h.par >= _value1) && (h.par <= _value2)).Select(h => h.task);
            case 6:
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(l.Id, _fieldId) != null);
            case 7:
                return list.Where(l => l.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(l.Id, _fieldId) == null);

            default:
                return list;
        }
    }

    public string Render()
    {
        var sb = new StringBuilder();
        // The label targets the first value input, whose id shares the suffix
        // SafeColumn_taskTypeId_fieldId with the select.
        sb.Append(string.Format(
            CultureInfo.InvariantCulture,
            "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>",
            SafeColumn, _caption, _taskTypeId, _fieldId, _classes));
        sb.Append(
            string.Format(CultureInfo.InvariantCulture,
                "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",
                SafeColumn, _taskTypeId, _fieldId));
        for (var i = 0; i < _types.Length; i++)
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],
                (_type == i + 1) ? " selected" : ""));

        sb.Append("</select></td>");
        // The first input shows _value1 for types 1, 2, 3 and 5, HTML-encoded raw text for type 4,
        // and nothing otherwise. The second input is visible only for between (5). Both inputs are
        // hidden for defined and undefined (6, 7).
        sb.Append(string.Format(
            CultureInfo.InvariantCulture,
            "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}_{7}_{8}\" name=\"flt1{0}_{7}_{8}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}_{7}_{8}\" name=\"flt2{0}_{7}_{8}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>",
            SafeColumn, _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : (_type == 4 ? WebUtility.HtmlEncode(_values) : ""),
            _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "",
            _type == 5 ? "" : "hidden", _type == 4 ? "" : "hidden", _type == 4 ? "width150px" : "", _type == 6 || _type == 7 ? "hidden" : "", _taskTypeId, _fieldId));
        return sb.ToString();
    }

    public void Init(NameValueCollection req)
    {
        // A missing key keeps the current _type. A non-numeric value makes TryParse set it to 0.
        if (!string.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId]))
        {
            int.TryParse(req["ftt" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId], out _type);
        }

        // The list operator keeps the raw text and skips numeric parsing entirely.
        if (_type == 4)
        {
            _values = req["flt1" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId];
            return;
        }

        if (!string.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId]))
        {
            // With AllowDecimalPoint and en-US, "12.5" parses. "-3" or "1,000" fail, and _value1
            // becomes 0.
            float.TryParse(req["flt1" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId], NumberStyles.AllowDecimalPoint,
                CultureInfo.CreateSpecificCulture("en-US"), out _value1);
        }

        if (!string.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId]))
        {
            float.TryParse(req["flt2" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId], NumberStyles.AllowDecimalPoint,
                CultureInfo.CreateSpecificCulture("en-US"), out _value2);
        }
    }

    #region Implementation of IFilterCondition

    public string GroupName { get; set; }

    #endregion

    private void ParseInitialData(string str)
    {
        // Expected form is name_typeId_fieldId; a non-numeric id part yields 0.
        var arr = str.Split('_');
        _column = arr[0];
        int.TryParse(arr[1], out _taskTypeId);
        int.TryParse(arr[2], out _fieldId);
    }

    public override string ToString()
    {
        // Builds the same parameter names that Init reads, so an active filter can be restored
        // from this query string. An inactive one yields an empty string.
        return _type <= 0 ? string.Empty : _type == 4 ? 
            $"ftt{SafeColumn}_{_taskTypeId}_{_fieldId}={_type}&flt1{SafeColumn}_{_taskTypeId}_{_fieldId}={_values}" : 
            $"ftt{SafeColumn}_{_taskTypeId}_{_fieldId}={_type}&flt1{SafeColumn}_{_taskTypeId}_{_fieldId}={_value1.ToString(CultureInfo.InvariantCulture)}&flt2{SafeColumn}_{_taskTypeId}_{_fieldId}={_value2.ToString(CultureInfo.InvariantCulture)}";
    }

    public string ToSQLString()
    {
        switch (_type)
        {
            case 0:
                return string.Empty;
            case 6:
                // Reads the field with the matching id attribute from the XML Data column. Defined
                // means its text is non-empty.
                return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) != ''";
            case 7:
                return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) = ''";
            case 1: // equal
                // The field text is cast to float and compared with the invariant-culture value,
                // so a decimal point is always written as ".".
                return $"TypeId={_taskTypeId} AND CAST(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) as float) = {_value1.ToString(CultureInfo.InvariantCulture)}";
            case 2: // greater
                return $"TypeId={_taskTypeId} AND CAST(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) as float) > {_value1.ToString(CultureInfo.InvariantCulture)}";
            case 3: // lower
                return $"TypeId={_taskTypeId} AND CAST(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) as float) < {_value1.ToString(CultureInfo.InvariantCulture)}";
            case 4: // [1,2,4,6]
                // Yields one equality per id, joined by OR in parentheses. For ids 2 and 5 with
                // task type 3: "TypeId=3 AND (…=2 OR …=5)". If no ids parse, "1=0" is appended, so
                // nothing matches.
                var ids = RequestHelper.GetIdsFromString(_values);
                var sb = new StringBuilder();
                sb.AppendFormat("TypeId={0} AND ", _taskTypeId);
                // Length after the prefix; the first id sees no growth yet and opens the
                // parenthesis instead of writing OR.
                var start = sb.Length;
                foreach (var id in ids)
                {
                    sb.Append(sb.Length > start ? " OR " : "(");
                    sb.AppendFormat(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) as int)={1}", _fieldId, id);
                }
                sb.Append(sb.Length > start ? ")" : "1=0");
                return sb.ToString();
            case 5: // between
                // SQL BETWEEN includes both bounds, the same as the LINQ between case.
                return $"TypeId={_taskTypeId} AND CAST(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) as float) BETWEEN {_value1.ToString(CultureInfo.InvariantCulture)} AND {_value2.ToString(CultureInfo.InvariantCulture)}";
            default:
                return "";
        }
    }
}
