/*
 * Implements a yes/no asset filter on whether an asset has any linked TaskAssets entries. Init
 * reads the chosen value from the request field "ftt" plus the column with dots turned into
 * underscores. Render emits a labelled select whose option values match that choice. Filter
 * narrows an asset query: 1 keeps assets with at least one entry, 2 keeps those with none, and any
 * other value leaves the query unchanged.
 */
#nullable enable
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using LinqKit;

namespace AlraNix.Domain.Filters.AssetFilter;

public class AssetHasTasksFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
{
    private readonly string _caption;
    /// <summary>
    /// Captions for choices 1 and 2. Each option value is its index plus one, so Yes posts 1 and No
    /// posts 2.
    /// </summary>
    private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

    private string _column;

    /// <summary>
    /// Selected choice. It stays 0, which means inactive, until Init parses a positive value.
    /// </summary>
    private int _type;

    public AssetHasTasksFilterCondition(string column, string caption, string classes)
        : base(classes)
    {
        _column = column;
        _caption = caption;
    }

    public AssetHasTasksFilterCondition(string column, string caption)
        : this(column, caption, "")
    {
    }

    public string Column
    {
        get => _column;
        set => _column = value;
    }

    public bool Active => _type > 0;

    public string SafeColumn => _column.Replace('.', '_');

    public void Init(NameValueCollection req)
    {
        if (!string.IsNullOrEmpty(req["ftt" + SafeColumn]))
        {
            // A value that fails to parse sets _type to 0 and switches the filter off; for example
            // "abc" gives 0.
            _ = int.TryParse(req["ftt" + SafeColumn], out _type);
        }
    }

    public string? GroupName { get; set; }

    public string Render()
    {
        var filter = new StringBuilder();
        filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<div class=""filterfield {2}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}"">{1}</label></td>", SafeColumn, _caption, _classes));
        // The leading value-0 option lets the user clear the filter.
        filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype"" id=""ftt{0}"" name=""ftt{0}""><option value=""0"" />", SafeColumn));
        for (var i = 0; i < _types.Length; i++)
        {
            filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        }

        _ = filter.Append(@"</select></td><td class=""tdvalue"">&nbsp;</td></tr></table></div>");
        return filter.ToString();
    }

    public IQueryable<Asset> Filter(IQueryable<Asset> list)
    {
        switch (_type)
        {
            case 1:
                return list.Where(a => a.TaskAssets.Count > 0);
            case 2:
                return list.Where(a => a.TaskAssets.Count == 0);
            default:
                return list;
        }
    }

    public override string ToString()
    {
        // Returns a query-string pair only while the filter is active; for example column "Tasks"
        // with choice 2 gives "fttTasks=2".
        return _type <= 0 ? string.Empty : string.Format("ftt{0}={1}", _column, _type);
    }

    public string ToSQLString()
    {
        // This condition has no SQL form, so every choice yields an empty string.
        return string.Empty;
    }
}
