/*
 * Defines a filter condition for service level rules that renders an HTML control, reads the
 * posted choice back, and applies it to a query. The control has two parts: a select of condition
 * codes and a multi-select of dictionary entries. The caller constructs a condition and calls Init
 * with the request, after which Render, ToString, ToSQLString and Filter all read the resulting
 * Value and type code. The form field names ("ftt" and "flt" plus the column id) are shared by
 * Render, Init and ToString, so they must stay identical. The two subclasses bind the base to task
 * types and asset types through Entity and their own LINQ Filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Web.Toolkit;
using static System.Linq.Enumerable;
using static System.Linq.Queryable;

namespace AlraNix.Domain.Filters;

public abstract class ServiceLevelRuleFilterCondition : BaseFilterCondition, IFilterCondition<ServiceLevelRule>
{
    /// <summary>
    /// Entry i is offered as code i+1, and ToSQLString and Filter interpret codes 1 to 4 by
    /// position, so reordering or replacing these captions changes what a posted code means.
    /// </summary>
    private string[] _types = new []
    {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в")
    };
    
    /// <summary>
    /// Dots become underscores to form the id used in HTML ids and request keys, e.g. "Rule.Type"
    /// gives "fttRule_Type" and "fltRule_Type"; a null column throws here.
    /// </summary>
    public string Column {
        get { return _column; }
        set { _column = value; _columnId = value.Replace('.', '_'); }
    }
    private string _column;
    private string _columnId;
    public string Value { get; private set; }
    private readonly string _caption;
    public string Entity { get => _entity; set => _entity = value; }
    private string _entity;
    private readonly string _valueField;
    private readonly string _displayField;
    private readonly IQueryable _dictionary;
    /// <summary>
    /// Stays 0 (no condition) until Init parses a posted code.
    /// </summary>
    private int _type;
    public int Type { get { return _type; } }
    /// <summary>
    /// Needs both a chosen code and at least one selected value.
    /// </summary>
    public bool Active { get { return _type > 0 && !string.IsNullOrEmpty (Value); } }
    public string[] Types { get => _types; set => _types = value; }

    /// <summary>
    /// The three-argument form reads the dictionary's Path column as option values and FullName as
    /// captions.
    /// </summary>
    protected ServiceLevelRuleFilterCondition(string column, string caption, IQueryable dictionary) : this(column, caption, dictionary, "Path", "FullName")
    {
    }

    protected ServiceLevelRuleFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
    {
        Column = column;
        _caption = caption;
        _dictionary = dictionary;
        _valueField = valuefield;
        _displayField = displayfield;
    }
    public string Render()
    {
        var result = new StringBuilder();
        result.Append("<div class=\"filterfield\"><table><tr><td class=\"tdlabel\"><label>")
              .Append(_caption)
              .Append("</label></td>");

        // The leading option with value 0 lets the user clear the condition.
        result.Append(string.Format(CultureInfo.InvariantCulture,
            "<td class=\"tdcondition\"><select class=\"form-control flttype ftttree\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />",
            _columnId));
        for (int i = 0; i < _types.Length; i++)
        {
            result.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        }
        result.Append("</select></td>");

        // With no Value nothing is preselected.
        var valarray = !string.IsNullOrEmpty(Value) ? Value.Split(',') : null;
        // The returned table is read by the value and display field names for each row.
        var dt = DataBinder.EvalDataSource(_dictionary, _displayField, _valueField);

        result.AppendFormat(CultureInfo.InvariantCulture,
            "<td class=\"tdvalue\"><div><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"flttree multipleselect multitree\">",
            _columnId, FormatHelper.RemoveTags(_caption));

        foreach (DataRow row in dt.Rows)
        {
            // Only the caption is HTML-encoded; preselection is an exact, case-sensitive string
            // match between the row value and the comma-separated entries of Value.
            result.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                Convert.ToString(row[_valueField], CultureInfo.InvariantCulture),
                HttpUtility.HtmlEncode(Convert.ToString(row[_displayField], CultureInfo.InvariantCulture)),
                valarray != null && valarray.Contains(Convert.ToString(row[_valueField], CultureInfo.InvariantCulture)) ? "selected=\"true\"" : ""));
        }
        result.Append("</select></div></td></tr></table></div>");
        return result.ToString();
    }

    /// <summary>
    /// Must run before Render, Filter or ToSQLString for them to reflect the request.
    /// </summary>
    public void Init(NameValueCollection req)
        {
            Value = req["flt" + _columnId];
            // Value is kept HTML-encoded, so every later consumer splits and compares the encoded
            // text.
            Value = Value != null ? HttpUtility.HtmlEncode(Value) : Value;
            // A missing or empty code leaves the previous type in place, while a non-numeric one
            // makes TryParse store 0, which deactivates the condition.
            if (!string.IsNullOrEmpty(req["ftt" + _columnId])) { int.TryParse(req["ftt" + _columnId], out _type); }
        }

    public abstract IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list);

    public string GroupName { get; set; }

    /// <summary>
    /// Rebuilds the same request keys Init reads, so the result can round-trip the condition
    /// through a query string.
    /// </summary>
    public override string ToString()
    {
            if (_type > 0) { return string.Format("ftt{0}={1}&flt{0}={2}", _columnId, _type, Value); }
            return string.Empty;
        }

    /// <summary>
    /// Builds a raw SQL predicate. For example, Entity "TaskType", value field "Id", code 3 and
    /// Value "5,7" give "(EXISTS(SELECT NULL AS [EMPTY] FROM [dbo].[ServiceLevelRuleTaskType] AS
    /// [tc]INNER JOIN [dbo].[TaskType] AS [c] ON [c].[Id] = [tc].[TaskTypeId] WHERE ([c].[Id] IN (
    /// '5', '7')) AND ([tc].[ServiceLevelRuleId] = [t0].[Id])))".
    /// </summary>
    public string ToSQLString()
    {
            var sb = new StringBuilder();
            if (Value != null)
            {
                var idsArrayStrings = Value.Split(',');
                if (idsArrayStrings.Length > 0)
                {
                    // Entity names both the link table (ServiceLevelRule plus Entity) and its
                    // foreign key column (Entity plus Id).
                    var container = "(SELECT NULL AS [EMPTY] FROM [dbo].[ServiceLevelRule"
                        + _entity + "] AS [tc]INNER JOIN [dbo].[" + _entity
                        + "] AS [c] ON [c].[Id] = [tc].[" + _entity + "Id] WHERE ([c].[" + _valueField + "]";
                    // Codes 1 to 3 require a matching link and code 4 requires none.
                    if (_type < 4)
                        sb.Append("(EXISTS").Append(container);
                    else
                        sb.Append("(NOT EXISTS").Append(container);

                    switch (_type)
                    {
                        case 1:
                            sb.Append(" = (");
                            break;
                        case 2:
                            sb.Append(" LIKE (");
                            break;
                        case 3:
                            sb.Append(" IN (");
                            break;
                        case 4:
                            sb.Append(" IN (");
                            break;
                        default:
                            break;
                    }

                    foreach (var item in idsArrayStrings)
                    {
                        // Doubling single quotes keeps each item a single string literal, e.g.
                        // O'Neil becomes 'O''Neil'.
                        sb.Append(" '" + item.Replace("'", "''") + "',");
                    }

                    if (sb.Length > 0)
                    {
                        // This drops the trailing comma. For example, Value "a,b" with code 3
                        // gives "[c].[<value field>] IN ( 'a', 'b')) AND ...".
                        sb.Remove(sb.Length - 1, 1);
                        // The fragment only works inside a query where the outer ServiceLevelRule
                        // table is aliased [t0].
                        sb.Append(")) AND ([tc].[ServiceLevelRuleId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                }
            }

            // A null Value yields no predicate.
            return string.Empty;
        }
}

/// <summary>
/// Filters rules by their linked task types through the ServiceLevelRuleTaskTypes links.
/// </summary>
public class ServiceLevelRuleTaskTypeFilterCondition : ServiceLevelRuleFilterCondition
{
    public ServiceLevelRuleTaskTypeFilterCondition(string column, string caption, IQueryable dictionary)
        : base(column, caption, dictionary, "Id", "Name")
    {
        // Drives ToSQLString to the ServiceLevelRuleTaskType link table and its TaskTypeId column.
        Entity = "TaskType";
    }
    
    public ServiceLevelRuleTaskTypeFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
        : base(column, caption, dictionary, valuefield, displayfield)
    {
        Entity = "TaskType";
    }

    public override IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list)
    {
        // Codes 3 and 4 test whether any linked task type is among the selected values.
        if (Type < 1 || string.IsNullOrEmpty(Value)) { return list; }
        // The parsed ids are compared against TaskTypeId, and a null or empty result leaves the
        // list unfiltered.
        var criteria = RequestHelper.GetIdsFromString(Value);
        if (criteria != null && criteria.Length > 0)
            switch (Type)
            {
                // Codes 1 and 2 build the same query, keeping rules linked to the first parsed id
                // only, even when several values were selected.
                case 1:
                    {
                        return list.Where(t => t.ServiceLevelRuleTaskTypes.Select(tt => tt.TaskTypeId).Contains(criteria[0]));
                    }
                case 2:
                    {
                        return list.Where(t => t.ServiceLevelRuleTaskTypes.Select(tt => tt.TaskTypeId).Contains(criteria[0]));
                    }
                case 3:
                    {
                        return list.Where(t => t.ServiceLevelRuleTaskTypes.Any(tt => criteria.Contains(tt.TaskTypeId)));
                    }
                case 4:
                    {
                        return list.Where(t => !t.ServiceLevelRuleTaskTypes.Any(tt => criteria.Contains(tt.TaskTypeId)));
                    }
                // Codes above 4 fall through and return the list unchanged.
                default:
                    break;
            }
        return list;
    }
}

/// <summary>
/// Filters rules by their linked asset types, mirroring the task type condition over
/// ServiceLevelRuleAssetTypes and AssetTypeId.
/// </summary>
public class ServiceLevelRuleAssetTypeFilterCondition : ServiceLevelRuleFilterCondition
{
    public ServiceLevelRuleAssetTypeFilterCondition(string column, string caption, IQueryable dictionary)
        : base(column, caption, dictionary, "Id", "Name")
    {
        // Drives ToSQLString to the ServiceLevelRuleAssetType link table and its AssetTypeId
        // column.
        Entity = "AssetType";
    }

    public ServiceLevelRuleAssetTypeFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
        : base(column, caption, dictionary, valuefield, displayfield)
    {
        Entity = "AssetType";
    }
    public override IQueryable<ServiceLevelRule> Filter(IQueryable<ServiceLevelRule> list)
    {
        // As with task types, codes 3 and 4 test whether any linked asset type is among the
        // selected values.
        if (Type < 1 || string.IsNullOrEmpty(Value)) { return list; }
        var criteria = RequestHelper.GetIdsFromString(Value);
        if (criteria != null && criteria.Length > 0)
            switch (Type)
            {
                // Codes 1 and 2 build the same query, matching only the first parsed id.
                case 1:
                    {
                        return list.Where(t => t.ServiceLevelRuleAssetTypes.Select(tt => tt.AssetTypeId).Contains(criteria[0]));
                    }
                case 2:
                    {
                        return list.Where(t => t.ServiceLevelRuleAssetTypes.Select(tt => tt.AssetTypeId).Contains(criteria[0]));
                    }
                case 3:
                    {
                        return list.Where(t => t.ServiceLevelRuleAssetTypes.Any(tt => criteria.Contains(tt.AssetTypeId)));
                    }
                case 4:
                    {
                        return list.Where(t => !t.ServiceLevelRuleAssetTypes.Any(tt => criteria.Contains(tt.AssetTypeId)));
                    }
                // Codes above 4 return the list unchanged.
                default:
                    break;
            }
        return list;
    }
}
