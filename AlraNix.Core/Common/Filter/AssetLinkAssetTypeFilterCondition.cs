using System;
using System.Globalization;
using System.Linq;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using System.Linq.Dynamic.Core;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Фильтр для наборов значений через HTML-элемент SELECT.
    /// </summary>
    /// <remarks>
    /// Работает с произвольными типами. Не поддерживает зависимые списки.
    /// Использует jQuery UI MultiSelect.
    /// </remarks>    
    public class AssetLinkAssetTypeFilterCondition : BaseFilterCondition, IFilterCondition<AssetLink>
    {
        /// <summary>
        /// Backing field for Column. Column is written unescaped into the dynamic LINQ predicate,
        /// the SQL text and the control names "ftt"/"flt", so it must be a plain member or column
        /// identifier.
        /// </summary>
        private string _column;
        /// <summary>
        /// Поле, по которомую строится фильтр.
        /// </summary>
        public string Column
        {
            get
            {
                return _column;
            }
            set
            {
                _column = value;
            }
        }

        /// <summary> Активен ли фильтр.</summary>
        public bool Active
        {
            get
            {
                // Both the condition code and the selection must be present. A type code with no
                // ids, or ids with type 0, leaves the filter inactive.
                return (_type > 0) && (!String.IsNullOrEmpty(_value));
            }
        }

        private readonly string _caption;
        private string _value;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly IQueryable<AssetType> _dictionary;
        private int _type;
        
        #region Constructors
        /// <summary>
        /// Создает новый экземпляр объекта класса AssetLinkAssetTypeFilterCondition
        /// </summary>
        /// <param name="column">Имя поля в БД.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        public AssetLinkAssetTypeFilterCondition(string column, string caption, IQueryable<AssetType> dictionary)
            : this(column, caption, dictionary, "Id", "Name")
        { }
        
        /// <summary>
        /// Создает новый экземпляр объекта класса AssetLinkAssetTypeFilterCondition
        /// </summary>
        /// <param name="column">Имя поля в БД.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="classes">Дополнительные CSS-классы обертки фильтра.</param>
        public AssetLinkAssetTypeFilterCondition(string column, string caption, IQueryable<AssetType> dictionary, string classes)
            : this(column, caption, dictionary, "Id", "Name", classes)
        { }

        /// <summary>
        /// Создает новый экземпляр объекта класса AssetLinkAssetTypeFilterCondition
        /// </summary>
        /// <param name="column">Имя поля в БД.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="valuefield">Поле Value для option</param>
        /// <param name="displayfield">Поле Text для option</param>
        public AssetLinkAssetTypeFilterCondition(string column, string caption, IQueryable<AssetType> dictionary, string valuefield, string displayfield)
            : this(column, caption, dictionary, valuefield, displayfield, "")
        { }

        /// <summary>
        /// The option value of each label is its index plus one. So 1 means "is in" and 2 means
        /// "not in", and Filter and ToSQLString test exactly those codes.
        /// </summary>
        private readonly string[] _types = new string[] {
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
            ResourceHelper.GeneralResource("Filter", "NotIsIn", "не входит в")
        };

        /// <summary>
        /// Создает новый экземпляр объекта класса AssetLinkAssetTypeFilterCondition
        /// </summary>
        /// <param name="column">Имя поля в БД.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="valuefield">Поле Value для option</param>
        /// <param name="displayfield">Поле Text для option</param>
        public AssetLinkAssetTypeFilterCondition(string column, string caption, IQueryable<AssetType> dictionary, string valuefield, string displayfield, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
        }
        #endregion

        #region IFilterCondition Members

        /// <summary>
        /// Применить фильтр к запросу.
        /// </summary>
        /// <param name="list">Запрос, к которому надо применить фильтр.</param>
        /// <returns></returns>
        public IQueryable<AssetLink> Filter(IQueryable<AssetLink> list)
        {
            // A missing or non-positive type code, or an empty value, returns the query untouched.
            // Init leaves _type at 0 when the "ftt" parameter is absent.
            if (_type < 1 || string.IsNullOrEmpty(_value))
            {
                return list;
            }
            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                var sb = new StringBuilder();
                // Any code other than 1 is treated as a negation. An unexpected code such as 5
                // builds the "not in" predicate.
                var ct = _type == 1 ? "==" : "!=";
                // For "is in", each id adds an OR alternative. For "not in", each id must be
                // excluded, so the alternatives join with AND.
                var cpart = _type == 1 ? "||" : "&&";
                foreach (var id in ids)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(cpart);
                    }

                    // Each id yields "(Column==id||(SecondAssetId>0&&SecondAsset.TypeId==id))".
                    // For example, ids 3,7 give two such groups joined by "||". The
                    // SecondAssetId>0 guard keeps links without a second asset from matching on
                    // its type.
                    sb.Append("(").Append(Column).Append(ct).Append(id);
                    sb.Append(cpart);
                    sb.Append(_type == 1 ? "(" : "!(").Append("SecondAssetId>0&&SecondAsset.TypeId==")
                        .Append(id).Append("))");
                }

                // The predicate is parsed by System.Linq.Dynamic.Core, so Column and
                // SecondAsset.TypeId must exist on AssetLink.
                return list.Where(sb.ToString());
            }

            // A value that yields no ids leaves the query unfiltered rather than matching nothing.
            return list;
        }

        /// <summary>
        /// Преобразование фильтра в HTML.
        /// </summary>
        /// <returns></returns>
        public string Render()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes);
            sb.Append("<table width=\"100%\">")
                .Append("<tr>")
                .Append("<td class=\"tdlabel\">")
                .Append("<label>").Append(_caption).Append("</label>")
                .Append("</td>");
            // The leading empty option has value 0, so choosing it submits type 0 and deactivates
            // the filter.
            sb.Append(String.Format(CultureInfo.InvariantCulture,
                @"<td class=""tdcondition""><select class=""form-control flttype fttselect"" id=""ftt{0}"" name=""ftt{0}""><option value=""0"" />", Column));
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append(String.Format(CultureInfo.InvariantCulture,
                    @"<option value=""{0}"" {2}>{1}</option>",
                    i + 1,
                    _types[i],
                    _type == (i + 1) ? " selected" : ""));
            }

            sb.Append("</select>")
                .Append("</td>");
            var ids = RequestHelper.GetIdsFromString(_value);

            sb.AppendFormat(CultureInfo.InvariantCulture,
                @"<td class=""tdvalue""><div {2}><select id=""flt{0}"" name=""flt{0}"" multiple=""multiple"" title=""{1}"" class=""fltselect multipleselect"">",
                Column, _caption, (_type == 3 || _type == 4) ? "class=\"hidden\"" : "");
            // This enumerates the whole dictionary query on every render, with one database round
            // trip for each Render call.
            foreach (var value in _dictionary)
            {
                // Archived types stay selectable but are drawn struck through. Names are
                // HTML-encoded and ids are numeric.
                sb.Append($@"<option value=""{value.Id}"" {(ids != null && ids.Contains(value.Id) ? "selected=\"true\"" : "")} {(value.IsArchive ? "style=\"text-decoration: line-through\"" : "")}>{HttpUtility.HtmlEncode(value.Name)}</option>");
            }

            sb.Append("</select></div></td>")
                .Append("</tr>")
                .Append("</table>")
                .Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Транслирует фильтр из параметров запроса.
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req)
        {
            _value = req["flt" + Column];
            // The raw request value is HTML-encoded before it is stored, so the same string is
            // safe to echo back in ToString links. Id parsing must tolerate encoded separators.
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
            if (!String.IsNullOrEmpty(req["ftt" + Column]))
            {
                // If parsing fails, TryParse sets _type to 0, which disables the filter. When the
                // parameter is absent, the previous _type is kept.
                int.TryParse(req["ftt" + Column], out _type);
            }
        }

        /// <summary>
        /// Имя группы фильтров.
        /// </summary>
        public string GroupName
        {
            get;
            set;
        }
        #endregion

        #region Object Overrides
        /// <summary>
        /// Выводит строчку фильтра в формате "ftt[Filter.Column]=[кодfiltertype]&amp;flt[Filter.Column]=[Filter._filter]".
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // An inactive type gives an empty query-string fragment, so the filter is dropped from
            // generated URLs.
            if (_type <= 0)
            {
                return string.Empty;
            }
            return string.Format("ftt{0}={1}&flt{0}={2}", Column, _type, _value);
        }
        #endregion

        #region ISQLString Members

        /// <summary>
        /// Возвращает  условие фильтрации для данного фильтра.
        /// </summary>
        public string ToSQLString()
        {
            if (_type < 1 || string.IsNullOrEmpty(_value))
            {
                return string.Empty;
            }

            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                var sb = new StringBuilder();
                // This mirrors Filter in SQL syntax. Code 1 gives "=" with OR, and every other
                // code gives "<>" with AND.
                var ct = _type == 1 ? "=" : "<>";
                var cpart = _type == 1 ? " OR " : " AND ";
                foreach (var id in ids)
                {
                    // The first id opens the outer parenthesis instead of adding a separator. The
                    // closing one is added after the loop.
                    sb.Append(sb.Length > 0 ? cpart : "(");
                    sb.Append("([t0].").Append(Column).Append(ct).Append(id);
                    sb.Append(cpart);
                    // The second asset's type is read from its Asset row, as Filter reads
                    // SecondAsset.TypeId; "not in" negates the whole clause, as Filter does.
                    sb.Append(_type == 1 ? "EXISTS" : "NOT EXISTS")
                        .Append("(SELECT NULL FROM [dbo].[Asset] AS [a] WHERE [t0].SecondAssetId>0 AND [a].[Id] = [t0].SecondAssetId AND [a].TypeId=")
                        .Append(id).Append("))");
                }
                sb.Append(")");

                return sb.ToString();
            }

            return string.Empty;
        }
        #endregion
    }
}
