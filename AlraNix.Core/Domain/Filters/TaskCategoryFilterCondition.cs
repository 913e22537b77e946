/*
 * Filters tasks by their links to categories. The filter value is a comma-separated list of
 * category paths, and a numeric type picks the match rule: types 1 to 4 use the path list, while 5
 * and 6 only test whether any link exists. Init reads the type and value from request fields keyed
 * by the column id. Filter turns that state into a LINQ query, ToSQLString into a SQL condition on
 * an outer [t0] task row, and GetCategoryIds into matching category ids. Render passes the
 * selected paths, with their display names, to a shared autocomplete widget, and ToString writes
 * the state back as query-string pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using AlraNix.Web.Toolkit;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Класс фильтра категорий задач
    /// </summary>
    public class TaskCategoryFilterCondition : BaseFilterCondition, IFilterCondition<Task>
    {
        #region Public properties

        /// <summary>
        /// Наименование фильтруемолго столбца
        /// </summary>
        private string _column;

        /// <summary>
        /// Наименование фильтруемолго столбца
        /// </summary>
        public string Column
        {
            get => _column;
            set
            {
                _column = value;
                // _columnId swaps dots for underscores, so "Task.Category" becomes
                // "Task_Category". It is the suffix of the "flt" and "ftt" field names read in
                // Init and written in ToString. A null value throws here.
                _columnId = value.Replace('.', '_');
            }
        }

        /// <summary>
        /// Признак активного фильтра
        /// </summary>
        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

        #endregion

        #region Private fields

        /// <summary>
        /// Наименование колонки, учитывая иерархию объекта, заменяем точки на подчеркивания
        /// </summary>
        private string _columnId;

        /// <summary>
        /// Заголовок
        /// </summary>
        private readonly string _caption;

        /// <summary>
        /// Значение фильтра
        /// </summary>
        private string _value;

        /// <summary>
        /// Поле значения выпадающего списка
        /// </summary>
        private readonly string _valueField;

        /// <summary>
        /// Поле отображения выпадающего списка
        /// </summary>
        private readonly string _displayField;

        /// <summary>
        /// Список возможных значений
        /// </summary>
        private readonly IQueryable<Category> _dictionary;

        /// <summary>
        /// Виды фильтров
        /// </summary>
        private readonly string[] _types = {ResourceHelper.GeneralResource("Filter","Equal","равно"), ResourceHelper.GeneralResource("Filter","EqualOrChild","равно или дочернее"), ResourceHelper.GeneralResource("Filter","IsIn","входит в"), ResourceHelper.GeneralResource("Filter","NotIsIn","не входит в"), ResourceHelper.GeneralResource("Filter","Defined","задано"), ResourceHelper.GeneralResource("Filter","Undefined","не задано") };

        /// <summary>
        /// Тип фильтра
        /// </summary>
        private int _type;

        /// <summary>
        /// Путь к списку
        /// </summary>
        private string AutoCompleteUrl = "category/Search";

        /// <summary>
        /// Путь к дереву
        /// </summary>
        private string SelectUrl = "category/SelectToFilter?reset=true";

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        public TaskCategoryFilterCondition(string column, string caption, IQueryable<Category> dictionary) : this(column, caption, dictionary, "Path", "FullName", string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="column">Ключ столбца</param>
        /// <param name="caption">Название</param>
        /// <param name="dictionary">Справочник</param>
        /// <param name="valuefield">поле ИД</param>
        /// <param name="displayfield">поле отображаемого значения</param>
        /// <param name="acUrl">путь к списку</param>
        /// <param name="selUrl">путь к дереву</param>
        public TaskCategoryFilterCondition(string column, string caption, IQueryable<Category> dictionary, string valuefield, string displayfield, string acUrl, string selUrl)
        {
            // Assigning through the Column setter also fills _columnId.
            Column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
            // A null or empty URL keeps the field's initial value. The short constructor passes
            // empty strings, so it always gets "category/Search" and
            // "category/SelectToFilter?reset=true".
            AutoCompleteUrl = string.IsNullOrEmpty(acUrl) ? AutoCompleteUrl : acUrl;
            SelectUrl = string.IsNullOrEmpty(selUrl) ? SelectUrl : selUrl;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Метод фильтрации
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            // обработаем признак заполнненности / незаполнненности
            switch (_type)
            {
                // Types 5 and 6 are handled before the value check because they need no selected
                // paths. Until Init sets a type, _type is 0, and the check below returns the list
                // unchanged.
                case 5:
                    return list.Where(t => t.TaskCategories.Any());
                case 6:
                    return list.Where(t => !t.TaskCategories.Any());
            }

            if (_type < 1 || string.IsNullOrEmpty(_value))
                return list;

            // For the value "a,b", ids is ["a","b"]. A non-empty string always splits into at
            // least one element.
            var ids = _value.Split(',');
            if (ids.Length == 0) return list;

            switch (_type)
            {
                
                case 1: // Равно
                    var subpredicate = new StringBuilder();
                    var i = 0;
                    foreach (var id in ids)
                    {
                        if (subpredicate.Length > 0)
                            subpredicate.Append("||");
                        // For ids ["a","b"], the loop builds
                        // "Category.Path==@0||Category.Path==@1". The placeholders are numbered in
                        // the order of ids, so each binds to the array element at the same index.
                        subpredicate.Append("Category.Path").Append("==").Append("@" + i++);
                    }

                    var subpredicate2 = string.Format(System.Globalization.CultureInfo.InvariantCulture, "=={0} && {1}.Count() == {0}", ids.Length, "TaskCategories");
                    // The result reads
                    // "TaskCategories.Where(Category.Path==@0||Category.Path==@1).Count() ==2 &&
                    // TaskCategories.Count() == 2". The task must have as many matching links as
                    // there are paths and no other links, so its categories are exactly the chosen
                    // set.
                    var subpredicate3 = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.Where({1}).Count() {2}", "TaskCategories", subpredicate, subpredicate2);

                    // ids is passed as the parameter array, so the paths are bound as values
                    // rather than written into the expression text.
                    return list.Where(subpredicate3, ids);
                case 2: // Равно или дочернее
                    var subpredicate4 = new StringBuilder();
                    var j = 0;
                    foreach (var id in ids)
                    {
                        if (subpredicate4.Length > 0)
                            subpredicate4.Append("||");
                        // This builds "Category.Path.StartsWith(@0)||..." as a prefix match. A
                        // chosen path "01" also matches a category whose path is "0102".
                        subpredicate4.Append("Category.Path").Append(".StartsWith(").Append("@" + j++ + ")");
                    }

                    var subpredicate5 = string.Format(System.Globalization.CultureInfo.InvariantCulture, "TaskCategories.Any({0})", subpredicate4);

                    return list.Where(subpredicate5, ids);
                case 3: // Входит в
                    // Type 3 needs at least one linked category whose path is in the list. Type 4
                    // needs none, so a task with no categories passes type 4 and fails type 3.
                    return list.Where(t => t.TaskCategories.Any(tc => tc.Category.Path != null && ids.Contains(tc.Category.Path)));
                case 4: // Не входит в
                    return list.Where(t => !t.TaskCategories.Any(tc => ids.Contains(tc.Category.Path)));
                default:
                    return list;
            }
        }

        /// <summary>
        /// Метод получения строки состояния фильтра
        /// </summary>
        /// <returns></returns>
        public string Render()
        {
            // With no value, the widget gets an empty DataTable. Otherwise only dictionary rows
            // whose Path is among the ids are read, projected to Path and FullName, which are the
            // default value and display fields.
            var ids = !string.IsNullOrEmpty(_value) ? _value.Split(',') : new string[0];
            var ds = ids.Length == 0 ? new DataTable() :
                DataBinder.EvalDataSource(_dictionary.Where(x => ids.Contains(x.Path)).Select(s => new { Path = s.Path, FullName = s.FullName }), _displayField, _valueField);

            // Passes the caption, column id, current type, selected rows, type labels and both
            // URLs to the shared autocomplete renderer.
            return Common.Helpers.FilterHelper.RenderAutocomplete(_caption, _columnId, _type, ds, _types, _displayField, _valueField, false, "fttsmalltree", AutoCompleteUrl, SelectUrl);
        }

        /// <summary>
        /// Метод инита значений формы
        /// </summary>
        /// <param name="req"></param>
        public void Init(NameValueCollection req)
        {
            // The value is HTML-encoded as it is read, so Filter and both SQL builders see
            // characters such as & or < in encoded form.
            _value = req["flt" + _columnId];
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;
            // When the type field is missing or empty, the value is cleared and _type keeps its
            // previous value. A type that is not a number makes TryParse set _type to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
            {
                int.TryParse(req["ftt" + _columnId], out _type);
            }
            else
            {
                _value = null;
            }
        }

        /// <summary>
        /// Наименование группы
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Вывод в строковом представлении
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For _columnId "Category", type 3 and value "a,b", this gives
            // "fttCategory=3&fltCategory=a,b". These are the same field names Init reads.
            return _type <= 0 ? string.Empty : $"ftt{_columnId}={_type}&flt{_columnId}={_value}";
        }

        /// <summary>
        /// Преобразование строкового представления в SQL-конструкцию
        /// </summary>
        /// <returns></returns>
        public string ToSQLString()
        {
            // "Defined" and "undefined" need no selected values, as in Filter.
            switch (_type)
            {
                // [t0] is the alias of the outer task row, which the surrounding SQL has to
                // supply. Every branch correlates its subquery on it.
                case 5:
                    return "(EXISTS(SELECT NULL AS [EMPTY] FROM [dbo].[TaskCategory] AS [tc] WHERE ([tc].[TaskId] = [t0].[Id])))";
                case 6:
                    return "(NOT EXISTS(SELECT NULL AS [EMPTY] FROM [dbo].[TaskCategory] AS [tc] WHERE ([tc].[TaskId] = [t0].[Id])))";
            }
            if (_type < 1 || _type > 4)
                return string.Empty;

            var sb = new StringBuilder();
            if (_value != null)
            {
                var ids = _value.Split(',');
                if (ids.Length > 0)
                {
                    if (_type == 1)
                    {
                        // The task's categories must be exactly the chosen set, as in Filter.
                        var pathList = string.Join(",", ids.Select(id => "'" + id.Replace("'", "''") + "'"));
                        // Single quotes in each path are doubled before the paths go into the IN
                        // list. For "a,b", both counts must equal 2: first the links whose
                        // category path is in ('a','b'), then all links of the task.
                        return $"((SELECT COUNT(*) FROM [dbo].[TaskCategory] AS [tc] INNER JOIN [dbo].[Category] AS [c] ON [c].[Id] = [tc].[CategoryId] WHERE [c].[Path] IN ({pathList}) AND [tc].[TaskId] = [t0].[Id]) = {ids.Length} AND (SELECT COUNT(*) FROM [dbo].[TaskCategory] AS [tc] WHERE [tc].[TaskId] = [t0].[Id]) = {ids.Length})";
                    }
                    // Types 2 and 3 need a matching category link (EXISTS). Type 4 requires that
                    // none exists (NOT EXISTS).
                    if (_type < 4)
                    {
                        sb.Append("(EXISTS").Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskCategory] AS [tc]")
                            .Append("INNER JOIN [dbo].[Category] AS [c] ON [c].[Id] = [tc].[CategoryId] WHERE ([c].[Path]");
                    }
                    else
                    {
                        // отдельно обрабатываем пустое Не входит в
                        sb.Append("(NOT EXISTS").Append("(SELECT NULL AS [EMPTY] FROM [dbo].[TaskCategory] AS [tc]")
                            .Append("INNER JOIN [dbo].[Category] AS [c] ON [c].[Id] = [tc].[CategoryId] WHERE ([c].[Path]");
                    }
                    // Type 2 finishes inside this switch with its own LIKE list. Types 3 and 4
                    // fall through to the shared IN list below, inside EXISTS or NOT EXISTS.
                    switch (_type)
                    {
                        case 1: // Равно
                            sb.Append(" = (");
                            break;
                        case 2: // Равно или дочернее
                            // For ids "a,b", this appends " LIKE 'a%' OR [c].[Path] LIKE 'b%'",
                            // the SQL form of the StartsWith test in Filter.
                            sb.Append(" LIKE ").Append(string.Join(" OR [c].[Path] LIKE ", ids.Select(id => "'" + id.Replace("'", "''") + "%'")));
                            sb.Append(") AND ([tc].[TaskId] = [t0].[Id])))");
                            return sb.ToString();
                        case 3: // Входит в
                            sb.Append(" IN (");
                            break;
                        case 4:
                            sb.Append(" IN (");
                            break;
                    }
                    // Each path is appended as " 'path',", so for "a,b" the text ends " 'a',
                    // 'b',". The trailing comma is then removed before the brackets are closed.
                    foreach (var id in ids)
                    {
                        sb.Append(" '" + id.Replace("'", "''") + "',");
                    }
                    if (sb.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                        sb.Append(")) AND ([tc].[TaskId] = [t0].[Id])))");
                        return sb.ToString();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Метод получения списка ИД категорий для синхронизации действий с присоединенным сервисом
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<List<int>> GetCategoryIds(AlraNixDataContext dc)
        {
            // The result is a list of category ids, not task ids. An empty list comes back for an
            // inactive filter.
            var ids = new List<int>();

            if (_type < 1 || string.IsNullOrEmpty(_value))
                return ids;

            var catsIds = _value.Split(',');
            if (catsIds.Length == 0) return ids;

            switch (_type)
            {
                case 2: // Равно или дочернее
                    // Starts from a specification that is always false and ORs in one StartsWith
                    // test per path, giving p => false || StartsWith("a") || StartsWith("b") for
                    // "a,b".
                    ISpecification<Category> spec = new Specification<Category>(p => false);
                    foreach (var id in catsIds)
                    {
                        var cid = id;
                        spec = spec.Or(new Specification<Category>(p => p.Path.StartsWith(cid)));
                    }
                    // The combined predicate goes through the Where overload that takes a
                    // LambdaExpression, and only the Id column is read.
                    return await dc.Categories.Where((LambdaExpression)spec.Predicate).Select(s => s.Id).ToListAsync();
                case 1: // Равно
                // Types 1 and 3 both reduce to exact path membership here, because only the ids
                // are wanted and the link count does not matter.
                case 3: // Входит в
                    return await dc.Categories.Where(t => catsIds.Contains(t.Path)).Select(s => s.Id).ToListAsync();
                case 4: // Не входит в
                    // For type 4, every category whose path is outside the list is returned.
                    return await dc.Categories.Where(t => !catsIds.Contains(t.Path)).Select(s => s.Id).ToListAsync();
                default:
                    // Types 5 and 6, and any other value, give an empty list.
                    return ids;
            }
        }

        #endregion
    }
}
