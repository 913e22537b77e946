using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Helpers.Excel;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Task, TaskReportParam>
    {
        private readonly ITaskService _taskService;

        // Полный запрос передаётся в FillDataTable для определения номера строки
        private IQueryable<Task> fullQuery;

        IEnumerable<UserField> UserFields;

        List<StatusView> _statuses;

        User currUser;

        public TaskReportService(INewExcelService excelService, ITaskService taskService) : base(excelService)
        {
            _taskService = taskService;
        }

        public override string ExcelFileName => "taskReport.xlsx";

        protected override IQueryable<Task> GetQuery(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IAlraNixPrincipal principal)
        {
            var res = dc.Tasks.AsQueryable();

            #region Период

            // Запрашиваем только работы, чьё создание/закрытие попадают в отчётный интервал

            // Если в параметрах задан множественный период, то суммарный период от минимальной даты до максимальной.
            var interval = new Interval<DateTime>(
                vm.Param.GetCurrentIntervals().Min(s => s.Min),
                vm.Param.GetCurrentIntervals().Max(s => s.Max)
            );

            // если была выбрана галочка фильтра по периоду смотрим их из таблицы состояния
            if (vm.TableData.TableState.StateId.GetValueOrDefault() == 0 || DateTime.TryParse(vm.TableData.TableState.State["tb_startdate"], out _))
            {
                // Не ложим фильтр по периоду на таблицу состояния, нужно фильтровать то что заходит под любое из условий min/max
                var tz = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();
                // The user's zone is compared with the server's local zone by id, ignoring case.
                // The bounds are converted only when the two differ, so the period chosen in the
                // user's local time is compared against Created and Closed in server time.
                if (tz != null && tz.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
                {
                    var start = FormatHelper.ConvertToTimeZone(interval.Min, tz.Id, TimeZoneInfo.Local.Id);
                    var end = FormatHelper.ConvertToTimeZone(interval.Max, tz.Id, TimeZoneInfo.Local.Id);
                    interval = new Interval<DateTime>(start, end);
                }


                // A task is included if either its creation or its closing falls inside the
                // period. A task that is still open (Closed is null) can only match through
                // Created.
                res = res.Where(t => 
                // Создана в период
                (t.Created >= interval.Min && t.Created <= interval.Max)
                    ||
                // Закрыта в период
                (t.Closed != null && t.Closed.Value >= interval.Min && t.Closed.Value <= interval.Max)
                );
            }

            #endregion // Период


            #region Фильтр по пользователю

            // Only principals in this role get the per-user access filter. Everyone else sees
            // every task that matches the period.
            if (principal.IsInRole("browsedatawithrightsinreports"))
                // фильтруем заявки по доступам к количеству работ
                res = _taskService.FilterTasksByUser(dc, res, principal.Identity as IAlraNixIdentity, 0, false, null, 100);

            #endregion // Фильтр по пользователю

            return res;
        }


        public override Filter<Task> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal)
        {
            // добавление фильтрации по всем пользовательским поляем работ
            var taskTypes = dc.TaskTypes.AsQueryable().OrderBy(s => s.SortOrder)
                .Select(t => new TaskTypeView()
                {
                    Id = t.Id,
                    NameXml = t.NameXml,

                    TaskTypeFields = t.TaskTypeFields
                                        .Select(ttf => new TaskTypeFieldView()
                                        {
                                            Id = ttf.Id,
                                            FieldType = (FieldType)ttf.FieldTypeId,
                                            NameXml = ttf.NameXml,
                                            ShowAdditionalFields = ttf.ShowAdditionalFields

                                        }).ToList()
                }).ToList();

            return _taskService.GetTaskFilter(dc, null, taskTypes, principal, true);
        }


        protected override IQueryable<Task> Order(IQueryable<Task> query, TableState tableState)
        {
            // The query is only stored here, with no ordering applied, so that FillDataTable can
            // see the whole unpaged set when it numbers rows.
            fullQuery = query;

            return query;
        }

        protected override IQueryable<Task> Paginate(IPagination tableData, IQueryable<Task> query)
        {
            // Paging is deliberately not done on the entity query. It happens in
            // AfterResultPaginate, on the query after conversion to result rows.
            return query;
        }


        protected override IQueryable AfterResultPaginate(TableData tableData, IQueryable query)
        {
            if (query == null)
                throw new ArgumentNullException("query");

            // The total is counted before Skip/Take, so Count holds every matching row rather than
            // the rows of one page.
            tableData.Count = query.Count();

            // PageCount is only set when there is more than one page. Otherwise it keeps whatever
            // value it already had. Example: 45 rows with a page size of 20 give Ceiling(2.25) = 3
            // pages.
            if (tableData.Count > tableData.PageSize)
                tableData.PageCount = (int)Math.Ceiling((double)tableData.Count / tableData.PageSize);

            // если номер текущей страницы пренышшает кол-во доступных или выходит за рамки минимального значения
            if (tableData.Page > tableData.PageCount || tableData.Page <= 0)
                tableData.Page = 1;

            // A page size of zero or less turns paging off, and all rows are returned.
            if (tableData.PageSize > 0)
                query = query.Skip((tableData.Page - 1) * tableData.PageSize).Take(tableData.PageSize);

            return query;
        }


        public async override Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IQueryable<Task> query, IAlraNixPrincipal principal)
        {
            return await PrepareQuery(dc, vm, query, principal);
        }

        // Written against another task model (TaskUserField, DayCounts, PerformerType, ListOfTaskTypeFields): out of the build; TaskReportService.PrepareQuery.cs, .FillRow.cs, .GroupValue.cs, .FillDataTable.cs and .RowAdded.cs fill the rows.
