/*
 * Filters companies by one field of their XML data. It reads an operator code and a text value
 * from request parameters, then applies them either as a LINQ predicate through the data-context
 * function uf_GetCompanyDataAttribute or as a SQL fragment over the Data XML column. It also
 * renders the matching HTML controls and writes the state back as a query string. Init, Render and
 * ToString must share the "ftt{column}_{id}" (operator) and "flt{column}_{id}" (value) keys.
 * Operator 0 means no condition, and codes 1 to 8 are 1-based positions in _types, where 7 and 8
 * need no value.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;

namespace AlraNix.Domain.Filters.CompanyFilter
{
    /// <summary>
    /// Условие текстового фильра
    /// </summary>
    public class XmlStringFilterCompanyCondition : BaseFilterCondition, IFilterCondition<Company>
    {
        /// <summary>
        /// Столбец в Xml
        /// </summary>
        public string DataColumn { get; set; }

        /// <summary>
        /// Column prefix used in request keys and element ids; after the three-parameter
        /// constructor it holds only the text before the first underscore.
        /// </summary>
        private string _column;

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        private readonly string _caption;
        private string _value;
        /// <summary>
        /// Operator code, 0 for none; otherwise position plus one in _types, so 5 is StartsWith and
        /// 7 is Defined.
        /// </summary>
        private int _type;
        private readonly string[] _types = new[]
        {
            ResourceHelper.GeneralResource("Filter","Contains", "содержит"),
            ResourceHelper.GeneralResource("Filter","NotContains", "не содержит"),
            ResourceHelper.GeneralResource("Filter","Equal", "равно"),
            ResourceHelper.GeneralResource("Filter","NotEqual", "не равно"),
            ResourceHelper.GeneralResource("Filter","StartsWith", "начинается с"),
            ResourceHelper.GeneralResource("Filter","EndsWith", "заканчивается на"),
            ResourceHelper.GeneralResource("Filter","Defined", "задано"),
            ResourceHelper.GeneralResource("Filter","Undefined", "не задано"),
        };

        /// <summary>
        /// Id of the field inside the XML data; stays 0 with the five-parameter constructor, which
        /// never calls ParseInitialData.
        /// </summary>
        private int _fieldId;
        private readonly AlraNixDataContext _dc;

        public bool Active
        {
            // Defined and Undefined (7, 8) are active without a value; any other positive operator
            // also needs a non-empty value.
            get { return _type == 7 || _type == 8 || (_type > 0 && !string.IsNullOrEmpty(_value)); }
        }

        /// <summary>
        /// Конструктор условия фильтра текстового типа
        /// </summary>
        /// <param name="column">Колонка</param>
        /// <param name="caption">Название поля фильтра</param>
        public XmlStringFilterCompanyCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        {

        }

        /// <summary>
        /// Конструктор условия фильтра текстового типа
        /// </summary>
        /// <param name="column">Колонка</param>
        /// <param name="caption">Название поля фильтра</param>
        /// <param name="classes">Классы для div обёртки</param>
        public XmlStringFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;
            // Runs after _column is assigned and overwrites it: "Phone_12" yields column "Phone"
            // and field 12; the column must contain an underscore or items[1] throws.
            ParseInitialData(column);
        }

        /// <summary>
        /// Конструктор условия фильтра текстового типа
        /// </summary>
        /// <param name="column">Колонка</param>
        /// <param name="caption">Название поля фильтра</param>
        /// <param name="classes">Классы для div обёртки</param>
        public XmlStringFilterCompanyCondition(AlraNixDataContext dc, string data, string column, string caption, string classes)
            : base(classes)
        {
            // Unlike the other constructors, column is kept exactly as given and the field id is
            // not parsed.
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
        }

        /// <summary>
        /// Инициализировать значениями запроса
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // Read unconditionally, so a missing parameter sets the value to null.
            _value = req["flt" + _column + "_" + _fieldId];

            // Operator is left unchanged when its parameter is absent or empty; a non-numeric
            // value makes TryParse set it to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Выполнить анализ входных данных и заполнить свойства класса этими данными
        /// </summary>
        /// <param name="str">Входная строка</param>
        private void ParseInitialData(string str)
        {
            var items = str.Split('_');
            _column = items[0];
            // A non-numeric id part leaves _fieldId at 0.
            int.TryParse(items[1], out _fieldId);
        }

        /// <summary>
        /// Запрос текстового фильтра
        /// </summary>
        public IQueryable<Company> Filter(IQueryable<Company> list)
        {
            // Projects each company with its attribute so the null-or-empty test can be written
            // once and the company selected back out.
            if (_type == 7)
            {
                return list.Select(x => new {x, attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId)})
                    .Where(x => x.attribute != null && x.attribute != "").Select(x => x.x);
            }
            if (_type == 8)
            {
                return list.Select(x => new { x, attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId) })
                    .Where(x => x.attribute == null || x.attribute == "").Select(x => x.x);
            }
            // Operators 1 to 6 compare against a value; without one the list is returned
            // unfiltered.
            if (string.IsNullOrEmpty(_value))
                return list;

            switch (_type)
            {
                case 1:
                    // Cases 1 and 2 lowercase both sides for a case-insensitive match; cases 3 to
                    // 6 compare the text as given.
                    return list.Where(l => _dc.uf_GetCompanyDataAttribute(l.Id,_fieldId).ToLower().Contains(_value.ToLower()));
                case 2:
                    return list.Where(l => !_dc.uf_GetCompanyDataAttribute(l.Id,_fieldId).ToLower().Contains(_value.ToLower()));
                case 3:
                    return list.Where(l => _dc.uf_GetCompanyDataAttribute(l.Id,_fieldId) == _value);
                case 4:
                    return list.Where(l => _dc.uf_GetCompanyDataAttribute(l.Id,_fieldId) != _value);
                case 5:
                    return list.Where(l => _dc.uf_GetCompanyDataAttribute(l.Id,_fieldId).StartsWith(_value));
                case 6:
                    return list.Where(l => _dc.uf_GetCompanyDataAttribute(l.Id,_fieldId).EndsWith(_value));
                default:
                    return list;
            }
        }

        /// <summary>
        /// Отрисовать элемент фильтра
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();
            sb.Append($"<div class=\"filterfield {_classes}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{_column}_{_fieldId}\">{_caption}</label></td>");
            // Empty option 0 lets the user choose no condition.
            sb.Append($"<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{_column}_{_fieldId}\" name=\"ftt{_column}_{_fieldId}\"><option value=\"0\" />");
            for (var i = 0; i < _types.Length; i++)
            {
                // Option values are i + 1 so they line up with _type codes, e.g. i = 6 gives 7
                // (Defined), and the current code is marked selected.
                sb.Append($"<option value=\"{i + 1}\" {(_type == i + 1 ? " selected" : "")}>{_types[i]}</option>");
            }
            sb.Append("</select></td>");
            // The text box is hidden for 7 and 8 because those operators use no value; the value
            // is HTML-encoded into the attribute.
            sb.Append($"<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {((_type==7||_type==8) ? "hidden" : "")}\" id=\"flt{_column}_{_fieldId}\" name=\"flt{_column}_{_fieldId}\" value=\"{HttpUtility.HtmlEncode(_value)}\"/></td></tr></table></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Строковое представление фильтра
        /// </summary>
        public override string ToString()
        {
            // Zero or negative operators produce nothing, so inactive conditions drop out of a
            // combined query string.
            if (_type <= 0) return string.Empty;
            // Produces e.g. "fttPhone_12=1&fltPhone_12=abc", the same keys Init reads back.
            return $"ftt{_column}_{_fieldId}={_type}&flt{_column}_{_fieldId}={_value}";
        }

        /// <summary>
        /// Строка для построения SQL запроса
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 7)
            {
                // Takes the text of the field element whose id attribute equals _fieldId from the
                // Data XML column and requires it to be non-empty.
                return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max))) > 0";
            }
            if (_type == 8)
            {
                // Matches only when the extracted text equals the empty string.
                return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) = ''";
            }
            if (string.IsNullOrEmpty(_value)) return string.Empty;
            // Single quotes are doubled so the value stays inside the SQL string literal, e.g.
            // O'Neil becomes O''Neil.
            var value = _value.Replace("'", "''");
            switch (_type)
            {
                case 1:
                    // LIKE patterns differ by operator: 1 and 2 wrap the value as %v%, 5 uses v%
                    // and 6 uses %v.
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '%{value}%'";
                case 2:
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) NOT LIKE '%{value}%'";
                case 3:
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) = '{value}'";
                case 4:
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) <> '{value}'";
                case 5:
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '{value}%'";
                case 6:
                    return $"CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '%{value}'";
                default:
                    // Unknown codes give an empty fragment, the same as a missing value.
                    return string.Empty;
            }
        }
    }
}
