/*
 * Serves the category pages as tables and handles edits, merges, deletions and archiving of
 * categories along with their links to services, tasks and rules. CustomInit reads the table's
 * action name and state into the private mode fields. Filter, Order, AddCustomColumns,
 * ConvertQueryToResult and FormatRowMethod then read those fields to decide rows, sorting, columns
 * and HTML. ConvertQueryToResult yields plain Category rows in select mode and CategoryTreeModel
 * rows otherwise, and FormatRowMethod casts each row on the same flag. Write methods change the
 * data context and save with SubmitChanges, and several then rebuild the cached category list of
 * each affected task through TaskCacheHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AutoMapper;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Предоставляет методы для работы с Категориями
    /// </summary>
    public class CategoryService : TableService<Category, CategoryViewModel, CategorySubmitModel, ICategory>, ICategoryService
    {
        /// <summary>
        /// Режим отображения дерева категорий
        /// </summary>
        private bool _treeMode { get; set; }

        /// <summary>
        /// Id сервиса для фильтра
        /// </summary>
        private int? _serviceId { get; set; }
        /// <summary>
        /// Set only for the "selecttoservice" action, and only when tb_service_id parses. Filter
        /// then drops every category already linked to this service.
        /// </summary>
        private int? _exceptServiceId { get; set; }

        /// <summary>
        /// True for the "select", "selecttoservice" and "selecttofilter" actions. It makes
        /// ConvertQueryToResult return bare Category rows and FormatRowMethod render checkbox
        /// labels instead of links.
        /// </summary>
        private bool _isSelectMode { get; set; }

        /// <summary>
        /// исключение категорий
        /// </summary>
        private int[] _excludeCategoryIds { get; set; }

        /// <summary>
        /// Словарь для хранения имен сервисов
        /// </summary>
        private Dictionary<int, string> _serviceNamesDictionary { get; set; }

        /// <summary>
        /// Инициализация экземпляра сервиса категорий
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="mapper">Правила преобразований моделей и представлений</param>
        public CategoryService(AlraNixDataContext dc,
            ITableStateService tableStateService,
            IMapper mapper) : base(dc, tableStateService, mapper)
        {
            // Row formatting goes through FormatRowMethod, which reads the mode fields set here
            // and in CustomInit.
            FormatRow = this.FormatRowMethod;
            _treeMode = false;

            // Filled lazily by the Services column in FormatRowMethod and kept for the life of
            // this instance. Each service id is therefore looked up at most once, and an id that
            // matches no service is cached with a null name.
            _serviceNamesDictionary = new Dictionary<int, string>();
            _isSelectMode = false;
            // An empty array rather than null, so the Length and Contains checks in
            // FormatRowMethod work before any exclusion list is loaded.
            _excludeCategoryIds = new int[0];
        }
        /// <summary>
        /// Подготавливает модель представления категории в контексте родительской категории
        /// Для добавления подкатегории категории
        /// </summary>
        /// <param name="parentid"> родительский id</param>
        /// <param name="identity">информация о пользователе</param>
        /// <returns>дочерняя категория родительской категории</returns>
        public CategoryViewModel CreateWithParent(int parentid, IAlraNixIdentity identity)
        {
            // The unsaved Category has Id 0, so PrepareView treats it as new and finds the parent
            // through view.ParentId rather than model.Parent.
            var model = new Category();
            var view = new CategoryViewModel { ParentId = parentid };
            this.PrepareView(view, model, identity);

            return view;
        }

        /// <summary>
        /// Применяет фильтры для удобного отображения в древовидном списке категорий
        /// </summary>
        /// <param name="tableData">Описание состояния таблицы</param>
        /// <param name="query">Выборка моделей</param>
        /// <returns>Отфильтрованная и упорядоченная выборка</returns>
        protected override IQueryable<Category> Paginate(IPagination tableData, IQueryable<Category> query)
        {
            // The page size from the table state is overwritten with 100 on every call, before the
            // base class paginates.
            tableData.PageSize = 100;
            return base.Paginate(tableData, query);
        }

        /// <summary>
        /// Настройка видов, посылаемых в представление для добавления или редактирования категории
        /// </summary>
        /// <param name="viewModel">Модельпредставления категории</param>
        /// <param name="model">Модель категории</param>
        /// <param name="identity">информация о вошедшем в систему пользователе</param>
        protected override void PrepareView(CategoryViewModel viewModel, Category model, IAlraNixIdentity identity)
        {
            //// Parent
            viewModel.Parent = new CategoryParentViewModel(model.Id == 0, model.Parent ?? _dc.Categories.FirstOrDefault(x => x.Id == viewModel.ParentId.GetValueOrDefault()) ?? new Category());

            //// Childs
            viewModel.CategoryChilds = new CategoryChildsViewModel(model.Id, model.Categories.ToDictionary(x => x.Id, x => x.Name));
        }

        /// <summary>
        /// Обновляет 
        /// </summary>
        /// <param name="submitModel"></param>
        /// <param name="identity"></param>
        /// <returns></returns>
        public override async Task<int> Update(CategorySubmitModel submitModel, IAlraNixIdentity identity)
        {
            //// Загружаем редактируемую модель
            var model = submitModel.Id != 0 ? _dc.Categories.FirstOrDefault(e => e.Id.Equals(submitModel.Id)) : new Category();
            // A null model can only come from a nonzero Id that matches no row, and it becomes a
            // 404. Id 0 always gets a fresh Category.
            if (model == null)
            {
                throw new AlraNixWebException(404);
            }

            //remove all tags and trim
            var categoryName = !string.IsNullOrEmpty(submitModel.Name) ? FormatHelper.RemoveTags(submitModel.Name.Trim()) : string.Empty;
            // The description is trimmed and stripped of tags only when it is present. A null or
            // empty description is passed to the mapper unchanged.
            if (!string.IsNullOrEmpty(submitModel.Description))
            {
                submitModel.Description = FormatHelper.RemoveTags(submitModel.Description.Trim());
            }

            //validation
            if (string.IsNullOrEmpty(categoryName))
            {
                // The check runs after trimming and tag removal, so a name made only of spaces,
                // e.g. "   ", becomes empty and is rejected.
                throw new Exception(ResourceHelper.GeneralResource("Common.NameIsEmpty"));
            }
            // Only the first letter of the identity's language code is capitalized, e.g. "ru"
            // becomes "Ru", and this is the form passed to the database name check. Language must
            // be non-empty, or indexing [0] throws.
            var language = char.ToUpper(identity.Language[0]) + identity.Language.Substring(1);
            // The database function uf_IsCategoryNameExist is projected over SystemFields so that
            // it runs inside a query. The current model.Id goes with it, 0 for a new category.
            // First throws if SystemFields has no rows.
            if (_dc.SystemFields.Select(s => _dc.uf_IsCategoryNameExist(categoryName, model.Id, language)).First())
            {
                throw new Exception(ResourceHelper.GeneralResource("Category.CategorySameName"));
            }

            // A new category is attached before the mapping below, so the save inserts it together
            // with the mapped values.
            if (submitModel.Id == 0)
            {
                _dc.Categories.Add(model);
            }

            // The parent is reassigned only when the submitted ParentId differs from the stored
            // one. A name-only edit leaves the parent link alone.
            if (submitModel.ParentId != model.ParentId)
            {
                var parentModel = submitModel.ParentId != null ? _dc.Categories.FirstOrDefault(x => x.Id == submitModel.ParentId) : null;
                // Every descendant's Path begins with this category's Path, so the check rejects
                // moving a category under itself or under any of its descendants. The check is
                // skipped for a new category (Id 0), which has no descendants yet.
                if (parentModel != null && model.Id != 0 && parentModel.Path.StartsWith(model.Path))
                {
                    throw new Exception(ResourceHelper.GeneralResource("Category.CantSetChildToParent"));
                }

                // A null ParentId, or one that matches no category, leaves parentModel null and
                // moves the category to the root.
                model.Parent = parentModel;
            }

            // The cleaned name is written back into the submit model because the mapper copies
            // Name from it onto the entity.
            submitModel.Name = categoryName;
            // The mapper copies the submitted values onto the tracked entity, so the context sees
            // them as changes to that row.
            model = _mapper.Map(submitModel, model);

            // BeforeSubmit fills the language-specific XML fields and the editor, and the creator
            // when the category is new, just before the save.
            BeforeSubmit(model, submitModel, identity);
            // This first save gives a new category its Id. The task query below matches on
            // model.Id, so that query needs the save to have happened.
            await _dc.SubmitChangesAsync();

            // The tasks that hold the category show its new name in the task list from their
            // category cache.
            foreach (var task in _dc.Tasks.Where(t => t.TaskCategories.Any(tc => tc.CategoryId == model.Id)).ToList())
            {
                TaskCacheHelper.CacheCategories(task, _dc);
            }
            // The second save persists the category caches that were rebuilt on the tasks.
            await _dc.SubmitChangesAsync();

            // After the save a new category has its database Id, so the caller always gets a real
            // Id.
            return model.Id;
        }

        /// <summary>
        /// Задает порядок отображения строк в выборке
        /// </summary>
        /// <param name="query">Выборка сущностей</param>
        /// <param name="tableState">Описание состояния таблицы</param>
        /// <returns>Упорядоченная выборка сущностей</returns>
        protected override IQueryable<Category> Order(IQueryable<Category> query, TableState tableState)
        {
            // Порядок из состояния
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            // The culture's two-letter code is capitalized the same way as in Update, e.g. "en"
            // becomes "En", for uf_CategoryNameOrder.
            language = char.ToUpper(language[0]) + language.Substring(1);

            // Tree mode ignores the requested sort. Sorting by Path places each child after its
            // parent, and ParentId only breaks ties.
            if (_treeMode)
            {
                // Отображение дерева категорий с отсортированными ветвями
                return query
                    .OrderBy(x => x.Path)
                    .ThenBy(x => x.ParentId);
            }

            // tb_orderby holds expressions such as "Name desc, UsageDate". An empty value leaves
            // the query in whatever order it already has.
            var tbOrderby = tableState.State["tb_orderby"] ?? string.Empty;
            if (tbOrderby.Length == 0)
            {
                return query;
            }

            // Only the first expression is used. For example, "Name desc, UsageDate" becomes "Name
            // desc", which splits into ["Name", "desc"], giving expression "Name" and direction
            // "desc". Any split that does not give exactly two parts falls back to "asc".
            var sortExpressions = tbOrderby.Split(',')[0].Trim().Split(' ');
            var sortExpression = sortExpressions[0] ?? string.Empty;
            var sortDirection = sortExpressions.Length == 2 ? (sortExpressions[1] ?? "asc") : "asc";
            // True means ascending. Only the exact text "asc" counts as ascending, so "desc", and
            // also "ASC", sort descending.
            var sortType = sortDirection == "asc";

            // The Name and UsageDate columns are looked up so their SortDirection can mirror the
            // sort actually applied. Either may be absent.
            var nameColumn = tableState.Columns.FirstOrDefault(x => x.Id == "Name");
            var usageDateColumn = tableState.Columns.FirstOrDefault(x => x.Id == "UsageDate");

            // Without a service filter there is no single usage date per category, so a UsageDate
            // request is sorted by name instead.
            if (sortExpression == "Name" || (sortExpression == "UsageDate" && _serviceId == null))
            {
                if (nameColumn != null)
                {
                    nameColumn.SortDirection = sortType ? SortDirection.Ascending : SortDirection.Descending;
                }
                if (usageDateColumn != null)
                {
                    usageDateColumn.SortDirection = SortDirection.None;
                }

                // The sort uses CurrentName from uf_CategoryNameOrder for the chosen language.
                // Because this is an inner join, a category that has no row in the function's
                // result drops out of the list.
                var categories = query
                    .Join(_dc.uf_CategoryNameOrder(language),
                        category => category.Id,
                        func => func.Id, (category, func) => new { category, func });
                
                categories = sortType
                    ? categories.OrderBy(x => x.func.CurrentName)
                    : categories.OrderByDescending(x => x.func.CurrentName);

                return categories
                    .Select(x => x.category);
            }

            // With a service filter, each category is ordered by the usage date of its link to
            // that service.
            if (sortExpression == "UsageDate" && _serviceId != null)
            {
                if (usageDateColumn != null)
                {
                    usageDateColumn.SortDirection = sortType ? SortDirection.Ascending : SortDirection.Descending;
                }
                if (nameColumn != null)
                {
                    nameColumn.SortDirection = SortDirection.None;
                }

                if (sortType)
                {
                    // FirstOrDefault gives the default date when the category has no link to the
                    // service, and such rows are sorted on that value.
                    return query.OrderBy(x => x.ServiceCategories.Where(s => s.ServiceId == _serviceId).Select(s => s.UsageDate).FirstOrDefault());
                }

                return query.OrderByDescending(x => x.ServiceCategories.Where(s => s.ServiceId == _serviceId).Select(s => s.UsageDate).FirstOrDefault());
            }

            // Any other sort column leaves the order unchanged.
            return query;
        }

        /// <summary>
        ///  Добавление введенных пользователем столбцов для таблицы категорий
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        protected override void AddCustomColumns(TableState tableState)
        {
            // Extra columns are added only for the exact names "list" and "tree". This comparison
            // is case-sensitive, while CustomInit lowercases the action name.
            if (tableState.ActionName != "list" && tableState.ActionName != "tree")
            {
                return;
            }

            var nameColumn = tableState.Columns.FirstOrDefault(x => x.Id == "Name");
            // In tree mode the Name column gets an empty sort alias, so it is not sortable, and
            // only the Services column is added.
            if (this._treeMode)
            {
                if (nameColumn != null)
                {
                    nameColumn.SortAlias = "";
                }
                tableState.Columns.Add(new Column { Visible = true, Id = "Services", Title = "Сервисы", Width = 60 });
                return;
            }

            if (nameColumn != null)
            {
                nameColumn.SortAlias = "Name";
            }
            // UsageDate gets a sort alias only under a service filter, matching Order, which sorts
            // by usage date only in that case.
            tableState.Columns.Add(new Column() { Visible = true, Id = "UsageDate", Title = ResourceHelper.GeneralResource("Category.UsageDate"), ExcelDataType = "datetime", SortAlias = this._serviceId != null ? "UsageDate" : "", Width = 20 });
            tableState.Columns.Add(new Column { Visible = true, Id = "Description", Title = ResourceHelper.GeneralResource("Category.Description"), Width = 40 });
        }
        
        /// <summary>
        /// Создает выборку моделей основываясь на Id сервиса
        /// </summary>
        /// <param name="query">Выборка моделей</param>
        /// <returns>Выборка моделей-обертоков</returns>
        public override IQueryable ConvertQueryToResult(IQueryable<Category> query)
        {
            // In select mode the rows stay Category entities, because FormatRowMethod casts them
            // directly to Category when _isSelectMode is set.
            if (_isSelectMode)
            {
                if (this._serviceId != null && this._serviceId > 0)
                {
                    // The projection pairs each category with its link to the service and then
                    // keeps only the category, so the rows are the same categories as in the input
                    // query.
                    return query
                        .Select(c => new { c, p = _dc.ServiceCategories.FirstOrDefault(sc => sc.ServiceId == this._serviceId && sc.CategoryId == c.Id) })
                        .Select(h => h.c);
                }

                return query;
            }

            // Tree rows carry at most six distinct service ids per category. FormatRowMethod turns
            // them into names and adds "..." when it gets exactly six.
            if (this._treeMode)
            {
                return query.Select(x => new CategoryTreeModel
                {
                    CategoryModel = x,
                    ServicesArray = x.ServiceCategories.Select(sc => sc.ServiceId).Distinct().Take(6).ToArray()
                }).AsQueryable();
            }

            // Under a service filter, the usage date comes from the category's link to that
            // service. It is null when the category has no such link.
            if (this._serviceId != null)
            {
                return query
                    .Select(c => new { c, p = _dc.ServiceCategories.FirstOrDefault(sc => sc.ServiceId == this._serviceId && sc.CategoryId == c.Id) })
                    .Select(x => new CategoryTreeModel
                    {
                        CategoryModel = x.c,
                        UsageDate = x.p.UsageDate
                    }).AsQueryable();
            }

            // Without a filter, the usage date comes from the category's most recently used link
            // to any service.
            return query
                    .Select(c => new { c, p = _dc.ServiceCategories.Where(sc => sc.CategoryId == c.Id).OrderByDescending(x => x.UsageDate).FirstOrDefault() })
                    .Select(x => new CategoryTreeModel
                    {
                        CategoryModel = x.c,
                        UsageDate = x.p.UsageDate
                    }).AsQueryable();
        }
        
        /// <summary>
        /// Форматирует выборку в соответствии с видимыми столбцами
        /// </summary>
        /// <param name="entityRaw">Строка для форматирования</param>
        /// <param name="tableState">Описание состояния таблицы</param>
        /// <param name="excel">Отображать как XLS</param>
        /// <returns>Отформатированная строка</returns>
        public NameValueCollection FormatRowMethod(object entityRaw, TableState tableState, bool excel)
        {
            // The row's runtime type has to match what ConvertQueryToResult produced for the same
            // mode. In select mode the Category is wrapped so the rest of the method reads one
            // shape.
            var treeModel = !_isSelectMode ? (CategoryTreeModel)entityRaw : new CategoryTreeModel { CategoryModel = (Category)entityRaw };

            var category = treeModel.CategoryModel;
            // The base formatter fills the defaults first, and the loop below then overwrites the
            // value of each visible column it knows.
            var attrs = TableDataService.FormatRow(category, tableState, excel);
            // Name, full name and path are HTML-encoded once here, since they are placed in both
            // attributes and text below.
            var htmlName = WebUtility.HtmlEncode(category.Name);
            var htmlFullName = WebUtility.HtmlEncode(category.FullName);
            var htmlPath = WebUtility.HtmlEncode(category.Path);
            foreach (var c in tableState.VisibleColumns)
            {
                switch (c.Id.ToUpperInvariant())
                {
                    case "NAME":
                        // Nested rows are indented by a spacer image 15 pixels per level, followed
                        // by a child icon. For example, Level 2 gives a 30-pixel spacer, and Level
                        // 0 gets no prefix at all.
                        var color = category.Level == 0 ? "" : "<img src=\"img/_.gif\" width=\"" + (category.Level * 15) + "\" height=\"1\" /><img src=\"img/children.png\"/>";
                        if (_isSelectMode)
                        {
                            // A category in _excludeCategoryIds is shown with a disabled checkbox
                            // so it cannot be picked. In this mode the fullname attribute carries
                            // the short name.
                            attrs[c.Id] = color + $"<label id=\"lb{category.Id}\" for=\"id{category.Id}\" class=\"inline\"><input type=\"checkbox\"{(_excludeCategoryIds.Length > 0 && _excludeCategoryIds.Contains(category.Id) ? " disabled=\"true\"" : "")} class=\"rowid cb\" value=\"{category.Id}\" name=\"id\" id=\"id{category.Id}\" path=\"{htmlPath}\" fullname=\"{htmlName}\"/>&#160;{htmlName}</label>";
                            break;
                        }

                        // The link opens the child-creation form with this row as parent and
                        // returns to tree mode.
                        var addCategoryButton = $"<span class=\"hover\"><a href=\"category/createchild?parentid={category.Id}&treemode=true&backtoparent=true\">" + ("<img title=\"" + ResourceHelper.GeneralResource("Category.CreateChildCategory") + "\" src=\"img/addsmall.gif\">") + "</a></span>";
                        if (_treeMode)
                        {
                            // Select mode has already left through the break above, so
                            // _isSelectMode is false here and the add-child button is appended.
                            attrs[c.Id] = color + $"<input type=\"checkbox\" class=\"rowid cb\" value=\"{category.Id}\" name=\"id\" id=\"id{category.Id}\" path=\"{htmlPath}\"/>&#160;<a href=\"category/view/{category.Id}?treemode=true\" title=\"{htmlFullName}\">{htmlName}</a>" + (_isSelectMode ? "" : addCategoryButton);
                            break;
                        }

                        // The flat table row links to the category view without the tree-mode
                        // flag.
                        attrs[c.Id] = $"<input type=\"checkbox\" class=\"rowid cb\" value=\"{category.Id}\" name=\"id\" id=\"id{category.Id}\" path=\"{htmlPath}\" fullname=\"{htmlFullName}\"/>&#160;<a href=\"category/view/{category.Id}\" title=\"{htmlFullName}\">{htmlName}</a>";
                        break;
                    case "SERVICES":
                        var categoryServices = new List<string>();
                        // Each service id is resolved through the cache, and the database is
                        // queried only on a miss.
                        for (int i = 0; i < treeModel.ServicesArray.Length; i++)
                        {
                            if (_serviceNamesDictionary.ContainsKey(treeModel.ServicesArray[i]))
                            {
                                categoryServices.Add(_serviceNamesDictionary[treeModel.ServicesArray[i]]);
                            }
                            else
                            {
                                // An id that matches no service yields a null name. string.Join
                                // renders it as empty, and the null stays cached.
                                var name = _dc.Services.FirstOrDefault(x => x.Id == treeModel.ServicesArray[i])?.Name;
                                categoryServices.Add(name);
                                _serviceNamesDictionary.Add(treeModel.ServicesArray[i], name);
                            }
                        }

                        // Names are sorted alphabetically. Because ConvertQueryToResult stops at
                        // six ids, six may mean more exist, so "..." is shown whenever there are
                        // exactly six.
                        attrs[c.Id] = $"{string.Join(", ", categoryServices.OrderBy(x=> x))}{(treeModel.ServicesArray.Length == 6 ? "..." : "")}";
                        break;
                    case "USAGEDATE":
                        attrs[c.Id] = FormatHelper.ToDateString(treeModel.UsageDate);
                        break;
                    case "DESCRIPTION":
                        attrs[c.Id] = category.Description;
                        break;
                    default:
                        // Any other column gets its own Format string or, when that is missing,
                        // the "{@Id}" placeholder.
                        attrs[c.Id] = c.Format ?? ("{@" + c.Id + "}");
                        break;
                }
            }

            return attrs;
        }

        /// <summary>
        /// Настраивает состояние таблицы категорий
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        protected override void CustomInit(TableState tableState)
        {
            // The tree action shows the whole hierarchy, so it drops any service filter and clears
            // the search text.
            if (tableState.ActionName.ToLower() == "tree")
            {
                _treeMode = true;
                _serviceId = null;
                tableState.State["tb_search"] = "";
                return;
            }

            // The "select" action turns on both select mode and tree mode. The service filter
            // comes from tb_serviceid, and tb_excludeIds lists categories to render disabled.
            if (tableState.ActionName.ToLower() == "select")
            {
                this._isSelectMode = true;
                this._treeMode = true;
                int serviceId;
                if (int.TryParse(tableState.State["tb_serviceid"], out serviceId))
                {
                    _serviceId = serviceId;
                }

                if (!string.IsNullOrEmpty(tableState.State["tb_excludeIds"]))
                {
                    _excludeCategoryIds = RequestHelper.GetIdsFromString(tableState.State["tb_excludeIds"]);
                }
                return;
            }

            // Every other action starts in flat mode. The branches below may turn tree mode back
            // on.
            this._treeMode = false;

            if (tableState.ActionName.ToLower() == "selecttoservice")
            {
                this._isSelectMode = true;
                this._treeMode = true;
                int exceptServiceId;
                // If tb_service_id does not parse, _exceptServiceId stays unchanged and the local
                // exceptServiceId is 0, which is the value the exclusion lookup below uses.
                if (int.TryParse(tableState.State["tb_service_id"], out exceptServiceId))
                {
                    _exceptServiceId = exceptServiceId;
                }

                // формирование массива ids категорий мерджящегося сервиса для скрытия их из модалки выбора мерджящихся категорий
                this._excludeCategoryIds = _dc.ServiceCategories.Where(x => x.ServiceId == exceptServiceId).Select(x => x.CategoryId).ToArray();
                
                return;
            }
            // "selecttofilter" is like "select" but loads no exclusion list.
            if (tableState.ActionName.ToLower() == "selecttofilter")
            {
                this._isSelectMode = true;
                this._treeMode = true;
                int serviceId;
                if (int.TryParse(tableState.State["tb_serviceid"], out serviceId))
                {
                    _serviceId = serviceId;
                }

                return;
            }

            // A service filter or a search string forces the flat table view, because filtered
            // rows cannot form a complete tree.
            if (!string.IsNullOrEmpty(tableState.State["tb_serviceid"]) || !string.IsNullOrEmpty(tableState.SearchString))
            {
                tableState.State["tb_mode"] = "table";
                this._treeMode = false;
                int serviceId;
                if (int.TryParse(tableState.State["tb_serviceid"], out serviceId))
                {
                    _serviceId = serviceId;
                }
            }
        }

        /// <summary>
        /// Задает правила для обновления модели категории перед передачей контроллеру
        /// </summary>
        /// <param name="model">Модель категории</param>
        /// <param name="submitModel">Отправленнная модель представления</param>
        /// <param name="identity">Информация о текущем пользователе</param>
        protected override void BeforeSubmit(Category model, CategorySubmitModel submitModel, IAlraNixIdentity identity)
        {
            // SetCurrentLanguageText places the plain Name and Description into their XML fields
            // for the current language.
            model.NameXml = LINQHelper.SetCurrentLanguageText(model.Name, model.NameXml);
            model.DescriptionXml = LINQHelper.SetCurrentLanguageText(model.Description, model.DescriptionXml);
            model.EditorId = identity.Id;

            // Id is still 0 only for a category that has not been saved yet, so the creator is set
            // once, on insert.
            if (model.Id == 0)
            {
                model.CreatorId = identity.Id;
            }
        }

        /// <summary>
        /// Применяет к выборке правила фильтрации в соответствии с состоянием таблицы
        /// </summary>
        /// <param name="tableState">Описание состояния таблицы</param>
        /// <param name="query">Выборка моделей категорий</param>
        /// <returns>Отфильтрованная выборка моделей категорий</returns>
        protected override IQueryable<Category> Filter(TableState tableState, IQueryable<Category> query)
        {
            // Поиск из состояния
            if (!string.IsNullOrEmpty(tableState.SearchString))
            {
                // The search is a case-insensitive LIKE over the whole name XML converted to text,
                // with the search string wrapped in "%". Any "%" or "_" the user types also acts
                // as a wildcard.
                query = query.Where(c => EF.Functions.Like(Convert.ToString(c.NameXmlMapped).ToLower(), $"%{tableState.SearchString.ToLower()}%"));
            }

            // Once select mode has an excluded service, the service filter below is skipped. Only
            // "selecttoservice" with a positive id actually removes that service's categories.
            if (_isSelectMode && this._exceptServiceId != null)
            {
                if (tableState.ActionName.ToLower() == "selecttoservice" && this._exceptServiceId > 0)
                {
                    return query.Where(x => !x.ServiceCategories.Any(c => c.ServiceId == this._exceptServiceId));
                }

                return query;
            }

            if (_serviceId != null && _serviceId > 0)
            {
                // The service filter keeps only categories whose link to the service is not
                // archived.
                query = query.Where(x => x.ServiceCategories.Any(c => c.ServiceId == this._serviceId && c.IsArchive == false));
            }

            return query;
        }

        /// <summary>
        /// Возвращает список моделей категорий для множессва выбранных id категорий при объеденении
        /// </summary>
        /// <param name="categoryids">массив id объединяемых категорий</param>
        /// <param name="identity"></param>
        /// <returns></returns>
        public IDictionary<int,string> GetMergeCategoriesModel(int[] categoryids, IAlraNixIdentity identity)
        {
            var model = new Dictionary<int, string>();

            // Ids that match no category are simply missing from the result, and duplicate ids
            // give one entry each.
            var categories = _dc.Categories.Where(c => categoryids.Distinct().Contains(c.Id));
            foreach (var category in categories)
            {
                model.Add(category.Id, category.FullName);
            }

            return model;
        }

        /// <summary>
        /// Проверяет мерджятся ли только листовые категории
        /// </summary>
        /// <param name="maincategoryId">id категории в которую мерджим</param>
        /// <param name="categoryids">массив id мерджящихся категорий</param>
        /// <param name="identity"></param>
        /// <returns>true - если мерджим не только листовые категории; false  - в противном случае</returns>
        public object IsDeletedCategoriesPartOfTree(int maincategoryId, int[] categoryids, IAlraNixIdentity identity)
        {
            // The target category is removed from the list even if it was selected, so it is never
            // treated as a category to be deleted.
            var deletedCategories = categoryids.Where(x => x != maincategoryId).ToArray();

            // Only categories that still have children are named, since merging them affects their
            // subtrees.
            var categoriesWithChilds = _dc.Categories.Where(c => deletedCategories.Contains(c.Id) && c.Categories.Any())
                .Select(c => c.FullName).ToArray();
            if (categoriesWithChilds.Length > 0)
            {
                // The message lists the full names sorted and asks the user to confirm. The caller
                // reads the IsDeletedCategoriesPartOfTree flag.
                return new
                {
                    IsDeletedCategoriesPartOfTree = true,
                    MergedCategories = $"{ResourceHelper.GeneralResource("Category.HasChildCategories")}: \n{string.Join(",\n ", categoriesWithChilds.OrderBy(x=> x).Select(x=> x))}. \n{ResourceHelper.GeneralResource("Category.AreYouSureMerge")}"
                };
            }

            return new
            {
                IsDeletedCategoriesPartOfTree = false
            };
        }

        /// <summary>
        /// Объединяет множество категорий в одну
        /// </summary>
        /// <param name="maincategoryId">id категории в которую мерджим</param>
        /// <param name="categoryids">массив id мерджящихся категорий</param>
        /// <param name="isUnbindChilds">отвязывать ли дочерние категории (иначе они переходят к главной категории)</param>
        /// <param name="identity"></param>
        /// <returns>Статус выполнения транзакции</returns>
        public object MergeCategories(int maincategoryId, int[] categoryids, bool isUnbindChilds, IAlraNixIdentity identity)
        {
            try
            {
                // Every link table below follows the same pattern: for each owner linked to a
                // merged category but not yet to the main one, one new link to the main category
                // is queued. Distinct keeps an owner linked to several merged categories from
                // getting more than one new link.
                var deletedCategories = categoryids.Where(x => x != maincategoryId).ToArray();

                //Проверка наличия категории у сервисов и обновление таблиц сервисов
                _dc.ServiceCategories.AddRange(_dc.ServiceCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId) &&
                                _dc.ServiceCategories.Where(sc => sc.ServiceId == x.ServiceId && sc.CategoryId == maincategoryId)
                                    .Any() == false)
                    .Select(x => x.ServiceId).Distinct().ToArray().ToList()
                    .Select(x => new ServiceCategory()
                    {
                        ServiceId = x,
                        CategoryId =  maincategoryId
                    })
                );

                //Проверка наличия категории у заявок и обновление таблиц заявок
                _dc.TaskCategories.AddRange(_dc.TaskCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId) &&
                                _dc.TaskCategories.Where(sc => sc.TaskId == x.TaskId && sc.CategoryId == maincategoryId)
                                    .Any() == false)
                    .Select(x => x.TaskId).Distinct().ToArray().ToList()
                    .Select(x => new TaskCategory()
                    {
                        TaskId = x,
                        CategoryId = maincategoryId
                    })
                );

                //Проверка наличия категории у правил исполнителей и обновление таблиц правил исполнителей
                var serviceExecutorRules = _dc.ServiceExecutorRules
                    .Where(x => x.CategoryId != null && deletedCategories.Contains(x.CategoryId.Value)).Select(x => x.ServiceId)
                    .Distinct().ToArray();

                // Executor rules are handled per service, because what already exists on the main
                // category differs from service to service.
                for (var i = 0; i < serviceExecutorRules.Length; i++)
                {
                    var serviceId = serviceExecutorRules[i];
                    // The rules already on the main category decide which group, executors and
                    // observers still need to be carried over.
                    var mainCategoryRules = _dc.ServiceExecutorRules.Where(x =>
                            x.ServiceId == serviceId && x.CategoryId == maincategoryId).ToArray();

                    var executorGroupId = mainCategoryRules.Where(x => x.ExecutorGroupId != null).Select(x => x.ExecutorGroupId).FirstOrDefault();
                    var executorIds = mainCategoryRules.Where(x => x.ExecutorId != null).Select(x => x.ExecutorId).ToArray();
                    var observerIds = mainCategoryRules.Where(x => x.ObserverId != null).Select(x => x.ObserverId).ToArray();

                    // When the main category has no group rule, the first group rule found on a
                    // merged category is re-pointed to the main category. Its new CategoryId keeps
                    // it out of the removal below.
                    if (executorGroupId == null)
                    {
                        var groupRule = _dc.ServiceExecutorRules.FirstOrDefault(x => x.ServiceId == serviceId && x.ExecutorGroupId != null &&
                                        x.CategoryId != null && deletedCategories.Contains(x.CategoryId.Value));
                        if (groupRule != null)
                        {
                            groupRule.CategoryId = maincategoryId;
                        }
                    }

                    // Executors that are on a merged category but not yet on the main one get new
                    // rules on the main category, one per distinct executor.
                    _dc.ServiceExecutorRules.AddRange(
                        _dc.ServiceExecutorRules
                            .Where(x => x.ServiceId == serviceId &&
                                        (x.CategoryId != null && deletedCategories.Contains(x.CategoryId.Value)) &&
                                        x.ExecutorId != null && !executorIds.Contains(x.ExecutorId.Value))
                            .Select(x => x.ExecutorId).Distinct().ToArray()
                            .Select(x => new ServiceExecutorRule()
                                {ServiceId = serviceId, CategoryId = maincategoryId, ExecutorId = x}));

                    // Observers are carried over the same way as executors, one new rule per
                    // distinct missing observer.
                    _dc.ServiceExecutorRules.AddRange(
                        _dc.ServiceExecutorRules
                            .Where(x => x.ServiceId == serviceId &&
                                        (x.CategoryId != null && deletedCategories.Contains(x.CategoryId.Value)) &&
                                        x.ObserverId != null && !observerIds.Contains(x.ObserverId.Value))
                            .Select(x => x.ObserverId).Distinct().ToArray()
                            .Select(x => new ServiceExecutorRule()
                                { ServiceId = serviceId, CategoryId = maincategoryId, ObserverId = x }));
                }

                // The merged categories' own executor rules are removed, as their copies are queued;
                // the group rule moved to the main category above stays.
                _dc.ServiceExecutorRules.RemoveRange(_dc.ServiceExecutorRules
                    .Where(x => x.CategoryId != null && deletedCategories.Contains(x.CategoryId.Value)).ToList()
                    .Where(x => x.CategoryId != maincategoryId));

                //Проверка наличия категории у правил почты и обновление таблиц правил почты
                _dc.IMAccountRuleCategories.AddRange(_dc.IMAccountRuleCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId) &&
                                _dc.IMAccountRuleCategories.Where(sc => sc.IMAccountRuleId == x.IMAccountRuleId && sc.CategoryId == maincategoryId)
                                    .Any() == false)
                    .Select(x => x.IMAccountRuleId).Distinct().ToArray()
                    .Select(x => new IMAccountRuleCategory()
                    {
                        IMAccountRuleId = x,
                        CategoryId = maincategoryId
                    })
                );

                //Проверка наличия категории у правил бизнес-процессов и обновление таблиц этих правил
                _dc.WorkflowRuleCategories.AddRange(_dc.WorkflowRuleCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId) &&
                                _dc.WorkflowRuleCategories.Where(sc => sc.WorkflowRuleId == x.WorkflowRuleId && sc.CategoryId == maincategoryId)
                                    .Any() == false)
                    .Select(x => x.WorkflowRuleId).Distinct().ToArray()
                    .Select(x => new WorkflowRuleCategory()
                    {
                        WorkflowRuleId = x,
                        CategoryId = maincategoryId
                    })
                );

                // The workflow links of the merged categories are removed after their copies on
                // the main category have been queued.
                _dc.WorkflowRuleCategories.RemoveRange(_dc.WorkflowRuleCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId)));

                //Проверка наличия категории у правил поддержки и обновление таблиц правил поддержки
                _dc.ServiceLevelRuleCategories.AddRange(_dc.ServiceLevelRuleCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId) &&
                                _dc.ServiceLevelRuleCategories.Where(sc => sc.ServiceLevelRuleId == x.ServiceLevelRuleId && sc.CategoryId == maincategoryId)
                                    .Any() == false)
                    .Select(x => x.ServiceLevelRuleId).Distinct().ToArray()
                    .Select(x => new ServiceLevelRuleCategory()
                    {
                        ServiceLevelRuleId = x,
                        CategoryId = maincategoryId
                    })
                );

                // The service-level links are copied and then removed in the same way.
                _dc.ServiceLevelRuleCategories.RemoveRange(_dc.ServiceLevelRuleCategories
                    .Where(x => deletedCategories.Contains(x.CategoryId)));

                // The merged categories are queued for deletion. The change set is saved only at
                // the end, together with all the link changes.
                _dc.Categories.RemoveRange(_dc.Categories.Where(x => deletedCategories.Contains(x.Id)));

                // Their children go to the root when the user chose to unbind them, else under the
                // main category; a child whose branch holds the main category goes to the root.
                var mainCategoryPath = _dc.Categories.Where(x => x.Id == maincategoryId).Select(x => x.Path).FirstOrDefault() ?? string.Empty;
                // Only direct children that are not being merged themselves are moved. Children
                // that are also merged are deleted with the rest.
                foreach (var child in _dc.Categories.Where(x => x.ParentId != null && deletedCategories.Contains(x.ParentId.Value) && !deletedCategories.Contains(x.Id)).ToList())
                {
                    child.ParentId = isUnbindChilds || mainCategoryPath.StartsWith(child.Path) ? (int?)null : maincategoryId;
                }
                
                // The save runs only when the change set holds at least one insert, update or
                // delete, so a merge with nothing to change does not touch the database.
                var changes = _dc.GetChangeSet();
                if (changes.Deletes.Count > 0 || changes.Inserts.Count > 0 || changes.Updates.Count > 0)
                {
                    try
                    {
                        _dc.SubmitChanges();
                    }
                    catch (Exception e)
                    {
                        // A failed save is returned as result false with the exception text, not
                        // thrown to the caller.
                        return new { result = false, message = e.Message };
                    }
                }
            }
            catch (Exception e)
            {
                // Errors raised while building the change set are reported in the same result
                // shape as save errors.
                return new { result = false, message = e.Message };
            }

            return new
            {
                result = true,
                message = "Ok"
            };
        }

        /// <summary>
        /// Удаляет категорию из базы полностью
        /// </summary>
        /// <param name="ids">Массив id категорий</param>
        public override void Delete(int[] ids)
        {
            // The tasks that held the categories are read first: their links go with the categories.
            var tasks = _dc.Tasks.Where(t => t.TaskCategories.Any(tc => ids.Contains(tc.CategoryId))).ToList();
            // Service-level links are removed explicitly before their categories, in the same
            // save.
            _dc.ServiceLevelRuleCategories.RemoveRange(_dc.ServiceLevelRuleCategories.Where(sc => ids.Contains(sc.CategoryId)));
            _dc.Categories.RemoveRange(_dc.Categories.Where(e => ids.Contains(e.Id)));

            // The deletion is saved before the caches are rebuilt, so TaskCacheHelper reads the
            // links that remain.
            _dc.SubmitChanges();

            // The task list shows only the categories the tasks still hold.
            foreach (var task in tasks)
            {
                TaskCacheHelper.CacheCategories(task, _dc);
            }
            // A second save stores the rebuilt category caches of the tasks.
            _dc.SubmitChanges();
        }

        /// <summary>
        /// Открепляет категорию от сервиса
        /// </summary>
        /// <param name="ids">Массив id категорий</param>
        /// <param name="serviceid">Id сервиса</param>
        /// <param name="principal"></param>
        /// <param name="isDeleteFromSystem">принудительное удаление из системы</param>
        public object DeleteCategoriesFromService(int[] ids, int serviceid, IAlraNixPrincipal principal, bool isDeleteFromSystem = false)
        {
            try
            {
                // Unless the category is deleted from the whole system, only the task links of
                // tasks in the given service are counted and changed.
                var query = _dc.TaskCategories.Where(tc => ids.Contains(tc.CategoryId));
                if (!isDeleteFromSystem)
                {
                    query = query.Where(tc => tc.Task.ServiceId == serviceid);
                }
                // When more than 1500 distinct tasks would be affected, the method refuses before
                // changing anything. For example, 1501 tasks returns the CantDeleteCategories
                // message.
                if (query.Select(x => x.TaskId).Distinct().Count() > 1500)
                {
                    return new
                    {
                        result = false,
                        message = ResourceHelper.GeneralResource("Category.CantDeleteCategories")
                    };
                }

                // The task ids are read before the deletion, because afterwards the links that
                // identify them are gone.
                var taskIds = query.Select(x => x.TaskId).Distinct().ToArray();

                // A system-wide delete removes the service-level links and the categories
                // themselves. Otherwise only the links to the service and to its tasks are
                // removed.
                if (isDeleteFromSystem)
                {
                    _dc.ServiceLevelRuleCategories.RemoveRange(_dc.ServiceLevelRuleCategories.Where(sc => ids.Contains(sc.CategoryId)));
                    _dc.Categories.RemoveRange(_dc.Categories.Where(e => ids.Contains(e.Id)));
                }
                else
                {
                    _dc.ServiceCategories.RemoveRange(_dc.ServiceCategories.Where(sc => ids.Contains(sc.CategoryId) && sc.ServiceId == serviceid));
                    _dc.TaskCategories.RemoveRange(_dc.TaskCategories.Where(tc => ids.Contains(tc.CategoryId) && tc.Task.ServiceId == serviceid));
                }
                _dc.SubmitChanges();

                // With no affected tasks there are no caches to rebuild, so the method returns
                // success after the first save.
                if (taskIds.Length == 0) {
                    return new { result = true };
                }

                // The principal's identity is cast to IAlraNixIdentity so its Id can be recorded
                // as the tasks' editor.
                var identity = (IAlraNixIdentity)principal.Identity;
                var editor = _dc.Users.FirstOrDefault(x => x.Id == identity.Id);

                //change cache categories
                foreach (var task in _dc.Tasks.Where(x => taskIds.Contains(x.Id)))
                {
                    // Each task gets its category cache rebuilt and is stamped with the editor and
                    // the current time, then saved on its own.
                    TaskCacheHelper.CacheCategories(task, _dc);
                    task.EditorId = identity.Id;
                    task.Editor = editor;
                    task.Changed = DateTime.Now;
                    _dc.SubmitChanges();
                }
            } catch (Exception e) {
                return new { result = false, message = "Error: " + e.Message };
            }
            return new { result = true };
        }

        /// <summary>
        /// Архивирует категории на выбранных сервисах
        /// </summary>
        /// <param name="ids">Массив id категорий</param>
        /// <param name="principal"></param>
        public object ArchiveOnServices(int[] ids, IAlraNixPrincipal principal)
        {
            try
            {
                // Every service link of each given category is archived, and changes are saved
                // once per category. Filter's service filter leaves out archived links.
                foreach (var categoryId in ids)
                {
                    _dc.ServiceCategories.Where(x => x.CategoryId == categoryId).ToList()
                        .ForEach(x =>
                        {
                            x.IsArchive = true;
                        });
                    _dc.SubmitChanges();
                }
            }
            catch (Exception e)
            {
                return new { result = false, message = "Error: " + e.Message };
            }

            return new { result = true };
        }

        /// <summary>
        /// Архивирует\Разархивирует категорию на выбранных сервисах
        /// </summary>
        /// <param name="categoryid">Id категории</param>
        /// <param name="serviceids">Массив id сервисов</param>
        /// <param name="issetarchive">архивировать\разархивировать</param>
        public object SetArchiveOnService(int categoryid, int[] serviceids, bool issetarchive)
        {
            try
            {
                // Only links that need a change are selected: unarchived ones when archiving,
                // archived ones when restoring. Service ids that have no link are ignored.
                var serviceCategories = _dc.ServiceCategories.Where(x => x.CategoryId == categoryid && serviceids.Contains(x.ServiceId));
                if (issetarchive)
                {
                    serviceCategories = serviceCategories.Where(x => x.IsArchive == false);
                }
                else
                {
                    serviceCategories = serviceCategories.Where(x => x.IsArchive == true);
                }

                foreach (var serviceCategory in serviceCategories)
                {
                    // Each link is saved as soon as it is changed.
                    serviceCategory.IsArchive = issetarchive;
                    _dc.SubmitChanges();
                }
            }
            catch (Exception e)
            {
                return new { result = false, message = "Error: " + e.Message };
            }

            return new { result = true };
        }

        /// <summary>
        /// Удаляет категорию без дочерних категорий и связанных зависимостей
        /// </summary>
        /// <param name="id">Массив id категорий</param>
        /// <returns>Результат удаления</returns>
        public object DeleteChild(int id)
        {
            try
            {
                // Only this row is removed, without touching child categories or links. Any
                // exception becomes result false with its message.
                _dc.Categories.Remove(_dc.Categories.FirstOrDefault(e => e.Id == id));
                _dc.SubmitChanges();
            }
            catch (Exception e)
            {
                return new { result = false, message = e.Message };
            }
            return new { result = true };
        }

        /// <summary>
        /// Получить название сервиса
        /// </summary>
        /// <param name="serviceidString">Id сервиса в строковом представлении</param>
        /// <returns>Название сервиса</returns>
        public string GetFilterServiceName(string serviceidString)
        {
            var serviceId = 0;
            if (int.TryParse(serviceidString, out serviceId))
            {
                // Text that parses to 0 gives an empty name. An id that matches no service gives
                // null.
                return serviceId == 0 ? "" : _dc.Services.FirstOrDefault(x => x.Id == serviceId)?.Name;
            }

            // Text that does not parse as an integer also gives an empty name.
            return "";
        }

        /// <summary>
        /// Поиск категорий для автозаполнения
        /// </summary>
        /// <param name="q">Поисковый запрос</param>
        /// <param name="exceptId">Список id категорий</param>
        /// <returns>Отфильтрованный список категорий</returns>
        public List<object> FindCategories(string q, int? exceptId = null)
        {
            var result = new List<object>();

            // Spaces become wildcards and the pattern is lowercased. For example, "Net Print"
            // becomes "%net%print%", which matches names containing both words in that order. A
            // null q gives "%%", which matches every name.
            var search = $"%{q?.Replace(' ', '%')}%".ToLower();
            var query = _dc.Categories.Where(c => EF.Functions.Like(Convert.ToString(c.NameXmlMapped).ToLower(), search));

            // exceptId leaves one category, typically the one being edited, out of the
            // suggestions.
            if (exceptId != null)
            {
                query = query.Where(c => c.Id != exceptId);
            }

            // Ten rows are taken from the database before sorting, so the sort by FullName orders
            // only those ten.
            foreach (var category in query.Select(c => new { c.Id, c.FullName }).Take(10).ToArray().OrderBy(c => c.FullName))
            {
                // Each suggestion has a Name with the full name and a data object with the Id.
                result.Add(new { Name = category.FullName, data = new { Id = category.Id } });
            }

            return result;
        }

        /// <summary>
        /// Создает категорию по категоии в запросе выбранного сервиса
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="categoryId"></param>
        /// <param name="categoryName"></param>
        /// <param name="identity"></param>
        /// <param name="isFromTask"></param>
        /// <returns></returns>
        public object CreateCategoryAndAddOnService(int serviceId, int? categoryId, string categoryName, IAlraNixIdentity identity, bool isFromTask = true)
        {
            // A null or zero categoryId means a new category is created from categoryName.
            // Otherwise the existing category is linked.
            var isCreateCategory = categoryId == null || categoryId == 0;
            //check to rights to add exists category on service
            if (isFromTask)
            {
                // Requests that come from a task need the user to hold the
                // "canaddcategorytoservice" permission through a role on this service. Other
                // requests skip this check.
                var userCanAddExistsCategory = _dc.ServiceUserSimplyViews.Any(x => x.UserId == identity.Id && x.ServiceId == serviceId &&
                                                                                   x.Role.RolePermissions.Any(rp => rp.Permission.Alias == "canaddcategorytoservice"));

                if (!userCanAddExistsCategory)
                {
                    // The refusal message depends on whether the user tried to create a category
                    // or to add an existing one.
                    return new { result = false, message = isCreateCategory ? ResourceHelper.GeneralResource("Category.CantCreateFromTask") : ResourceHelper.GeneralResource("Category.CantAddFromTask") };
                }
            }

            var service = _dc.Services.FirstOrDefault(x => x.Id == serviceId);
            if (service == null)
            {
                // A missing service ends the call before any category is created.
                return new { result = false, message = ResourceHelper.GeneralResource("Category.ServiceNotFound") };
            }

            if (!string.IsNullOrEmpty(categoryName))
            {
                categoryName = FormatHelper.RemoveTags(categoryName);
            }
            // A name is required only when creating. Linking an existing category ignores
            // categoryName.
            if (isCreateCategory && string.IsNullOrEmpty(categoryName))
            {
                return new { result = false, message = ResourceHelper.GeneralResource("Category.NeedName") };
            }

            Category category = !isCreateCategory ? _dc.Categories.FirstOrDefault(x => x.Id == categoryId) : new Category
            {
                Name = categoryName
            };
            try
            {
                // One timestamp is used for both Created and Changed, so a new category starts
                // with equal values.
                var currentDate = DateTime.Now;
                //create new category
                if (isCreateCategory)
                {
                    // The language code is capitalized the same way as in Update, e.g. "ru"
                    // becomes "Ru", for the name check.
                    var language = Char.ToUpper(identity.Language[0]) + identity.Language.Substring(1);

                    //category name unique validation
                    if (_dc.SystemFields.Any(s => _dc.uf_IsCategoryNameExist(category.Name, 0, language)))
                    {
                        return new { result = false, message = ResourceHelper.GeneralResource("Category.CategorySameName") };
                    }
                    
                    category.NameXml = LINQHelper.SetCurrentLanguageText(category.Name, category.NameXml);
                    category.Created = currentDate;
                    category.Changed = currentDate;
                    category.CreatorId = identity.Id;
                    category.EditorId = identity.Id;
                    _dc.Categories.Add(category);
                    // This save assigns the new category its Id before it is linked to the
                    // service.
                    _dc.SubmitChanges();
                }
                
                // The check compares against the categoryId argument, so for a new category (null
                // or 0) nothing matches and the link is always added.
                if (!service.ServiceCategories.Any(x => x.CategoryId == categoryId))
                {
                    // The link is made through the Category navigation, so it gets the category's
                    // Id on save.
                    service.ServiceCategories.Add(new ServiceCategory {Category = category});
                    _dc.SubmitChanges();
                }
            }
            catch (Exception e)
            {
                return new { result = false, message = "Error: " + e.Message };
            }

            // For a newly created category, newCategoryId is the Id assigned by the save above.
            return new
            {
                result = true,
                newCategoryId = category.Id
            };
        }

        /// <summary>
        /// Returns all service links of the category, with Service and Category loaded in the same
        /// query.
        /// </summary>
        public List<ServiceCategory> GetServices(int id)
        {
            return _dc.ServiceCategories
                .Include(s => s.Service)
                .Include(s => s.Category)
                .Where(e => e.CategoryId == id)
                .ToList();
        }

        /// <summary>
        /// A null serviceIds does nothing. Otherwise one link is added per id given, and First
        /// throws when no category has this id.
        /// </summary>
        public void AddServices(int id, int[] serviceIds)
        {
            if (serviceIds == null)
            {
                return;
            }

            _dc.Categories.First(e => e.Id == id).ServiceCategories.AddRange(serviceIds.Select(e => new ServiceCategory { ServiceId = e }));
            _dc.SubmitChanges();
        }

        /// <summary>
        /// A null serviceIds does nothing. Otherwise the category's links to the given services are
        /// removed, and ids with no link are ignored.
        /// </summary>
        public void DeleteServices(int id, int[] serviceIds)
        {
            if (serviceIds == null)
            {
                return;
            }

            _dc.ServiceCategories.RemoveRange(_dc.ServiceCategories.Where(e => e.CategoryId == id && serviceIds.Contains(e.ServiceId)));
            _dc.SubmitChanges();
        }
    }
}
