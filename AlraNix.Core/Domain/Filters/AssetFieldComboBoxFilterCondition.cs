/*
 * Filters assets by the combo-box value of one field of one asset type, and renders the matching
 * filter controls as HTML. The constructor splits a "column_assetTypeId_fieldId" key, and all
 * control names use that same key. Init must run before Filter, Render or ToString, because it
 * fills the shared _type and _value state from the request. Filter turns that state into LINQ
 * predicates. Render and ToString write the state back out as HTML and as a query string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;
using System.Collections.Specialized;

namespace AlraNix.Domain.Filters
{
    public class AssetFieldComboBoxFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;   
   
        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }
     
        private readonly string _caption;
        private string _value;
        /// <summary>
        /// Combo-box entries offered in the value list; Render arranges them as a tree by ParentId.
        /// </summary>
        private readonly IQueryable<AssetTypeFieldComboBox> _dictionary;
        private int _fieldId;
        private int _assetTypeId;
        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Type codes 5 and 6 still filter in Filter even when no values are selected, although
        /// this property reports them as inactive.
        /// </summary>
        public bool Active
        {
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// The condition code is the array index plus one: 1 equal, 2 equal or child, 3 is in, 4
        /// not in, 5 defined, 6 undefined.
        /// </summary>
        private readonly string[] _types =
            {
                HtmlHelper.Resource("Filter", "Equal", "равно"),
                HtmlHelper.Resource("Filter", "EqualOrChild", "равно или дочернее"),
                HtmlHelper.Resource("Filter", "IsIn", "входит в"),
                HtmlHelper.Resource("Filter", "NotIsIn", "не входит в"),
                HtmlHelper.Resource("Filter", "Defined", "задано"),
                HtmlHelper.Resource("Filter", "Undefined", "не задано")
            };
 
        private int _type;

        public AssetFieldComboBoxFilterCondition(AlraNixDataContext dc, string column, string caption, IQueryable<AssetTypeFieldComboBox> dictionary, string classes) : base(classes)
        {
            _caption = caption;            
            ParseInitialData(column);
            _dictionary = dictionary;
            _dc = dc;
        }

        /// <summary>
        /// For example "Field_12_34" gives column "Field", asset type 12 and field 34. A
        /// non-numeric part leaves the id at 0, and a key with fewer than three parts throws.
        /// </summary>
        private void ParseInitialData(string str)
        {
            string[] ar = str.Split('_');
            _column = ar[0];
            int.TryParse(ar[1], out _assetTypeId);
            int.TryParse(ar[2], out _fieldId);
        }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Пустые
            if (_type == 6)
                return list.Where(p => (p.TypeId == _assetTypeId &&
                                        !p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId)) || 
                                       p.AssetFieldValues.Any(
                                           pp => pp.FieldId == _fieldId && pp.ComboboxId == null));

            // Не пустые
            if (_type == 5)
                return list.Where(p => p.AssetFieldValues.Any(
                                           pp => pp.FieldId == _fieldId && 
                                           pp.ComboboxId != null));

            if (_type < 1 || string.IsNullOrEmpty(_value))
                return list;
            // The ids are combo-box paths as sent by the value select, after Init has HTML-encoded
            // them.
            var ids = _value.Split(',');
            if (_type == 1 || _type == 2)
            {
                if (ids.Length == 0)
                    return list;
                // Равно
                if (_type == 1)
                    return list.Where(p => p.AssetFieldValues.Any(
                        pp => pp.FieldId == _fieldId && ids.Contains(pp.AssetTypeFieldComboBox.Path)));
                
                // Равно или дочернее
                return list.Where(p => p.AssetFieldValues.Any(
                        pp => pp.FieldId == _fieldId && ids.Any(id => pp.AssetTypeFieldComboBox.Path.StartsWith(id))));
            }
            if (ids.Length == 0)
                return list;
            if (_type == 3)
                return list.Where(p => p.AssetFieldValues.Any(
                    pp => pp.FieldId == _fieldId && ids.Contains(pp.AssetTypeFieldComboBox.Path)));
            // Keeps assets that have some row for the field whose path is not selected. Assets
            // without any row for the field are dropped, not kept.
            if (_type == 4)
                return list.Where(p => p.AssetFieldValues.Any(
                    pp => pp.FieldId == _fieldId && !ids.Contains(pp.AssetTypeFieldComboBox.Path)));
            return list;
        }

        public string Render()
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"<div class=""filterfield {0}"">", _classes).Append("<table><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            // The leading option with value 0 leaves the condition inactive. The ftt/flt ids built
            // here are the same keys that Init reads back.
            sb.Append(string.Format(CultureInfo.InvariantCulture,@"<td class=""tdcondition""><select class=""form-control flttype ftttree"" id=""ftt{0}_{1}_{2}"" name=""ftt{0}_{1}_{2}""><option value=""0"" />", _column, _assetTypeId, _fieldId));
            for (var i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                                        @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i],
                                        (_type == (i + 1) ? " selected" : "")));
            }
            sb.Append("</select></td>");
            // Selected paths are matched against the raw Path of each row, so an option is marked
            // selected only when its path is unchanged by encoding.
            var selectedValues = !string.IsNullOrEmpty(_value)? _value.Split(','): null;
            var dictionary = GenerateDictionary();            
            sb.AppendFormat(CultureInfo.InvariantCulture, @"<td class=""tdvalue""><div><select id=""flt{0}_{2}_{3}"" name=""flt{0}_{2}_{3}"" multiple=""multiple"" title=""{1}"" class=""flttree multipleselect multitree"">", _column, _caption.RemoveTags(), _assetTypeId, _fieldId);
            foreach (DataRow row in dictionary.Rows)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>",
                                        Convert.ToString(row["Path"]), 
                                        HttpUtility.HtmlEncode(Convert.ToString(row["FullName"])),
                                        (selectedValues != null && selectedValues.Contains(Convert.ToString(row["Path"])) ? "selected=\"true\"" : "")));
            }
            sb.Append("</select></div></td></tr></table></div>");

            return sb.ToString();
        }

        /// <summary>
        /// Builds a two-column table of Path and display name in the order the options should
        /// appear.
        /// </summary>
        private DataTable GenerateDictionary()
        {
            var dt = new DataTable();
            dt.Columns.Add("Path");
            dt.Columns.Add("FullName");
            AddColumnsToDictionary(dt, _dictionary.OrderBy(x => x.SortOrder));
            return dt;
        }


        /// <summary>
        /// If any entry has a parent, the top-level call keeps only the roots. It then writes each
        /// node followed by its sorted children, recursively, giving depth-first pre-order. If no
        /// entry has a parent, the entries are added as one flat list sorted by SortOrder.
        /// Recursive calls do not filter again, so every child passed in is written.
        /// </summary>
        private void AddColumnsToDictionary(DataTable dt, IEnumerable<AssetTypeFieldComboBox> list, bool isRecursion = false)
        {
            var comboBoxLevels = list as IList<AssetTypeFieldComboBox> ?? list.ToList();

            if (list == null || !comboBoxLevels.Any())
            {
                return;
            }

            if (comboBoxLevels.Any(x => x.ParentId != null))
            {
                if (!isRecursion)
                {
                    comboBoxLevels = comboBoxLevels.Where(x => x.ParentId == null).ToList();
                }
                foreach (var c in comboBoxLevels)
                {
                    dt.Rows.Add(ConvertToDataRow(dt, c));
                    AddColumnsToDictionary(dt, c.ChildsComboBox.OrderBy(s => s.SortOrder), true);
                }
            }
            else
            {
                comboBoxLevels.OrderBy(x => x.SortOrder).ToList().ForEach(it =>
                {                    
                    dt.Rows.Add(ConvertToDataRow(dt,it));
                });
            }            
        }

        private DataRow ConvertToDataRow(DataTable dt, AssetTypeFieldComboBox item)
        {
            var row = dt.NewRow();
            row["Path"] = item.Path;
            row["FullName"] = item.Name;
            return row;
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + _column + "_" + _assetTypeId + "_" + _fieldId];
            // The value is HTML-encoded before it is stored, and Filter compares paths against
            // this encoded text.
            _value = (_value != null) ? HttpUtility.HtmlEncode(_value) : _value;

            // The type is left unchanged when its request key is missing or empty. A non-numeric
            // value makes TryParse set it to 0, which disables the condition.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId], out _type);
            }
        }

        public override string ToString()
        {
            if (_type <= 0)
            {
                return "";
            }

            // For example, column "Field", type 3, value "a,b" and ids 12 and 34 give
            // "fttField_12_34=3&fltField_12_34=a,b".
            return string.Format(@"ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}", _column, _type, _value, _assetTypeId, _fieldId);
        }

        /// <summary>
        /// Returns an empty SQL fragment; the filtering itself is done in Filter.
        /// </summary>
        public string ToSQLString()
        {
            return "";
        }
    }
}
