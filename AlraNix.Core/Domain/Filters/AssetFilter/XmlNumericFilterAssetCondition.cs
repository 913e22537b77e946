/*
 * Filters assets by a numeric value stored in one field of their XML data, for one asset type and
 * one field id that are parsed out of the column string at construction. Init reads the chosen
 * comparison and values from request parameters named after SafeColumn, asset type and field id.
 * Render writes HTML controls under the same names and ToString writes them as a query string, so
 * all three must agree on these names. Filter applies the condition to an IQueryable through the
 * data context's numeric-attribute function, while ToSQLString builds a matching SQL condition
 * over the XML Data column. Type codes 1 to 7 follow the order of the _types captions.
 */
using AlraNix.Common.Filter;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using System;
using System.Linq;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using AlraNix.Domain.Models;
using System.Text;

namespace AlraNix.Domain.Filters.AssetFilter;

/// <summary>
/// Класс условия фильтрации для активов
/// </summary>
public class XmlNumericFilterAssetCondition : BaseFilterCondition, IFilterCondition<Asset>
{
    #region string value

    private string _column;

    /// <summary>
    /// Название колонки для фильтрации (например [t0].Title)
    /// </summary>
    public string Column
    {
        get
        {
            return _column;
        }
        set
        {
            _column = value;
        }
    }
    /// <summary>
    /// Заголовок фильтра
    /// </summary>
    private readonly string _caption;
    /// <summary>
    /// Числовое значение 1
    /// </summary>
    private float _value1;
    /// <summary>
    /// Числовое значение 2
    /// </summary>
    private float _value2;
    /// <summary>
    /// Тип числового фильтра
    /// </summary>
    private int _type;
    /// <summary>
    /// Id поля в описании которого хранятся данные
    /// </summary>
    private int _fieldId;
    /// <summary>
    /// Id типа записи к которому относится фильтр
    /// </summary>
    private int _assetTypeId;
    /// <summary>
    /// Data context whose uf_GetNumericAssetAttribute function Filter calls inside the query
    /// expressions to read the field value of each asset.
    /// </summary>
    private readonly AlraNixDataContext _dc;

    /// <summary>
    /// Определяет активен фильтр или нет
    /// </summary>
    public bool Active
    {
        // A _type of 0 makes the filter inactive; the empty first option in Render and a failed
        // parse in Init both give 0.
        get { return _type > 0; }
    }
    /// <summary>
    /// Колонка в Safe-варианте для отображения в представлении
    /// </summary>
    public string SafeColumn
    {
        get
        {
            // Dots are replaced so the column can be part of HTML ids and request keys, for
            // example [t0].Data becomes [t0]_Data.
            return Column.Replace('.', '_');
        }
    }

