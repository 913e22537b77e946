/*
 * Filters companies by a custom combo-box field stored as CompanyFieldValues rows with a
 * ComboboxId, and renders the matching filter controls as HTML. The constructor splits the column
 * argument into a column prefix and a numeric field id. Init reads the condition type and the
 * selected ids from request keys built from both, matching the names Render writes. Filter applies
 * the condition through the CompanyFieldValues navigation. ToSQLString expresses it over an XML
 * Data column by comparing the field text with each selected id's display text from the
 * dictionary. Type codes are 1 in, 2 not in, 3 set and 4 unset, and 0 means no condition.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using System.Collections.Generic;
using AlraNix.Domain.Models;
using System.Linq.Dynamic.Core;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    public class CompanyComboBoxFilterCondition2 : BaseFilterCondition, IFilterCondition<Company>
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
        /// Maps option ids to display texts. Render lists them, and ToSQLString compares the stored
        /// field text against them.
        /// </summary>
        private readonly Dictionary<int, string> _dictionary;
        /// <summary>
        /// Condition code: 0 none, 1 in, 2 not in, 3 set, 4 unset. These match Render's option
        /// values.
        /// </summary>
        private int _type;
        /// <summary>
        /// Picks both the CompanyFieldValues row and the XML field element. It comes from the
        /// number after the underscore in the column argument.
        /// </summary>
        private int _fieldId;

        public bool Active
        {
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        private readonly AlraNixDataContext _dc;

        public CompanyComboBoxFilterCondition2(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary)
            : this(dc, column, caption, dictionary, "")
        {
        }

        /// <summary>
        /// Render gives entry i the option value i+1, so the order of this array fixes each code's
        /// meaning.
        /// </summary>
        readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                                ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        public CompanyComboBoxFilterCondition2(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            // Replaces _column with the part before the first underscore, so "Data_12" gives
            // "Data" and field 12. Without an underscore, list[1] throws.
            ParseInitialData(column);
            _dc = dc;
        }

        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // "Set" needs a CompanyFieldValues row for this field. A company with no such row
            // matches "unset".
            if (_type == 3)
            {
                // указано
                return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId != null));
            }
            if (_type == 4)
            {
                // не указано
                return list.Where(p => !p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId != null));
            }
            if (_type == 1 && !string.IsNullOrEmpty(_value))
            {
                // входит в
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    // In matches when any row for the field has a ComboboxId among the selected
                    // ids. The null check ahead of the cast keeps null ids out.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId != null && selectIds.Contains((int)pp.ComboboxId)));
                }
                return list;
            }
            if (_type == 2 && !string.IsNullOrEmpty(_value))
            {
                // не входит в
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    // Not in needs a row for the field with a non-null ComboboxId outside the
                    // list, so a company with no such row is dropped. Because Any is used, a
                    // company with rows holding 3 and 5 still matches "not in 3, 7" through the 5.
                    return list.Where(p => p.CompanyFieldValues.Any(pp => pp.FieldId == _fieldId && pp.ComboboxId != null && !selectIds.Contains((int)pp.ComboboxId)));
                }
                // When no ids can be parsed, the query is returned unfiltered.
                return list;
            }
            if (_type >= 1 && !string.IsNullOrEmpty(_value))
            {
                // входит в/не входит в
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    var column = (_type == 1) ? "==" : "!=";
                    var separator = (_type == 1) ? "||" : "&&";
                    foreach (int selectId in selectIds)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(separator);
                        }
                        sb.Append(_column).Append(column).Append(selectId);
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

            // The names ftt{column}_{fieldId} and flt{column}_{fieldId} are the keys Init reads,
            // so a posted form restores this state.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\">", _column, _fieldId));
            sb.Append("<option value=\"0\" />");
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1 ? " selected" : "")));
            }
            sb.Append("</select></td>");

            int[] itemIds = RequestHelper.GetIdsFromString(_value);
            // The value list is hidden for set and unset, because those conditions take no ids.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}_{3}\" name=\"flt{0}_{3}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">", _column, FormatHelper.RemoveTags(_caption), (_type == 3 || _type == 4) ? "class=\"hidden\"" : "", _fieldId);
            foreach (int i in _dictionary.Keys)
            {
                // Preselects each option whose key is among the ids parsed from _value. Display
                // texts are HTML-encoded.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i, HttpUtility.HtmlEncode(_dictionary[i]), (itemIds != null && itemIds.Contains(i)) ? "selected=\"true\"" : ""));
            }
            sb.Append("</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        public void Init(NameValueCollection req)
        {
            // Stores the selected ids HTML-encoded. A missing key leaves _value null.
            _value = req["flt" + _column + "_" + _fieldId];
            _value = (_value != null) ? HttpUtility.HtmlEncode(_value) : _value;
            // An empty or absent condition key keeps _type. Non-numeric text sets it to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
            }
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            string[] list = str.Split('_');
            _column = list[0];
            // A non-integer second part leaves _fieldId at 0.
            int.TryParse(list[1], out _fieldId);
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // With column "Data", field 12 and type 2, this gives "fttData_12=2&fltData_12="
                // followed by _value.
                return string.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, _value, _fieldId);
            }
            return string.Empty;
        }

        public string ToSQLString()
        {
            // Set and unset test whether the text of the field element with id _fieldId in the XML
            // Data column is empty.
            if (_type == 3)
            {
                //указано
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            }
            if (_type == 4)
            {
                //не указано
                return string.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }
            if (_type >= 1 && !string.IsNullOrEmpty(_value))
            {
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    var column = (_type == 1) ? "=" : "<>";
                    var separator = (_type == 1) ? " OR " : " AND ";
                    foreach (int selectId in selectIds)
                    {
                        string text;
                        // Take type 1, ids 3 and 7, and a dictionary holding only 3 → "A'B". The
                        // result is "(X=N'A''B')", where X is the CAST expression: id 7 is dropped
                        // and the quote is doubled for SQL.
                        if (!_dictionary.TryGetValue(selectId, out text))
                        {
                            continue;
                        }
                        sb.Append(sb.Length > 0 ? separator : "(");
                        // Compares the dictionary text for each id. An id missing from _dictionary
                        // is skipped.
                        sb.AppendFormat("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max))", _fieldId).Append(column).Append("N'").Append((text ?? string.Empty).Replace("'", "''")).Append("'");
                    }
                    // Nothing is appended until an id is found in _dictionary, so an empty builder
                    // means none were found. For in, this returns "1=0", which matches no row; for
                    // not in, it returns no condition.
                    if (sb.Length == 0)
                    {
                        return _type == 1 ? "1=0" : string.Empty;
                    }
                    sb.Append(")");
                    return sb.ToString();
                }
            }

            // An empty string means no condition.
            return string.Empty;
        }
    }
}
