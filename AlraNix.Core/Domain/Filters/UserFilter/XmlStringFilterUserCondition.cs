/*
 * Implements a text filter on one numbered attribute of a user, with the same eight comparison
 * types as the service filters. The four-argument constructor splits the column name into a prefix
 * and a numeric field id. Every request key, HTML id and SQL path is built from both parts, for
 * example fltProp_12. Init reads and HTML-encodes the posted value and reads the comparison code.
 * Filter applies the condition through the data context's uf_GetUserDataAttribute, and ToSQLString
 * writes a condition over the Data XML column. Render and ToString write the state back.
 */
#region Using Directives
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
#endregion


namespace AlraNix.Domain.Filters.UserFilter
{
    /// <summary>
    /// Класс, описывающий фильтр "Строковый фильтр по свойствам пользователя"
    /// </summary>
    public class XmlStringFilterUserCondition : BaseFilterCondition, IFilterCondition<User>
    {
        /// <summary>
        /// Holds the prefix after ParseInitialData. With the five-argument constructor it keeps the
        /// whole column name and _fieldId stays 0.
        /// </summary>
        private string _column;
        /// <summary>
        /// Колонка для фильтра
        /// </summary>
        public string DataColumn { get; set; }

        public string Column
        {
            get { return _column; }
            set { _column = value; }
        }

        private readonly string _caption;

        private string _value;
        private int _type;
        private int _fieldId;
        /// <summary>
        /// Активно ли условие
        /// </summary>
        public bool Active { get { return _type == 7 || _type == 8 || (_type > 0 && !String.IsNullOrEmpty(_value)); } }

        /// <summary>
        /// Data context whose uf_GetUserDataAttribute is called with the user Id and _fieldId
        /// inside Filter's expressions.
        /// </summary>
        private readonly AlraNixDataContext _dc;

        public XmlStringFilterUserCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        /// <summary>
        /// Option labels. Render numbers entry i as i+1, and those numbers are the case codes in
        /// Filter and ToSQLString.
        /// </summary>
        private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Contains", "содержит")
                                                 , ResourceHelper.GeneralResource("Filter", "NotContains", "не содержит")
                                                 , ResourceHelper.GeneralResource("Filter", "Equal", "равно")
                                                 , ResourceHelper.GeneralResource("Filter", "NotEqual", "не равно")
                                                 , ResourceHelper.GeneralResource("Filter", "StartsWith", "начинается с")
                                                 , ResourceHelper.GeneralResource("Filter", "EndsWith", "заканчивается на")
                                                 , ResourceHelper.GeneralResource("Filter", "Defined", "задано")
                                                 , ResourceHelper.GeneralResource("Filter", "Undefined", "не задано")
                                                 };

