/*
 * Narrows a user query by one numbered attribute in each user's data, matched against keys picked
 * from a dictionary, and renders the controls for that choice. The constructor splits a combined
 * column such as "Status_12" into the column name and a numeric field id. Init reads the condition
 * type and selected keys from request fields named from those two parts, the same names Render
 * writes. Filter applies the condition through the data context's attribute function, ToSQLString
 * states it as a predicate over the XML Data column, and ToString writes the state back as
 * query-string pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using FormatHelper = AlraNix.Common.Helpers.FormatHelper;

using AlraNix.Common.Filter;

namespace AlraNix.Domain.Filters.UserFilter
{
    public class UserComboBoxFolterCondition : BaseFilterCondition,
        IFilterCondition<User>
    {
        // Поле по которому фильтруется
        private string _column;

        // Описание
        private readonly string _caption;

        // Значение фильтра
        private string _value;

        // Словарь имен
        private readonly Dictionary<int, string> _dictionary;

        // Тип фильтра
        private int _type;

        /// <summary>
        /// Numeric attribute id parsed from the part after the first underscore of the
        /// constructor's column. It chooses the attribute in Filter and ToSQLString and suffixes
        /// the request field names.
        /// </summary>
        private int _fieldId;

        private readonly AlraNixDataContext _dc;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        /// <summary>
        /// Активность фильтра
        /// </summary>
        public bool Active
        {
            // Types 3 and 4 take no value, so they count as active on their own, as Filter and
            // ToSQLString apply them.
            get { return _type == 3 || _type == 4 || (_type > 0 && !string.IsNullOrEmpty(_value)); }
        }

        /// <summary>
        /// Delegates with an empty CSS class string.
        /// </summary>
        public UserComboBoxFolterCondition(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary)
            : this(dc, column, caption, dictionary, "")
        {
        }

        /// <summary>
        /// Возможные типы условий фильтра
        /// </summary>
        readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                                     ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                                     ResourceHelper.GeneralResource("Filter", "Defined", "задано"),
                                     ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                   };

        /// <summary>
        /// The column must contain an underscore, because ParseInitialData reads columns[1] and
        /// would throw on a column such as "Status".
        /// </summary>
        public UserComboBoxFolterCondition(AlraNixDataContext dc, string column, string caption, Dictionary<int, string> dictionary, string classes)
            : base(classes)
        {
            // This is overwritten at once by ParseInitialData with only the part before the first
            // underscore.
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            ParseInitialData(column);
            _dc = dc;
        }

        /// <summary>
        /// Применить фильтр к списку
        /// </summary>
        public IQueryable<User> Filter(IQueryable<User> list)
        {
            // A user passes when the attribute is non-null and non-empty; type 4 below keeps the
            // opposite set.
            if (_type == 3)
            {
                return list.Select(x => new { user = x, attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId) }).Where(x => x.attribute != null && x.attribute != "").Select(x => x.user);
            }
            if (_type == 4)
            {
                return list.Select(x => new { user = x, attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId) }).Where(x => x.attribute == null || x.attribute == "").Select(x => x.user);
            }
            if (_type == 1 && !string.IsNullOrEmpty(_value))
            {
                // The selected keys are compared as text against the trimmed attribute. Key 5
                // therefore matches an attribute stored as " 5 ".
                var values = RequestHelper.GetIdsFromString(_value);
                if (values != null && values.Length > 0)
                {
                    var selected = values.Select(s => s.ToString());
                    return list.Where(l => selected.Contains(_dc.uf_GetUserDataAttribute(l.Id, _fieldId).Trim()));
                }
                // When no keys can be parsed from the value, the query is returned unchanged
                // rather than emptied.
                return list;
            }
            if (_type == 2 && !string.IsNullOrEmpty(_value))
            {
                var values = RequestHelper.GetIdsFromString(_value);
                if (values != null && values.Length > 0)
                {
                    var selected = values.Select(s => s.ToString());
                    return list.Where(l => !selected.Contains(_dc.uf_GetUserDataAttribute(l.Id, _fieldId).Trim()));
                }
                return list;
            }

            // Types 1–4 have all returned by here, so only type 0, negative types, or types 5 and
            // above reach this point.
            if (_type < 1 || string.IsNullOrEmpty(_value))
                return list;

            var ints = RequestHelper.GetIdsFromString(_value);
            if (ints != null && ints.Length > 0)
            {
                StringBuilder s = new StringBuilder();
                // For any type other than 1, the operators are "!=" and "&&". Ids 3 and 7 on
                // column "Status" become "Status!=3&&Status!=7", which System.Linq.Dynamic.Core
                // parses.
                var compareSign = _type == 1 ? "==" : "!=";
                var operatorSign = _type == 1 ? "||" : "&&";

                foreach (var i in ints)
                {
                    if (s.Length > 0)
                        s.Append(operatorSign);
                    s.Append(_column).Append(compareSign).Append(i);
                }
                return list.Where(s.ToString());
            }
            return list;
        }

        /// <summary>
        /// Формирование HTML контрола
        /// </summary>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes).Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            // Option 0 is the empty "no condition" entry. The select name ftt{column}_{fieldId} is
            // the key Init reads back.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdcondition""><select class=""form-control flttype fttselect"" id=""ftt{0}_{1}"" name=""ftt{0}_{1}""><option value=""0"" />", _column, _fieldId));

            for (int i = 0; i < _types.Length; i++)
            {
                // Option values are the index plus one, so they line up with type numbers 1–4 as
                // Filter and ToSQLString use them.
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            }
            sb.Append("</select></td>");

            var selectedIds = RequestHelper.GetIdsFromString(_value);

            // The key list is hidden for types 3 and 4, which test presence and take no keys.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, @"<td class=""tdvalue""><div {2}><select id=""flt{0}_{3}"" name=""flt{0}_{3}"" multiple=""multiple"" title=""{1}"" class=""fltselect multipleselect"">", _column, FormatHelper.RemoveTags(_caption), _type == 3 || _type == 4 ? "class=\"hidden\"" : "", _fieldId);
            foreach (var key in _dictionary.Keys)
            {
                // Keys found among the ids parsed from the current value are pre-selected, so a
                // redisplayed form keeps the user's choice.
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<option value=""{0}"" {2}>{1}</option>", key, _dictionary[key], selectedIds != null && selectedIds.Contains(key) ? "selected=\"true\"" : ""));
            }
            sb.Append("</select></div></td></tr></table></div>");

            return sb.ToString();
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        public void Init(NameValueCollection req)
        {
            _value = req["flt" + _column + "_" + _fieldId];
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;
            // If the type field is missing or empty, _type keeps its earlier value. If it is
            // present but not numeric, TryParse sets it to 0, which makes the filter inactive.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
                Int32.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Формирование из строки
        /// </summary>
        private void ParseInitialData(string str)
        {
            // "Status_12" gives column "Status" and field id 12. Any further segments are ignored,
            // and a non-numeric id leaves 0.
            string[] columns = str.Split('_');
            _column = columns[0];
            Int32.TryParse(columns[1], out _fieldId);
        }

        public override string ToString()
        {
            // Type 0 yields an empty string, so an unused condition adds nothing to the query
            // string.
            return _type > 0 ? string.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, _value, _fieldId) : string.Empty;
        }

        public string ToSQLString()
        {
            if (_type == 3)
            {
                // The field text is read from the XML Data column by its id attribute. A missing
                // field yields an empty string, so it counts as not set.
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) != ''", _fieldId);
            }
            if (_type == 4)
            {
                return string.Format(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max)) = ''", _fieldId);
            }

            if (_type < 1 || string.IsNullOrEmpty(_value))
                return string.Empty;

            var ints = RequestHelper.GetIdsFromString(_value);
            if (ints != null && ints.Length > 0)
            {
                var s = new StringBuilder();
                var comparator = _type == 1 ? "=" : "<>";
                var boolComparator = _type == 1 ? " OR " : " AND ";
                foreach (var i in ints)
                {
                    // The first id opens a parenthesis and later ids join with OR or AND. Type 1
                    // with ids 3 and 7 gives "(CAST(...)='3' OR CAST(...)='7')".
                    s.Append(s.Length > 0 ? boolComparator : "(");
                    s.AppendFormat(@"CAST(Data.query('data(/data/field[@id=""{0}""])')AS nvarchar(max))", _fieldId).Append(comparator).Append('\'').Append(i).Append('\'');
                }
                s.Append(")");
                return s.ToString();
            }
            return string.Empty;
        }
    }

}
