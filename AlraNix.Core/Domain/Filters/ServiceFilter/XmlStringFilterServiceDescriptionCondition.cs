/*
 * Implements a text filter on a service's description in the current UI language, with eight
 * comparison types. Init reads the request: the comparison code from key ftt+column, the text from
 * key flt+column, and the language from the thread culture. Filter, ToSQLString, Render and
 * ToString then all work from that shared state. Filter narrows a LINQ query through the data
 * context's uf_GetServiceDescription, and ToSQLString writes a matching condition over the
 * DescriptionXml column. Render and ToString write the state back as HTML form fields and as a
 * query string. Init must run before the other methods, because _language is only set there.
 */
#region Using Directives
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using System.Threading;
#endregion


namespace AlraNix.Domain.Filters.ServiceFilter
{
    /// <summary>
    /// Класс, описывающий фильтр "Строковый фильтр по описанию сервиса"
    /// </summary>
    public class XmlStringFilterServiceDescriptionCondition : BaseFilterCondition, IFilterCondition<Service>
    {
        /// <summary>
        /// Suffix used to build the request keys and HTML field names; it is set in the constructor
        /// and exposed through Column.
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

        /// <summary>
        /// _value holds the posted text, or null if the key was absent. _type holds the comparison
        /// code: 0 for none, 1 to 6 for the text comparisons in _types order, 7 for defined and 8
        /// for undefined.
        /// </summary>
        private string _value;
        private int _type;
        /// <summary>
        /// Активно ли условие
        /// </summary>
        public bool Active { get { return _type > 0 && !String.IsNullOrEmpty(_value); } }

        /// <summary>
        /// Data context whose uf_GetServiceDescription is called with the service Id and _language
        /// inside Filter's query expressions.
        /// </summary>
        private readonly AlraNixDataContext _dc;
        /// <summary>
        /// Language name used both as the lookup argument and as the XML element name; computed in
        /// Init, so a culture of ru gives Ru.
        /// </summary>
        private string _language;

        public XmlStringFilterServiceDescriptionCondition(AlraNixDataContext dc, string column, string caption)
            : this(dc, column, caption, "")
        {
        }

        /// <summary>
        /// Labels for the comparison choices. Render writes entry i as option value i+1, so this
        /// order must stay in step with the case numbers in Filter and ToSQLString.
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

        /// <summary>
        /// classes is passed to the base class, and Render later writes it as _classes on the outer
        /// div.
        /// </summary>
        public XmlStringFilterServiceDescriptionCondition(AlraNixDataContext dc, string column, string caption, string classes)
            :base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;
        }

        public XmlStringFilterServiceDescriptionCondition(AlraNixDataContext dc, string data, string column, string caption, string classes)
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
            // A missing key leaves _value null, which Filter and ToSQLString treat the same as an
            // empty value.
            _value = req["flt" + _column];

            // _type is only overwritten when the key is present. A non-numeric code makes TryParse
            // set it to 0, which switches the condition off.
            if (!String.IsNullOrEmpty(req["ftt" + _column]))
                Int32.TryParse(req["ftt" + _column], out _type);

            // The language comes from the thread's CurrentCulture, not from the request, so the
            // same request filters by another language under another culture.
            _language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();