        public XmlStringFilterUserCondition(AlraNixDataContext dc, string column, string caption, string classes)
            :base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;
            // Splits the column name into parts, so Prop_12 gives the prefix Prop and the field id
            // 12.
            ParseInitialData(column);
        }

        /// <summary>
        /// This constructor stores column unchanged and skips ParseInitialData, so its keys end in
        /// _0.
        /// </summary>
        public XmlStringFilterUserCondition(AlraNixDataContext dc, string data, string column, string caption, string classes)
            : base(classes)
        {
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
        }

        /// <summary>
        /// Инициализация из <see cref="NameValueCollection" />
        /// </summary>
        /// <param name="req"><see cref="NameValueCollection" /></param>
        public void Init(NameValueCollection req)
        {
            // Reads a key such as fltProp_12; a missing key gives null.
            _value = req["flt" + _column + "_" + _fieldId];
            // The value is stored HTML-encoded and null stays null. For this reason Render writes
            // it without encoding it again, and ToString decodes it first.
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
            // The code is only replaced when it is posted; a non-numeric code becomes 0 through
            // TryParse.
            if (!String.IsNullOrEmpty(req["ftt" + _column + "_" + _fieldId]))
                Int32.TryParse(req["ftt" + _column + "_" + _fieldId], out _type);
        }

        public String GroupName { get; set; }
        /// <summary>
        /// Splits on underscores. The name must contain one, since arr[1] is read without a check.
        /// A non-numeric id leaves _fieldId at 0, and any parts after a second underscore are
        /// ignored.
        /// </summary>
        private void ParseInitialData(string str)
        {
            var arr = str.Split('_');
            _column = arr[0];
            Int32.TryParse(arr[1], out _fieldId);
        }

        /// <summary>
        /// Фильтрует и возвращает входной параметр с учетом введенного пользователем условия
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IQueryable<User> Filter(IQueryable<User> list)
        {
            // Types 7 and 8 first pair each user with its attribute, so the lookup is written
            // once. They then keep users whose attribute is present (type 7) or null or empty
            // (type 8).
            if (_type == 7)
            {
                return list.Select(x => new { user = x, attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId) })
                           .Where(x => x.attribute != null && x.attribute != "")
                           .Select(x => x.user);
            }

            if (_type == 8)
            {
                return list.Select(x => new { user = x, attribute = _dc.uf_GetUserDataAttribute(x.Id, _fieldId) })
                            .Where(x => x.attribute == null || x.attribute == "")
                            .Select(x => x.user);
            }

            // For types 1 to 6, an empty or missing value returns the query unchanged.
            if (String.IsNullOrEmpty(_value))
                return list;
            switch (_type)
            {
            case 1:
                // Both sides are lower-cased for a case-insensitive contains; cases 3 to 6 compare
                // the text as given.
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, _fieldId).ToLower().Contains(_value.ToLower()));
            case 2:
                return list.Where(l => !_dc.uf_GetUserDataAttribute(l.Id, _fieldId).ToLower().Contains(_value.ToLower()));
            case 3:
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, _fieldId) == _value);
            case 4:
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, _fieldId) != _value);
            case 5:
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, _fieldId).StartsWith(_value));
            case 6:
                return list.Where(l => _dc.uf_GetUserDataAttribute(l.Id, _fieldId).EndsWith(_value));
            }
            // Codes outside 1 to 8, such as 0, leave the query unfiltered.
            return list;
        }

        public string Render()
        {
            // Uses the same layout as the service filters, but every id and name carries _fieldId,
            // such as fttProp_12, so each attribute's fields stay distinct on one page.
            var sb = new StringBuilder();
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<div class=\"filterfield {3}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}\">{1}</label></td>",
                                    _column, _caption, _fieldId, _classes));

            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{0}_{1}\" name=\"ftt{0}_{1}\"><option value=\"0\" />", _column, _fieldId));
            for (var i = 0; i < _types.Length; i++)
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            sb.Append("</select></td>");

            // _value is written as stored, because Init has already HTML-encoded it. The input is
            // hidden for types 7 and 8.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {2}\" id=\"flt{0}_{3}\" name=\"flt{0}_{3}\" value=\"{1}\"/></td></tr></table></div>",
                                    _column, _value, _type == 7 || _type == 8 ? "hidden" : "", _fieldId));

            return sb.ToString();
        }

        public override string ToString()
        {
            // Decodes the stored value and then URL-encodes it. For example, a&b is stored as
            // a&amp;b and is written as fltProp_12=a%26b.
            if (_type <= 0)
                return string.Empty;
            return string.Format("ftt{0}_{3}={1}&flt{0}_{3}={2}", _column, _type, HttpUtility.UrlEncode(HttpUtility.HtmlDecode(_value)), _fieldId);
        }

        /// <summary>
        /// Возвращает SQL-строку, соответствующую условию фильтрации
        /// </summary>
        /// <returns><see cref="string"/></returns>
        public string ToSQLString()
        {
            // The condition reads the text of the field element whose id attribute equals
            // _fieldId, for example /data/field[@id="12"]; defined needs a non-empty text.
            if (_type == 7)
            {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max))) > 0", _fieldId);
            }
            if (_type == 8)
            {
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{0}\"])')AS nvarchar(max)) = ''", _fieldId);
            }

            // Text comparisons without a value return an empty string, the same as an inactive
            // condition.
            if (String.IsNullOrEmpty(_value))
                return string.Empty;
            // Single quotes are doubled so that the value stays inside the SQL literal; O'Hara
            // becomes O''Hara.
            var value = _value.Replace("'", "''");
            switch (_type)
            {
            case 1:
                // Contains and not contains use %value%, starts with uses value%, and ends with
                // uses %value; cases 3 and 4 compare the whole text.
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}%'", value, _fieldId);
            case 2:
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) NOT LIKE '%{0}%'", value, _fieldId);
            case 3:
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = '{0}'", value, _fieldId);
            case 4:
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) <> '{0}'", value, _fieldId);
            case 5:
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '{0}%'", value, _fieldId);
            case 6:
                return String.Format("CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}'", value, _fieldId);
            }
            // Unknown codes return an empty string.
            return string.Empty;
        }
    }
}
