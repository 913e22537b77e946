/*
 * Filters assets by one numeric custom field, taking the comparison and its values from request
 * form data and applying them either as a LINQ query over field value rows or as a SQL condition
 * on an XML data column. The constructor splits the column key into a column name, an asset type
 * id and a field id. Init reads the chosen condition and values using request keys built from
 * those three parts, the same keys Render writes into the form and ToString writes into a query
 * string. Condition codes 1 to 7 follow the order of the caption list, and 0 means no condition:
 * Filter then returns the list unchanged, and ToString and ToSQLString return empty strings.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using CommonHelper = AlraNix.Common.Helpers.RequestHelper;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Фильтр по числовым полям имущества
    /// </summary>
    public class AssetFieldNumericFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;
        private readonly string _caption;
        private decimal _value1;
        private decimal _value2;
        /// <summary>
        /// Condition code: 0 is inactive, 1 equal, 2 greater, 3 lower, 4 is in, 5 between, 6
        /// defined, 7 undefined.
        /// </summary>
        private int _type;
        private int _fieldId;
        private int _assetTypeId;
        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        public bool Active => _type > 0;

        /// <summary>
        /// Turns dots into underscores so the column can be used inside form field ids and names.
        /// </summary>
        public string SafeColumn => Column.Replace('.', '_');


        /// <summary>
        /// Raw list text for the "is in" condition; it is only set when the condition is 4.
        /// </summary>
        private string _values = string.Empty;

        /// <summary>
        /// The order here fixes the condition codes, because Render gives the option at index i the
        /// value i + 1.
        /// </summary>
        private readonly string[] _types = {ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                ResourceHelper.GeneralResource("Filter", "Greater", "больше"),
                                ResourceHelper.GeneralResource("Filter", "Lower", "меньше"),
                                ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                                ResourceHelper.GeneralResource("Filter", "Between", "между"),
                                ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};

        public AssetFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            // Replaces _column with the part before the first underscore, so "Price_3_17" gives
            // column "Price", asset type 3 and field 17.
            ParseInitialData(column);
            _dc = dc;
        }

        public AssetFieldNumericFilterCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "") { }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Matches assets that have a value row for the field holding a number.
            if (_type == 6)
                return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue.HasValue == true));
            // && binds tighter than ||, so an asset matches either when it is of the asset type
            // and has no row for the field, or when it has a row for the field with no number.
            if (_type == 7)
                return list.Where(p => p.TypeId == _assetTypeId && !p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId) || 
                    p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.NumericValue.HasValue));

            switch (_type)
            {
                case 1:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue == _value1));
                case 2:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue > _value1));
                case 3:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue < _value1));
                case 4:
                    // An empty or unparsable list yields no numbers, and the query is then left
                    // unfiltered.
                    var inputIds = CommonHelper.GetNumberDecimalFromString(_values);
                    return inputIds.Length > 0 ? list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue != null && inputIds.Contains(pp.NumericValue.Value))) : list;
                case 5:
                    // Both ends are inclusive: with values 10 and 20, both 10 and 20 match.
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.NumericValue >= _value1 && pp.NumericValue <= _value2));
            }

            return list;
        }

        public string Render()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>",
                SafeColumn, _caption,  _assetTypeId,_fieldId, _classes));
            // The empty option with value 0 lets the user clear the condition.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",
                    SafeColumn, _assetTypeId, _fieldId));

            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                    i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }

            sb.Append("</select></td>");

            // The first input shows _value1 for conditions 1, 2, 3 and 5, and the HTML-encoded
            // list for 4; the second input is shown only for "between", and the value inputs are
            // hidden for "defined" and "undefined".
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}_{7}_{8}\" name=\"flt1{0}_{7}_{8}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}_{7}_{8}\" name=\"flt2{0}_{7}_{8}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>",
                SafeColumn, _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : _type == 4 ? WebUtility.HtmlEncode(_values) : "", _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "",
                _type == 5 ? "" : "hidden",_type == 4 ? "" : "hidden", _type == 4 ? "width150px" : "", _type == 6 || _type == 7 ? "hidden" : "", _assetTypeId, _fieldId));

            return sb.ToString();
        }

        public void Init(NameValueCollection req)
        {
            // If the key is missing, the current condition is kept; unparsable text sets it to 0,
            // which turns the filter off.
            if (!string.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId], out _type);
            }

            if (_type == 4)
            {
                // The list is kept as raw text and parsed later by Filter and ToSQLString, so the
                // numeric values are left as they are.
                _values = req["flt1" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId];

                return;
            }
            
            if (!string.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId]))
            {
                // Only a decimal point is allowed, with no sign or group separators, so "-5" or
                // "1,000" fail to parse and set the value to 0.
                decimal.TryParse(req["flt1" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId], NumberStyles.AllowDecimalPoint,
                    CultureInfo.CreateSpecificCulture("en-US"), out _value1);
            }

            if (!string.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId]))
            {
                decimal.TryParse(req["flt2" + SafeColumn + "_" + _assetTypeId + "_" + _fieldId], NumberStyles.AllowDecimalPoint, CultureInfo.CreateSpecificCulture("en-US"), out _value2);
            }
        }
      
        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // The key needs at least two underscores, otherwise reading parts[1] or parts[2]
            // throws; unparsable ids become 0.
            var parts = str.Split('_');

            _column = parts[0];
            int.TryParse(parts[1], out _assetTypeId);
            int.TryParse(parts[2], out _fieldId);
        }

        

        /// <summary>
        /// Values are written in invariant culture, so Init can read them back with its en-US parse
        /// using a dot as the decimal point.
        /// </summary>
        public override string ToString() =>
            _type <= 0 ? string.Empty : 
            _type == 4 ? string.Format("ftt{0}_{3}_{4}={1}&flt1{0}_{3}_{4}={2}", SafeColumn, _type, _values, _assetTypeId, _fieldId) :
            string.Format(CultureInfo.InvariantCulture, "ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}", SafeColumn, _type, _value1, _value2, _assetTypeId, _fieldId);

        public string ToSQLString()
        {
            if (_type == 6)
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId);
            if (_type == 7)
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);

            switch (_type)
            {
                case 1: 
                    // The stored text is cast to float here, so fractional values are kept.
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) = {2}", _assetTypeId, _fieldId, _value1);
                case 2: 
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) > {2}", _assetTypeId, _fieldId, _value1);
                case 3: 
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) < {2}", _assetTypeId, _fieldId, _value1);
                case 4:

                    // This uses a different helper from Filter, which parses the list with
                    // GetNumberDecimalFromString.
                    var inputIds = CommonHelper.GetIdsFromString(_values);
                    var sb = new StringBuilder();

                    sb.AppendFormat("TypeId={0} AND ", _assetTypeId);
                    // Remembers where the type condition ends, so the loop can tell the first id,
                    // which opens a bracket, from later ids, which get " OR ".
                    var prefixLength = sb.Length;

                    foreach (var id in inputIds)
                    {
                        sb.Append(sb.Length > prefixLength ? " OR " : "(");
                        // For asset type 3, field 17 and ids 5 and 8, this builds "TypeId=3 AND
                        // (CAST(...)=5 OR CAST(...)=8)".
                        sb.AppendFormat(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) as float)={1}", _fieldId, id);
                    }

                    // With no ids only the asset type condition is returned.
                    if (sb.Length == prefixLength)
                        return string.Format(CultureInfo.InvariantCulture, "TypeId={0}", _assetTypeId);
                    sb.Append(")");

                    return sb.ToString();
                    
                case 5: 
                    // Like Filter's "between", both ends are included.
                    return string.Format(CultureInfo.InvariantCulture, "TypeId={0} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) >= {2} AND CAST(CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) as float) <= {3}", _assetTypeId, _fieldId, _value1, _value2);
                // Conditions 0 and unknown codes give no SQL condition.
                default: return string.Empty;
            }
        }
    }
}
