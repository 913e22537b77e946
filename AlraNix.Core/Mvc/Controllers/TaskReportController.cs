/*
 * Serves the task report: it configures the report's views, scripts and services, builds its
 * column set, and filters the task query that feeds it. CreateColumns first loads group column
 * definitions from an XML file into _groupColumns and ViewData. It then adds one column for each
 * user field and each task type field, and folds same-named task type fields into one merged
 * column. CustomFilter reads _groupColumns and the saved state to pick the grouping column. It
 * returns no rows until a filter is applied or the columns change. ConvertQueryToResult hands the
 * whole query to the group-based conversion as a single group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Xml;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.TaskGroupReport;
using AlraNix.Domain;
using AlraNix.Security;
using NPOI.XSSF.Streaming.Values;
using NLog;
using AutoMapper;
using AlraNix.Helpers;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Domain.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Mvc.Controllers {
    [AllowedRole(new[] { "viewreports" })]
    internal partial class TaskReportController : ReportController<AlraNixDataContext, Task> {
        // Static, yet reassigned by every constructor call.
        private static Logger logger;
        private Int32[] _groupedTasksIds;
        private Int32[] _taskIds;
        private Boolean _useExecutorsFromExpenses;
        private GroupColumn _groupColumn;
        private List<GroupColumn> _groupColumns;

        private List<GroupResult> _fullGroups;
        private IEnumerable<Task> _fullQuery;

        private IEnumerable<TaskType> TaskTypes { get; set; }
        private IEnumerable<UserField> UserFields { get; set; }
        private IEnumerable<Status> _statuses;

        public int cr;

        protected IEnumerable<TaskTypeComboBox> TaskTypeComboBoxes { get; set; }

        protected sealed override String GetReportName() {
            return "Task Report";
        }

        protected ISettingsService SettingsService { get; set; }
        protected ITaskService TaskService { get; set; }
        protected ITaskFileService TaskFileService { get; set; }
        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        public List<Int32> HeaderRowIds = new List<Int32>();
        public List<Int32> GroupResultIds = new List<Int32>();
        public List<GroupRow> Groups = new List<GroupRow>();
        public List<TaskExpense> TaskExpenses = new List<TaskExpense>();


        // The services are created directly, and TaskService receives the other three plus the
        // IMapper from the application service provider.
        public TaskReportController() : base() {
            logger = NLog.LogManager.GetCurrentClassLogger();
            TablePartialTemplatePath = "~/views/taskreport/_table.haml";
            FilterTemplatePath = "~/views/taskreport/filter.haml";
            ConfiguratorPath = "~/xml/reports/taskreport.xml";
            RegisterScript("reports/taskreport.js", "hiddenfilter.js");
            RegisterStylesheet("hiddenfilter.css");

            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<IMapper>());
            // Read from the database once for each controller instance.
            _useExecutorsFromExpenses = SettingsService.GetFromDatabase<Boolean>("UseExecutorsFromExpensesInReport");
        }

        // Materializes the whole query as one GroupResult and passes it to the overload that takes
        // groups. It then flattens the items back into one sequence cast to TaskDetails.
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Task> query) {
            return ConvertQueryToResult(new[] { new GroupResult { Items = query.ToList() } }).SelectMany(g => g.Items.Cast<TaskDetails>()).AsQueryable();
        }

        protected override void CreateColumns(AlraNixDataContext dc) {
            ViewData["HasCustomColumns"] = true;
            InitGroupConfigurator();
            CreateColumnsFromXml();
            var customColumnsList = new Dictionary<String, List<Column>>();
            // Copied before any custom columns are added, so DefaultColumns holds only the columns
            // created from XML.
            var defaultColumns = new List<Column>(Columns);

            ViewData["DefaultColumns"] = defaultColumns;

            var userFieldsName = ResourceHelper.GeneralResource("Menu.AdditionalUserFields");
            var mergedColumns = new Dictionary<String, List<Column>>();
            var types = TaskTypes;
            // Every user field goes under the single category named by the AdditionalUserFields
            // resource, with an id of the form userfield{Id}.
            foreach (var field in UserFields) {
                var column = new Column(String.Format("userfield{0}", field.Id), field.Name);
                // Only Bool, Numeric and Date set an Excel type, and Date also widens the column.
                // Other field types keep the column's defaults.
                switch ((FieldType)field.FieldTypeId) {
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

                // Clearing SortAlias makes element-group columns unsortable.
                if (field.FieldTypeId == (int)FieldType.ElementGroup) {
                    column.SortAlias = null;
                }

                Columns.Add(column);

                if (customColumnsList.ContainsKey(userFieldsName)) {
                    customColumnsList[userFieldsName].Add(column);
                }
                else {
                    customColumnsList.Add(userFieldsName, new List<Column> {
                        column
                    });
                }
            }

            // Task type fields are keyed by field name in mergedColumns and by task type name in
            // customColumnsList.
            foreach (var type in types) {
                foreach (var field in type.TaskTypeFields) {
                    var column = new Column(String.Format("field{0}", field.Id), field.Name);
                    switch ((FieldType)field.FieldTypeId) {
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

                    if (field.FieldTypeId == (int)FieldType.ElementGroup) {
                        column.SortAlias = null;
                    }

                    // Example: if two task types each define a field named "Deadline", with ids 5
                    // and 9, then mergedColumns["Deadline"] holds the columns field5 and field9.
                    if (mergedColumns.ContainsKey(field.Name)) {
                        mergedColumns[field.Name].Add(column);
                    }
                    else {
                        mergedColumns.Add(field.Name, new List<Column> {
                            column
                        });
                    }

                    if (customColumnsList.ContainsKey(field.TaskType.Name)) {
                        customColumnsList[field.TaskType.Name].Add(column);
                    }
                    else {
                        customColumnsList.Add(field.TaskType.Name, new List<Column> {
                            column
                        });
                    }
                }
            }

            // A name shared by more than one field adds a single unsortable column with the id
            // _merged_column['Deadline'], and the per-type columns are left out of Columns. A name
            // with one field adds that field's own column.
            foreach (var item in mergedColumns) {
                var cols = item.Value;
                if (cols.Count > 1) {
                    var newCol = new Column(String.Format("_merged_column['{0}']", item.Key), item.Key) { SortAlias = null };
                    Columns.Add(newCol);
                    // The merged column gets an Excel type only when all its source columns agree;
                    // for example, two "datetime" columns yield "datetime". A mix leaves it unset,
                    // and an unset value counts as a distinct value here.
                    var type = cols.Select(x => x.ExcelDataType).Distinct().ToList();
                    if (type.Count == 1) {
                        newCol.ExcelDataType = type[0];
                    }
                }
                else Columns.Add(cols[0]);
            }

            // Repoints the per-category entries at the merged column id when their title names a
            // merged group. Ids containing "userfield" are skipped, so a user field keeps its own
            // id even when it shares a name with merged task fields.
            foreach (var pair in customColumnsList) {
                foreach (var column in pair.Value) {
                    column.Id = mergedColumns.ContainsKey(column.Title) && mergedColumns[column.Title].Count() > 1 && !column.Id.Contains("userfield")
                        ? String.Format("_merged_column['{0}']", column.Title)
                        : column.Id;
                }
            }
            ViewData["CustomColumnsList"] = customColumnsList;
        }

        // If the file is absent, _groupColumns is never assigned and no group data reaches
        // ViewData.
        private void InitGroupConfigurator() {
            var document = new XmlDocument();
            if (File.Exists(MapPath("~/xml/reports/groupcolumns.xml"))) {
                document.Load(MapPath("~/xml/reports/groupcolumns.xml"));
                CreateGroupColumnsFromXml(document);
            }
        }

        // Any failure is added to ViewData.Exceptions rather than thrown, so _groupColumns may be
        // left holding only the groups read before the error.
        private void CreateGroupColumnsFromXml(XmlDocument configurator) {
            try {
                _groupColumns = new List<GroupColumn>();

                var columns = configurator.SelectSingleNode("/configurator").SelectNodes("group");
                foreach (XmlElement columnNode in columns) {
                    var column = new GroupColumn();
                    column.InitFromXml(columnNode);
                    _groupColumns.Add(column);
                }
                ViewData["GroupColumns"] = _groupColumns;
                ViewData["selectedGC"] = State["tb_group_field"];
                ViewData["selectedDateGroup"] = State["tb_date_group"];
                // Collects every state key starting with tb_gr_, together with its value.
                ViewData["summaryGroupCollection"] = State.Keys.Cast<String>().Where(key => key.StartsWith("tb_gr_")).ToDictionary(key => key, key => State[key]);
            }
            catch (Exception e) {
                ViewData.Exceptions.Add(e);
            }
        }

        protected override void CustomInit(AlraNixDataContext dc) {
            // Whether the cookie exists is passed as a flag, and a missing cookie passes an empty
            // string as the setting.
            var clientSideFilterSettings = Request.Cookies["tb_taskfiltersetting"];
            AlraNix.Domain.Models.Filter.SetCurrentSetting(dc, ViewData, clientSideFilterSettings != null, clientSideFilterSettings ?? string.Empty, Identity.Id, true);
        }

        protected override IQueryable<Task> CustomFilter(AlraNixDataContext dc, IQueryable<Task> query) {
            // Without an applied filter or a column change, the query is turned into one that
            // matches nothing, so no rows load.
            if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged")) {
                if (Principal.IsInRole("browsedatawithrightsinreports")) {
                    query = TaskService.FilterTasksByUser(dc, query, Identity);
                }

                var groupField = State["tb_group_field"];
                if (groupField != null) {
                    // SingleOrDefault yields null when no group column has this id and throws when
                    // two share it.
                    _groupColumn = _groupColumns.SingleOrDefault(gc => gc.Id == groupField);
                }

                // Tasks of archived services are excluded unless an active filter condition
                // targets Service.Path.
                if (!Filter.Conditions.Any(c => c.Active && c.Column == "Service.Path")) {
                    return query.Where(q => !q.Service.IsArchive);
                }
                else {
                    return query;
                }
            }
            else {
                return query.Where(q => false);
            }
        }
    }
}
