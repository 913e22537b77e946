/*
 * Models a yes/no filter on one boolean custom field of one asset type. The constructor splits the
 * column key into a column name, an asset type id and a field id. Init reads the chosen option (0
 * none, 1 yes, 2 no) from request values into _type. Filter, ToSQLString, ToString and Render then
 * all branch on that same _type. Render emits a select whose name follows the "ftt" key pattern
 * that Init reads back on the next request.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;

namespace AlraNix.Domain.Filters
{
    public class AssetFieldBoolFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;
        /// <summary>
        /// Selected option: 0 means inactive, 1 means the field is true, 2 means it is not true;
        /// any other number behaves like 0 everywhere.
        /// </summary>
        private int _type;
        private int _fieldId;
        private int _assetTypeId;

        private readonly string _caption;
        /// <summary>
        /// Labels for option values 1 and 2, in that order; Render numbers them as index + 1.
        /// </summary>
        readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

        private readonly AlraNixDataContext _dc;

        public string Column { get { return _column; } set { _column = value; } }
        public bool Active
        {
            get
            {
                return _type > 0;
            }
        }

        public string SafeColumn
        {
            get
            {
                return _column.Replace('.', '_');
            }
        }

        public AssetFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) :
            base(classes)
        {
            _column = column;
            _caption = caption;
            // Runs after _column is assigned, so _column ends up holding only the first segment of
            // the key.
            ParseInitialData(column);
            _dc = dc;
        }

        public AssetFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        public void Init(NameValueCollection req)
        {
            // For column "Flag" with asset type 3 and field 17 the key is "fttFlag_3_17". A
            // missing or empty value leaves _type unchanged, while non-numeric text resets it to 0
            // through TryParse.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
                int.TryParse(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // Expects at least three '_' segments, otherwise arr[1] or arr[2] throws. For example,
            // "Flag_3_17" gives column "Flag", type 3 and field 17. An unparsable id becomes 0.
            var arr = str.Split('_');
            _column = arr[0];
            int.TryParse(arr[1], out _assetTypeId);
            int.TryParse(arr[2], out _fieldId);
        }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            switch (_type)
            {
                case 1:
                    // Matches assets of any type that store this field with true.
                    return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue == true));
                case 2:
                    // "No" covers assets of the given type that have no value row for the field,
                    // plus any asset whose value row is false or null.
                    return list.Where(p => (p.TypeId == _assetTypeId && !p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId)) ||
                                            p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue != true));
                default:
                    return list;
            }

        }

        public string Render()
        {
            var html = new StringBuilder();

            html.Append(string.Format(CultureInfo.InvariantCulture,
@"<div class=""filterfield {4}""><table width=""100%""><tr><td class=""tdlabel""><label for=""flt{0}_{2}_{3}"">{1}</label></td>",
SafeColumn, _caption, _assetTypeId, _fieldId, _classes));

            html.Append(string.Format(CultureInfo.InvariantCulture,
@"<td class=""tdcondition""><select class=""form-control flttype"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />",
SafeColumn, _assetTypeId, _fieldId));
            for (var i = 0; i < _types.Length; i++)
            {
                // Option values are 1 and 2, and only the one equal to _type gets "selected". The
                // empty option 0 written above stands for "not filtered".
                html.Append(string.Format(CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }

            html.Append(@"</select></td><td class=""tdvalue"">&nbsp;</td></tr></table></div>");

            return html.ToString();
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // Produces a query-string pair such as "fttFlag_3_17=2", and nothing when the
                // filter is inactive.
                return string.Format("ftt{0}_{2}_{3}={1}", _column, _type, _assetTypeId, _fieldId);
            }

            return string.Empty;

        }

        public string ToSQLString()
        {
            switch (_type)
            {
                case 1:
                    // Tests the text of the matching field node inside the XML Data column. Option
                    // 1 requires non-empty text, and option 2 below requires empty text. Both are
                    // limited to the asset type.
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId);
                case 2:
                    return string.Format(@"TypeId={0} AND CAST(Data.query('data(/data/field[@id=""{1}""])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);
                default:
                    return string.Empty;
            }
        }
    }
}
