/*
 * Filters assets by one select-list attribute held in their XML data, choosing rows whose
 * attribute is in, not in, defined or undefined against a fixed dictionary of option labels. The
 * constructor splits the column key into a column name, an asset type id and a field id. Those
 * three values name the request keys that Init reads and that Render and ToString write, so one
 * instance can round-trip its own form state. Init must run before Filter or ToSQLString, because
 * it sets the condition type and the selected dictionary indices that both of them read.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;
using System.Web;

namespace AlraNix.Domain.Filters.AssetFilter
{
    /// <summary>
    /// The error flag set to true turns any reference to this class into a compile error rather
    /// than a warning.
    /// </summary>
    [Obsolete("Switched to Combobox table", true)]
    public class XmlSelectFilterAssetCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;
        private readonly string _caption;
        private string _value;
        private int _type;
        private readonly string[] _dictionary;
        /// <summary>
        /// Index i of this array labels condition type i + 1. Codes 1 and 2 mean in and not in, and
        /// codes 3 and 4 mean defined and undefined.
        /// </summary>
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), 
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
            ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
            ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};
        private int _fieldId;
        private int _assetTypeId;
        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        public bool Active
        {
            // Types 1 and 2 also need a selected value. Types 3 and 4 use no values, so they are
            // active on their own.
            get { return _type == 3 || _type == 4 || (_type > 0 && !String.IsNullOrEmpty(_value)); }
        }

        public XmlSelectFilterAssetCondition(AlraNixDataContext dc, string column, string caption, string[] dictionary)
            : this(dc, column, caption, dictionary, "")
        {
        }

        public XmlSelectFilterAssetCondition(AlraNixDataContext dc, string column, string caption, string[] dictionary, string classes)
            : base(classes)
        {
            // ParseInitialData replaces this with only the part before the first underscore, so
            // the full key is kept only in the constructor argument.
            _column = column;
            _caption = caption;
            _dictionary = dictionary;

            ParseInitialData(column);

            _dc = dc;
        }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            if (_type == 3)
            {
                // Only assets of the configured type can match. An attribute that is null or empty
                // counts as undefined, and the type 4 branch below uses that same test in reverse.
                return list.Where(x => x.TypeId == _assetTypeId)
                           .Select(x => new { task = x, attribute = _dc.uf_GetAssetAttribute(x.Id, _fieldId) })
                           .Where(x => x.attribute != null && x.attribute != "")
                           .Select(x => x.task);
            }
            else if (_type == 4)
            {
                return list.Where(x => x.TypeId == _assetTypeId)
                           .Select(x => new { task = x, attribute = _dc.uf_GetAssetAttribute(x.Id, _fieldId) })
                           .Where(x => x.attribute == null || x.attribute == "")
                           .Select(x => x.task);
            }
            else if (_type == 1 && !String.IsNullOrEmpty(_value))
            {
                var ids = _value.GetIdsFromString();

                if (ids != null && ids.Length > 0)
                {
                    // Ids are indices into _dictionary, the same values Render writes as option
                    // values. An id outside the array throws here. For example, ids 0 and 2 over
                    // labels Red, Green, Blue select Red and Blue.
                    var selected = ids.Select(id => _dictionary[id].Trim()).ToList();

                    // Both sides are trimmed, so stray spaces in the stored attribute or in a
                    // dictionary label still match.
                    return list.Where(l => l.TypeId == _assetTypeId && selected.Contains(_dc.uf_GetAssetAttribute(l.Id, _fieldId).Trim()));
                }

                return list;
            }
            else if (_type == 2 && !String.IsNullOrEmpty(_value))
            {
                var ids = _value.GetIdsFromString();

                if (ids != null && ids.Length > 0)
                {
                    var selected = ids.Select(id => _dictionary[id].Trim()).ToList();

                    // The type check stays outside the negation, so assets of other types are
                    // dropped rather than treated as not in the set.
                    return list.Where(l => l.TypeId == _assetTypeId && !selected.Contains(_dc.uf_GetAssetAttribute(l.Id, _fieldId).Trim()));
                }

                return list;
            }
            else if (_type >= 1 && !String.IsNullOrEmpty(_value))
            {
                int[] ids = _value.GetIdsFromString();

                if (ids != null && ids.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();

                    string sign = _type == 1 ? "==" : "!=";
                    string opt = _type == 1 ? "||" : "&&";

                    foreach (var id in ids)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(opt);
                        }

                        sb.Append(_column).Append(sign).Append(id);
                    }

                    return list.Where(sb.ToString());
                }

                return list;
            }

            return list;
        }

        public string Render()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes).Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            //первый div скрывает и показывает всё поле
            //второй div скрывает и показывает значения селектора

            //type selector
            sb.Append(String.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />", _column, _assetTypeId, _fieldId));
            for (int i = 0; i < _types.Length; i++)
            {
                // Option values run from 1 to 4 to match the _type codes. The blank option 0
                // leaves the condition inactive.
                sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == (i + 1) ? " selected" : "")));
            }
            sb.Append("</select></td>");

            var currVal = _value.GetIdsFromString();

            // The value list is hidden for types 3 and 4 because those conditions ignore any
            // selection. The caption is stripped of tags only for the title attribute, while the
            // label above receives it as is.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}_{3}_{4}\" name=\"flt{0}_{3}_{4}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                _column, _caption.RemoveTags(), _type == 3 || _type == 4 ? "class=\"hidden\"" : "", _assetTypeId, _fieldId);

            for (int i = 0; i < _dictionary.Length; i++)
            {
                sb.Append(String.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i, _dictionary[i], currVal != null && currVal.Contains(i) ? "selected=\"true\"" : ""));
            }
            sb.Append("</select></div></td></tr></table></div>");

            return sb.ToString();
        }

        public void Init(NameValueCollection req)
        {
            // The raw value is HTML-encoded before it is stored, and both Filter and Render parse
            // ids from this encoded string.
            _value = req["flt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()];
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;

            // The type changes only when its key is present and non-empty. A value that does not
            // parse as a number resets the type to 0, which leaves the condition inactive.
            if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()]))
            {
                int.TryParse(req["ftt" + _column + "_" + _assetTypeId.ToString() + "_" + _fieldId.ToString()], out _type);
            }
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            // The key must contain at least two underscores, or the indexing below throws. For
            // example, color_5_12 gives column color, asset type 5 and field 12. A part that is
            // not a number leaves its id at 0.
            string[] data = str.Split('_');
            _column = data[0];
            int.TryParse(data[1], out _assetTypeId);
            int.TryParse(data[2], out _fieldId);
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // Writes the same keys that Init reads. The value is the HTML-encoded string from
                // Init and is not URL-encoded here.
                return String.Format("ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}", _column, _type, _value, _assetTypeId, _fieldId);
            }

            return String.Empty;
        }

        public string ToSQLString()
        {
            if (_type == 3)
            {
                // This reads the first field element whose id matches, cast to text. Types 3 and 4
                // ignore _value.
                return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId);
            }
            else if (_type == 4)
            {
                return String.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);
            }
            else if (_type >= 1 && !String.IsNullOrEmpty(_value))
            {
                int[] ids = _value.GetIdsFromString();

                if (ids != null && ids.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();

                    string sign = _type == 1 ? "=" : "<>";
                    string opt = _type == 1 ? " OR " : " AND ";

                    foreach (int id in ids)
                    {
                        // The opening parenthesis is added only before the first term, and each
                        // later term is joined with OR for type 1 or AND for type 2. Since AND
                        // binds tighter than OR, each term keeps its own type check. For example,
                        // type 1 with ids 0 and 2 gives (TypeId=5 AND …=N'Red' OR TypeId=5 AND
                        // …=N'Blue').
                        sb.Append(sb.Length > 0 ? opt : "(");
                        sb.AppendFormat("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max))", _assetTypeId, _fieldId).Append(sign)
                          .Append("N'").Append((_dictionary[id] ?? String.Empty).Replace("'", "''")).Append("'");
                    }

                    sb.Append(")");

                    return sb.ToString();
                }

                return String.Empty;
            }

            return String.Empty;
        }
    }
}
