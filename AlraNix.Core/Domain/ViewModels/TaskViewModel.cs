/*
 * Gathers a task's stored fields together with the lookups, permissions, files and settings a task
 * page needs, and renders additional field values as display strings. The constructor fills most
 * collections with empty instances and copies the static Task.IsBetaTfv flag. That flag then
 * decides whether GetAttribute reads from TaskFieldValues or from the Data XML. Executors and
 * Observers are computed by intersecting the possible-user lists with the id arrays. GetAttribute
 * looks the field up in TaskType when none is passed, so TaskType must be loaded for that call.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels
{
    public class TaskViewModel : ITaskViewModel, ITask, ITaskCalculateFields, ITaskCacheFields
    {
        /// <summary>
        /// Shared culture for numeric output in GetAttribute, so rendered numbers use a dot as the
        /// decimal separator whatever the request culture.
        /// </summary>
        private static readonly CultureInfo staticCulture_enUS = new CultureInfo("en-US");

        private string _description;
        private string _name;
        /// <summary>
        /// Created once in the constructor and exposed through the getter-only Warnings property.
        /// Callers can add entries but cannot replace the list.
        /// </summary>
        private readonly IList<string> _warnings;

        /// <summary>
        /// Copied once from the static Task.IsBetaTfv during construction. Later changes to the
        /// static value do not affect instances already built.
        /// </summary>
        private bool IsBetaTfv { get; set; }

        /// <summary>
        /// Collections and arrays start empty so views can enumerate them without null checks.
        /// ExecutorIds, ObserverIds, AssetIds, TaskTypeFields and TaskFieldValues are not set here
        /// and stay null until assigned.
        /// </summary>
        public TaskViewModel()
        {
            CategoryIds = new int[0];
            Evaluation = new Evaluation[0];
            RequiredTypeFields = new List<TaskTypeFieldRequiredForStatusMatrix>();
            RequiredMainFields = new List<MainFieldRequiredForStatusMatrix>();
            Categories = new Category[0];
            ArchiveCategoryIds = new int[0];
            ImportMails = new List<ImportMailView>();
            TaskFiles = new List<TaskFileView>();
            TaskTypeFieldFiles = new List<TaskFileView>();
            // The short lifetime view gets an empty TaskLifetimes list right away, so readers find
            // a list even before any lifetime entries are loaded.
            TaskLifetimeView = new TaskLifetimeShortView { TaskLifetimes = new List<TaskLifetimeView>() };
            TaskLifetimeViewFull = new TaskLifeTimeViewModel();
            TaskTree = new List<TaskTreeView>();
            Assets = new List<TaskAssetView>();
            TaskExpenses = new List<TaskExpenseView>();
            TaskTypeComboBoxes = new List<TaskTypeComboBox>();
            ExpensesExecutors = new List<ExpensesExecutorView>();
            Permissions = new string[0];
            CoordinatorIds = new int[0];
            PossibleExecutors = new UserView[0];
            PossibleObservers = new UserView[0];
            Coordinators = new UserView[0];
            Priorities = new PriorityView[0];
            Focus = string.Empty;
            _warnings = new List<string>();
            TaskMainFieldsPermissions = new List<TaskMainFieldsPermissionView>();
            TaskCoordinatorStatuses = new Dictionary<UserView, TaskCoordinatorStatus>();
            ServiceLinkList = new List<ServiceView>();
            IsBetaTfv = Task.IsBetaTfv;
        }

        public int StatusIdBeforeError { get; set; }

        #region Model
        public int? ReactionTimeFact { get; set; }
        public int? ResolutionTime { get; set; }
        public int? ResolutionTimeFact { get; set; }
        public User Creator { get; set; }
        public XElement Data { get; set; }
        public int Id { get; set; }
        public string Path { get; set; }

        public string Name
        {
            get
            {
                // Null, empty and whitespace-only names come back exactly as stored. Any other
                // text is re-encoded on every read, so the setter keeps the raw text.
                if (string.IsNullOrWhiteSpace(_name))
                    return _name;
                // Decoding before encoding keeps already-encoded text from being encoded twice;
                // for example "&amp;" stays "&amp;" instead of becoming "&amp;amp;".
                return WebUtility.HtmlEncode(
                    WebUtility.HtmlDecode(_name)
                );
            }
            set { _name = value; }
        }

        public string Description
        {
            get
            {
                // Same rule as Name. Blank text passes through unchanged; other text is decoded
                // and then encoded, so a stored "<b>" comes back as "&lt;b&gt;".
                if (string.IsNullOrWhiteSpace(_description))
                    return _description;
                return WebUtility.HtmlEncode(
                    WebUtility.HtmlDecode(_description)
                );
            }
            set
            {
                _description = value;
            }
        }
        public int CreatorId { get; set; }
        public int PriorityId { get; set; }
        public int StatusId { get; set; }
        public int ServiceId { get; set; }
        public int? ParentId { get; set; }
        public int? ChildId { get; set; }
        public DateTime? Deadline { get; set; }
        public double? ResolutionTimeLeft { get; set; }
        public decimal? Hours { get; set; }
        public decimal? Price { get; set; }
        public int? CompletionStatus { get; set; }
        public DateTime? ReactionDate { get; set; }
        public int TypeId { get; set; }
        public int? EvaluationId { get; set; }
        public bool MassIncidents { get; set; }
        public DateTime? ReactionDateFact { get; set; }
        public DateTime? ResolutionDateFact { get; set; }
        public int? ExecutorGroupId { get; set; }
        public string CreatorIP { get; set; }
        public DateTime? Closed { get; set; }
        public string Comment { get; set; }
        public bool? Escalated { get; set; }
        public User Editor { get; set; }
        public DateTime? Changed { get; set; }
        public bool? ResolutionOverdue { get; set; }
        public bool? ReactionOverdue { get; set; }
        public int RootId { get; set; }
        public int? EditorId { get; set; }
        public DateTime Created { get; set; }
        #endregion
        #region ProjectModel
        public TaskType TaskType { get; set; }
        public IEnumerable<TaskAssetView> Assets { get; set; }
        public int[] AssetIds { get; set; }
        public bool HasAssets { get; set; }
        public IEnumerable<Category> Categories { get; set; }
        public int[] ArchiveCategoryIds { get; set; }
        public int[] CategoryIds { get; set; }
        public bool HasCategories { get; set; }
        public DateTime ChildsLatestDeadline { get; set; }
        public IDictionary<UserView, TaskCoordinatorStatus> TaskCoordinatorStatuses { get; set; }
        public int[] CoordinatorIds { get; set; }
        public string CurrentUserCompanyPath { get; set; }
        public Evaluation[] Evaluation { get; set; }

        public string EvaluationName
        {
            get
            {
                // Returns the Name of the first entry whose Id equals EvaluationId. Returns null
                // when Evaluation is null or when no entry matches.
                return Evaluation?
                    .Where(x => x.Id == EvaluationId)
                    .Select(x => x.Name)
                    .FirstOrDefault();
            }
        }

        public int[] ExecutorIds { get; set; }

        public IEnumerable<UserView> Executors
        {
            get
            {
                // Returns only users that are in PossibleExecutors and whose Id is in ExecutorIds,
                // sorted by Name, as a new list on each read. Ids with no matching possible user
                // are dropped; for example, ids {3, 9} with possible users 3 and 5 give just user
                // 3.
                if (PossibleExecutors != null && ExecutorIds != null)
                {
                    return PossibleExecutors.Where(u => ExecutorIds.Contains(u.Id))
                        .OrderBy(u => u.Name).ToList();
                }

                // Returns null rather than empty when either source is missing. The constructor
                // sets PossibleExecutors but not ExecutorIds, so a fresh instance returns null
                // here.
                return null;
            }
        }

        public IEnumerable<UserView> PossibleExecutors { get; set; }
        public bool FewExecutors { get; set; }
        public IEnumerable<UserView> Coordinators { get; set; }
        public string Focus { get; set; }
        public IList<ImportMailView> ImportMails { get; set; }
        public bool IsConcurrence { get; set; }
        public bool IsReminderCreated { get; set; }
        public bool IsCoordinator { get; set; }
        public bool IsExecutor { get; set; }
        public bool IsObserver { get; set; }
        public int? NextTaskId { get; set; }
        public bool IsCoordinatedByCurrentUser { get; set; }
        public bool NotParentAutoDeadline { get; set; }
        public DateTime ParentsEarliestDeadline { get; set; }
        public int[] ObserverIds { get; set; }

        public IEnumerable<UserView> Observers
        {
            get
            {
                // Same intersection as Executors, built from PossibleObservers and ObserverIds. A
                // fresh instance also returns null, because ObserverIds starts unset.
                if (PossibleObservers != null && ObserverIds != null)
                {
                    return PossibleObservers.Where(u => ObserverIds.Contains(u.Id))
                        .OrderBy(u => u.Name).ToList();
                }

                return null;
            }
        }

        public IEnumerable<UserView> PossibleObservers { get; set; }
        public string[] Permissions { get; set; }
        public bool HasExecutorGroups { get; set; }
        public IEnumerable<PriorityView> Priorities { get; set; }
        public Priority Priority { get; set; }
        public int? PriviouseTaskId { get; set; }
        public bool ReadOnly { get; set; }
        public bool CanEdit { get; set; }
        public string RecommendedAction { get; set; }
        public RedirectResult RedirectResult { get; set; }
        public string SavedChangedFields { get; set; }
        public Service Service { get; set; }
        public string ServiceBreadCrumbs { get; set; }
        public List<ServiceView> ServiceLinkList { get; set; }
        public string ServiceFullName { get; set; }
        public ServiceLevel ServiceLevel { get; set; }
        public Role ServiceRole { get; set; }
        public string StatusChangedMessage { get; set; }

        public IEnumerable<StatusView> Statuses { get; set; }

        public Status Status { get; set; }
        public bool ServiceChanged { get; set; }
        public bool TaskTypeChanged { get; set; }
        public bool DeadlineChanged { get; set; }
        public TaskViewConfiguration TaskConfigutation { get; set; }
        public ExecutorGroup TaskExecutorGroup { get; set; }
        public IEnumerable<ExpensesExecutorView> ExpensesExecutors { get; set; }
        public IList<TaskExpenseView> TaskExpenses { get; set; }
        public IList<TaskFileView> TaskFiles { get; set; }
        public ITaskLifetimeViewModel TaskLifetimeView { get; set; }
        public TaskLifeTimeViewModel TaskLifetimeViewFull { get; set; }
        public TaskRepeatRule TaskRepeatRule { get; set; }
        public int? TaskRepeatRuleId { get; set; }
        public TaskRights TaskRights { get; set; }
        public IList<TaskTreeView> TaskTree { get; set; }
        public IEnumerable<TaskTypeComboBox> TaskTypeComboBoxes { get; set; }
        public IList<TaskFileView> TaskTypeFieldFiles { get; set; }
        public List<TaskTypeField> TaskTypeFields { get; set; }
        public EntityFormAttributeGroup TaskTypeFieldGroups { get; set; }
        public string TimeZoneId { get; set; }
        public ViewResult ViewResult { get; set; }
        public Workflow Workflow { get; set; }
        public string CurrentComment { get; set; }
        public object CustomModel { get; set; }
        public int? CoordinationListId { get; set; }
        public TaskTypeCommonSettigs TypeSettingsValues { get; set; }
        public IList<TaskMainFieldsPermissionView> TaskMainFieldsPermissions { get; set; }
        public bool ShowSiblingsTask { get; set; }
        public List<TaskTypeFieldRequiredForStatusMatrix> RequiredTypeFields { get; set; }
        public List<MainFieldRequiredForStatusMatrix> RequiredMainFields { get; set; }
        public IList<string> Warnings { get => _warnings; }

        public IEnumerable<UserView> ClientUsers { get; set; }

        /// <summary>
        /// Renders the value of additional field id as a string. A passed field skips the lookup.
        /// File fields become an HTML list of links, and other fields are read from storage chosen
        /// by IsBetaTfv. localTimeZone only affects Date fields, and isFieldReadonly only removes
        /// the delete links.
        /// </summary>
        public string GetAttribute(int id, TaskTypeField field = null, string localTimeZone = null, bool isFieldReadonly=false)
        {
            if (field == null)
            {
                // SingleOrDefault throws if TaskType.TaskTypeFields holds two fields with this id,
                // so field ids must be unique within the type.
                field = TaskType.TaskTypeFields.SingleOrDefault(f => f.Id == id);
            }

            if (field == null)
            {
                // An unknown field id renders as an empty string rather than failing.
                return string.Empty;
            }

            if (field.FieldTypeId == (int) FieldType.File)
            {
                // Files are selected by the id argument, and files flagged IsDeleted are skipped.
                IEnumerable<TaskFileView> files = TaskTypeFieldFiles.Where(f => (f.FieldId == id) && !f.IsDeleted);
                var value = new StringBuilder();
                // The wrapper is written even when no file matches, so a field with no files
                // renders as an empty ul element, not as an empty string.
                value.Append("<ul class=\"items\">");
                foreach (var file in files)
                {
                    var strings = string.Empty;
                    // Lower-casing makes the extension test case-insensitive, so "Scan.PDF"
                    // matches ".pdf".
                    var fileName = file.Name.ToLower();
                    // The name is encoded once and reused for both the link text and the
                    // data-title attribute.
                    var encodedFileName = WebUtility.HtmlEncode(file.Name);
                    if (fileName.EndsWith(".jpg") || fileName.EndsWith(".gif") || fileName.EndsWith(".png") ||
                        fileName.EndsWith(".bmp") || fileName.EndsWith(".jpeg") || fileName.EndsWith(".ico") ||
                        fileName.EndsWith(".pdf"))
                    {
                        // Images and PDFs of one field share the same data-lightbox value, the
                        // field id. Other files get no extra attributes.
                        strings = $"data-lightbox = \"{field.Id}\" data-title = \"{encodedFileName}\"";
                    }

                    // The delete link calls the client-side block registered as 'field{id}' with
                    // this file's id. Read-only fields get no link.
                    string removeTemplate = !isFieldReadonly
                        ? $"<a class=\"noul\" href=\"#\" onclick=\"GLOBAL_taskFormHubObserver.getBlocks()['field{id}'].removeAdditionalFile({file.Id}); return false;\"><img src = \"img/trash.gif\" title=\"{ResourceHelper.GeneralResource("Common.Delete")}\" /></a>"
                        : string.Empty;

                    // Slots: {0} is the file id, used in the element id, the fileid attribute and
                    // the link; {1} is the encoded name; {2} is the field id; {3} is the lightbox
                    // attributes; {4} is the delete link. For example, file 42 gives
                    // id="filefield42" and href="task/viewfile/42".
                    value.AppendFormat("<li class=\"file\" id=\"filefield{0}\"><a class=\"noul\" fileid=\"{0}\" fieldid=\"{2}\" {3} href=\"task/viewfile/{0}\">{1}</a>{4}</li>",
                        file.Id, encodedFileName, field.Id, strings, removeTemplate);
                }

                value.Append("</ul>");
                return value.ToString();
            }
            else
            {
                // When IsBetaTfv is set, values come from the typed rows in TaskFieldValues.
                // Otherwise they come from the field elements of the Data XML.
                if (IsBetaTfv)
                {
                    // Only the first row for the field is used. A field with no row renders as an
                    // empty string.
                    var taskFieldValueView = TaskFieldValues.FirstOrDefault(p => p.FieldId == id);
                    if (taskFieldValueView == null)
                        return "";

                    switch (field.FieldType)
                    {
                        // These types return Value exactly as stored, which can be null. The other
                        // cases fall back to an empty string.
                        case FieldType.String:
                        case FieldType.File:
                        case FieldType.Text:
                            return taskFieldValueView.Value;
                        // Numbers are written with at most five decimals, no group separator and a
                        // dot. For example, 1234.5 gives "1234.5", 2.000004 gives "2", and null
                        // gives an empty string.
                        case FieldType.Numeric:
                            return taskFieldValueView.NumericValue?.ToString("0.#####", staticCulture_enUS) ?? string.Empty;
                        // A typed DateValue takes precedence. When it is missing, a string in
                        // Value that DateTime.TryParse accepts under the current culture is used
                        // instead.
                        case FieldType.Date:
                            var stringDate = taskFieldValueView.DateValue?.ToDateString() ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(stringDate) &&
                                !string.IsNullOrWhiteSpace(taskFieldValueView.Value) &&
                                DateTime.TryParse(taskFieldValueView.Value, out var date))
                            {
                                stringDate = date.ToDateString();
                            }

                            // Time zone conversion is applied to the formatted string, and only
                            // when a zone is given.
                            if (!string.IsNullOrEmpty(localTimeZone))
                            {
                                return stringDate.ToUserTimeZone(localTimeZone);
                            }

                            return stringDate;
                        // Only true shows the localized Common.Yes text. False and null both
                        // render as empty.
                        case FieldType.Bool:
                            return taskFieldValueView.BitValue.HasValue && taskFieldValueView.BitValue.Value
                                ? ResourceHelper.GeneralResource("Common.Yes")
                                : string.Empty;
                        // Renders the chosen option id, not its label; for example, option 12
                        // becomes "12".
                        case FieldType.Select:
                            return taskFieldValueView.ComboboxId?.ToString() ?? string.Empty;
                        // Any other type falls back to the raw Value, or to an empty string when
                        // Value is null.
                        default:
                            return taskFieldValueView.Value ?? string.Empty;
                    }
                }
                else
                {
                    // Without a Data document, every field renders as empty.
                    if (Data == null)
                        return "";

                    // Takes the first direct child element named field whose id attribute equals
                    // id written in invariant culture. Elements without an id attribute are
                    // skipped.
                    var fieldValue = Data.Elements("field")
                        .FirstOrDefault(f => f.Attribute("id") != null && f.Attribute("id").Value == id.ToString(CultureInfo.InvariantCulture));
                        if (fieldValue != null)
                        {
                            // Returns the element text. Date fields go through ToUserTimeZone only
                            // when localTimeZone is given; all other values are returned
                            // unchanged.
                            return (field.FieldType == FieldType.Date && !string.IsNullOrEmpty(localTimeZone) ? fieldValue.Value.ToUserTimeZone(localTimeZone) : fieldValue.Value);
                        }

                    return "";
                }
            }
        }
        #endregion
        public int? ReactionTime { get; set; }
        public string CategoriesCache { get; set; }
        public string AssetsCache { get; set; }
        public string FilesCache { get; set; }
        public string ExecutorsCache { get; set; }
        public string ParticipantsCache { get; set; }
        public TaskComplexOrderViewModel TaskComplexOrderData { get; set; }
        public int? CopyTaskId { get; set; }
        public IList<TaskFieldValueView> TaskFieldValues { get; set; }
        public int Version { get; set; }
        public int? IssuerId { get; set; }
        public User Issuer { get; set; }
        public string TaskToken { get; set; }
        public UsersMetadata ExecutorsMetadata { get; set; }
        public UsersMetadata ObserversMetadata { get; set; }
        public Tuple<int?, ExecutorGroup> ExecutorGroupMetadata { get; set; }
        public int identityId { get; set; }
        public bool IsCreator { get; set; }
    }
}