#if TASKREPORT_OTHER_MODEL
        protected async override System.Threading.Tasks.Task FillDataTable(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IAlraNixPrincipal principal, IQueryable query)
        {
            currUser = dc.GetCurrentUser(principal);
            var priorities = dc.Priorities.ToList();
            var services = dc.Services.Where(s => s.Enabled).RemoveRoot().ToIdNameParent().ToList();
            string deskPath = string.Empty;
            foreach (var _t in query)
            {
                TaskReportViewModel t = _t as TaskReportViewModel;
                t = await ConvertToTaskDetails(dc, vm, t, deskPath, priorities, services, principal);

                DataRow row = vm.TableData.Table.NewRow();
                #region Подгрупировки в отчёте
                if (!string.IsNullOrWhiteSpace(t.GroupName))
                {
                    var groupName = GetGroupName(t, vm.Param, priorities, services, principal);

                    row[DataTableHelper.ReportGroupname] = string.Format("{0}{1}", vm.Param.GroupField.GetStringValue(), string.IsNullOrWhiteSpace(groupName) ? "" : string.Format(": <b>{0}</b>", groupName));
                    var summaryText = await CalculateSummaryText(dc, t, vm, priorities, services, principal, groupName);
                    row[DataTableHelper.ReportTotal] = summaryText;
                }
                #endregion // Подгрупировки в отчёте

                row.ItemArray = _excelService.ConvertRowToPropertyArray(vm.TableData.Table, t, principal);

                if (this._isExcel)
                {
                    row[DataTableHelper.ExportFontColor] = t.TaskColor;
                }

                vm.TableData.Table.Rows.Add(row);
            }

            // This overwrites the total set in AfterResultPaginate with the number of rows
            // actually added to the table for this result.
            vm.TableData.Count = vm.TableData.Table.Rows.Count;
        }

        public async Task<TaskReportViewModel> ConvertToTaskDetails(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, TaskReportViewModel t, string deskPath, List<Priority> priorities, List<IdNameParentId> services, IAlraNixPrincipal principal)
        {
            // First throws when nothing matches. Every task's PriorityId must exist in the
            // priorities list, and its StatusId in _statuses, which must already be filled when
            // this runs.
            t.PriorityName = priorities.First(p => p.Id == t.PriorityId).Name;
            t.StatusName = _statuses.First(q => q.Id == (int?)t.StatusId).Name;

            t.ListOfUserFields = new List<TaskUserField>();
            //заполняем дополнительные поля заявки
            foreach (var userField in UserFields)
            {
                // получаем значение пользовательского поля заявки
                UserTaskFieldViewModel utf = (from u in dc.UserFields
                                              where u.Id == userField.Id
                                              from f in u.TaskUserValueFields.Where(r => r.TaskId == t.Id).DefaultIfEmpty()
                                              select new UserTaskFieldViewModel
                                              {
                                                  Id = (int)userField.Id,
                                                  Value = f == null ? "" : f.Value,
                                                  FieldType = (FieldType)u.FieldTypeId
                                              }).FirstOrDefault();

                if (utf != null)
                {
                    var td = new TaskUserField()
                    {
                        Title = userField.Name
                    };

                    // The file-specific output is used only for Excel export. In the grid, file
                    // fields are formatted like any other field.
                    if ((FieldType)userField.FieldTypeId == FieldType.File && _isExcel)
                    {
                        td.IsFile = true;
                        // Поле с файлами
                        var fileWithNames = utf.FieldType == FieldType.File && !string.IsNullOrWhiteSpace(utf.Value);
                        // The stored value holds comma-separated entries, and only the part before
                        // the first ';' of each entry is shown.
                        td.Value = fileWithNames ? FormatHelper.SplitAndTrim(utf.Value).Select(s => s.Split(';').FirstOrDefault()).FormatAsCommaSeparated() : utf.Value;

                        if (!string.IsNullOrEmpty(utf.Value))
                        {
                            // When the entries carry names, the link points to the task's file
                            // repository rather than to a single file URL.
                            td.Source = fileWithNames ? $"/task/{t.Id}/repositoryfiles" : UrlManager.GetFileUrl(utf.Value);
                            td.FileName = fileWithNames ? FormatHelper.SplitAndTrim(utf.Value).Select(FormatHelper.ExtractFileName).FormatAsCommaSeparated() : utf.Value;
                        }
                    }
                    else
                    {
                        td.IsFile = false;
                        td.Value = utf != null ? utf.GetFormattedFieldValue(principal, true) : "";
                    }
                    t.ListOfUserFields.Add(td);
                }
            }

            // The list is built only when it is still null, so a list that was already loaded on
            // the row is kept as it is.
            if (t.ListOfTaskTypeFields == null)
            {
                // Fields are ordered by task type sort order, descending, and then by field sort
                // order. A field with no value for this task gets an empty string, so it is kept
                // by the null filter below.
                t.ListOfTaskTypeFields = (from type in dc.TaskTypes
                                          from f in type.TaskTypeFields
                                          orderby type.GetSortOrderById(dc) descending, f.SortOrder

                                          select f)
                            .Select(v => new TaskTypeViewModel
                            {
                                Name = v.NameXml.Value,
                                FieldType = (FieldType)v.FieldTypeId,
                                FieldValue = v.TaskUserValueFields.FirstOrDefault(r => r.TaskId == t.Id) != null ? v.TaskUserValueFields.First(r => r.TaskId == t.Id).Value : ""
                            })
                            .Where(r => r.FieldValue != null)
                            .ToList();
            }
            return t;
        }