            // Upper-cases the first letter, so "en" becomes "En", to form the element name that
            // ToSQLString matches; this needs a non-empty name.
            _language = char.ToUpper(_language[0]) + _language.Substring(1);
        }

        public String GroupName { get; set; }

        /// <summary>
        /// Фильтрует и возвращает входной параметр с учетом введенного пользователем условия
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IQueryable<Service> Filter(IQueryable<Service> list)
        {
            // Types 7 and 8 ignore _value and are handled before the empty-value check. Defined
            // means the lookup result is neither null nor empty, and undefined is the exact
            // opposite.
            if (_type == 7)
            {
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language) != null && _dc.uf_GetServiceDescription(l.Id, _language) != "");
            }
            if (_type == 8)
            {
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language) == null || _dc.uf_GetServiceDescription(l.Id, _language) == "");
            }

            // For types 1 to 6, an empty or missing value returns the query unchanged rather than
            // matching nothing.
            if (String.IsNullOrEmpty(_value))
                return list;
            switch (_type)
            {
            case 1:
                // Both sides are lower-cased so that contains and not contains ignore case; cases
                // 3 to 6 compare the text as given.
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language).ToLower().Contains(_value.ToLower()));
            case 2:
                return list.Where(l => !_dc.uf_GetServiceDescription(l.Id, _language).ToLower().Contains(_value.ToLower()));
            case 3:
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language) == _value);
            case 4:
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language) != _value);
            case 5:
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language).StartsWith(_value));
            case 6:
                return list.Where(l => _dc.uf_GetServiceDescription(l.Id, _language).EndsWith(_value));
            }
            // Any other code, such as 0 or 9, leaves the query unfiltered.
            return list;
        }

        public string Render()
        {
            // Builds one filter row: a label, a select named ftt+column and a text input named
            // flt+column. These are the same keys Init reads, so posting the form restores this
            // state.
            var sb = new StringBuilder();
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<div class=\"filterfield {2}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}\">{1}</label></td>",
                                    _column, _caption, _classes));

            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", _column));
            // Option 0 is the empty choice; the option whose number equals _type is marked
            // selected.
            for (var i = 0; i < _types.Length; i++)
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));
            sb.Append("</select></td>");

            // The value is HTML-encoded for the attribute. The input gets the hidden class for
            // types 7 and 8, which need no text.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    "<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {2}\" id=\"flt{0}\" name=\"flt{0}\" value=\"{1}\"/></td></tr></table></div>",
                                    _column, HttpUtility.HtmlEncode(_value), _type == 7 || _type == 8 ? "hidden" : ""));

            return sb.ToString();
        }

        public override string ToString()
        {
            // With no comparison chosen the result is empty. Otherwise column Desc, type 1 and
            // value abc give fttDesc=1&fltDesc=abc, using the keys Init reads.
            if (_type <= 0)
                return string.Empty;
            return string.Format("ftt{0}={1}&flt{0}={2}", _column, _type, _value);
        }

        /// <summary>
        /// Возвращает SQL-строку, соответствующую условию фильтрации
        /// </summary>
        /// <returns><see cref="string"/></returns>
        public string ToSQLString()
        {
            // The SQL condition works on the text of the Language child element whose local name
            // equals _language, for example En. Defined needs that text to be non-empty.
            if (_type == 7)
            {
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{0}\"])')AS nvarchar(max)) != '' AND LEN(CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{0}\"])')AS nvarchar(max))) > 0", _language);
            }
            if (_type == 8)
            {
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{0}\"])')AS nvarchar(max)) = ''", _language);
            }

            // Without a value, types 1 to 6 return an empty string, the same result as an inactive
            // condition.
            if (String.IsNullOrEmpty(_value))
                return string.Empty;
            // Single quotes are doubled so that the text stays inside the SQL literal; O'Hara
            // becomes O''Hara.
            var value = _value.Replace("'", "''");
            switch (_type)
            {
            case 1:
                // Cases 1, 2, 5 and 6 place % around or beside the value for contains, not
                // contains, starts with and ends with; cases 3 and 4 compare the whole text.
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}%'", value, _language);
            case 2:
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) NOT LIKE '%{0}%'", value, _language);
            case 3:
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) = '{0}'", value, _language);
            case 4:
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) <> '{0}'", value, _language);
            case 5:
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) LIKE '{0}%'", value, _language);
            case 6:
                return String.Format("CAST(DescriptionXml.query('data(/Language/*[local-name()=\"{1}\"])')AS nvarchar(max)) LIKE '%{0}'", value, _language);
            }
            // Codes outside 1 to 8 return an empty string.
            return string.Empty;
        }
    }
}