    /// <summary>
    /// Значения фильтра в строковом формате
    /// </summary>
    private string _values = string.Empty;
    /// <summary>
    /// Captions of the comparison types; the caption at index i is offered as option value i + 1,
    /// so index 0 (equal) is type 1 and index 6 (undefined) is type 7.
    /// </summary>
    private readonly string[] _types = new[] {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
            ResourceHelper.GeneralResource("Filter", "Lower", "меньше"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "Between", "между"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
        };
    public XmlNumericFilterAssetCondition(AlraNixDataContext dc, string column, string caption, string classes)
        : base(classes)
    {
        // _column is set here and then overwritten by ParseInitialData with only the part before
        // the first underscore.
        _column = column;
        _caption = caption;
        ParseInitialData(column);
        _dc = dc;
    }

    public XmlNumericFilterAssetCondition(AlraNixDataContext dc, string column, string caption) :
        this(dc, column, caption, "")
    { }
    public IQueryable<Asset> Filter(IQueryable<Asset> list)
    {
        // Types 6 and 7 only test whether the field has a value at all, so they ignore _value1 and
        // _value2.
        switch(_type){
            case 6:
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetNumericAssetAttribute(l.Id, _fieldId) != null);
            case 7:
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetNumericAssetAttribute(l.Id, _fieldId) == null);
        }
        switch (_type)
        {
            case 1:
                // For types 1 to 3, an asset whose field has no value yields null, the comparison
                // is not true, and the asset is dropped.
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetNumericAssetAttribute(l.Id, _fieldId) == _value1);
            case 2:
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetNumericAssetAttribute(l.Id, _fieldId) > _value1);
            case 3:
                return list.Where(l => l.TypeId == _assetTypeId && _dc.uf_GetNumericAssetAttribute(l.Id, _fieldId) < _value1) ;
            case 4:
                // The raw list kept by Init is parsed into floats only here; assets without a
                // value are excluded before the value is cast to float for the Contains test.
                var inputIds = RequestHelper.GetNumberFloatFromString(_values);
                return list.Where(x => x.TypeId == _assetTypeId)
                    .Select(x => new { task = x, attribute = _dc.uf_GetNumericAssetAttribute(x.Id, _fieldId) } ) 
                        .Where(x => x.attribute != null && inputIds.Contains((float) x.attribute))
                            .Select(x => x.task);
            case 5:
                // Both bounds are inclusive: with _value1 10 and _value2 20, values 10, 15 and 20
                // match, and if _value1 exceeds _value2 nothing matches.
                return list.Where(x => x.TypeId == _assetTypeId)
                    .Select(x => new { task = x, attribute = _dc.uf_GetNumericAssetAttribute(x.Id, _fieldId) })
                    .Where(x => x.attribute >= _value1 && x.attribute <= _value2)
                    .Select(x => x.task);
        }
        // Type 0 and any unknown code leave the query unchanged.
        return list;
    }

    #endregion
    #region Заполнение фильтра

    public string Render()
    {
        var builder = new StringBuilder();

        // The label's for attribute points at the first value input, whose id uses the same flt1
        // prefix, SafeColumn, asset type and field id.
        builder.Append(string.Format(CultureInfo.InvariantCulture, @"<div class=""filterfield {4}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt1{0}_{2}_{3}"">{1}</label></td>",
         SafeColumn, _caption, _assetTypeId, _fieldId, _classes));

        // The empty option with value 0 lets the user switch the filter off.
        builder.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype fttnumeric"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />", SafeColumn, _assetTypeId, _fieldId));

        for (int i = 0; i < _types.Length; i++)
        {
            
            // Marks the option matching the current _type, so the form shows the condition read by
            // Init.
            builder.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>",
                i + 1, _types[i], _type == i + 1 ? " selected" : ""));
        }
        
        builder.Append(@"</select></td>");
        // The first input shows _value1 for types 1, 2, 3 and 5, the HTML-encoded raw list for
        // type 4 and nothing otherwise; it is hidden for types 6 and 7, the second input is shown
        // only for type 5 and the numeric3 span only for type 4.
        builder.Append(string.Format(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><input class=""form-control numeric {5} {6}"" type=""text"" id=""flt1{0}_{7}_{8}"" name=""flt1{0}_{7}_{8}"" value=""{1}"" /> <span class=""numeric2 {3}""> {5} <input class=""numeric"" type=""text"" id=""flt2{0}_{7}{8}"" name=""flt2{0}_{7}_{8}"" value=""{2}"" /></span><span class=""numeric3 {4}"">{6}</span></td></tr></table></div>",
            SafeColumn, (_type > 0 && _type != 6 && _type != 7 && _type!=4) ? _value1.ToString(CultureInfo.InvariantCulture) : (_type==4 ? WebUtility.HtmlEncode(_values) : ""), _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "", _type == 5 ? "" : "hidden", (_type == 4)?"" : "hidden", (_type == 4)?"width150px" :"", (_type == 6 || _type == 7) ? "hidden" : "", _assetTypeId, _fieldId));

        return builder.ToString();
    }

    #endregion

    #region Чтение фильтра из строки запроса

    /// <summary>
    /// Заполняет поля условия фильтра из запроса
    /// </summary>
    public void Init(NameValueCollection req)
    {
        // Keys are built as prefix, SafeColumn, asset type and field id, for example fttData_3_15
        // for column Data_3_15. If the key is absent or empty, _type keeps its previous value; if
        // it is not an integer, TryParse sets _type to 0.
        if (!String.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
        {
            int.TryParse(req["ftt" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
        }
        if (_type == 4)
        {
            // For type 4 the list is kept as raw text and parsed later by Filter and ToSQLString,
            // so the numeric values are not read.
            _values = req["flt1" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()];
            return;
        }
        if (!String.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
        {
            // A comma is turned into a dot so 1,5 parses as 1.5; AllowDecimalPoint admits no sign
            // or thousands separator, so input like -3 fails and sets _value1 to 0.
            float.TryParse(req["flt1" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()].Replace(",", "."),
                NumberStyles.AllowDecimalPoint, CultureInfo.CreateSpecificCulture("en-US"),
                out _value1);
        }
        // The second value is read the same way and serves as the upper bound for type 5.
        if (!String.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
        {
            float.TryParse(req["flt2" + SafeColumn + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()].Replace(",", "."),
                NumberStyles.AllowDecimalPoint, CultureInfo.CreateSpecificCulture("en-US"),
                out _value2);
        }
    }
    #endregion

    /// <summary>
    /// Заголовок группы фильтров (в данном случае не используется)
    /// </summary>
    public string GroupName { get; set; }
    /// <summary>
    /// Разбор данных Id-шников из строки Column
    /// </summary>
    /// <param name="str">На вход подаётся строка колонки Column</param>
    private void ParseInitialData(string str)
    {
        // Expects column, asset type id and field id joined by underscores, so Data_3_15 gives
        // column Data, asset type 3 and field 15. A string with fewer than two underscores makes
        // parts[1] or parts[2] throw IndexOutOfRangeException, and a non-numeric id becomes 0.
        var parts = str.Split('_');
        _column = parts[0];
        int.TryParse(parts[1], out _assetTypeId);
        int.TryParse(parts[2], out _fieldId);
    }

    /// <summary>
    /// Формирует строку в параметрами запроса по фильтру
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // An inactive filter adds nothing to the query string.
        if (_type <= 0)
        {
            return String.Empty;
        }
        if (_type == 4)
        {
            // Type 4 writes the raw list as flt1, which is what Init reads back for that type.
            return string.Format(@"ftt{0}_{3}_{4}={1}&flt1{0}_{3}_{4}={2}", SafeColumn, _type, _values, _assetTypeId, _fieldId);
        }
        else
        {
            // Otherwise both values are written, for example
            // fttData_3_15=5&flt1Data_3_15=10&flt2Data_3_15=20 for type 5 with bounds 10 and 20.
            return string.Format("ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", SafeColumn, _type, _value1, _value2, _assetTypeId, _fieldId);
        }
    }

    /// <summary>
    /// Формирует строку условия SQL по фильтру
    /// </summary>
    /// <returns></returns>
    public string ToSQLString()
    {
        if (_type == 6)
        {
            // The XQuery data() of the field with this id is cast to text, and a non-empty string
            // means the field is set.
            return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != ''",
                _assetTypeId, _fieldId);
        }

        if (_type == 7)
        {
            return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) = ''",
                _assetTypeId, _fieldId);
        }

        switch (_type)
        {
            case 1:
                // The field text is cast to int before it is compared with _value1.
                return string.Format(CultureInfo.InvariantCulture, @"TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) as int) = {2}",
                    _assetTypeId, _fieldId, _value1);
            case 2:
                return string.Format(CultureInfo.InvariantCulture, @"TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) as int) > {2}",
                    _assetTypeId, _fieldId, _value1);
            case 3:
                return string.Format(CultureInfo.InvariantCulture, @"TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) as int) < {2}",
                    _assetTypeId, _fieldId, _value1);
            case 4:
                // Here the list is parsed as ids, not as the floats that Filter uses.
                var ids = RequestHelper.GetIdsFromString(_values);
                var builder = new StringBuilder();
                builder.AppendFormat("TypeId={0} AND ", _assetTypeId);
                // prefixLength records where the conditions start, so a longer builder means at
                // least one id was added. With ids 1 and 2 the result is TypeId=3 AND (CAST(...)=1
                // OR CAST(...)=2).
                var prefixLength = builder.Length;
                foreach (var id in ids)
                {
                    builder.Append(builder.Length > prefixLength ? " OR " : "(" );
                    builder.AppendFormat(CultureInfo.InvariantCulture, @"CAST(CAST(Data.query('data(/data/field[@id=""{0}""])') AS nvarchar(max)) as int)={1}", _fieldId, id);
                }
                // When the list is empty the result ends in "AND 1=0", so no row matches.
                builder.Append(builder.Length > prefixLength ? ")" : "1=0");
                return builder.ToString();
            case 5:
                // Both bounds are inclusive, as in Filter.
                return string.Format(CultureInfo.InvariantCulture, @"TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) as int) >= {2} AND CAST(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) as int) <= {3}",
                    _assetTypeId, _fieldId, _value1, _value2);
            default:
                // Type 0 and unknown codes give an empty condition.
                return string.Empty;
        }
    }
}