#endif

        private bool IsCanViewAssets(TaskTypeMainFieldPermission taskMainFieldsPermission)
        {
            if (taskMainFieldsPermission != null)
            {
                if (taskMainFieldsPermission.CanEdit.HasValue)
                    return taskMainFieldsPermission.CanEdit.Value;
            }
            return false;
        }

        private string GetGroupName(TaskReportViewModel td, TaskReportParam param, List<Priority> priorities, List<IdNameParentId> services, IAlraNixPrincipal principal)
        {
            string res = "";
            switch (param.GroupField)
            {
                case TaskReportParam.GroupFieldEnum.Priority:
                    res = td.PriorityName;
                    break;
                case TaskReportParam.GroupFieldEnum.Status:
                    res = td.StatusName;
                    break;
                case TaskReportParam.GroupFieldEnum.Deadline:
                    res = GetGroupByDate(td.Deadline, param.DateGroupField);
                    break;
                case TaskReportParam.GroupFieldEnum.Changed:
                    res = GetGroupByDate(td.Changed, param.DateGroupField);
                    break;
                case TaskReportParam.GroupFieldEnum.Closed:
                    res = GetGroupByDate(td.Closed, param.DateGroupField);
                    break;

                case TaskReportParam.GroupFieldEnum.Service:
                    res = td.ServiceName;
                    break;
                case TaskReportParam.GroupFieldEnum.TaskType:
                    res = td.TypeName;
                    break;
                case TaskReportParam.GroupFieldEnum.ReactionDate:
                    res = GetGroupByDate(td.ReactionDate, param.DateGroupField);
                    break;
                case TaskReportParam.GroupFieldEnum.Category:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.ExecutorsCompany:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Executors:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Coordinators:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Evaluation:
                    res = td.EvaluationName;
                    break;
                case TaskReportParam.GroupFieldEnum.CreatorCompany:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Creator:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Editor:
                    res = td.GroupName;
                    break;
                case TaskReportParam.GroupFieldEnum.Created:
                    res = GetGroupByDate(td.Created, param.DateGroupField);
                    break;
            }
            // An empty or blank group value is shown as the localized "not set" text, so rows
            // without a value still form a named group.
            if (string.IsNullOrWhiteSpace(res))
                return ResourceHelper.GeneralResource("Common.NotSet");
            return res;
        }

        private string GetGroupByDate(DateTime? dt, TaskReportParam.DateGroupEnum DateGroupField)
        {
            string res = "";
            int df = (int)DateGroupField;

            if (dt.HasValue)
            {
                var minDate = dt.Value.GetFirstDate(Convert.ToInt32(df)).BeginOfDay();
                var maxDate = dt.Value.GetLastDate(Convert.ToInt32(df)).EndOfDay();
                // The day count is inclusive. Example: a week from Monday 00:00 to Sunday 23:59:59
                // differs by 6 whole days, plus 1 gives 7.
                res = string.Format(ResourceHelper.GeneralResource("Reports.GroupByDate"), "", (maxDate - minDate).Days + 1, minDate, maxDate);
            }
            return res;
        }

