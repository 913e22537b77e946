/*
 * Filters tasks by the company of their executors and builds the markup for the matching filter
 * control. Init must run first, because it reads the value and operator from the request under
 * keys built from the column id. Filter, Render, Active and ToString all work from that state.
 * Filter turns the operator into a LINQ predicate over each executor's company Path, Render looks
 * up the selected paths to show company names, and ToString writes the state back as query-string
 * pairs.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters;

public class TaskExecutorCompanyFilterCondition: BaseFilterCondition, IFilterCondition<Task>
{
    private string _column;

    private readonly string _caption;
    private string _value;
    private readonly string _valueField;
    private readonly string _displayField;
    private readonly bool _disabled;
    private readonly IQueryable<Company> _dictionary;
    private string _autocompleteUrl;

    private const string SelectUrl = "company.ivp/SelectList";

    private int _type;
    private string _columnId;

    /// <summary>
    /// Setting the column also derives the id used in request keys and markup, with dots turned
    /// into underscores: "User.Company" gives "User_Company" and the keys "fltUser_Company" and
    /// "fttUser_Company".
    /// </summary>
    public string Column
    {
        get => _column;
        set
        {
            _column = value;
            _columnId = value.Replace('.', '_');
        }
    }

    /// <summary>
    /// A zero or unparsed operator, or an empty value, leaves the condition inactive.
    /// </summary>
    public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

    /// <summary>
    /// The shorter constructors fill in Path and FullName as value and display fields, empty
    /// classes, an enabled control and the company search autocomplete URL.
    /// </summary>
    public TaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary) : this(column, caption, dictionary, "Path", "FullName")
    {
    }

    public TaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string classes) : this(column, caption, dictionary, "Path", "FullName", classes)
    {
    }

    public TaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield) : this(column, caption, dictionary, valuefield, displayfield, "")
    {
    }

    public TaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield, string classes) : this(column, caption, dictionary, valuefield, displayfield, classes, false, "company.ivp/Search")
    {

    }

    /// <summary>
    /// Localised operator labels, each with fallback text, passed to the renderer as the operator
    /// choices.
    /// </summary>
    private readonly string[] _types = new []
    {
        ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
        ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
        ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
    };

    public TaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield, string classes, bool disabled, string autocompleteUrl = "company.ivp/Search") : base(classes)
    {
        Column = column;
        _caption = caption;
        _dictionary = dictionary;
        _valueField = valuefield;
        _displayField = displayfield;
        _disabled = disabled;
        _autocompleteUrl = autocompleteUrl;
    }

    public IQueryable<Task> Filter(IQueryable<Task> list)
    {
        if (_type < 1 || string.IsNullOrEmpty(_value))
        {
            return list;
        }

        var ids = _value.Split(',');
        if (ids.Length == 0)
        {
            return list;
        }

        switch (_type)
        {
            // The value is a comma-separated list of company paths; operators 1 and 2 use only the
            // first, so with "10,20" only "10" is matched.
            case 1:
                return list.Where(t => t.TaskExecutors.Any(te => te.User.Company.Path == ids[0]));

            case 2:
                // Prefix match on the path string: "10" matches company paths "10", "10.3" and
                // "105" alike.
                return list.Where(t => t.TaskExecutors.Any(te => te.User.Company.Path.StartsWith(ids[0])));
            case 3:
                // Operator 3 keeps tasks with at least one executor in a listed company; operator
                // 4 keeps tasks with none.
                return list.Where(t => t.TaskExecutors.Any(te => ids.Contains(te.User.Company.Path)));
            case 4:
                return list.Where(t => !t.TaskExecutors.Any(te => ids.Contains(te.User.Company.Path)));

            default:
                return list;
        }
    }

    public string Render()
    {
        var ids = (!string.IsNullOrEmpty(_value) ? _value.Split(',') : new string[0]);
        // With no value an empty table goes to the renderer; otherwise the selected paths are
        // resolved to distinct Path and FullName pairs so the control can show names for the
        // stored values.
        var data = ids.Length == 0
            ? new DataTable()
            : _dictionary.Where(x => ids.Contains(x.Path)).Select(x => new { x.Path, x.FullName}).Distinct().EvalDataSource(_displayField, _valueField);

        return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, data, _types, _displayField, _valueField, _disabled, "", _autocompleteUrl, SelectUrl, false, _classes);
    }

    public void Init(NameValueCollection req)
    {
        _value = req["flt" + _columnId];
        // The raw value is HTML-encoded before it is stored, so Filter and ToString see the
        // encoded text.
        _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;

        if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
        {
            // A non-numeric operator parses to 0, which makes the condition inactive.
            int.TryParse(req["ftt" + _columnId], out _type);
        }
        else
        {
            // Without an operator the value is dropped, while _type keeps whatever it held before.
            _value = null;
        }
    }

    public string GroupName { get; set; }

    public override string ToString()
    {
        // With operator 2, column id "Company" and value "10" this gives
        // "fttCompany=2&fltCompany=10"; with no operator it gives an empty string.
        return _type <= 0 ? string.Empty : $"ftt{_columnId}={_type}&flt{_columnId}={_value}";
    }

    public string ToSQLString()
    {
        return string.Empty;
    }
}
