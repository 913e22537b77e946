/*
 * Implements a yes/no asset filter on whether assets of one type carry a non-empty value in one
 * custom field. The column argument packs a column name, an asset type id and a field id,
 * separated by underscores, and the constructor splits them apart. All three parts then form the
 * request key that Init reads, the select name that Render writes and the pair that ToString
 * returns. Filter and ToSQLString apply the same rule, one as a LINQ query and one as a SQL
 * fragment. Both keep only assets of the given type; choice 1 then keeps those whose field value
 * is non-empty and choice 2 those whose value is empty.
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

public class XmlBoolFilterAssetCondition : BaseFilterCondition, IFilterCondition<Asset>
{
    private readonly string _caption;
    private readonly AlraNixDataContext _dc;
    private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

    private string _column;

    private int _fieldId;
    /// <summary>
    /// Selected choice, where 0 means inactive. Init sets it from the request.
    /// </summary>
    private int _type;
    private int _assetTypeId;

    public XmlBoolFilterAssetCondition(AlraNixDataContext dc, string column, string caption, string classes)
        : base(classes)
    {
        _column = column;
        _caption = caption;
        ParseInitialData(column);
        _dc = dc;
    }

    public XmlBoolFilterAssetCondition(AlraNixDataContext dc, string column, string caption)
        : this(dc, column, caption, "")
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
        // The key uses the parsed parts; for example a column argument of "Data_5_12" gives the
        // key "fttData_5_12".
        if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
        {
            // A value that fails to parse sets _type to 0, which disables the filter.
            _ = int.TryParse(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
        }
    }

    public string? GroupName { get; set; }

    private void ParseInitialData(string str)
    {
        // Needs at least three parts, or the indexing throws IndexOutOfRangeException. For example
        // "Data_5_12" yields column "Data", type 5 and field 12; non-numeric parts leave the ids
        // at 0.
        var ss = str.Split('_');
        _column = ss[0];
        _ = int.TryParse(ss[1], out _assetTypeId);
        _ = int.TryParse(ss[2], out _fieldId);
    }

    public IQueryable<Asset> Filter(IQueryable<Asset> list)
    {
        switch (_type)
        {
            case 1:
                // Assets of any other type are dropped under both choices. Pairing each asset with
                // uf_GetAssetAttribute(Id, field id) lets the non-empty test run on that result
                // before the query projects back to the asset.
                return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { asset = x, attribute = _dc.uf_GetAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute != null && x.attribute != "").Select(x => x.asset);
            case 2:
                // Treats both null and an empty string as having no value.
                return list.Where(x => x.TypeId == _assetTypeId).Select(x => new { asset = x, attribute = _dc.uf_GetAssetAttribute(x.Id, _fieldId) }).Where(x => x.attribute == null || x.attribute == "").Select(x => x.asset);
            default:
                return list;
        }
    }

    public string Render()
    {
        var filter = new StringBuilder();
        filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<div class=""filterfield {4}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}_{2}_{3}"">{1}</label></td>", SafeColumn, _caption, _assetTypeId, _fieldId, _classes));
        // The select name has the form ftt{column}_{type}_{field}, which is the same key pattern
        // that Init looks up.
        filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />", SafeColumn, _assetTypeId, _fieldId));
        for (var i = 0; i < _types.Length; i++)
        {
            filter.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        }

        _ = filter.Append(@"</select></td><td class=""tdvalue"">&nbsp;</td></tr></table></div>");
        return filter.ToString();
    }

    public override string ToString()
    {
        // Example: column "Data", type 5, field 12 and choice 1 give "fttData_5_12=1".
        return _type > 0 ? string.Format("ftt{0}_{2}_{3}={1}", _column, _type, _assetTypeId, _fieldId) : string.Empty;
    }

    public string ToSQLString()
    {
        // The fragment uses XQuery to read the text of the field element whose id attribute equals
        // the field id from the Data XML column. It casts that text to nvarchar and compares it
        // with an empty string.
        return _type switch
        {
            1 => string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId),
            2 => string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId),
            _ => string.Empty,
        };
    }
}