#if TASKREPORT_OTHER_MODEL
        private async Task<string> CalculateSummaryText(AlraNixDataContext dc, TaskReportViewModel task, ReportViewModel<TaskReportParam> vm, List<Priority> priorities, List<IdNameParentId> services, IAlraNixPrincipal principal, string groupName)
        {
            // The summary lines are joined with "<br>". When nothing applies, the result is an
            // empty string.
            List<String> dayCountsText = new List<String>();
            // Считаем статистику только для закрытых работ
            if (vm.Param.DayCounts == TaskReportParam.DayCountEnum.Closed)
            {
                // Выбраны определённые услуги
                if (vm.Param.Services != null && vm.Param.Services.Length > 0)
                {
                    // Кол-во дней заявок по услугам
                    var examplar = services.FirstOrDefault(s => s.Id == task.ServiceId);
                    // A service summary is added only when the task's service is among the
                    // selected services.
                    if (examplar != null && vm.Param.Services.Contains(examplar.Id))
                    {
                        var workingTime = _taskService.CalcTimeByService(dc, task, examplar, groupName);
                        // Only the time-of-day part of Sum is formatted, so whole days in Sum do
                        // not appear in the text.
                        var summaryText = string.Format("Услуга <u>{0}</u> затратила рабочее время <span class=\"days\">{1:hh\\:mm\\:ss}</span>", examplar.Name, workingTime.Sum.TimeOfDay);
                        dayCountsText.Add(summaryText);
                    }

                }

                // Кол-во дней заявок по исполнителям
                if (vm.Param.Executors != 0 && task.Executors.Count > 0)
                {
                    // The executor summary depends on the attendant flag. Executor mode counts
                    // only tasks whose executor is not an attendant, and ExecutorWithAttend counts
                    // only tasks whose executor is an attendant.
                    if ((vm.Param.Executors == TaskReportParam.ExecutorTypeEnum.Executor && !task.ExecutorIsAttendant) || ((vm.Param.Executors == TaskReportParam.ExecutorTypeEnum.ExecutorWithAttend && task.ExecutorIsAttendant)))
                    {
                        // The executor is matched by display name against the current group name,
                        // so the time is reported only when grouping produces that executor's
                        // name.
                        var examplar = task.Executors.FirstOrDefault(s => s.Name == groupName && s.Type == PerformerType.Executor);
                        if (examplar != null)
                        {
                            var summaryText = $"Исполнитель <u>{examplar.Name}</u> затратил рабочее время <span class=\"days\">{_taskService.CalcExecutorWorkingTime(dc, task.Id, examplar.Id, examplar.Type, false):hh\\:mm\\:ss}</span>";

                            dayCountsText.Add(summaryText);
                        }
                    }
                }

                // Кол-во дней заявок по координаторам
                if (vm.Param.Coordinators != 0 && task.Coordinators.Count > 0)
                {
                    // The coordinator filter checks the same ExecutorIsAttendant flag as the
                    // executor filter.
                    if ((vm.Param.Coordinators == TaskReportParam.CoordinatorTypeEnum.Coordinator && !task.ExecutorIsAttendant) || ((vm.Param.Coordinators == TaskReportParam.CoordinatorTypeEnum.CoordinatorWithAttend && task.ExecutorIsAttendant)))
                    {
                        var examplar = task.Coordinators.FirstOrDefault(s => s.Name == groupName && s.Type == PerformerType.Coordinator);
                        if(examplar != null)
                        {
                            var summaryText = $"Координатор <u>{examplar.Name}</u> затратил рабочее время <span class=\"days\">{_taskService.CalcExecutorWorkingTime(dc, task.Id, examplar.Id, examplar.Type, false):hh\\:mm\\:ss}</span>";

                            dayCountsText.Add(summaryText);
                        }
                    }
                }
            }

            return string.Join("<br>", dayCountsText);
        }
