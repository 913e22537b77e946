/*
 * Builds a service filter for any entity that has a Service. Init reads a condition code and a
 * comma-separated selection from the request, Filter narrows an entity query with them, Render
 * emits the matching HTML controls, and ToString writes the same request keys back. Code 1 matches
 * on service path prefixes, 2 keeps listed services and 3 excludes them. When a dictionary query
 * is supplied and the code is 1, Init replaces that query with an in-memory list of the matching
 * services, so Init has to run before Filter and Render. GetServiceIds answers the same condition
 * as a list of service ids taken straight from a data context.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using AlraNix.Web.Toolkit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Web;


namespace AlraNix.Domain.Filters;
public class ServiceFilterConditionNew<TEntity> : BaseFilterCondition,IFilterCondition<TEntity>,IFilterCondition
    where TEntity : class, IEntityWithService, new()
{
    private string _column;
    private readonly string _caption;

    private string _value;

    private readonly string _valueField;
    private readonly string _displayField;
    /// <summary>
    /// Source of services for Render and for the code 1 prefix match in Filter. It may be null:
    /// Render then shows no selected options, and Filter tests the entity's own Service.Path
    /// instead.
    /// </summary>
    private IQueryable<Service> _dictionary;
    private readonly string _autocompleteUrl;
    private const string SelectUrl = "service.ivp/SelectList";
    // что означает значение _value:
    // 0 - значение не выбрано или не интересует
    // 1 - равно или дочернее
    // 2 - входит список
    // 3 - не входит в список
    private int _type;
    /// <summary>
    /// Column with dots turned into underscores, for use in request keys and element ids: for
    /// Column "Task.Service" the keys are fttTask_Service and fltTask_Service.
    /// </summary>
    private string _columnId;

    public string Column 
    {
        get
        {
            return _column; 
        }
        set
        {
            _column = value;
            _columnId = value.Replace('.', '_');
        }
    }

    /// <summary>
    /// Needs both a code above zero and a non-empty selection; Init clears the selection when no
    /// code was posted.
    /// </summary>
    public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

    public ServiceFilterConditionNew(string column, string caption, IQueryable<Service> dictionary,
        string autocompleteUrl = "service.ivp/Search")
        : this(column, caption, dictionary, "Path", "FullName", autocompleteUrl)
    {

    }
    /// <summary>
    /// Captions follow the order of the condition codes: the option built for index i carries value
    /// i + 1.
    /// </summary>
    private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"), ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в") };


    public ServiceFilterConditionNew(string column, string caption, IQueryable<Service> dictionary, string valuefield, string displayfield, string autocompleteUrl = "service.ivp/Search")
    {
        Column = column;
        _caption = caption;
        _dictionary = dictionary;
        _valueField = valuefield;
        _displayField = displayfield;
        _autocompleteUrl = autocompleteUrl;
    }

    public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
    {
        if (_type < 1 || string.IsNullOrEmpty(_value))
            return list;

        string[] ids = _value.Split(',');
        if (ids.Length == 0)
            return list;
        // Each entry is split on '|' and its last segment is parsed. For _value "1|5|12,1|7" this
        // gives ids ["1|5|12","1|7"] and serviceIds [12, 7]. Entries that yield no positive number
        // are dropped, and only codes 2 and 3 use this list.
        var serviceIds = ids.Select(s => s.Split(new[]{"|"},StringSplitOptions.RemoveEmptyEntries).LastOrDefault().ToInteger() ?? 0).Where(s => s > 0).ToList();
        switch (_type)
        {
            case 1:
                // последитаем одиночный запрос, но по разному в зависимости от того есть справочник или нет, если пуст - берем в самом списке
                if (_dictionary == null)
                {
                    // Each raw entry adds one StartsWith test, OR-ed onto a seed that is always
                    // false, so an entity passes only if some entry is a prefix of its path.
                    ISpecification<TEntity> specs = new Specification<TEntity>(p => false);
                    foreach (var id in ids)
                        specs = specs.Or(new Specification<TEntity>(p => p.Service != null && p.Service.Path.StartsWith(id)));
                    return list.Where(specs.Predicate);
                }
                ISpecification<Service> spec = new Specification<Service>(p => false);
                foreach (var id in ids)
                    spec = spec.Or(new Specification<Service>(p => p.Path.StartsWith(id)));
                // The dictionary query runs here and yields ids. After Init this is the in-memory
                // list of services already matched, so the entity query only receives a fixed id
                // list.
                var serviceIdsSub = _dictionary.Where(spec.Predicate).Select(s => s.Id).ToList();

                    return list.Where(t =>  serviceIdsSub.Contains(t.Service.Id ));                

            // Codes 2 and 3 compare Service.Id with the numbers parsed above; code 3 keeps every
            // entity whose service id is not in that list.
            case 2:
                return
                    list.Where(t  => serviceIds.Contains(t.Service.Id ));
            case 3:
                return
                    list.Where(t => !serviceIds.Contains(t.Service.Id ));
        }

        return list;
    }

    public string Render()
    {
        var ids = !string.IsNullOrEmpty(_value) ? _value.Split(',') : new string[0];
        // Selected options come from the dictionary rows whose Path equals one of the entries
        // exactly. With no selection or no dictionary, an empty DataTable leaves the list without
        // options.
        var dataSource = ids.Length == 0 || _dictionary == null ? new DataTable() : _dictionary
            .Where(x => ids.Contains(x.Path))
            .Select(s => new { s.Path, s.Id, s.FullName })
            .EvalDataSource(_displayField, _valueField);

        var sb = new StringBuilder();
        sb.Append("<div class=\"filterfield\"><table><tr><td class=\"tdlabel\"><label>")
            .Append(_caption)
            .Append("&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#serviceviewhint').show();\" onmouseout=\"$('#serviceviewhint').hide();\" onclick=\"return false;\">[?]</a>")
            .Append("</label>");
        sb.Append("<div class=\"popupwrapper indent20 hidden\" id=\"serviceviewhint\">")
            .Append("<div class=\"popup\">")
            .Append("<div class=\"details\">");
        sb.Append("<span>").Append(ResourceHelper.GeneralResource("Filter.ServiceFilterHint")).Append("</span>");
        sb.Append("</div></div></div>")
            .Append("</td>");

        sb.Append(string.Format(
            CultureInfo.InvariantCulture,
            "<td class=\"tdcondition\"><select class=\"form-control flttype fttsmalltree\" id=\"ftt{0}\" name=\"ftt{0}\" check-equalorchild=\"true\"><option value=\"0\" />",
            _columnId));

        for (var i = 0; i < _types.Length; i++)
            sb.Append(string.Format(
                CultureInfo.InvariantCulture,
                "<option value=\"{0}\" {2}>{1}</option>",
                i + 1,
                _types[i],
                _type == i + 1 ? " selected" : ""));

        sb.Append("</select></td>");

        // The multi-select is named flt plus the column id, so its entries come back as one
        // comma-separated request value. Its acurl and selurl attributes give client script the
        // search and select-list endpoints.
        sb.AppendFormat(
            CultureInfo.InvariantCulture,
            "<td class=\"tdvalue\"><div><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect child-autoselect\" acurl=\"{2}\" selurl=\"{3}\" acparams=\"getServiceFilterAcParams\">",
            _columnId,
            FormatHelper.RemoveTags(_caption),
            _autocompleteUrl,
            SelectUrl);

        foreach (DataRow row in dataSource.Rows)
            sb.Append(string.Format(
                CultureInfo.InvariantCulture,
                "<option value=\"{0}\" selected=\"true\">{1}</option>",
                Convert.ToString(row[_valueField], CultureInfo.InvariantCulture),
                Convert.ToString(row[_displayField], CultureInfo.InvariantCulture)));

        sb.Append("</select></div></td>");
        sb.Append("</tr></table></div>");
        return sb.ToString();
    }

    /// <summary>
    /// A missing or empty ftt key clears the selection, and an ftt value that is not a number sets
    /// the code to 0. HtmlEncode leaves the comma and pipe separators as they are.
    /// </summary>
    public void Init(NameValueCollection req)
    {
        _value = req["flt" + _columnId];
        _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
        if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
        {
            int.TryParse(req["ftt" + _columnId], out _type);
        }
        else
        {
            _value = null;
        }

        // матерьяли для простого запроса без присоединения таблицы в SQL
        if(Active && _dictionary != null && _type == 1 && !string.IsNullOrWhiteSpace(_value))
        {
            string[] ids = _value.Split(',');
            if (ids.Length == 0)
                return;

            ISpecification<Service> spec = new Specification<Service>(p => false);
            foreach (var id in ids)            
                spec = spec.Or(new Specification<Service>(p => p.Path.StartsWith(id)));
            
            // ToList runs the prefix query once and keeps the matches in memory; Filter later
            // reapplies the same prefix test to this list.
            _dictionary = _dictionary.Where(spec.Predicate).ToList().AsQueryable();
        }
    }

    public string GroupName { get; set; }

    /// <summary>
    /// Produces the query-string form that Init reads, for example
    /// "fttTask_Service=1&amp;fltTask_Service=1|5"; it is empty when no code is set.
    /// </summary>
    public override string ToString()
    {
        return _type > 0 ? $"ftt{_columnId}={_type}&flt{_columnId}={_value}" : string.Empty;
    }

    public string ToSQLString()
    {
        return string.Empty;
    }
    /// <summary>
    /// Queries the context's Services directly and ignores _dictionary. Unlike Filter, codes 2 and
    /// 3 compare whole entries with Path, so code 3 returns the id of every service whose path is
    /// not listed. An inactive condition gives an empty list.
    /// </summary>
    public async Task<List<int>> GetServiceIds(AlraNixDataContext dc)
    {
         var serviceIds = new List<int>();
        if (_type < 1 || string.IsNullOrEmpty(_value))
            return serviceIds;

        var ids = _value.Split(',');
        if (ids.Length == 0)
            return serviceIds;

        switch (_type)
        {
            case 1:
                ISpecification<Service> spec = new Specification<Service>(p => false);
                foreach (var id in ids)
                    spec = spec.Or(new Specification<Service>(p => p.Path.StartsWith(id)));
                return await dc.Services.Where(spec.Predicate).Select(s => s.Id).ToListAsync();                

            case 2:
                return
                   await dc.Services.Where(t =>  ids.Contains(t.Path)).Select(s => s.Id).ToListAsync();
            case 3:
                return
                    await dc.Services.Where(t => !ids.Contains(t.Path)).Select(s => s.Id).ToListAsync();
        }

        return serviceIds;
    }
}
