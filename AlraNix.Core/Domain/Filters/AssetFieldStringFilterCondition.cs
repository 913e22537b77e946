/*
 * Filters assets by the text of one custom field, which is identified by an asset type id and a
 * field id. The constructor splits the column key into those ids. Init reads the posted comparison
 * code and text from form keys built from the same three parts, and Filter, ToSQLString, Render
 * and ToString all read that shared state. Codes 1 to 6 compare the field's text, 7 and 8 test
 * whether it is set, and 0 or any other code leaves the query unchanged. Until Init has run, the
 * code stays 0 and every member acts as if no condition were chosen.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    public class AssetFieldStringFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        /// <summary>
        /// The name part of the key. After ParseInitialData it holds only the text before the first
        /// underscore.
        /// </summary>
        private string _column;
        private readonly string _caption;
        private string _value;
        /// <summary>
        /// The comparison code chosen by the user. 0 means none, and 1 to 8 follow the order of
        /// _types.
        /// </summary>
        private int _type;
        private int _fieldId;
        private int _assetTypeId;
        private readonly AlraNixDataContext _dc;

        public string DataColumn { get; set; }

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
        /// Codes 7 and 8 need no text, so they count as active without a posted value.
        /// </summary>
        public bool Active => _type == 7 || _type == 8 || (_type > 0 && !string.IsNullOrEmpty(_value));

        public AssetFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption)
              :this(dc,column, caption, "")
        {

        }

        /// <summary>
        /// The order here defines the codes: entry i is offered as option value i+1, so Contains is
        /// 1 and Undefined is 8.
        /// </summary>
        private readonly string[] _types = new[]{ResourceHelper.GeneralResource("Filter","Contains","содержит"),
              ResourceHelper.GeneralResource("Filter","NotContains","не содержит"),ResourceHelper.GeneralResource("Filter","Equal","равно"),
              ResourceHelper.GeneralResource("Filter","NotEqual","не равно"),ResourceHelper.GeneralResource("Filter","StartsWith","начинается с"),
              ResourceHelper.GeneralResource("Filter","EndsWith","заканчивается на"),ResourceHelper.GeneralResource("Filter","Defined","задано"),
              ResourceHelper.GeneralResource("Filter","Undefined","не задано")};

        /// <summary>
        /// The column is expected in the form name_assetTypeId_fieldId.
        /// </summary>
        public AssetFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption, string classes)
            :base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;

            ParseInitialData(column);
        }

        /// <summary>
        /// This constructor does not parse column, so the asset type and field ids stay 0 and the
        /// keys end in _0_0.
        /// </summary>
        public AssetFieldStringFilterCondition(AlraNixDataContext dc, string data, string column, string caption,string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
        }

        public void Init(NameValueCollection req)
        {
            // For column F, type 12 and field 34, this reads fltF_12_34 and fttF_12_34, the same
            // names Render writes into the form.
            _value = req["flt" + _column + "_" + _assetTypeId + "_" + _fieldId];
            // The value is held as posted. Render HTML-encodes it when writing it into the page.
	        // The type changes only when its key is present. A failed parse sets it to 0, meaning
	        // no condition.
	        if (!string.IsNullOrEmpty(req["ftt"+_column+"_"+_assetTypeId+"_"+_fieldId]))
	        {
		        int.TryParse(req["ftt"+_column+"_"+_assetTypeId+"_"+_fieldId],out _type);
	        }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Given "F_12_34", this sets column to F, the asset type to 12 and the field to 34. A part
        /// that is not numeric leaves that id at 0.
        /// </summary>
        private void ParseInitialData(string str)
        {
            var spl = str.Split('_');
            _column = spl[0];
            int.TryParse(spl[1], out _assetTypeId);
            int.TryParse(spl[2], out _fieldId);            
        }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Code 7 keeps assets of any type that have a non-empty value row for the field.
            if (_type == 7)
            {
                return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != null && pp.Value != ""));
            }
            if (_type == 8)
            {
                // Code 8 keeps assets of this type that have no row for the field, plus any asset
                // whose row for the field is null or empty.
                return
                    list.Where(
                        p =>
                            (p.TypeId == _assetTypeId && !p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId)) ||
                            (p.AssetFieldValues.Any(
                                pp => pp.FieldId == _fieldId && (pp.Value == null || pp.Value == ""))));
            }

            // Codes 1 to 6 need text. Without it the query is returned unchanged, which agrees
            // with Active.
            if (string.IsNullOrEmpty(_value))
            {
                return list;
            }

            switch (_type)
            {                
                // Codes 1 to 4 lower both sides, so "abc" matches "ABC"; codes 5 and 6 compare as
                // typed. Any passes an asset when at least one row for the field matches, so
                // assets with no row for the field drop out, even under codes 2 and 4.
                case 1:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower().Contains(_value.ToLower())));
                case 2:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.Value.ToLower().Contains(_value.ToLower())));
                case 3:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() == _value.ToLower()));
                case 4:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() != _value.ToLower()));
                case 5:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.StartsWith(_value)));
                case 6:
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.EndsWith(_value)));
                default:
                    return list;
            }
        }
        
        public string Render()
        {
            var output = new StringBuilder();
            // The label points at the text input, whose id is built the same way as its name.
            output.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}_{3}\">{1}</label></td>", _column, _caption, _assetTypeId, _fieldId,_classes));
	        // Option 0 is the empty choice, which Init parses back to 0.
	        output.Append(string.Format(CultureInfo.InvariantCulture, 
		        "<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",_column,_assetTypeId,_fieldId));

            for (var i = 0; i < _types.Length; i++)
            {
                // With _type 3, the third entry, Equal, is marked selected.
                output.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],_type==i+1?" selected":""));
            }

            output.Append("</select></td>");
            // The text box gets the hidden class for codes 7 and 8, since they take no text.
            output.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {2}\" id=\"flt{0}_{3}_{4}\" name=\"flt{0}_{3}_{4}\" value=\"{1}\"/></td></tr></table></div>", _column, System.Web.HttpUtility.HtmlEncode(_value),_type==7||_type== 8?"hidden":"",_assetTypeId,_fieldId));
            return output.ToString();
        }
        
        public override string ToString()
        {
            // Writes the posted keys back as a query-string fragment, or an empty string when no
            // code is set.
            return _type <= 0 ? string.Empty : $"ftt{_column}_{_assetTypeId}_{_fieldId}={_type}&flt{_column}_{_assetTypeId}_{_fieldId}={_value}";
        }

        public string ToSQLString()
        {
            if (_type == 7)
            {
                // The field text is read from the XML column Data through an XQuery on the field
                // element whose id attribute matches, then cast to nvarchar; every branch also
                // limits rows to the asset type.
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max))) > 0", _assetTypeId, _fieldId);
            }
            if (_type == 8)
            {
                // Unlike Filter, code 8 here matches only empty text on assets of this type.
                return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);
            }
            if (string.IsNullOrEmpty(_value)) return string.Empty;
            // Single quotes are doubled so that O'Neil becomes O''Neil inside the SQL literal.
            var value = _value.Replace("'", "''");
            switch (_type)
            {                
                case 1:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '%{1}%'", _assetTypeId, value,_fieldId);
                case 2:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) NOT LIKE '%{1}%'", _assetTypeId, value, _fieldId);
                case 3:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) = '{1}'", _assetTypeId, value, _fieldId);
                case 4:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) <> '{1}'", _assetTypeId, value, _fieldId);
                case 5:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '{1}%'", _assetTypeId, value, _fieldId);
                case 6:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{2}""])')AS nvarchar(max)) LIKE '%{1}'", _assetTypeId, value, _fieldId);
                default:
                    return string.Empty;
            }
        }

    }
}