#endif

        protected override void AddCustomColumns(AlraNixDataContext dc, TableState tableState)
        {
            base.AddCustomColumns(dc, tableState);

            // A system column that holds the group text is added after the base columns and before
            // any custom columns.
            tableState.Columns.Add(new Column()
            {
                IsSystem = true,
                Id = "grouptext"
            });

            List<Column> columns = tableState.Columns;

            var columnTitles = new Dictionary<string, List<TaskCustomColumn>>();

            string groupName = ResourceHelper.GeneralResource("Menu.AdditionalUserFields");

            var titleGroupNames = new Dictionary<string, List<TaskCustomColumn>>();

            var taskTypes = dc.GetTaskTypes();

            // добавляем пользовательские поля
            foreach (var uf in dc.UserFields.OrderBy(s => s.SortOrder).ToList())
            {
                // Each user field becomes a column with the id "userfield{Id}". RowAdded later
                // recognises these ids to fill the values.
                var column = new TaskCustomColumn(string.Format("userfield{0}", uf.Id), uf.Name, 5, 0)
                {
                    GroupName = groupName
                };

                switch ((FieldType)uf.FieldTypeId)
                {
                    case FieldType.Bool:
                        column.ExcelDataType = "boolean";
                        break;
                    case FieldType.Numeric:
                        column.ExcelDataType = "numeric";
                        break;
                    case FieldType.Date:
                        column.ExcelDataType = "datetime";
                        column.ExcelWidth = 50;
                        break;
                }
                column.SortAlias = null;
                tableState.Columns.Add(column);
            }

            // добавляем пользовательские поля по типам работ
            foreach (var tt in taskTypes)
            {
                foreach (var r in tt.TaskTypeFields)
                {
                    var title = GenerateTaskTypeColumn(r, tt.Name, tt.Id);
                    title.SortAlias = null;

                    // The key upper-cases the first letter of the trimmed name, so fields
                    // differing only in that letter share a key. Example: " price" and "Price"
                    // both give "Price".
                    var ind = r.Name.Trim().FirstOrDefault();
                    string key = ind.ToString().ToUpper() + (r.Name.Length > 0 ? r.Name.Trim().Substring(1) : "");
                    if (titleGroupNames.ContainsKey(key))
                    {
                        titleGroupNames[key].Add(title);
                    }
                    else
                    {
                        titleGroupNames.Add(key, new List<TaskCustomColumn>() { title });
                    }
                    var ind2 = tt.Name.Trim();

                    if (columnTitles.ContainsKey(ind2))
                    {
                        columnTitles[ind2].Add(title);
                    }
                    else
                    {
                        columnTitles.Add(ind2, new List<TaskCustomColumn>() { title });
                    }
                }
            }
            foreach (var group in titleGroupNames)
            {
                var cols = group.Value;
                // When fields of different task types share a name, they are shown through a
                // merged column whose id is "_merged_column['Key']".
                if (cols.Count > 1)
                {
                    var excelDataTypes = cols.Select(s => s.ExcelDataType).Distinct().ToList();

                    foreach (var col in cols.Take(1))
                    {
                        var mergedCol = new TaskCustomColumn(string.Format("_merged_column['{0}']", group.Key), group.Key, 5, 0)
                        {
                            SortAlias = null,
                            CssClass = col.CssClass,
                            GroupName = col.GroupName
                        };
                        columns.Add(mergedCol);
                        // The merged column gets an Excel data type only when every field in the
                        // group has the same one.
                        if (excelDataTypes.Count == 1)
                        {
                            mergedCol.ExcelDataType = excelDataTypes[0];
                        }
                    }
                }
                else
                {
                    // A name that is used by a single field keeps its own column.
                    columns.Add(cols[0]);
                }
            }
            foreach (var columnTitle in columnTitles)
            {
                foreach (var c in columnTitle.Value)
                {
                    var ind = c.Title.Trim().FirstOrDefault();
                    string key = ind.ToString(CultureInfo.InvariantCulture).ToUpper() + (c.Title.Length > 0 ? c.Title.Trim().Substring(1) : "");
                    // Fields whose name belongs to a merged group are re-pointed to the merged
                    // column id, so their values land in the shared column.
                    c.Id = (titleGroupNames.ContainsKey(key) && titleGroupNames[key].Count() > 1) ? string.Format(@"_merged_column['{0}']", key) : c.Id.Trim();
                }
            }
        }

        private TaskCustomColumn GenerateTaskTypeColumn(AlraNix.Domain.ViewModels.TaskTypeFieldView field, string groupName, int taskTypeId)
        {
            // Task type field columns use the id "field{Id}". This id is what RowAdded parses to
            // find the field.
            var column = new TaskCustomColumn(string.Format("field{0}", field.Id), field.Name, 5, taskTypeId)
            {
                GroupName = groupName,
                TaskTypeFieldId = field.Id,
                FieldType = field.FieldType
            };
            // Excel types are set only for export, in lower case as for user field columns, since
            // RowAdded compares a merged column's type with the lower-case names.
            if (_isExcel)
            {
                switch (field.FieldType)
                {
                    case FieldType.Text:
                        column.CssClass = "text";
                        break;
                    case FieldType.Date:
                        column.ExcelDataType = "datetime";
                        break;
                    case FieldType.Numeric:
                        column.ExcelDataType = "numeric";
                        break;
                    case FieldType.Bool:
                        column.ExcelDataType = "boolean";
                        break;
                }
            }
            return column;
        }

