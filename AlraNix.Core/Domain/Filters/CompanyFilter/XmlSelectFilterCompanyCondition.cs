/*
 * Filters companies by a text attribute chosen from a fixed dictionary, where the form and the
 * stored value refer to entries by their index. The constructor splits the column into name and
 * field id. Init reads the type code and the selected indexes from a request collection. Filter
 * maps those indexes back to dictionary text and compares it with uf_GetCompanyDataAttribute,
 * while ToSQLString builds the matching SQL over the XML Data column. Type codes are 1 in, 2 not
 * in, 3 defined and 4 undefined. Because the Obsolete attribute passes true, any code that
 * references this class fails to compile.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters.CompanyFilter {
    /// <summary>
    /// Фильтр заявок по полям списков
    /// </summary>
    [Obsolete("Switched to Combobox table", true)]
    public class XmlSelectFilterCompanyCondition : BaseFilterCondition, IFilterCondition<Company> {
        /// <summary>
        /// Имя поля БД
        /// </summary>
        private string _column;

        /// <summary>
        /// Надпись на фильтре
        /// </summary>
        private readonly string _caption;

        /// <summary>
        /// Значение фильтра
        /// </summary>
        private string _value;

        /// <summary>
        /// Список возможных значений фильтра
        /// </summary>
        private readonly string[] _dictionary;

        /// <summary>
        /// Массив типов фильтра
        /// </summary>
        private readonly string[] _types = {ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
                                                   ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в"),
                                                   ResourceHelper.GeneralResource("Filter", "Defined", "задано"), 
                                                   ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")};

        /// <summary>
        /// Тип фильтра
        /// </summary>
        private int _type;

        /// <summary>
        /// Parsed from the part of the column after the first underscore; stays 0 if that part is
        /// not an integer.
        /// </summary>
        private int _fieldId;

        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// Колонка (свойство) по которой производится фильтр
        /// </summary>
        public string Column { get => _column; set => _column = value; }

        /// <summary>
        /// Тип 0 означает что задавать параметры фильтра по этому полю не требуется (фильтр неактивный)
        /// </summary>
        /// <remarks>Activation only if filter value not empty</remarks>
        public bool Active => _type > 0 && !String.IsNullOrEmpty(_value);

        /// <summary>
        /// Инициализирует новый экземпляр класса 
        /// </summary>
        /// <param name="column">Имя поля</param>
        /// <param name="caption">Надпись фильтра</param>
        /// <param name="dictionary">Список возможных значений фильтра</param>
        public XmlSelectFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, string[] dictionary)
            : this(dc, column, caption, dictionary, "") {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="column">Имя поля</param>
        /// <param name="caption">Надпись фильтра</param>
        /// <param name="dictionary">Список возможных значений фильтра</param>
        public XmlSelectFilterCompanyCondition(AlraNixDataContext dc, string column, string caption, string[] dictionary, string classes)
            : base(classes) {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            // Replaces _column with the part before the first underscore; a column with no
            // underscore makes ParseInitialData throw IndexOutOfRangeException.
            ParseInitialData(column);
            _dc = dc;
        }

        /// <summary>
        /// Производит фильтрацию списка по заданным параметрам
        /// </summary>
        /// <param name="list">Список, поступивший на фильтрацию</param>
        /// <returns>Отфильтрованый список</returns>
        public IQueryable<Company> Filter(IQueryable<Company> list) {
            // Types 3 and 4 treat both null and the empty string as no value.
            if (_type == 3) {
                return list
                        .Select(x => new {
                            company = x,
                            attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId)
                        })
                        .Where(x => x.attribute != null && x.attribute != "")
                        .Select(x => x.company);
            }
            if (_type == 4) {
                return list
                        .Select(x => new {
                            company = x,
                            attribute = _dc.uf_GetCompanyDataAttribute(x.Id, _fieldId)
                        })
                        .Where(x => x.attribute == null || x.attribute == "")
                        .Select(x => x.company);
            }
            if (_type == 1 && !String.IsNullOrEmpty(_value)) {
                // The parsed ids are indexes into _dictionary, the same indexes that Render writes
                // as option values.
                var inputIds = RequestHelper.GetIdsFromString(_value);
                if (inputIds != null && inputIds.Length > 0) {
                    // Each index maps to trimmed dictionary text; an index outside the array
                    // throws when ToList runs.
                    var selected = inputIds.Select(id => _dictionary[id].Trim()).ToList();
                    // The attribute is trimmed as well, so surrounding spaces do not stop a match.
                    return list.Where(l => selected.Contains(_dc.uf_GetCompanyDataAttribute(l.Id, _fieldId).Trim()));
                }
                // A value that yields no ids leaves the list unfiltered.
                return list;
            }
            if (_type == 2 && !String.IsNullOrEmpty(_value)) {
                var inputIds = RequestHelper.GetIdsFromString(_value);
                if (inputIds != null && inputIds.Length > 0) {
                    var selected = inputIds.Select(id => _dictionary[id].Trim()).ToList();
                    // With dictionary "A", "B", "C", ids 0 and 2 keep companies whose attribute is
                    // neither "A" nor "C".
                    return list.Where(l => !selected.Contains(_dc.uf_GetCompanyDataAttribute(l.Id, _fieldId).Trim()));
                }
                return list;
            }
            // Reached only for type 5 or above with a value, since the branches above return for
            // types 1 to 4. The terms therefore use != joined by &&: column "Status" with ids 1
            // and 2 gives "Status!=1&&Status!=2", which System.Linq.Dynamic.Core parses.
            if (_type >= 1 && !String.IsNullOrEmpty(_value)) {
                var inputIds = RequestHelper.GetIdsFromString(_value);
                if (inputIds != null && inputIds.Length > 0) {
                    var wb = new StringBuilder();
                    var format = _type == 1 ? "==" : "!=";
                    var delimiter = _type == 1 ? "||" : "&&";
                    foreach (var inputId in inputIds) {
                        if (wb.Length > 0)
                            wb.Append(delimiter);
                        wb.Append(_column).Append(format).Append(inputId);
                    }
                    return list.Where(wb.ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// Отрисовывает вид фильтра
        /// </summary>
        /// <returns>Отрисованный вид фильтра</returns>
        public string Render() {
            var sb = new StringBuilder();
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes)
                .Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>").Append(_caption).Append("</label></td>");
            // The option with value 0 stands for an inactive filter, and the following option
            // values are i + 1 so that they match the type codes.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype fttselect\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", _column, _fieldId));
            for (var i = 0; i < _types.Length; i++)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], (_type == i + 1) ? " selected" : ""));
            sb.Append("</select></td>");
            // Selected indexes are used to pre-select options; vs may be null and is checked
            // before use.
            var vs = RequestHelper.GetIdsFromString(_value);
            // The value list is hidden for types 3 and 4, which take no values.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}_{3}\" name=\"flt{0}_{3}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                _column, _caption.RemoveTags(), (_type == 3 || _type == 4) ? "class=\"hidden\"" : "", _fieldId);
            // Option values are dictionary positions, so reordering the dictionary changes what
            // stored values select.
            for (int i = 0; i <= _dictionary.Length - 1; i++)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i, _dictionary[i], (vs != null && vs.Contains(i)) ? "selected=\"true\"" : ""));

            sb.Append("</select></div></td></tr></table></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Инициализирует параметры фильтра из строки
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req) {
            // _value is always overwritten and can become null, while _type changes only when its
            // key is present.
            _value = req["flt" + _column + "_" + _fieldId.ToString()];
            if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId.ToString()]))
                Int32.TryParse(req["ftt" + _column + "_" + _fieldId.ToString()], out _type);
        }

        public string GroupName { get; set; }

        /// <summary>
        /// Производит парсинг имени столбца и имени дополнительного поля
        /// </summary>
        /// <param name="str"></param>
        private void ParseInitialData(string str) {
            var words = str.Split('_');
            _column = words[0];
            Int32.TryParse(words[1], out _fieldId);
        }

        public override string ToString() {
            // Uses the same keys as Init, so the string can be read back; an inactive filter gives
            // an empty string.
            return _type <= 0 ? String.Empty : String.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, _value, _fieldId);
        }

        /// <summary>
        /// Возвращает SQL-строку для фильтра
        /// </summary>
        /// <returns></returns>
        public string ToSQLString() {
            if (_type == 3) {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != ''", _fieldId);
            }
            if (_type == 4) {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }

            // Types 1 and 2 need a non-empty value; type 0 adds no condition.
            if (_type < 1 || String.IsNullOrEmpty(_value)) return String.Empty;
            var inputIds = RequestHelper.GetIdsFromString(_value);
            if (inputIds != null && inputIds.Length > 0) {
                var sb = new StringBuilder();
                // Type 1 joins = terms with OR, and other types join <> terms with AND.
                var format = _type == 1 ? "=" : "<>";
                var delimiter = _type == 1 ? " OR " : " AND ";
                foreach (var inputId in inputIds) {
                    sb.Append(sb.Length > 0 ? delimiter : "(");
                    // Quotes in dictionary text are doubled and null entries become empty: with
                    // ids 0 and 2 and dictionary "A", "B", "C", type 1 gives "(...=N'A' OR
                    // ...=N'C')".
                    sb.AppendFormat("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max))", _fieldId).Append(format)
                        .Append("N'").Append((_dictionary[inputId] ?? string.Empty).Replace("'", "''")).Append("'");
                }
                sb.Append(")");
                return sb.ToString();
            }
            // A value that yields no ids adds no condition.
            return string.Empty;
        }
    }
}
