/*
 * Narrows a queryable of entities by one column against a set of ids picked from a lookup list,
 * and renders and round-trips the matching filter form. Init reads the condition type from request
 * key "ftt"+column and the id list from "flt"+column. Filter turns them into a Dynamic LINQ
 * predicate, ToSQLString into a SQL fragment on alias [t0], Render into HTML controls, and
 * ToString back into query-string pairs. Types 1 to 4 mean in, not in, defined and undefined, in
 * the order of _types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using System.Globalization;
using AlraNix.Common.Helpers;
using AlraNix.Web.Toolkit;

namespace AlraNix.Common.Filter;

public class SelectFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity> where TEntity : class, new()
{
    private string _column;
    private readonly string _caption;
    protected string _value;   // содержит идентификаторы элементов, разделенные запятыми
    private readonly string _valueField;
    private readonly string _displayField;
    private readonly System.Linq.IQueryable _dictionary;
    /// <summary>
    /// Condition type posted by the form: 0 or less means no filtering, and 1 to 4 select the
    /// labels of _types one-based.
    /// </summary>
    protected int _type;
    private readonly string[] _types = new string[] { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"), 
        ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

    public string Column { get => _column; set => _column = value; }
    public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

    public SelectFilterCondition(string column, string caption, IQueryable dictionary) : this(column, caption, dictionary, "Id", "Name", "") { }

    public SelectFilterCondition(string column, string caption, IQueryable dictionary, string classes) : this(column, caption, dictionary, "Id", "Name", classes) { }

    public SelectFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
        : this(column, caption, dictionary, valuefield, displayfield, "") { }

    public SelectFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield, string classes)
        : base(classes)
    {
        _column = column;
        _caption = caption;
        _dictionary = dictionary;
        _valueField = valuefield;
        _displayField = displayfield;
    }

    /// <summary>
    /// Wraps each pair as an anonymous Id/Name object, so the key/value list is read through the
    /// same value and display fields as a queryable dictionary. Render converts each Id with
    /// Convert.ToInt32, so the keys must be integer strings.
    /// </summary>
    public SelectFilterCondition(string column, string caption, IEnumerable<KeyValuePair<string, string>> dictionary, string classes)
        : base(classes)
    {
        _column = column;
        _caption = caption;
        _dictionary = dictionary.Select(d => new { Id = d.Key, Name = d.Value }).AsQueryable();
        _valueField = "Id";
        _displayField = "Name";
    }

    public SelectFilterCondition(string column, string caption, IEnumerable<KeyValuePair<string, string>> dictionary)
        : this(column, caption, dictionary, "") { }

    /// <summary>
    /// Types 3 and 4 are checked before the value test because they need no ids. For the other
    /// types, each parsed id adds one comparison. Example: with column CategoryId, ids 3,7 and type
    /// 1, the result is "CategoryId == 3 || CategoryId == 7". Any other type gives "CategoryId != 3
    /// &amp;&amp; CategoryId != 7", and type 2 adds "|| CategoryId == null", where &amp;&amp; binds
    /// tighter than ||.
    /// </summary>
    public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
    {
        if (_type == 3)
        {
            return list.Where(_column + "!=null");
        }
        if (_type == 4)
        {
            return list.Where(_column + "==null");
        }
        if (_type < 1 || string.IsNullOrEmpty(_value))
        {
            return list;
        }
        int[] selectedIds = RequestHelper.GetIdsFromString( _value);
        if (selectedIds is null || selectedIds.Length == 0)
        {
            return list;
        }
        StringBuilder sb = new();
        string cmp = _type == 1 ? " == " : " != ";
        string lo = _type == 1 ? " || " : " && ";
        foreach (int id in selectedIds)
        {
            if (sb.Length > 0)
            {
                sb.Append(lo);
            }
            sb.Append(_column).Append(cmp).Append(id);
        }
        if (_type == 2)
        {
            if (sb.Length > 0)
            {
                sb.Append(" || ");
            }
            sb.Append(_column).Append(" == null");
        }
        string whereString = sb.ToString();
        return list.Where(whereString);
    }

    /// <summary>
    /// Builds one table row with three parts: a label, a condition select numbered 1..4 after a
    /// blank option 0, and a multi-select of every dictionary row. Options whose integer value is
    /// among the posted ids are marked selected, and the value list is hidden for types 3 and 4.
    /// </summary>
    public string Render()
    {
        var sb = new StringBuilder();
        sb.AppendFormat("<div class=\"filterfield {0}\">", _classes).Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
        sb.Append(string.Format(CultureInfo.InvariantCulture,
            "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
        for (var i = 0; i < _types.Length; i++)
        {
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        }
        sb.Append("</select></td>");

        int[] ids = RequestHelper.GetIdsFromString(_value);
        // The table is built with the display and value field names, and the loop below reads its
        // columns by those same names.
        DataTable dt = DataBinder.EvalDataSource(_dictionary, _displayField, _valueField);
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
            _column, _caption, (_type == 3 || _type == 4) ? "class=\"hidden\"" : "");
        foreach (DataRow r in dt.Rows)
        {
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                Convert.ToString(r[_valueField], CultureInfo.InvariantCulture),
                Convert.ToString(r[_displayField], CultureInfo.InvariantCulture),
                ids is not null && ids.Contains(Convert.ToInt32(r[_valueField], CultureInfo.InvariantCulture)) ? "selected=\"true\"" : ""));
        }
        sb.Append("</select></div></td></tr></table></div>");
        return sb.ToString();
    }

    /// <summary>
    /// Reads the pair of form fields named after the column and HTML-encodes the id string before
    /// storing it. When the type field is missing or empty, the ids are cleared but _type keeps its
    /// previous value. A non-numeric type parses to 0, which disables the filter.
    /// </summary>
    public void Init(NameValueCollection req)
    {
        _value = req["flt" + _column];
        _value = _value is not null ? HttpUtility.HtmlEncode(_value) : _value;
        string type = req["ftt" + _column];
        if (!string.IsNullOrEmpty(type))
        {
            int.TryParse(type, out _type);
        }
        else
        {
            _value = null;
        }
    }

    public string GroupName { get; set; }

    /// <summary>
    /// Emits the same ftt/flt keys that Init reads, so the result can serve as a query string to
    /// restore this condition. Types of 0 or less give an empty string.
    /// </summary>
    public override string ToString()
    {
        if (_type <= 0)
        {
            return string.Empty;
        }
        return string.Format("ftt{0}={1}&flt{0}={2}", _column, _type, _value);
    }

    /// <summary>
    /// Mirrors Filter in SQL against alias [t0], wrapping the id comparisons in parentheses.
    /// Example: column StatusId, ids 2,5 and type 2 give "([t0].StatusId&lt;&gt;2 AND
    /// [t0].StatusId&lt;&gt;5 OR [t0].StatusId IS NULL)". The closing ) pairs with the ( added
    /// before the first id, which always exists because an empty id list has already returned.
    /// </summary>
    public string ToSQLString()
    {
        if (_type == 3)
        {
            return string.Format("[t0].{0} IS NOT NULL", _column);
        }
        if (_type == 4)
        {
            return string.Format("[t0].{0} IS NULL", _column);
        }
        if (_type < 1 || string.IsNullOrEmpty(_value))
        {
            return string.Empty;
        }
        int[] selectedIds = RequestHelper.GetIdsFromString(_value);
        if (selectedIds is null || selectedIds.Length == 0)
        {
            return string.Empty;
        }
        StringBuilder sb = new();
        string cmp = _type == 1 ? "=" : "<>";
        string lo = _type == 1 ? " OR " : " AND ";
        foreach (int id in selectedIds)
        {
            sb.Append(sb.Length > 0 ? lo : "(");
            sb.Append("[t0].").Append(_column).Append(cmp).Append(id);
        }
        if (_type == 2)
        {
            sb.Append(" OR [t0].").Append(_column).Append(" IS NULL");
        }
        sb.Append(")");
        return sb.ToString();
    }
}