#if TASKREPORT_OTHER_MODEL
        protected async override System.Threading.Tasks.Task RowAdded(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IAlraNixPrincipal principal, object _entity, DataRow dr)
        {
            // только для формата Excel
            if (!_isExcel)
                return;

            var entity = (TaskReportViewModel)_entity;
            var taskTypeId = entity.TypeId;
            // When the task has a type, the fields already loaded on the row are reused. Otherwise
            // the full task model is loaded.
            var task = taskTypeId > 0 ? new TaskViewModel() { ListOfTaskTypeFields = entity.ListOfTaskTypeFields } : await _taskService.GetTaskModel(dc, entity.Id, principal, null, null);
            var taskTypes = dc.GetTaskTypes();

            entity.AddUserFields(dc, principal);

            foreach (var column in vm.TableData.TableState.Columns.Where(s => s.ShowInExcel || s.ShowInGrid))
            {
                var fieldTypeId = GetTaskTypeFieldId(column.Id);
                if (!String.IsNullOrWhiteSpace(column.Alias))
                {
                    // специальные колонки начинаются со знака '_'
                    if (column.Alias[0] == '_')
                    {
                        var specialParams = ParseSpecialType(column.Alias);
                        switch (specialParams[0])
                        {
                            //выбрать все поля определённого типа
                            case "@type@":
                                if (specialParams.Length == 2)
                                {
                                    var taskTypeIds = specialParams[1].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    var currTypes = taskTypeIds.Select(Int32.Parse).ToArray();
                                    // Among matching fields, the value taken is the non-blank one
                                    // that was changed most recently.
                                    var typedValue = task.ListOfTaskTypeFields.Where(q => currTypes.Contains(GetTaskTypeId(taskTypes, q.Id)))
                                        .OrderByDescending(q => q.Changed)
                                        .FirstOrDefault(q => !String.IsNullOrWhiteSpace(q.Text));
                                    if (typedValue != null)
                                        dr[column.Id] = typedValue.Text;
                                }
                                break;
                            // группа для объединенных столбцов с названием column.Id
                            case "@custom@":
                                if (specialParams.Length == 3)
                                {
                                    var taskTypeIds = specialParams[2].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    // An empty list of type ids skips this column entirely.
                                    if (!taskTypeIds.Any())
                                        continue;
                                    var currTypes = taskTypeIds.Select(Int32.Parse).ToArray();
                                    var typedValue = task.ListOfTaskTypeFields.Where(q => q.Name == specialParams[1] && currTypes.Contains(GetTaskTypeId(taskTypes, q.Id)))
                                        .OrderByDescending(q => q.Changed)
                                        .FirstOrDefault(q => !String.IsNullOrWhiteSpace(q.Text));
                                    if (typedValue != null)
                                        dr[column.Id] = typedValue.Text;
                                }
                                break;
                            default:
                                // выбираем записи, которые соответствуют названию колонии и у которых переданный ряд id
                                if (specialParams[0].EndsWith("']"))
                                {
                                    // The part of the alias between the leading character and the
                                    // trailing "']" is taken as the field name to match.
                                    var typedValue = task.ListOfTaskTypeFields.Where(q => q.Name == specialParams[0].Substring(1, specialParams[0].Length - 3))
                                        .OrderByDescending(q => q.Changed)
                                        .FirstOrDefault(q => !String.IsNullOrWhiteSpace(q.Text));
                                    // столбец помечен как numeric
                                    if (column.ExcelDataType == "numeric")
                                    {
                                        decimal numeric;
                                        // A value that does not parse as a decimal leaves the cell
                                        // unset rather than writing the text.
                                        if (typedValue != null && Decimal.TryParse(typedValue.Text, out numeric))
                                            dr[column.Id] = numeric;
                                    }
                                    else
                                    {
                                        switch (column.ExcelDataType)
                                        {
                                            case "datetime":
                                                DateTime date;
                                                var formats = new String[] { "yyyy-MM-dd HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd", "dd.MM.yyyy" };
                                                // Only these four formats are accepted, and they are
                                                // read as local time. Any other text leaves the cell
                                                // empty.
                                                if (typedValue != null && DateTime.TryParseExact(typedValue.Text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date))
                                                    dr[column.Id] = date;
                                                break;
                                            case "boolean":
                                                if (typedValue != null)
                                                {
                                                    // The stored text "btrue" means true, and any other
                                                    // value is shown as the localized false.
                                                    var value = principal.ResolveLocalizationCode(ResourceHelper.BoolField(typedValue.Text == "btrue" ? ResourceHelper.GeneralResource("BoolValues.True") : ResourceHelper.GeneralResource("BoolValues.False")));
                                                    dr[column.Id] = value;
                                                }
                                                break;
                                            default:
                                                if (typedValue != null)
                                                    dr[column.Id] = typedValue.Text;
                                                break;
                                        }
                                    }
                                }
                                break;
                        }

                    }
                    continue;
                }
                // A field id of zero means the column is not a task type field. Only user field
                // columns are filled here, and others are left as they are.
                if (fieldTypeId == 0)
                {
                    if (IsUserField(column.Id))
                    {
                        int userFieldId = GetUserFieldId(column.Id);

                        var value = entity.ListOfUserFields.Where(q => q.Title == GetUserFieldName(dc, userFieldId)).Select(q => q.Value).FirstOrDefault();
                        // если это файл, то формируем ссылки
                        if (GetUserFieldType(dc, userFieldId) == (int)FieldType.File && !string.IsNullOrWhiteSpace(value))
                        {
                            // File links are appended to whatever the cell already holds, not
                            // written in its place.
                            var links = _excelService.CreateFileLinks(value);
                            if (!string.IsNullOrWhiteSpace(links))
                                dr[column.Id] = dr[column.Id] + links;
                        }
                        else
                        {
                            dr[column.Id] = value;
                        }
                    }
                    continue;
                }

                {
                    var fieldValue = task.ListOfTaskTypeFields.FirstOrDefault(fg => fg.Id == int.Parse(GetTaskTypeFieldId(column.Id).ToString().Trim()));
                    switch (fieldValue?.FieldType)
                    {
                        // формат файла для тегов
                        case FieldType.File:
                            // The cell first gets the field text, and the file links are then
                            // appended to it.
                            dr[column.Id] = task.ListOfTaskTypeFields.FirstOrDefault(fg=>fg.Id == int.Parse(GetTaskTypeFieldId(column.Id).ToString().Trim()))?.Text??default;

                            string value = task.ListOfTaskTypeFields.Where(q => q.Id == fieldTypeId).OrderByDescending(q => q.Changed).FirstOrDefault().Text;
                            var links = _excelService.CreateFileLinks(value);
                            if (!string.IsNullOrWhiteSpace(links))
                                dr[column.Id] = dr[column.Id] + links;

                            break;
                    }
                }
            }

            // после заполнения полей обязательно выключаем лишние столбцы
            foreach (var column in vm.TableData.TableState.Columns)
            {
                // This runs after all values are written. Columns hidden in both the grid and
                // Excel are removed from the row's table, but only user-defined and merged
                // columns, and only on the first row, as the later rows share that table.
                if (((column.ShowInGrid || column.ShowInExcel) == false) && (isUserDefinedField(column.Id) || column.Id.StartsWith("_merged_column")) && dr.Table.Columns.Contains(column.Id))
                    dr.Table.Columns.Remove(column.Id);
            }


        }
#endif
    }
}
