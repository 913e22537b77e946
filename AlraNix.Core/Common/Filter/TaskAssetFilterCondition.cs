using System;
using System.Globalization;
using System.Linq;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using System.Collections.Generic;
using AlraNix.Web.Toolkit;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ViewModels;
using System.Threading.Tasks;
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Фильтр для наборов значений через HTML-элемент SELECT.
    /// </summary>
    /// <remarks>
    /// Работает с произвольными типами. Не поддерживает зависимые списки.
    /// Использует jQuery UI MultiSelect.
    /// </remarks>    
    public class TaskAssetFilterCondition<TEntity> : BaseFilterCondition, IFilterCondition<TEntity>
        where TEntity : class, new()
    {
        private readonly string _caption;
        private string _value;
        private readonly string _childProperty;
        /// <summary>
        /// Column maps onto this field. It names the asset id member compared inside the child
        /// collection predicate, and not the request key, which uses _childProperty.
        /// </summary>
        private string _parentField;
        /// <summary>
        /// Поле, по которомую строится фильтр.
        /// </summary>
        public string Column
        {
            get
            {
                return _parentField;
            }
            set
            {
                _parentField = value;
            }
        }
        /// <summary> Активен ли фильтр.</summary>
        public bool Active
        {
            get
            {
                return (_type > 0) && (_type == 7 || _type == 8 || !String.IsNullOrEmpty(_value));
            }
        }

        private readonly string _parentColumn;

        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private readonly int _userId;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly IQueryable<Asset> _dictionary;
        private int _type;
        #region Constructors
        /// <summary>
        /// Создает новый экземпляр объекта класса SelectFilterCondition
        /// </summary>
        /// <param name="childProperty">Навигационное поле.</param>
        /// <param name="parentField">Поле в БД, связаннное с навигационным полем.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="assetid">Код объекта. Если не указано - объект еще не существует.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="acurl">URL для автозаполнения multiselect.</param>
        /// <param name="selurl">URL для множественного выбора в multiselect.</param>
        /// <param name="classes">Дополнительные CSS-классы.</param>
        public TaskAssetFilterCondition(string childProperty, string parentField, string parentColumn, string caption,
            IQueryable<Asset> dictionary, int assetid, string acurl, string selurl, string classes)
            : this(childProperty, parentField, parentColumn, caption, dictionary, assetid, acurl, selurl, "Id", "Name", classes)
        { }
        /// <summary>
        /// Создает новый экземпляр объекта класса SelectFilterCondition
        /// </summary>
        /// <param name="childProperty">Навигационное поле.</param>
        /// <param name="parentField">Поле в БД, связаннное с навигационным полем.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="assetid">Код объекта. Если не указано - объект еще не существует.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="acurl">URL для автозаполнения multiselect.</param>
        /// <param name="selurl">URL для множественного выбора в multiselect.</param>
        public TaskAssetFilterCondition(string childProperty, string parentField, string parentColumn, string caption,
            IQueryable<Asset> dictionary, int assetid, string acurl, string selurl)
            : this(childProperty, parentField, parentColumn, caption, dictionary, assetid, acurl, selurl, "Id", "Name")
        { }

        /// <summary>
        /// Создает новый экземпляр объекта класса SelectFilterCondition
        /// </summary>
        /// <param name="childProperty">Навигационное поле.</param>
        /// <param name="parentField">Поле в БД, связаннное с навигационным полем.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="assetid">Код объекта. Если не указано - объект еще не существует.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="acurl">URL для автозаполнения multiselect.</param>
        /// <param name="selurl">URL для множественного выбора в multiselect.</param>
        /// <param name="valuefield">Поле Value для option</param>
        /// <param name="displayfield">Поле Text для option</param>
        public TaskAssetFilterCondition(string childProperty, string parentField, string parentColumn, string caption,
            IQueryable<Asset> dictionary, int assetid, string acurl, string selurl, string valuefield, string displayfield)
            : this(childProperty, parentField, parentColumn, caption, dictionary, assetid, acurl, selurl, valuefield, displayfield, "")
        { }

        /// <summary>
        /// Type codes are index plus one. Codes 1–6 need ids, and 7 ("defined") and 8 ("undefined")
        /// only test whether any children exist.
        /// </summary>
        private readonly string[] _types = new string[] {
                                                            ResourceHelper.GeneralResource("Filter","Equal", "равно"),
                                                            ResourceHelper.GeneralResource("Filter","NotEqual", "не равно"),
                                                            ResourceHelper.GeneralResource("Filter","ContainsAny", "содержит любое из"),
                                                            ResourceHelper.GeneralResource("Filter","NotContainsAny", "не содержит любое из"),
                                                            ResourceHelper.GeneralResource("Filter","ContainsAll", "содержит все из"),
                                                            ResourceHelper.GeneralResource("Filter","ContainsNone", "не содержит все из"),
                                                            ResourceHelper.GeneralResource("Filter","Defined", "задано"),
                                                            ResourceHelper.GeneralResource("Filter","Undefined", "не задано")
                                                        };

        /// <summary>
        /// Создает новый экземпляр объекта класса SelectFilterCondition
        /// </summary>
        /// <param name="childProperty">Навигационное поле.</param>
        /// <param name="parentField">Поле в БД, связаннное с навигационным полем.</param>
        /// <param name="caption">Подпись фильтра.</param>
        /// <param name="assetid">Код объекта. Если не указано - объект еще не существует.</param>
        /// <param name="dictionary">Список, из которого будут браться уникальные значения для фильтра.</param>
        /// <param name="acurl">URL для автозаполнения multiselect.</param>
        /// <param name="selurl">URL для множественного выбора в multiselect.</param>
        /// <param name="valuefield">Поле Value для option</param>
        /// <param name="displayfield">Поле Text для option</param>
        /// <param name="classes">Дополнительные CSS-классы.</param>
        public TaskAssetFilterCondition(string childProperty, string parentField, string parentColumn, string caption,
            IQueryable<Asset> dictionary, int userid, string acurl, string selurl, string valuefield,
            string displayfield, string classes)
            : base(classes)
        {
            _caption = caption;
            _childProperty = childProperty;
            _parentField = parentField;
            _dictionary = dictionary;
            // The fourth argument is stored as a user id. A selected id of zero or less is
            // replaced by this value in Filter and ToSQLString.
            _userId = userid;
            _autoCompleteUrl = acurl;
            _selectUrl = selurl;
            // The value and display field arguments are ignored, and rendering always uses Id and
            // Name.
            _valueField = "Id";
            _displayField = "Name";
            _parentColumn = parentColumn;
        }
        #endregion

        #region IFilterCondition Members

        /// <summary>
        /// Применить фильтр к запросу.
        /// </summary>
        /// <param name="list">Запрос, к которому надо применить фильтр.</param>
        /// <returns></returns>
        public IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            if (_type < 1)
            {
                return list;
            }

            // Codes 7 and 8 ignore _value entirely, so they work even with no ids selected.
            if (_type == 7)
            {
                //заполненные
                return list.Where(string.Format(CultureInfo.InvariantCulture,
                    "{0}.Count() > 0", _childProperty));
            }

            if (_type == 8)
            {
                //пустые
                return list.Where(string.Format(CultureInfo.InvariantCulture,
                    "{0}.Count() == 0", _childProperty));
            }

            string condition = string.Empty;
            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                var sb = new StringBuilder();
                switch (_type)
                {
                    case 1:
                        //равно
                        condition = string.Format(CultureInfo.InvariantCulture, "=={0} && {1}.Count() == {0}", ids.Length, _childProperty);
                        break;
                    case 2:
                        //не равно
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0} || {1}.Count() > {0}", ids.Length, _childProperty);
                        break;
                    case 3:
                        //содержит любое из
                        condition = ">0";
                        break;
                    case 4:
                        //не содержит любое из
                        condition = "==0";
                        break;
                    case 5:
                        //содержит все из
                        condition = string.Format(CultureInfo.InvariantCulture, "=={0}", ids.Length);
                        break;
                    case 6:
                        //не содержит все из
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0}", ids.Length);
                        break;
                }
                foreach (var id in ids)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append("||");
                    }
                    // Each id becomes "Field==id" joined by "||" inside the child Where. A
                    // non-positive id stands for the current user.
                    sb.Append(_parentField).Append("==").Append(id > 0 ? id : _userId);
                }
                var state =
                    string.Format(CultureInfo.InvariantCulture,
                    "{0}.Where({1}).Count() {2}", _childProperty, sb, condition);
                return list.Where(state);
            }
            return list;
        }

        /// <summary>
        /// Преобразование фильтра в HTML.
        /// </summary>
        /// <returns></returns>
        public string Render()
        {
            var ids = RequestHelper.GetIdsFromString(_value);
            // GetIdsFromString is dereferenced here without a null check, unlike Filter. Only the
            // selected assets are loaded, and their full names are built in memory after ToList.
            var items = (ids.Length > 0
                    ? _dictionary.Where(x => ids.Contains(x.Id))
                    : _dictionary.Where(x => false))
                .ToList()
                .Select(a => new AssetViewModel(a.Id, a.GenerateFullName()));

            var sb = new StringBuilder();
            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes);
            sb.Append("<table width=\"100%\">")
                .Append("<tr>")
                .Append("<td class=\"tdlabel\">")
                .Append("<label>").Append(_caption)
                .AppendFormat("&nbsp;<a class=\"small\" href=\"{0}\" onclick=\"openDialog('{0}'); return false;\">[?]</a>"
                    , ResourceHelper.GeneralResource("Filter", "RelatedFilterHelp", "help/related_filter.htm"))
                .Append("</label>")
                .Append("</td>");
            sb.Append(String.Format(CultureInfo.InvariantCulture,
                @"<td class=""tdcondition""><select class=""form-control flttype fttrelation"" id=""ftt{0}"" name=""ftt{0}""><option value=""0"" />", _childProperty));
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

            // The value list is hidden for "defined" and "undefined", because those codes take no
            // ids.
            var hidden = _type == 8 || _type == 7 ? "class=\"hidden\"" : "";
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "<td class=\"tdvalue\"><div {4}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\" acurl=\"{2}\" selurl=\"{3}\">",
                _childProperty, _caption, _autoCompleteUrl, _selectUrl, hidden);
            foreach (var value in items)
            {
                sb.Append(String.Format(CultureInfo.InvariantCulture,
                "<option value=\"{0}\" selected=\"true\">{1}</option>",
                Convert.ToString(value.Id, CultureInfo.InvariantCulture),
                HttpUtility.HtmlEncode(Convert.ToString(value.Name, CultureInfo.InvariantCulture))));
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
            _value = req["flt" + _childProperty];
            _value = _value != null ? HttpUtility.HtmlEncode(_value) : _value;
            // Without a type parameter the value is also cleared, so stale ids never make the
            // filter look active.
            if (!string.IsNullOrEmpty(req["ftt" + _childProperty]))
            {
                int.TryParse(req["ftt" + _childProperty], out _type);
            }
            else
            {
                _value = null;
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
            if (_type <= 0)
            {
                return string.Empty;
            }
            return string.Format("ftt{0}={1}&flt{0}={2}", _childProperty, _type, _value);
        }
        #endregion

        #region ISQLString Members

        /// <summary>
        /// Возвращает  условие фильтрации для данного фильтра.
        /// </summary>
        public string ToSQLString()
        {
            // The SQL table name is the singular form of the navigation property name. The
            // property name must therefore inflect to a real table name.
            string tableName = Inflector.Singularize(_childProperty);
            if (_type < 1)
            {
                return string.Empty;
            }

            if (_type == 7)
            {
                //заполненные
                return string.Format("EXISTS(SELECT NULL FROM {0} AS [ru0] WHERE [ru0].{1} = [t0].[Id])", tableName, _parentColumn);
            }

            if (_type == 8)
            {
                //пустые
                return string.Format("NOT EXISTS(SELECT NULL FROM {0} AS [ru0] WHERE [ru0].{1} = [t0].[Id])", tableName, _parentColumn);
            }

            string condition = "";
            var ids = RequestHelper.GetIdsFromString(_value);
            if (ids != null && ids.Length > 0)
            {
                var sb = new StringBuilder();
                switch (_type)
                {
                    case 1:
                        //равно
                        condition = string.Format(CultureInfo.InvariantCulture, "={0} AND (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id]) = {0}", ids.Length, tableName, _parentColumn);
                        break;
                    case 2:
                        //не равно
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0} OR (SELECT COUNT(0) FROM {1} AS [ru0] WHERE ru0.{2} = [t0].[Id]) > {0}", ids.Length, tableName, _parentColumn);
                        break;
                    case 3:
                        //содержит любое из
                        condition = ">0";
                        break;
                    case 4:
                        //не содержит любое из
                        condition = "=0";
                        break;
                    case 5:
                        //содержит все из
                        condition = string.Format(CultureInfo.InvariantCulture, "={0}", ids.Length);
                        break;
                    case 6:
                        //не содержит все из
                        condition = string.Format(CultureInfo.InvariantCulture, "<{0}", ids.Length);
                        break;
                }
                foreach (var id in ids)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" OR ");
                    }
                    sb.Append(_parentField).Append("=").Append(id > 0 ? id : _userId);
                }
                // Produces "(SELECT COUNT(0) FROM T WHERE (Field=a OR Field=b) AND ParentCol =
                // [t0].Id) cond". The condition may embed a second count subquery for codes 1 and
                // 2.
                return string.Format(CultureInfo.InvariantCulture,
                    "(SELECT COUNT(0) FROM {0} WHERE ({1}) AND {3} = [t0].Id) {2}", tableName, sb, condition, _parentColumn);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the selected ids for positive codes. For "not equal" and "not contains any", it
        /// returns every other asset id from the database instead. Non-positive ids are not swapped
        /// for the user id here.
        /// </summary>
        public async Task<List<int>> GetAssetIds(AlraNixDataContext dc)
        {
            List<int> ids = RequestHelper.GetIdsFromString(_value).ToList();

            switch (_type)
            {
                case 2://не равно
                case 4://не содержит любое из
                    var AssetIds = await dc.Assets.Where(s => !ids!.Contains(s.Id)).Select(s => s.Id)
                        .ToListAsync();
                    ids = AssetIds;
                    break;
            }
            return ids;
        }
        #endregion
    }
}
