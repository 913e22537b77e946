/*
 * Builds a report of task status transitions per executor over a set of period intervals, shown as
 * an expandable HTML table or exported to an .xls workbook. ProcessTable drives one run inside a
 * read-uncommitted transaction and sets up state and filter conditions first. GenerateQuery then
 * picks task lifetime entries, limited by rights, executor-role services, the task filter and the
 * period span. ConvertQueryToResult groups them into executor rows, each with one child row per
 * "From -> To" transition label. CreateDataTable flattens that tree for display, and ExportTable
 * writes the same table. The steps pass the header list and table type through ViewData, and the
 * filter and zero-row setting through fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.TaskGroupReport;
using AlraNix.Helpers;
using AlraNix.Mvc.Enums;
using AlraNix.Mvc.Helpers;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Infrastructure.State;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Task = AlraNix.Domain.Models.Task;
using HtmlHelper = AlraNix.Web.Toolkit.HtmlHelper;


namespace AlraNix.Mvc.Controllers
{
    using Interval = Interval<DateTime>;

    /// <summary>
    /// A report controller over the shared data context whose query rows are TransitionViewModel
    /// items. The AllowedRole attribute names viewreports as the role for the whole controller.
    /// </summary>
    [AllowedRole("viewreports")]
    public sealed class StatusChangeReportController : ReportBaseController<AlraNixDataContext, TransitionViewModel>
    {
        /// <summary>
        /// Static, and reassigned by every constructor call, so all instances share the last logger
        /// obtained for this class. ProcessTable writes its started and finished entries through
        /// it.
        /// </summary>
        private static Logger logger;
        /// <summary>
        /// Created once per instance and only ever appended to by CreateFilterConditions. The
        /// actions shown here each call that method once before they use the filter, so no
        /// condition is added twice within a request.
        /// </summary>
        private readonly Filter<Task> _taskFilter;
        /// <summary>
        /// Receives the parsed tb_groupfield value in GenerateQuery. It keeps its default value
        /// when parsing fails.
        /// </summary>
        private ReportGroupProperty _groupProperty;
        /// <summary>
        /// Task query that GenerateQuery builds step by step: the rights filter, then executor-role
        /// services, then the user's filter conditions.
        /// </summary>
        private IQueryable<Task> _baseQuery;
        /// <summary>
        /// Read by ConvertQueryToResult to decide whether child and executor rows that hold only
        /// zero values are kept. CustomInit sets it, so CustomInit must run before the conversion.
        /// </summary>
        private bool _displayRowsWithZeroValues;

        /// <summary>
        /// These services are built directly in the constructor. Only the AutoMapper instance that
        /// TaskService needs comes from the application service provider.
        /// </summary>
        private ISettingsService SettingsService { get; set; }
        private ITaskService TaskService { get; set; }
        private ITaskFileService TaskFileService { get; set; }

        /// <summary>
        /// Used as the report title in the log messages that ProcessTable writes.
        /// </summary>
        protected sealed override string GetReportName()
        {
            return "Status Change Report";
        }

        /// <summary>
        /// Sets the template and configuration paths the base class renders from, registers the
        /// page script and stylesheets, and builds the task services. The filter starts empty,
        /// because its conditions depend on the data context and the current user and are added
        /// later by CreateFilterConditions.
        /// </summary>
        public StatusChangeReportController()
        {
            logger = LogManager.GetCurrentClassLogger();

            TablePartialTemplatePath = "~/views/statuschangereport/_tableselector.haml";
            ConfiguratorPath = "~/xml/reports/statuschangereport.xml";
            ColumnsTemplatePath = "~/views/statuschangereport/columns.haml";
            FilterTemplatePath = "~/views/statuschangereport/filter.haml";
            _taskFilter = new Filter<Task>();

            RegisterScript("reports/statuschangereport.js", "hiddenfilter.js");
            RegisterStylesheet("hiddenfilter.css");

            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            // GetService returns null when no IMapper is registered, and in that case TaskService
            // receives null.
            TaskService = new TaskService(SettingsService, TaskFileService, new TaskAutoAssignService(), AppServicesHelper.Services.GetService<AutoMapper.IMapper>());
        }
        
        /// <summary>
        /// Fills _taskFilter with conditions for filterable task properties, plus one condition for
        /// each custom task-type field marked ShowAdditionalFields. When render is true, the option
        /// lists a user picks from (services, categories, assets) are loaded for the editor.
        /// ProcessTable passes false, so those lists stay null and only the conditions are built,
        /// to apply the saved state.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // The user's zone goes to the first date conditions. Several later conditions call
            // Identity.GetTimeZoneInfo again instead of reusing this value.
            var tzi = Identity.GetTimeZoneInfo();

            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("statusid", HtmlHelper.Resource("Task.Status"), dc.Status.OrderBy(s => s.SortOrder)));
            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", HtmlHelper.Resource("Task.Priority"), dc.Priorities.OrderBy(p => p.SortOrder)));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("deadline", HtmlHelper.Resource("Task.ExecuteTime"), tzi, true));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("ResolutionDateFact", HtmlHelper.Resource("Task.ResolutionDateFactShort"), tzi, true));
            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("id", HtmlHelper.Resource("Task.Number")));
            _taskFilter.Conditions.Add(new StringFilterCondition<Task>("name", HtmlHelper.Resource("Task.Name")));
            _taskFilter.Conditions.Add(new StringFilterCondition<Task>("description", HtmlHelper.Resource("Task.Description")));

            // These stay null when render is false, so the service and category conditions are
            // then built without option lists.
            IQueryable<Service> services = null;
            IQueryable<Category> categories = null;
            if (render)
            {
                // Distinct ids of the current user's non-deleted links to non-archived services,
                // joined by commas. For example, links to services 3, 5 and 3 give "3,5".
                var sids = string.Join(",", dc.ServiceUserSimplyViews
                    .Where(su => su.UserId == Identity.Id && !su.IsDeleted && !su.ServiceIsArchive)
                    .Select(su => su.ServiceId).Distinct().ToList());

                // The ids are passed as one comma-joined string and split in the database by
                // SDF_SplitString, so the query does not expand into a long parameter list.
                var ss = dc.Services.Where(s => dc.SDF_SplitString(sids, ',').Any(x => x.part == s.Id.ToString())).Select(s => s.Path).ToList();

                // Path holds ancestor ids separated by '|'. Collecting every id from it makes the
                // parents of each accessible service selectable too. Convert.ToInt32 throws on any
                // segment that is not numeric.
                var serviceIds = ss.SelectMany(s => s.Split(new[] { '|' }).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id))).Distinct();

                // serviceIds is an in-memory sequence, so Contains turns into a list of id values
                // inside the query. The resulting services are ordered by OrderNumber.
                services = dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber);
                categories = dc.Categories.AsQueryable();
            }
            // Tasks are matched on their Service.Path. The option list also includes the ancestor
            // services gathered above.
            _taskFilter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path", HtmlHelper.Resource("Task.Service"), services));
            _taskFilter.Conditions.Add(new ServiceOwnerFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwner"), dc.Users.OrderBy(u => u.Name), Identity.Id));
            _taskFilter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwnerDeputies"), dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

            // A deferred query. Count below and the field loop at the end of the method each run
            // it against the database.
            var taskTypes = dc.TaskTypes.OrderBy(tt => tt.SortOrder);
            // The task type filter is offered only when there is more than one type to choose
            // from.
            if (taskTypes.Count() > 1)
            {
                _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("typeid", HtmlHelper.Resource("Task.Type"), taskTypes));
            }

            // categories is null unless render is true, so the category condition then has no
            // option list.
            _taskFilter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", HtmlHelper.Resource("Task.Categories"), categories));
            _taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskExecutors", "UserId", "TaskId", HtmlHelper.Resource("Task.Executors"), dc.Users.OrderBy(u => u.Name), Identity.Id,
                "service.ivp/findexecutors/0", "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=0", false));
            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid", HtmlHelper.Resource("Task.ExecutorGroup"), dc.ExecutorGroups.OrderByDescending(s => s.Name)));
            _taskFilter.Conditions.Add(new UserRelationCoordinationFilterCondition("TaskCoordinators", "UserId", "TaskId", HtmlHelper.Resource("Task.NeedCoordination"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findcoordinatorsjson/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0"));
            _taskFilter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", HtmlHelper.Resource("Task.Opener"), dc.Users.OrderBy(u => u.Name), Identity.Id));
            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("hours", HtmlHelper.Resource("Task.Hours"), true));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("created", HtmlHelper.Resource("Task.CreatedDate"), tzi, false));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("changed", HtmlHelper.Resource("Task.DateChange"), tzi, true));
            _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", HtmlHelper.Resource("Task.ResolutionOverdue")));
            // Like services and categories, the asset list is loaded only when rendering the
            // editor.
            _taskFilter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId", ResourceHelper.GeneralResource("Task.Actives"),
                render ? dc.Assets.OrderBy(a => a.Name) : null, Identity.Id, "asset.ivp/findassetsjson", "assettable.ivp/select"));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("closed", HtmlHelper.Resource("Task.ClosedDate"), Identity.GetTimeZoneInfo(), true, "additional"));
            // The executor-company condition uses this ordered list in both branches below.
            var companies = dc.Companies.OrderBy(c => c.FullName);

            // Users without showusersall see the applicant company tree only from their own
            // company down, matched by path prefix. A user with no company gets no applicant
            // filter.
            if (Principal.IsInRole("showusersall"))
            {
                _taskFilter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", HtmlHelper.Resource("Task.DivisionExecutive"), companies, classes: "additional"));

                _taskFilter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path", HtmlHelper.Resource("Task.UnitApplicant"),
                    dc.Companies.OrderBy(c => c.FullName).Select(c => new PathEntity { Id = c.Id, Path = c.Path, FullName = c.FullName }), classes: "additional"));
            }
            else
            {
                _taskFilter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", HtmlHelper.Resource("Task.DivisionExecutive"), companies, "Path", "FullName", "additional", true));

                var user = dc.Users.FirstOrDefault(u => u.Id == Identity.Id);

                if (user != null && user.Company != null)
                {
                    _taskFilter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path", HtmlHelper.Resource("Task.UnitApplicant"),
                        dc.Companies.Where(c => c.Path.StartsWith(user.Company.Path)).OrderBy(c => c.FullName).Select(
                            c => new PathEntity { Id = c.Id, Path = c.Path, FullName = c.FullName }), classes: "additional"));
                }
            }

            _taskFilter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition("TaskCoordinators", "UserId", "TaskId", HtmlHelper.Resource("Task.Coordinators"),
                dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findcoordinatorsjson/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0", "additional"));
            _taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants", "UserId", "TaskId", HtmlHelper.Resource("Task.Observers"), dc.Users.OrderBy(u => u.Name), Identity.Id,
                "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=0", "additional", false));
            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("price", HtmlHelper.Resource("Task.Price"), true, classes: "additional"));
            _taskFilter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", HtmlHelper.Resource("Task.DateLabor"), classes: "additional"));
            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", HtmlHelper.Resource("Task.Done") + ", %", classes: "additional"));
            _taskFilter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", HtmlHelper.Resource("Task.Attachments"), classes: "additional"));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("LastStatusChangedDate", HtmlHelper.Resource("Task.LastStatusChangedDate"), Identity.GetTimeZoneInfo(), true, "additional"));
            _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("Escalated", HtmlHelper.Resource("Task.WasEscalate"), classes: "additional"));
            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("evaluationid", HtmlHelper.Resource("Task.Evaluation"), dc.Evaluations.Where(e => !e.isArchive).OrderBy(e => e.Number), "additional"));
            _taskFilter.Conditions.Add(new TaskViewFilterCondition("taskview", HtmlHelper.Resource("Task.TaskView"), Identity.Id, "additional"));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondate", HtmlHelper.Resource("Task.ReactionDatePlan"), Identity.GetTimeZoneInfo(), true, "additional"));
            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondatefact", HtmlHelper.Resource("Task.ReactionDateFact"), Identity.GetTimeZoneInfo(), true, "additional"));
            _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", HtmlHelper.Resource("Task.ReactionOverdue"), "additional"));
            _taskFilter.Conditions.Add(new ManualFilterCondition<Task>("manual", HtmlHelper.Resource("Task.More"), "additional"));

            // This flag picks between the per-field task value conditions and the XML-data
            // conditions. Both use the same "Data_{typeId}_{fieldId}" key, so a saved filter
            // applies to either storage.
            bool isMaintenanceTaskFields = Task.IsBetaTfv;
            // Each custom field adds a condition keyed "Data_{typeId}_{fieldId}" and grouped under
            // the type name. For example, field 17 of type 4 gives "Data_4_17". A field type not
            // matched by the switch adds no condition.
            foreach (TaskType taskType in taskTypes)
            {
                foreach (TaskTypeField field in taskType.TaskTypeFields.Where(ttf => ttf.ShowAdditionalFields))
                {
                    switch (field.FieldType)
                    {
                        case FieldType.Bool:
                            {
                                if (isMaintenanceTaskFields)
                                    _taskFilter.Conditions.Add(new TaskFieldBoolFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                                else
                                    _taskFilter.Conditions.Add(new XmlBoolFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                            }
                            break;
                        case FieldType.Numeric:
                            {
                                if (isMaintenanceTaskFields)
                                    _taskFilter.Conditions.Add(new TaskFieldNumericFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                                else
                                    _taskFilter.Conditions.Add(new XmlNumericFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                            }
                            break;
                        case FieldType.Date:
                            {
                                if (isMaintenanceTaskFields)
                                    _taskFilter.Conditions.Add(new TaskFieldDateFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, Identity.GetTimeZoneInfo(), "additional filtertype") { GroupName = taskType.Name });
                                else
                                    _taskFilter.Conditions.Add(new XmlDateFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, Identity.GetTimeZoneInfo(), "additional filtertype") { GroupName = taskType.Name });
                            }
                            break;
                        case FieldType.Select:
                            {
                                // Select fields offer only the top-level actual combo-box entries
                                // of that field, those whose ParentId is null.
                                if (isMaintenanceTaskFields)
                                    _taskFilter.Conditions.Add(new TaskFieldComboBoxFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, TaskTypeComboBox.GetActuals(dc).Where(x => x.TaskTypeFieldId == field.Id && x.ParentId == null), "additional filtertype") { GroupName = taskType.Name });
                                else
                                    _taskFilter.Conditions.Add(new XmlSelectTreeFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, TaskTypeComboBox.GetActuals(dc).Where(x => x.TaskTypeFieldId == field.Id && x.ParentId == null), "additional filtertype") { GroupName = taskType.Name });
                            }
                            break;
                        case FieldType.String:
                            {
                                if (isMaintenanceTaskFields)
                                    _taskFilter.Conditions.Add(new TaskFieldStringFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                                else
                                    _taskFilter.Conditions.Add(new XmlStringFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name });
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads each condition's values from State and publishes the filter to the view. The
        /// displayed name comes from the saved state referenced by TableState.StateId, or id 0 when
        /// none is set.
        /// </summary>
        protected override void InitFilter(bool isEmpty = false)
        {
            if (_taskFilter != null)
            {
                _taskFilter.Init(State);
                ViewData["Filter"] = _taskFilter;
                // A separate context is opened for the name lookup, because this method receives
                // none.
                using (var context = new AlraNixDataContext())
                {
                    ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(context, TableState.StateId.GetValueOrDefault()));
                }
            }
        }

        /// <summary>
        /// Reads the zero-row setting once per request. The setting counts as on when the value
        /// contains "True", the bool.TrueString spelling, so "False" turns it off.
        /// </summary>
        protected override void CustomInit(AlraNixDataContext dc)
        {
            base.CustomInit(dc);

            var prt = State["tb_report_type"];

            // Rows with zero values are shown by default when the setting is absent.
            _displayRowsWithZeroValues = State["tb_displayRowsWithZeroValues"] == null || State["tb_displayRowsWithZeroValues"].Contains(bool.TrueString);
        }

        /// <summary>
        /// Opens the filter editor for a saved filter chosen by the stateid request value. Only
        /// filters with no owner, or owned by the current user, are found. The found filter's
        /// serialized state replaces State before the conditions read it, so the form shows that
        /// filter rather than the current table state.
        /// </summary>
        public override void EditFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }
                LayoutPath = "none";

                var stateIdHeader = RequestHelper.QueryForm(Request, "stateid");
                var stateId = 0;
                // stateId stays 0 when the request value is missing or is not a number.
                int.TryParse(stateIdHeader, out stateId);

                // The conditions are built with option lists before State is replaced, because
                // Init then reads the new State into these conditions.
                CreateFilterConditions(dc, true);
                var filter = dc.Filters.FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
                // A missing or zero stateid deserializes an empty string, so the editor opens with
                // empty state.
                State = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);

                _taskFilter.Init(State);

                if (FilterApplied(State))
                {
                    ViewData["FilterApplied"] = true;
                }

                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? string.Empty);
                ViewData["Filter"] = _taskFilter;
                ViewData["EditFilterId"] = stateId;
                // A filter without an owner, or one that does not exist, is treated as common.
                // Saving a common filter needs the editfilters role.
                bool isCommonFilter = !(filter?.UserId != null);
                ViewData["CanSaveFromPopup"] = ((!isCommonFilter || (isCommonFilter && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
                ViewData["IsCommonFilter"] = isCommonFilter.ToString();
                base.RenderView();
            }
        }

        /// <summary>
        /// Writes the flattened report table to an .xls workbook named export. The header list and
        /// table type come from ViewData, where ConvertQueryToResult put them, so that method must
        /// run first. It stores TableType.Common, so a ProcessTable export takes the first branch.
        /// The other branches expect a header named Name and extra ViewData entries ("interval",
        /// "GroupPropertyName").
        /// </summary>
        protected override void ExportTable(DataTable dt)
        {
            TableType tableType = (TableType)ViewData["tableType"];

            try
            {
                // HSSF writes the legacy binary .xls format, which allows at most 65,536 rows per
                // sheet.
                HSSFWorkbook hssfworkbook = new HSSFWorkbook();
                IEnumerable<DataRow> dataRows = dt.Rows.Cast<DataRow>();
                List<Tuple<string, string>> head = (List<Tuple<string, string>>)ViewData["header"];
                ISheet sheet1 = hssfworkbook.CreateSheet("Page1");
                // Header cells share the styles.Header object. Setting WrapText through one cell's
                // CellStyle therefore changes it for every cell that uses that style.
                ExcelCellStyles styles = new ExcelCellStyles(ref hssfworkbook);
                // Calling CreateRow(0) twice is harmless. row1 refers to the row returned by the
                // second call.
                sheet1.CreateRow(0);
                IRow row1 = sheet1.CreateRow(0);
                sheet1.SetActive(true);

                switch (tableType)
                {
                    case TableType.Common:
                        {
                            int i = 0;
                            foreach (var header in head)
                            {
                                ICell cell = row1.CreateCell(i);
                                cell.SetCellValue(FormatHelper.RemoveTags(header.Item2));
                                // Widths are in 1/256 of a character. 5000 is about 19 characters
                                // per interval column, and column 0 is widened to 15000, about 58
                                // characters, right after the loop.
                                sheet1.SetColumnWidth(i, 5000);
                                cell.CellStyle = styles.Header;
                                cell.CellStyle.WrapText = true;
                                i++;
                            }

                            sheet1.SetColumnWidth(0, 15000);
                            // r is the sheet row being written and starts just under the header
                            // row. groupLastIndex is the first row of the next outline group, and
                            // last holds the executor key of the previous data row.
                            int r = 1;
                            int groupLastIndex = 2;
                            int lastIndex = 0;
                            string last = string.Empty;
                            bool lastEqual = false;
                            // The number of data rows. The last row is recognised when r, which
                            // starts at 1, equals this count.
                            int count = dataRows.Count();
                            int columsCount = head.Count;

                            using (var enumerator = dataRows.GetEnumerator())
                            {
                                while (enumerator.MoveNext())
                                {
                                    DataRow row = enumerator.Current;
                                    IRow row2 = sheet1.CreateRow(r);

                                    lastEqual = !string.IsNullOrEmpty(last) ? row[1].Equals(last) : false;

                                    // DataTable columns 0 and 1 hold the group and parent keys
                                    // written by CreateDataTable, so sheet column j - 2 maps to
                                    // table column j. Column 2 is the name and the rest are
                                    // interval counts.
                                    for (int j = 2; j < columsCount + 2; j++)
                                    {
                                        ICell cell = row2.CreateCell(j - 2);
                                        if (j == 2)
                                        {
                                            string value = row[j] != null ? row[j].ToString() : string.Empty;
                                            value = Regex.Replace(value, "<[^>]+>", "");
                                            // A non-empty parent key marks a child transition row.
                                            // Its name is indented by five spaces and its style's
                                            // fill colour is set. Executor rows keep their name
                                            // unindented.
                                            if (row[1] != null && row[1].ToString().Length > 0)
                                            {
                                                cell.CellStyle.FillBackgroundColor = (short)16;
                                                value = "     " + value;
                                            }
                                            cell.SetCellValue(value);
                                        }
                                        else
                                        {
                                            // Interval cells are written as whole numbers. A
                                            // formatted value that Convert.ToInt32 cannot parse
                                            // throws, and the catch below then answers with only
                                            // the spreadsheet headers and no workbook.
                                            int intValue = row[j] != null ? Convert.ToInt32(row[j]) : 0;
                                            cell.SetCellType(CellType.Numeric);
                                            cell.SetCellValue(intValue);
                                        }
                                    }

                                    // An outline group is closed when the key changes after a
                                    // non-empty previous key, or at the last data row. Groups
                                    // start two rows below the previous boundary, so with rows 1–3
                                    // under one executor and a new executor at row 4, rows 2..3
                                    // are grouped and the next group starts at row 5.
                                    if ((!lastEqual && !string.IsNullOrEmpty(last)) || count == r)
                                    {
                                        //Группируем строки
                                        lastIndex = count != r ? r : r + 1;
                                        // At the last data row lastIndex is r + 1, so the group
                                        // runs through r itself. Otherwise it ends at r - 1, the
                                        // row before the new executor. With count 6 and a new
                                        // executor at row 4, rows 2..3 are grouped there and rows
                                        // 5..6 at the end.
                                        sheet1.GroupRow(groupLastIndex, lastIndex - 1);
                                        groupLastIndex = lastIndex + 1;
                                    }

                                    // Child rows carry their parent's key in column 1 and executor
                                    // rows carry their own key in column 0, so "last" holds the
                                    // same executor key for a whole block. That makes lastEqual
                                    // stay true until the next executor row appears.
                                    last = string.IsNullOrEmpty(row[1].ToString()) ? row[0].ToString() : row[1].ToString();
                                    r++;
                                }
                            }
                        }
                        break;
                    case TableType.TwoColumns:
                        {
                            // In this layout, column 0 holds the Name header merged over rows 0
                            // and 1, and row 0 carries one title merged across the remaining
                            // columns. Row 1 holds the other headers, and data starts at row 2 as
                            // text. First throws when no header is named Name, and the catch below
                            // handles that.
                            Tuple<string, string> colName = head.First(x => x.Item1 == "Name");
                            // The header count without Name, which is also the last column index
                            // of the merged title. For example, 5 headers give size 4 and a merge
                            // over columns 1..4.
                            int size = head.Count() - 1;

                            //Executors header
                            ICell cell1 = row1.CreateCell(0);
                            cell1.SetCellValue(FormatHelper.RemoveTags(colName.Item2));
                            cell1.CellStyle = styles.Header;
                            cell1.CellStyle.WrapText = true;
                            sheet1.SetColumnWidth(0, 15000);

                            CellRangeAddress region1 = new CellRangeAddress(0, 1, 0, 0);
                            sheet1.AddMergedRegion(region1);

                            //Period header
                            cell1 = row1.CreateCell(1);
                            // Both interval bounds are printed as day, full month name and year,
                            // each after its resource label.
                            var interval = (Interval)ViewData["interval"];
                            cell1.SetCellValue(HtmlHelper.Resource("Reports.From") + "   " + interval.Min.ToString("dd MMMM yyyy") + "    "
                                + HtmlHelper.Resource("Reports.To") + "    " + interval.Max.ToString("dd MMMM yyyy"));
                            cell1.CellStyle = styles.Header;
                            cell1.CellStyle.WrapText = true;
                            // Merges row 0 from column 1 to the last interval column, so size is
                            // the header count minus the Name column.
                            region1 = new CellRangeAddress(0, 0, 1, size);
                            sheet1.AddMergedRegion(region1);

                            int j = 1;
                            row1 = sheet1.CreateRow(1);
                            //Headers of columns
                            foreach (var header in head.Where(x => x.Item1 != "Name"))
                            {
                                cell1 = row1.CreateCell(j);
                                sheet1.SetColumnWidth(j, 5000);
                                cell1.SetCellValue(header.Item2);
                                cell1.CellStyle = styles.Header;
                                j++;
                            }

                            int k = 2;
                            int c = head.Count;

                            foreach (DataRow row2 in dataRows)
                            {
                                var rowData = sheet1.CreateRow(k);
                                // Cells are read from DataTable column 0 onward as text. Only the
                                // first one has its tags stripped.
                                for (int i = 0; i < c; i++)
                                {
                                    cell1 = rowData.CreateCell(i);
                                    string value = row2[i] != null ? row2[i].ToString() : string.Empty;
                                    if (i == 0)
                                    {
                                        value = Regex.Replace(value, "<[^>]+>", "");
                                    }
                                    cell1.SetCellValue(value);
                                }

                                k++;
                            }
                        }
                        break;
                    // Same layout as TwoColumns, except that the merged title in row 0 shows the
                    // group property name from ViewData instead of the period.
                    case TableType.TwoColumnsNew:
                        {
                            Tuple<string, string> colName = head.First(x => x.Item1 == "Name");
                            int size = head.Count() - 1;

                            //Executors header
                            ICell cell1 = row1.CreateCell(0);
                            cell1.SetCellValue(FormatHelper.RemoveTags(colName.Item2));
                            cell1.CellStyle = styles.Header;
                            cell1.CellStyle.WrapText = true;
                            sheet1.SetColumnWidth(0, 15000);

                            CellRangeAddress region1 = new CellRangeAddress(0, 1, 0, 0);
                            sheet1.AddMergedRegion(region1);

                            //Group property header
                            cell1 = row1.CreateCell(1);
                            cell1.SetCellValue(FormatHelper.RemoveTags(ViewData["GroupPropertyName"].ToString()));
                            cell1.CellStyle = styles.Header;
                            cell1.CellStyle.WrapText = true;
                            region1 = new CellRangeAddress(0, 0, 1, size);
                            sheet1.AddMergedRegion(region1);

                            int j = 1;
                            row1 = sheet1.CreateRow(1);
                            //Headers of columns
                            foreach (var header in head.Where(x => x.Item1 != "Name"))
                            {
                                cell1 = row1.CreateCell(j);
                                sheet1.SetColumnWidth(j, 5000);
                                cell1.SetCellValue(header.Item2);
                                cell1.CellStyle = styles.Header;
                                j++;
                            }

                            int k = 2;
                            int c = head.Count;

                            foreach (DataRow row2 in dataRows)
                            {
                                var rowData = sheet1.CreateRow(k);
                                for (int i = 0; i < c; i++)
                                {
                                    cell1 = rowData.CreateCell(i);
                                    string value = row2[i] != null ? row2[i].ToString() : string.Empty;
                                    if (i == 0)
                                    {
                                        value = Regex.Replace(value, "<[^>]+>", "");
                                    }
                                    cell1.SetCellValue(value);
                                }

                                k++;
                            }
                        }
                        break;
                }

                // The workbook is written into memory and handed to RenderExcel under the name
                // export.
                var file = new MemoryStream();
                hssfworkbook.Write(file);
                RenderExcel(file, "export");
            }
            catch (Exception)
            {
                Response.ContentType = "application/vnd.ms-excel";
                Response.Headers.Add("Content-Disposition", "attachment;filename=export.xls");
            }
        }

        /// <summary>
        /// Builds the lifetime query the report is computed from. It parses tb_groupfield, then
        /// starts from all tasks or from the rights-filtered set. It keeps tasks on services that
        /// have executor links, applies the task filter, expands the tasks to lifetime entries and
        /// bounds them by the period. SourceReportHelper then turns those entries into
        /// TransitionViewModel rows.
        /// </summary>
        protected override IQueryable<TransitionViewModel> GenerateQuery(AlraNixDataContext dc)
        {
            var period = new ReportDesignerPeriod(State);
            var groupProperty = State["tb_groupfield"];

            // The report runs only when tb_groupfield parses to a ReportGroupProperty. Otherwise
            // the page gets an empty result and the emptyReport flag.
            if (!string.IsNullOrEmpty(groupProperty) && Enum.TryParse(groupProperty, true, out _groupProperty))
            {
                // Users without this role get every task. Users with it get only the tasks
                // TaskService.FilterTasksByUser returns for their identity.
                _baseQuery = !Principal.IsInRole("browsedatawithrightsinreports")
                    ? dc.Tasks
                    : TaskService.FilterTasksByUser(dc, dc.Tasks, Identity);

                // Keeps only tasks whose service has a service-user link with Role.TypeId 1.
                IQueryable<int> services = dc.ServiceUserSimplyViews.Where(su => su.Role.TypeId == (int)Domain.Enums.RoleType.Executor).Select(su => su.ServiceId);

                _baseQuery = _baseQuery.Where(t => services.Contains(t.ServiceId));

                // The conditions must already hold the request's values. InitFilter loads them
                // before ProcessTable calls this method.
                _baseQuery = _taskFilter.ApplyFilter(_baseQuery);

                // From here on, each task contributes one element per entry in its TaskLifetimes.
                var queryTb = _baseQuery.SelectMany(t => t.TaskLifetimes);

                // Lifetime entries are cut to the span from the earliest interval start to the
                // latest interval end. The per-interval split is done later in
                // ConvertQueryToResult.
                var intervals = period.GetCurrentIntervals();
                // Min and Max throw InvalidOperationException when the period yields no intervals.
                // With intervals day 1 to day 2 and day 3 to day 4, start is day 1 and end is day
                // 4, and both bounds are inclusive.
                var start = intervals.Min(i => i.Min);
                var end = intervals.Max(i => i.Max);

                queryTb = queryTb.Where(tl => tl.Date >= start && tl.Date <= end);

                return SourceReportHelper.GenerateQuery(dc, queryTb)
                    .AsQueryable();
            }

            // Tells the view to show the empty-report state. ProcessTable still runs the rest of
            // its pipeline on the empty list.
            ViewData["emptyReport"] = true;
            return new List<TransitionViewModel>().AsQueryable();
        }


        /// <summary>
        /// A row counts as empty when no cell other than Name holds a value that parses to a
        /// non-zero decimal. Null and non-numeric values count as zero.
        /// </summary>
        private static Boolean IsEmptyRow(ReportTableGroupingRow row)
        {
            // For example, cells holding "0", "abc" and null leave the row empty, while a cell
            // holding "2" makes it non-empty. Parsing uses the current culture's number format.
            var values = row.Cells.Where(x => x.IndicatorId != "Name" && x.RawValue != null).Select(x => x.RawValue);
            foreach (var v in values)
            {
                decimal nonEmpty;
                var res = decimal.TryParse(v.ToString(), out nonEmpty);
                if (res && nonEmpty != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the transition rows into a two-level list: one row per executor, and under it one
        /// row per transition label. Each row has a Name cell followed by one cell per period
        /// interval. The method also fills ViewData["header"] and ViewData["tableType"] for
        /// CreateDataTable and ExportTable. It then sums child values into parents, drops zero rows
        /// when asked and sorts by a chosen interval.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<TransitionViewModel> query)
        {
            //Группируем переходы по исполнителям
            //В разрезе получившихся групп (исполнителей) получаем значения статистических коэффициентов

            var userTimeZoneInfo = Identity.GetTimeZoneInfo();

            var period = new ReportDesignerPeriod(State);

            // Only manual transitions with a source status are listed. Distinct drops duplicate
            // pairs that come from several workflow matrices.
            var transitions = dc.WorkflowStatusMatrixes.Where(wsm => wsm.FromStatus != null && !wsm.AutoTransitionType.HasValue)
                .Select(wsm => new Transition
                {
                    IdFrom = wsm.FromStatus.Id,
                    IdTo = wsm.ToStatus.Id
                }).Distinct()
                .ToList();

            // All statuses are loaded once and looked up in memory, both for transition names and
            // for the group labels below.
            var statuses = dc.Status.ToList();

            foreach (var transition in transitions)
            {
                // First throws if a matrix refers to a status id that is not in Status.
                transition.NameFrom = statuses.First(s => s.Id == transition.IdFrom).Name;
                transition.NameTo = statuses.First(s => s.Id == transition.IdTo).Name;
            }

            // Each distinct executor id later runs its own filtered grouping over query. Parent
            // rows keep the order that Distinct returns until the optional sort at the end.
            var transitionExecutors = query.Select(q => q.UserId).Distinct().ToList();

            // Interval k has the header id "Interval{k}" and sits at cell index k + 1 in every
            // row, after the Name cell.
            var intervals = period.GetCurrentIntervals().ToArray();

            var tableType = TableType.Common;
            ViewData["tableType"] = tableType;

            // The export flag is passed on to the cell formatter.
            var isExcel = ViewData.ContainsKey("excel");

            var header = new List<Tuple<string, string>>();
            ViewData["header"] = header;

            var rows = new List<ReportTableGroupingRow>();

            //Collect headers
            header.Add(new Tuple<string, string>("Name", HtmlHelper.Resource("Reports", "Executors")));

            // Interval column ids are Interval0..IntervalN in period order. Cell order in every
            // row follows this header order, and CreateDataTable relies on that.
            int i = 0;
            foreach (var interval in intervals)
            {
                header.Add(new Tuple<string, string>(string.Format("Interval{0}", i), TableHelpers.GenerateName(interval, period.Type)));
                i++;
            }



            // Builds one child row for a transition group: a Name cell with the label, then one
            // value cell per interval. The calls below pass null for childTasks and path, so path
            // reaches the formatter as null.
            Func<IGrouping<string, TransitionViewModel>, IQueryable<IQueryable<Task>>, string, ReportTableGroupingRow> CalculateRow =
    (model, childTasks, path) =>
    {
        var row = new ReportTableGroupingRow
        {
            Source = model.Select(m => m).ToList()
        };
        // The Name cell of a child row holds the transition label, in the form "From -> To", taken
        // from the group key.
        row.Cells.Add(new ReportTableCell { IndicatorId = "Name", RawValue = model.Key });

        foreach (var interval in intervals)
        {
            var intLocal = interval;
            // Interval bounds are in the user's time zone. When that zone differs from the server
            // zone, they are converted so the counts use server-local bounds. The Interval stored
            // in the cell stays unconverted, because CalculateRootParameters matches parent and
            // child cells on that value.
            if (userTimeZoneInfo != null && userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                var startLocal = FormatHelper.ConvertToTimeZone(interval.Min, userTimeZoneInfo.Id,
                    TimeZoneInfo.Local.Id);
                var endLocal = FormatHelper.ConvertToTimeZone(interval.Max, userTimeZoneInfo.Id,
                    TimeZoneInfo.Local.Id);
                intLocal = new Interval(startLocal, endLocal);
            }

            string algorithm = string.Empty;
            // GetIndicatorValueByInstance computes the value from the group's transitions within
            // intLocal. Through algorithm it also returns the name that selects the formatter used
            // for Format.
            var cell = new ReportTableCell
            {
                RawValue = IndicatorHelpers.GetIndicatorValueByInstance(dc, model.Select(m => m).ToList(), intLocal, null, ref algorithm),
                Interval = interval,
                IndicatorId = model.Key,
                Format = IndicatorHelpers.GetIndicatorFormatterByName("StatusChange", algorithm, path, string.Format("{0} - {1}", interval.Min, interval.Max),
                    isExcel)
            };
            row.Cells.Add(cell);
        }
        return row;
    };

            // Each executor becomes a parent row whose interval cells CalculateRootParameters
            // fills later. Its transitions are grouped by a "From -> To" label built from the
            // in-memory status names, so transitions with the same label share a group, and a
            // status id missing from that list makes First throw.
            foreach (int transitionExecutor in transitionExecutors)
            {
                //Collect data
                var model = query.Where(q => q.UserId == transitionExecutor).GroupBy(
                    q => string.Format("{0} -> {1}",
                        statuses.First(s => s.Id == q.Transition.IdFrom).Name,
                        statuses.First(s => s.Id == q.Transition.IdTo).Name));

                var grouppedRow = new ReportTableGroupingRow();
                // Executor id 0 has no user record and is shown under a fixed name instead. Any
                // other id must exist in Users, or First throws.
                grouppedRow.Cells.Add(new ReportTableCell { IndicatorId = "Name", RawValue = transitionExecutor == 0 ? "AlraNix" : dc.Users.First(u => u.Id == transitionExecutor).Name });
                foreach (var interval in intervals)
                {
                    // Parent interval cells start at 0 so that CalculateRootParameters can add the
                    // children's sums to them. An executor whose children have no numeric values
                    // still shows 0.
                    grouppedRow.Cells.Add(new ReportTableCell { Interval = interval, RawValue = 0 });
                }

                // Enumerating model runs the grouping, and each group becomes one child row.
                foreach (var rGroup in model)
                {
                    var g = rGroup.Select(tg => tg).ToList();

                    var modelRows = new ReportTableGroupingRow
                    {
                        Source = g
                    };
                    // The row built just above is replaced here, and only the CalculateRow result
                    // is added.
                    modelRows = CalculateRow(rGroup, null, null);
                    // When zero rows are hidden, a child whose interval values are all zero or
                    // non-numeric is left out before the parent sums are taken.
                    if (_displayRowsWithZeroValues || !IsEmptyRow(modelRows))
                        grouppedRow.ChildRows.Add(modelRows);
                }

                rows.Add(grouppedRow);
            }
            //root row
            CalculateRootParameters(rows);
            // This runs after the sums, so an executor is removed only when its totals are zero in
            // every interval. An executor whose children were all dropped keeps its starting 0
            // cells and is removed here.
            if (!_displayRowsWithZeroValues)
                rows.RemoveAll(IsEmptyRow);

            // A period column's header (tb_orderby "Interval0 asc") sorts the executors, and the
            // transitions under each, by their count in that period.
            var order = (State["tb_orderby"] ?? "").Trim().Split(' ');
            int orderInterval;
            // For example, tb_orderby "Interval2 desc" sorts by cell index 3, highest first, at
            // both levels. An index at or beyond the interval count, or any other key, leaves the
            // built order unchanged. Convert.ToDecimal turns a null RawValue into 0.
            if (order[0].StartsWith("Interval") && int.TryParse(order[0].Substring("Interval".Length), out orderInterval) && orderInterval < intervals.Length)
            {
                Func<IEnumerable<ReportTableGroupingRow>, List<ReportTableGroupingRow>> sort = list => (order.Length > 1 && order[1] == "desc"
                    ? list.OrderByDescending(r => Convert.ToDecimal(r.Cells[orderInterval + 1].RawValue))
                    : list.OrderBy(r => Convert.ToDecimal(r.Cells[orderInterval + 1].RawValue))).ToList();
                rows = sort(rows);
                rows.ForEach(r => r.ChildRows = sort(r.ChildRows));
            }

            return rows.AsQueryable();
        }

        /// <summary>
        /// Adds up the child cells of each parent row per interval, matching on the Interval value.
        /// Values that are null or not numeric are skipped. A parent cell changes only when at
        /// least one child value parses as a number.
        /// </summary>
        private static void CalculateRootParameters(List<ReportTableGroupingRow> rows)
        {
            // Each parent interval cell collects every child cell with the same Interval. For
            // example, children holding "2", null and "3" give childSum 5, and a parent cell
            // starting at 0 becomes 5.
            foreach (var parentRow in rows)
            {
                foreach (var cell in parentRow.Cells.Where(c => c.IndicatorId != "Name"))
                {
                    // Child Name cells have no Interval, so they never match a parent interval
                    // cell.
                    var childs = parentRow.ChildRows.SelectMany(x => x.Cells).Where(x => x.Interval == cell.Interval).Select(x => x.RawValue).ToArray();
                    decimal? childSum = null;
                    foreach (var child in childs)
                    {
                        decimal tmp;
                        if (child != null && decimal.TryParse(child.ToString(), out tmp))
                        {
                            if (!childSum.HasValue) childSum = new decimal();
                            childSum = childSum + tmp;
                        }
                    }

                    // When no child value parsed, the parent cell keeps its own value unchanged.
                    if (childSum.HasValue)
                    {
                        decimal val;
                        if (cell.RawValue != null &&
                            decimal.TryParse(cell.RawValue.ToString(), out val))
                            cell.RawValue = val + childSum;
                        else cell.RawValue = childSum;
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the rows built by ConvertQueryToResult into a DataTable for the view and the
        /// export, with each executor row followed directly by its child rows. The columns come
        /// from ViewData["header"], so ConvertQueryToResult must run first. No row may have more
        /// cells than there are headers, because cell i is written to column i + 2.
        /// </summary>
        protected override DataTable CreateDataTable(AlraNixDataContext dc, IQueryable query)
        {
            IQueryable<ReportTableGroupingRow> entities = query.Cast<ReportTableGroupingRow>();

            var head = (List<Tuple<string, string>>)ViewData["header"];

            var dt = new DataTable();
            string columns = "";
            // Columns 0 and 1 hold the row's own group key and its parent's key, which the export
            // uses for grouping. Header columns start at index 2, which is why cells are written
            // at i + 2.
            dt.Columns.Add(new DataColumn("groupKey"));
            dt.Columns.Add(new DataColumn("parentGroupKey"));

            foreach (var col in head)
            {
                dt.Columns.Add(col.Item1);
            }
            columns = columns.TrimEnd('|');

            foreach (var childEntity in entities)
            {

                var childRows = childEntity.ChildRows;

                var newChildEntityRow = dt.NewRow();
                // Each executor row gets a new Guid, and its child rows store it in column 1 to
                // link them to their parent.
                var guidChildEntity = Guid.NewGuid();
                newChildEntityRow[0] = guidChildEntity;

                string values = "";

                for (var i = 0; i < childEntity.Cells.Count; i++)
                {
                    var name = childEntity.Cells[i];
                    if (name.IndicatorId == "Name")
                    {
                        // Only executor rows get the expand link. Child rows are written as plain
                        // formatted values.
                        newChildEntityRow[i + 2] = string.Format("<a class=\"expand\" href=\"#\" onclick=\"return expandGroup(this);\"><img src=\"img/tree/plus.gif\" class=\"expandico\">{0}</a>", name.FormatedValue);
                    }
                    else newChildEntityRow[i + 2] = name.FormatedValue;

                }
                values = values.TrimEnd('|');

                dt.Rows.Add(newChildEntityRow);


                if (childRows.Count > 0)
                {
                    foreach (var newRow in childRows)
                    {
                        var row = dt.NewRow();
                        row[1] = guidChildEntity;

                        values = "";

                        for (var i = 0; i < newRow.Cells.Count; i++)
                        {
                            var name = newRow.Cells[i];
                            row[i + 2] = name.FormatedValue;
                        }
                        values = values.TrimEnd('|');

                        dt.Rows.Add(row);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns a string made of number spaces; for example, 3 gives three spaces. Zero or a
        /// negative number gives an empty string.
        /// </summary>
        private static string GetSpace(int number)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < number; i++)
            {
                sb.Append(" ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The transitions are left unsorted, because the rows are sorted once they are built in
        /// ConvertQueryToResult.
        /// </summary>
        protected override IQueryable<TransitionViewModel> Order(AlraNixDataContext dc, IQueryable<TransitionViewModel> query)
        {
            return query;
        }

        protected override void InitPaging()
        {
            // A single page is large enough to hold the whole grouped table, since the rows are
            // built in memory anyway.
            PageSize = 99999;
            ViewData["PageSize"] = PageSize;
        }

        /// <summary>
        /// Runs one report request from start to finish: an optional start log entry, a
        /// read-uncommitted transaction, setup, the query, and conversion to rows. It then either
        /// exports to Excel or renders the table together with its saved state.
        /// </summary>
        protected override void ProcessTable()
        {
            // Runs are logged only for an explicit generate request, a saved filter id, or an
            // Excel export, not for plain table refreshes.
            var init = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport")) || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid")) || ViewData.ContainsKey("excel");

            // The identity is cast to IAlraNixIdentity to get the numeric user id that both log
            // entries record.
            var currentUser = ((IAlraNixIdentity)Principal.Identity).Id;
            var reportName = GetReportName();

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (init)
                {
                    // Every entry carries type id 2, the user id, the raw request URL, a
                    // server-local timestamp and a started or finished message as event
                    // properties.
                    logger.Log(new LogEventInfo
                    {
                        Level = LogLevel.Info,
                        Properties =
                        {
                            {"TypeId", 2},
                            {"UserId", currentUser},
                            {"CurrentUrl", RequestHelper.GetRawUrl(this.Request)},
                            {"Timestamp", DateTime.Now},
                            {
                                "Message", $"report '{reportName}' started"
                            }
                        }
                    });
                }

                // Report queries can run long. They run under read-uncommitted so they do not wait
                // on locks held by writers, at the cost of possibly reading uncommitted changes.
                dc.CommandTimeout = 1024;
                // The connection is opened before BeginTransaction, so the transaction and the
                // later queries of this context run on the same open connection.
                dc.Database.GetDbConnection().Open();

                using (var transaction = dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                {
                    // Order matters. State must be loaded before CustomInit and the column and
                    // filter setup, and the filter conditions must exist before InitFilter and
                    // GenerateQuery apply them.
                    InitState();
                    CustomInit(dc);

                    CreateColumns(dc);
                    CreateFilterConditions(dc, false);

                    InitColumns();
                    InitFilter();
                    InitPaging();

                    // GenerateQuery reads State and the filter conditions set up above, and it may
                    // set the emptyReport flag.
                    var entities = GenerateQuery(dc);

                    try
                    {
                        entities = CustomFilter(dc, entities);
                        entities = FilterRows(dc, entities);
                        entities = Search(entities, dc);
                        entities = Order(dc, entities);
                        entities = Paginate(dc, entities);
                    }
                    catch (ParseException e)
                    {
                        // A ParseException from System.Linq.Dynamic.Core, raised while the dynamic
                        // filters, search or ordering built from State are applied, resets State
                        // to the default. That default is stored for the user under this
                        // controller's key. The run then continues with a query that yields no
                        // rows, so the page still renders and shows the error.
                        ViewData.Exceptions.Add(e);
                        State = DefaultState;
                        StateInitializer.SetState(Name + ActionKey, State, Identity.Id);
                        entities = entities.Where(q => false);
                    }

                    var model = this.ConvertQueryToResult(dc, entities);

                    var dt = this.CreateDataTable(dc, model);

                    var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
                    ViewData["AllowPopupSave"] = allowPopupSave;

                    if (ViewData.ContainsKey("excel"))
                    {
                        // ExportTable reads the DataTable just built, along with the header and
                        // table type that ConvertQueryToResult left in ViewData.
                        ExportTable(dt);
                        // An export returns before the finish log entry, so exported runs are
                        // logged as started only.
                        return;
                    }
                    else
                    {
                        // A run started from the filter popup saves the current state before the
                        // table is rendered.
                        if (TableState.SaveFromPopup)
                        {
                            SaveState(true, TableState.SaveFromPopup);
                        }

                        ViewData["StateId"] = TableState.StateId;
                        ViewData["Entities"] = entities;
                        ViewData["DataTable"] = dt;

                        // RenderTable receives the grouped rows, and the view also gets the
                        // flattened table through ViewData["DataTable"].
                        RenderTable(model);

                    }
                }

                if (init)
                {
                    logger.Log(new LogEventInfo
                    {
                        Level = LogLevel.Info,
                        Properties =
                        {
                            {"TypeId", 2},
                            {"UserId", currentUser},
                            {"CurrentUrl", RequestHelper.GetRawUrl(this.Request)},
                            {"Timestamp", DateTime.Now},
                            {"Message", $"report '{reportName}' finished"}
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Null or whitespace titles are returned unchanged. Any other title goes through
        /// FormatHelper.RemoveTags, and every literal "[?]" marker is then deleted.
        /// </summary>
        private static string RemoveHint(string title)
        {
            return string.IsNullOrWhiteSpace(title) ? title : FormatHelper.RemoveTags(title).Replace("[?]", string.Empty);
        }

        /// <summary>
        /// Opens the filter editor on the current table state, whereas EditFilter loads a saved
        /// filter by id. The conditions are built with option lists, and InitFilter then loads
        /// State into them. The save permission follows the same common-filter rule, here read from
        /// TableState.IsCommonFilter.
        /// </summary>
        public override void LoadFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }
                LayoutPath = "none";

                InitState();
                CustomInit(dc);
                CreateFilterConditions(dc, true);
                InitFilter();

                if (FilterApplied(State))
                {
                    ViewData["FilterApplied"] = true;
                }
                ViewData["CanSaveFromPopup"] = ((!TableState.IsCommonFilter || (TableState.IsCommonFilter && Principal.IsInRole("editfilters"))) && this._tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
                ViewData["IsCommonFilter"] = TableState.IsCommonFilter;
                RenderView();
            }
        }

        /// <summary>
        /// Fills ViewData for the columns form: group-by choices sorted by localized title, period
        /// types, and the current or default value of each report setting. It replaces State with
        /// the saved filter chosen by the request's stateid or, when that is 0, by
        /// ViewData["StateId"]. With neither, State becomes empty and the defaults below apply.
        /// </summary>
        private void InitAdditionalColumnsData()
        {
            var groupColumns = Enum.GetNames(typeof(ReportGroupProperty)).Select(x => new GroupColumn { Id = x, Title = HtmlHelper.Resource("Reports", x) }).OrderBy(x => x.Title).ToList();

            ViewData["GroupColumns"] = groupColumns;
            //State
            var stateHeader = ViewData["StateId"];
            var stateIdViewData = 0;
            if (stateHeader != null)
            {
                int.TryParse(stateHeader.ToString(), out stateIdViewData);
            }
            var stateIdHeader = RequestHelper.QueryForm(Request, "stateid");
            var stateIdRequest = 0;
            int.TryParse(stateIdHeader, out stateIdRequest);

            // A stateid in the request takes precedence over the one from ViewData.
            var stateId = stateIdRequest == 0 ? stateIdViewData : stateIdRequest;

            var editFilterAvailable = false;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var filter = dc.Filters.FirstOrDefault(f => f.Id == stateId);
                State = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);
                // Same rule as isCommonFilter in EditFilter: true when the filter has no owner or
                // was not found.
                editFilterAvailable = !(filter?.UserId != null);
            }
            // report type
            ViewData["tb_report_type"] = State["tb_report_type"] ?? "2";
            // Defaults to Services when ReportGroupProperty has a member of that name, and to null
            // otherwise.
            ViewData["tb_groupfield"] = State["tb_groupfield"] ?? groupColumns.Where(x => x.Id == "Services").Select(x => x.Id).FirstOrDefault();
            var timePeriodTypes = Enum.GetNames(typeof(ReportPeriodType)).Select(x => new GroupColumn { Id = x, Title = HtmlHelper.Resource("Reports", "P" + x) }).ToList();
            ViewData["ReportPeriod"] = timePeriodTypes;
            // Days is the default period type, and 10 the default quantity.
            ViewData["tb_period_type"] = State["tb_period_type"] ?? Enum.GetName(typeof(ReportPeriodType), ReportPeriodType.Days);
            ViewData["tb_quantity"] = State["tb_quantity"] ?? "10";

            // The fromtoday setting counts as on only when the stored value contains "True".
            var tb_fromtoday = false;
            if (State["tb_fromtoday"] != null)
            {
                tb_fromtoday = State["tb_fromtoday"].Contains(bool.TrueString);
            }
            ViewData["tb_fromtoday"] = tb_fromtoday;

            var today = DateTime.Now.Date;
            ViewData["today"] = today.ToDateString();
            ViewData["todayInvariant"] = today.ToDateStringInvariant();
            //TASK

            var tb_startdate = State["tb_startdate"] ?? DateTime.Now.Date.AddDays(-10).ToDateStringInvariant();
            // With "from today" on, the end date is always today, whatever end date was saved.
            var tb_enddate = tb_fromtoday ? DateTime.Now.Date.ToDateStringInvariant() : State["tb_enddate"] ?? DateTime.Now.Date.ToDateStringInvariant();
            // Without stored dates, the task range runs from ten days before today to today. Each
            // date is kept both in display form and in the invariant form that the state uses.
            ViewData["tb_startdate"] = FormatHelper.ToDateTime(tb_startdate).ToDateString();
            ViewData["tb_startdateInvariant"] = tb_startdate;
            ViewData["tb_enddate"] = FormatHelper.ToDateTime(tb_enddate).ToDateString();
            ViewData["tb_enddateInvariant"] = tb_enddate;
            //REPORT
            var tb_startreportdate = tb_fromtoday ? DateTime.Now.Date.ToDateStringInvariant() : State["tb_startreportdate"] ?? DateTime.Now.Date.ToDateStringInvariant();
            ViewData["tb_startreportdate"] = FormatHelper.ToDateTime(tb_startreportdate).ToDateString();
            ViewData["tb_startreportdateInvariant"] = tb_startreportdate;

            // The first visible column other than Name, or null when there is none.
            ViewData["tb_selectedIndicator"] = VisibleColumns.Where(x => x.Id != "Name").Select(x => x.Id).FirstOrDefault();

            if (State["tb_displayRowsWithZeroValues"] != null) ViewData["tb_displayRowsWithZeroValues"] = State["tb_displayRowsWithZeroValues"].Contains(bool.TrueString);
            else
                ViewData["tb_displayRowsWithZeroValues"] = false;



            // Overwrites the StateId read at the start of the method with the table state's id.
            // The name lookup below also uses that id.
            ViewData["StateId"] = TableState.StateId;
            ViewData["CanSaveFromPopup"] = ((!editFilterAvailable || (editFilterAvailable && Principal.IsInRole("editfilters")))
                && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId.GetValueOrDefault(0)));
            }
        }

        /// <summary>
        /// Renders the columns form. State, custom settings, columns and paging are set up in that
        /// order. InitAdditionalColumnsData runs last because it replaces State with the saved
        /// filter's state to supply the form values.
        /// </summary>
        public override void LoadColumns()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = ColumnsTemplatePath;
                }
                LayoutPath = "none";

                InitState();
                CustomInit(dc);
                CreateColumns(dc);
                InitColumns();
                InitPaging();
                InitAdditionalColumnsData();
                RenderView();
            }
        }

        /// <summary>
        /// Puts the group, period and date values into ViewData before the base class renders the
        /// column editor.
        /// </summary>
        public override void EditColumns()
        {
            InitAdditionalColumnsData();

            base.EditColumns();
        }

        /// <summary>
        /// Loads State through the base class and then rolls saved dates forward when fromtoday is
        /// on. ProcessTable, LoadFilter and LoadColumns each call this before any dates are read.
        /// </summary>
        protected override void InitState(string[] excludeList = null)
        {
            base.InitState();

            // With "from today" on, saved end and report-start dates move to today on every load.
            // Only keys already present are updated, and none are added.
            if (State["tb_fromtoday"] != null && State["tb_fromtoday"].Contains(bool.TrueString))
            {
                if (State["tb_enddate"] != null)
                {
                    State["tb_enddate"] = FormatHelper.ToDateString(DateTime.Now);
                }
                if (State["tb_startreportdate"] != null)
                {
                    State["tb_startreportdate"] = FormatHelper.ToDateString(DateTime.Now);
                }
            }
        }
    }
}
