/*
 * Filters companies by a numeric attribute whose field id is taken from the column name, in three
 * forms: a LINQ query, an HTML form fragment and a SQL text fragment. The constructor splits the
 * column into name and field id. Init reads the type code and values from a request collection
 * using keys built from SafeColumn and _fieldId. Render writes form fields under those same keys,
 * and ToString writes them as a query string, so a posted form or saved string can be read back by
 * Init. Filter and ToSQLString both dispatch on type codes 1 to 7, and any other code leaves the
 * filter inactive.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.CompanyFilter {
    /// <summary>
    /// Фильтр заявок по числовым полям Xml
    /// </summary>
    public class XmlNumericFilterCompanyCondition : BaseFilterCondition, IFilterCondition<Company> {
        /// <summary>
        /// Имя поля БД
        /// </summary>
        private string _column;

        /// <summary>
        /// Raw list text used only for type 4, in place of _value1 and _value2; Filter parses it as
        /// floats and ToSQLString parses it as ids.
        /// </summary>
        private string _values = string.Empty;

        /// <summary>
        /// Надпись на фильтре
        /// </summary>
        private readonly string _caption;

        /// <summary>
        /// Массив типов фильтра
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
                                             ResourceHelper.GeneralResource("Filter", "Greater", "больше"), 
                                             ResourceHelper.GeneralResource("Filter", "Lower", "меньше"), 
                                             ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"), 
                                             ResourceHelper.GeneralResource("Filter", "Between", "между"), 
                                             ResourceHelper.GeneralResource("Filter", "Defined", "задано"), 
                                             ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        /// <summary>
        /// Значение фильтра 1
        /// </summary>
        private float _value1;

        /// <summary>
        /// Значение фильтра 2
        /// </summary>
        private float _value2;

        /// <summary>
        /// Тип фильтра
        /// </summary>
        private int _type;

        /// <summary>
        /// Parsed from the part of the column argument after the first underscore; stays 0 when
        /// that part is not an integer.
        /// </summary>
        private int _fieldId;

        /// <summary>
        /// Used inside the Filter lambdas to call uf_GetNumericCompanyAttribute with a company id
        /// and _fieldId.
        /// </summary>
        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Колонка (свойство) по которой производится фильтр
        /// </summary>
        public string Column { get => _column; set => _column = value; }

        /// <summary>
        /// Тип 0 означает что задавать параметры фильтра по этому полю не требуется (фильтр неактивный)
        /// </summary>
        public bool Active => _type > 0;

        /// <summary>
        /// Dots are not kept in form ids, names or request keys, so "A.B" becomes "A_B".
        /// </summary>
        public string SafeColumn => Column.Replace('.', '_');

        /// <summary>
        /// Инициализирует новый экземпляр класса 
        /// </summary>
        /// <param name="column">Имя поля</param>
        /// <param name="caption">Надпись фильтра</param>
        public XmlNumericFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, string classes)
            : base(classes) {
            _column = column;
            _caption = caption;
            // Overwrites the _column set above with the part before the first underscore, so
            // "Price_12" gives column "Price" and field id 12; a column with no underscore makes
            // ParseInitialData throw IndexOutOfRangeException.
            ParseInitialData(column);
            _dc = dc;
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса 
        /// </summary>
        /// <param name="column">Имя поля</param>
        /// <param name="caption">Надпись фильтра</param>
        public XmlNumericFilterCompanyCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "") {
        }

        /// <summary>
        /// Производит фильтрацию списка по заданным параметрам
        /// </summary>
        /// <param name="list">Список, поступивший на фильтрацию</param>
        /// <returns>Отфильтрованый список</returns>
        public IQueryable<Company> Filter(IQueryable<Company> list) {
            // The codes are positions in _types plus one: 1 equal, 2 greater, 3 lower, 4 in list,
            // 5 between, 6 defined, 7 undefined.
            switch (_type) {
                case 1:
                    // The attribute is nullable, so a company with no value fails the equal,
                    // greater and lower tests.
                    return list.Where(l => _dc.uf_GetNumericCompanyAttribute(l.Id, _fieldId) == _value1);
                case 2:
                    return list.Where(l => _dc.uf_GetNumericCompanyAttribute(l.Id, _fieldId) > _value1);
                case 3:
                    return list.Where(l => _dc.uf_GetNumericCompanyAttribute(l.Id, _fieldId) < _value1);
                case 4:  { //случай когда ищем по значениям из списка
                        // The attribute is projected once per company, and nulls are dropped
                        // before the cast to float so the cast never sees null.
                        var inputIds = RequestHelper.GetNumberFloatFromString(_values);
                        return
                            list.Select(x => new {
                                    company = x,
                                    attribute = _dc.uf_GetNumericCompanyAttribute(x.Id, _fieldId)
                                })
                                .Where(x => x.attribute != null && inputIds.Contains((float)x.attribute))
                                .Select(x => x.company);
                    }
                // Both bounds are inclusive: with _value1 2 and _value2 5, the values 2, 3.5 and 5
                // pass and null does not.
                case 5:
                    return list.Select(x => new {
                            company = x,
                            attribute = _dc.uf_GetNumericCompanyAttribute(x.Id, _fieldId)
                        })
                        .Where(x => x.attribute >= _value1 && x.attribute <= _value2)
                        .Select(x => x.company);
                // Types 6 and 7 test only whether the attribute is null, not its value.
                case 6:
                    return list.Where(l => _dc.uf_GetNumericCompanyAttribute(l.Id, _fieldId) != null);
                case 7:
                    return list.Where(l => _dc.uf_GetNumericCompanyAttribute(l.Id, _fieldId) == null);
                default:
                    return list;
            }
        }

        /// <summary>
        /// Отрисовывает вид фильтра
        /// </summary>
        /// <returns>Отрисованный вид фильтра</returns>
        public string Render() {
            var sb = new StringBuilder();
            // The label targets the first value input by its id; _classes comes from the base
            // class and adds extra CSS classes to the wrapper.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}\">{1}</label></td>", SafeColumn, _caption, _fieldId, _classes));
            // The leading option with value 0 stands for an inactive filter.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttnumeric\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", SafeColumn, _fieldId));
            // Option values are i + 1 so they match the type codes that Filter uses, and the
            // current _type is marked selected.
            for (var i = 0; i < _types.Length; i++)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1) ? " selected" : ""));
            sb.Append("</select></td>");
            // The first input shows _value1 for types 1, 2, 3 and 5, the HTML-encoded _values for
            // type 4, and nothing otherwise. The numeric2 span with the second input is visible
            // only for type 5, and the numeric3 span only for type 4. The first input is hidden
            // for types 6 and 7.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><input class=\"form-control numeric {5} {6}\" type=\"text\" id=\"flt1{0}_{7}\" name=\"flt1{0}_{7}\" value=\"{1}\" /> <span class=\"numeric2 {3}\"> {5} <input class=\"numeric\" type=\"text\" id=\"flt2{0}_{7}\" name=\"flt2{0}_{7}\" value=\"{2}\" /></span><span class=\"numeric3 {4}\">{6}</span></td></tr></table></div>",
                    SafeColumn,
                    _type > 0 && _type != 6 && _type != 7 && _type != 4 ? _value1.ToString(CultureInfo.InvariantCulture) : (_type == 4 ? WebUtility.HtmlEncode(_values) : ""), _type == 5 ? _value2.ToString(CultureInfo.InvariantCulture) : "",
                    _type == 5 ? "" : "hidden",
                    _type == 4 ? "" : "hidden",
                    _type == 4 ? "width150px" : "",
                    (_type == 6 || _type == 7) ? "hidden" : "",
                    _fieldId));
            return sb.ToString();
        }

        /// <summary>
        /// Инициализирует параметры фильтра из строки
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req) {
            // The type is read only when its key, for example "fttPrice_12", is present and
            // non-empty; a value that does not parse sets _type to 0.
            if (!String.IsNullOrEmpty(req["ftt" + SafeColumn + "_" + _fieldId.ToString()]))
                Int32.TryParse(req["ftt" + SafeColumn + "_" + _fieldId.ToString()], out _type);
            if (_type == 4) {
                // For type 4 the text is kept unparsed, and _value1 and _value2 keep their earlier
                // values.
                _values = req["flt1" + SafeColumn + "_" + _fieldId.ToString()];
            }
            else {
                // A comma becomes a dot before parsing with en-US and only AllowDecimalPoint, so
                // "3,5" gives 3.5, while "-2" or " 4" fail and set _value1 to 0.
                if (!String.IsNullOrEmpty(req["flt1" + SafeColumn + "_" + _fieldId.ToString()]))
                    float.TryParse(
                        req["flt1" + SafeColumn + "_" + _fieldId.ToString()].Replace(",", "."),
                        NumberStyles.AllowDecimalPoint,
                        CultureInfo.CreateSpecificCulture("en-US"),
                        out _value1
                        );
                // Same parsing for the upper bound, which only type 5 uses.
                if (!String.IsNullOrEmpty(req["flt2" + SafeColumn + "_" + _fieldId.ToString()]))
                    float.TryParse(
                        req["flt2" + SafeColumn + "_" + _fieldId.ToString()].Replace(",", "."),
                        NumberStyles.AllowDecimalPoint,
                        CultureInfo.CreateSpecificCulture("en-US"),
                        out _value2
                        );
            }
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Производит парсинг имени столбца и имени дополнительного поля
        /// </summary>
        /// <param name="str"></param>
        private void ParseInitialData(string str) {
            // Only the first two parts are used, so "Price_12_x" still gives "Price" and 12.
            var words = str.Split('_');
            _column = words[0];
            Int32.TryParse(words[1], out _fieldId);
        }

        public override string ToString() {
            // An inactive filter contributes nothing to the query string.
            if (_type <= 0) return String.Empty;
            if (_type == 4)
                return String.Format("ftt{0}_{3}={1}&flt1{0}_{3}={2}", SafeColumn, _type, _values, _fieldId);
            // The floats are formatted with the current culture, and Init turns a comma back into
            // a dot, so "3,5" still reads back as 3.5.
            return String.Format("ftt{0}_{4}={1}&flt1{0}_{4}={2}&flt2{0}_{4}={3}", SafeColumn, _type, _value1, _value2, _fieldId);
        }

        /// <summary>
        /// Возвращает SQL-строку для фильтра
        /// </summary>
        /// <returns></returns>
        public string ToSQLString() {
            // Defined and undefined compare the XML field text with an empty string.
            if (_type == 6) {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            }
            if (_type == 7) {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }
            // These cases cast the field text to int and compare it with _value1 in invariant
            // culture: field 12, type 2 and value 3.5 give "... as int) > 3.5".
            switch (_type) {
                case 1:
                    return String.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as int) = {1}", _fieldId, _value1);
                case 2:
                    return String.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as int) > {1}", _fieldId, _value1);
                case 3:
                    return String.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as int) < {1}", _fieldId, _value1);
                case 4: {
                        // Each id becomes one OR term inside parentheses. With no ids a condition
                        // that matches nothing is returned.
                        var inputIds = RequestHelper.GetIdsFromString(_values);
                        var sb = new StringBuilder();
                        foreach (int inputId in inputIds) {
                            // For ids 3 and 7 the result is "(... =3 OR ... =7)".
                            sb.Append(sb.Length > 0 ? " OR " : "(");
                            sb.AppendFormat(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])') AS nvarchar(max)) as int)={1}", _fieldId, inputId);
                        }
                        if (sb.Length == 0) return "1 = 0";
                        sb.Append(")");
                        return sb.ToString();
                    }
                case 5:
                    return String.Format(CultureInfo.InvariantCulture, "CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as int) >= {1} AND CAST(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) as int) <= {2}", _fieldId, _value1, _value2);
                // Type 0 and unknown codes add no SQL condition.
                default:
                    return String.Empty;
            }
        }
    }
}
