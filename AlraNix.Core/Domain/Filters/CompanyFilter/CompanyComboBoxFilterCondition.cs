/*
 * Filters companies by a custom combo-box field whose value is read as text through
 * AlraNixDataContext, and renders the matching filter controls as HTML. The constructor splits the
 * column argument into a column prefix and a numeric field id. Init then reads the condition type
 * and the selected ids from request keys built from both, which are the same names Render writes
 * into the form. Filter applies the condition to a LINQ query, ToSQLString gives it as SQL text
 * over an XML Data column, and ToString gives a query-string fragment for the current state. Type
 * codes are 1 in, 2 not in, 3 set and 4 unset, and 0 means no condition.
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
    public class CompanyComboBoxFilterCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Once ParseInitialData has run, this holds only the part of the constructor's column
        /// argument before the first underscore.
        /// </summary>
        private string _column;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        private readonly string _caption;
        /// <summary>
        /// Raw selected-id string from the request, HTML-encoded by Init. Filter, Render and
        /// ToSQLString each parse the ids from it again.
        /// </summary>
        private string _value;
        /// <summary>
        /// Maps each option id to its display text. Only Render reads it here.
        /// </summary>
        private readonly Dictionary<int, string> _dictionary;
        /// <summary>
        /// Condition code: 0 none, 1 in, 2 not in, 3 set, 4 unset. These match the option values
        /// Render writes.
        /// </summary>
        private int _type;
        /// <summary>
        /// The number after the underscore in the column argument, or 0 when that part is not an
        /// integer.
        /// </summary>
        private int _fieldId;

        public bool Active
        {
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        private readonly AlraNixDataContext _dc;

        public CompanyComboBoxFilterCondition(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary)
            : this(dc, column, caption, dictionary, "")
        {
        }

        /// <summary>
        /// Render gives entry i the option value i+1, so the order of this array fixes the meaning
        /// of each _type code.
        /// </summary>
        readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                                ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        public CompanyComboBoxFilterCondition(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            // Overwrites the _column just set. With column "Data_12", _column becomes "Data" and
            // _fieldId becomes 12. A column without an underscore makes list[1] throw
            // IndexOutOfRangeException.
            ParseInitialData(column);
            _dc = dc;
        }

        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // Set and unset read the field through uf_GetCompanyDataAttribute inside the query
            // expression. Both null and the empty string count as unset, so the two conditions
            // split the companies between them.
            if (_type == 3)
            {
                // указано
                return list.Select(x => new { company = x, attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId) }).Where(x => x.attribute != null && x.attribute != "").Select(x => x.company);
            }
            if (_type == 4)
            {
                // не указано
                return list.Select(x => new { company = x, attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId) }).Where(x => (x.attribute == null || x.attribute == "")).Select(x => x.company);
            }
            if (_type == 1 && !string.IsNullOrEmpty(_value))
            {
                // входит в
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    // Ids are turned into their decimal text because the attribute is compared as
                    // text. A stored " 7 " is trimmed to "7" and matches id 7.
                    IEnumerable<string> selected = selectIds.Select(s => s.ToString());
                    return list.Where(l => selected.Contains(_dc.uf_GetCompanyDataAttribute(l.Id, _fieldId).Trim()));
                }
                // When no ids can be parsed, the query is returned unfiltered, the same as with no
                // condition.
                return list;
            }
            if (_type == 2 && !string.IsNullOrEmpty(_value))
            {
                // не входит в
                int[] selectIds = RequestHelper.GetIdsFromString(_value);
                if (selectIds != null && selectIds.Length > 0)
                {
                    IEnumerable<string> selected = selectIds.Select(s => s.ToString());
                    // Not in keeps a company whose trimmed attribute text equals none of the
                    // selected ids.
                    return list.Where(l => !selected.Contains(_dc.uf_GetCompanyDataAttribute(l.Id, _fieldId).Trim()));
                }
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

            // The names ftt{column}_{fieldId} here and flt{column}_{fieldId} below are the keys
            // Init reads, so a posted form restores this state on the next request.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\">", _column, _fieldId));
            // Value 0 is the empty choice, which leaves _type at 0 and the filter inactive.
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
                // An option is preselected when its key is among the ids parsed from _value.
                // Display texts are HTML-encoded.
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
            // An absent or empty condition key keeps the current _type. Non-numeric text sets it
            // to 0 through TryParse.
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
            // TryParse leaves _fieldId at 0 when the second part is not an integer. Any parts
            // after the second are ignored.
            int.TryParse(list[1], out _fieldId);
        }

        public override string ToString()
        {
            if (_type > 0)
            {
                // With column "Data", field 12 and type 1, this gives "fttData_12=1&fltData_12="
                // followed by _value, using the same keys Init reads.
                return string.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, _value, _fieldId);
            }
            return string.Empty;
        }

        public string ToSQLString()
        {
            // Takes the text of the field element whose id attribute is _fieldId in the XML Data
            // column. Set and unset compare that text with an empty string.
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
                        sb.Append(sb.Length > 0 ? separator : "(");
                        // Each id is compared, as quoted text, with the stored field value, as
                        // Filter does. With ids 3 and 7 and type 1, this gives "(X='3' OR X='7')".
                        sb.AppendFormat("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max))", _fieldId).Append(column).Append('\'').Append(selectId.ToString(CultureInfo.InvariantCulture)).Append('\'');
                    }
                    sb.Append(")");
                    return sb.ToString();
                }
            }

            // An empty string means no condition: either no type is chosen or no ids could be
            // parsed.
            return string.Empty;
        }
    }
}
