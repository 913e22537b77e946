/*
 * Builds the data for a new-task form in a given service, optionally for a given task type. Get
 * asks the domain task service for a prefilled task view model and turns any error view or
 * redirect it reports into an exception. Otherwise it flattens the view model into a NewTaskView,
 * copies that into a dynamic object, and adds one value per custom field parsed from the task's
 * XML data. It wraps the result in a TaskFormView. The comma-separated include argument chooses
 * which extra sections are attached: rights, type settings, type with fields, users, priority,
 * status and service.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Threading.Tasks;
using ServiceView = AlraNix.API.Domain.Models.Views.ServiceView;
using TaskTypeFieldView = AlraNix.API.Domain.Models.Views.TaskTypeFieldView;
using TaskTypeView = AlraNix.API.Domain.Models.Views.TaskTypeView;

namespace AlraNix.API.Domain.Services
{

    public class NewTaskService : BaseService, INewTaskService
    {
        /// <summary>
        /// Builds the prefilled task view model that every part of the returned form is derived
        /// from.
        /// </summary>
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;
        /// <summary>
        /// Used only to convert the combo-box records of task-type fields into their view form.
        /// </summary>
        private readonly ITaskTypeService _taskTypeService;


        public NewTaskService(AlraNix.Domain.Services.ITaskService alraNixTaskService, ITaskTypeService taskTypeService)
        {
            _alraNixTaskService = alraNixTaskService;
            _taskTypeService = taskTypeService;
        }

        /// <summary>
        /// Every failure to build the form surfaces as a plain Exception with a user-facing
        /// message, not as a null result. Sections not named in include stay unset on the returned
        /// TaskFormView.
        /// </summary>
        public async Task<TaskFormView> Get(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, int serviceid, int tasktypeid = -1, string include = null)
        {
            string baseUrl = ApiUrlHelper.GetBaseUrl();
            string statusesImageFolder = ApiUrlHelper.GetStatusesImageFolderUrl(baseUrl);
            string prioritiesImageFolder = ApiUrlHelper.GetPrioritiesImageFolderUrl(baseUrl);
            IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
            AlraNix.Domain.Models.Task task = new AlraNix.Domain.Models.Task();
            TaskSubmitModel model = new TaskSubmitModel { ServiceId = serviceid };
            // The type id is set only when it is positive. The default of -1, or zero, leaves it
            // unset on the submit model.
            if (tasktypeid > 0)
            {
                model.TypeId = tasktypeid;
            }
            // A freshly constructed, empty Task entity is passed with the submit model carrying
            // only the service and optional type. The remaining arguments are literal values
            // passed through unchanged.
            ITaskViewModel data = await _alraNixTaskService.GetTaskViewModelAsync(dc, task, null, model, principal, false, 5, 5);
            // A ViewResult carrying an Info code means the form could not be built. Every branch
            // of the switch throws, so Get never returns in that case.
            if (data.ViewResult != null && !string.IsNullOrEmpty(data.ViewResult.Info))
            {
                // AnonymousObjectToHtmlAttributes turns the public properties of the result's
                // model into a dictionary, from which Message is read. The message is an empty
                // string when no such property exists.
                var message = Microsoft.AspNetCore.Mvc.ViewFeatures.HtmlHelper.AnonymousObjectToHtmlAttributes(data.ViewResult.Model).ContainsKey("Message") ? (Microsoft.AspNetCore.Mvc.ViewFeatures.HtmlHelper.AnonymousObjectToHtmlAttributes(data.ViewResult.Model)["Message"]).ToString() : string.Empty;
                switch (data.ViewResult.Info)
                {

                    case "accessdeniednopermissioncreatetask":
                        throw new Exception("У вас нет права создавать заявки.");
                    case "noagreement":
                        throw new Exception(message);
                    case "accessdeniednoroleinworkflow":
                        throw new Exception(message);
                    case "nodefaultstatus":
                        throw new Exception(message);
                    case "nostatus":
                        throw new Exception(message);
                    // Unknown codes use the message when there is one, otherwise the raw Info code
                    // itself becomes the exception text.
                    default:
                        throw new Exception(!string.IsNullOrEmpty(message) ? message : data.ViewResult.Info);
                }
            }
            // Any non-empty redirect Info also aborts with an exception; the two known codes get
            // fixed texts.
            if (data.RedirectResult != null && !string.IsNullOrEmpty(data.RedirectResult.Info))
            {
                switch (data.RedirectResult.Info)
                {
                    case "selectservice":
                        throw new Exception("У вас нет права работать с выбранным сервисом.");
                    case "selectcoordinators":
                        throw new Exception("Заглушка. Карточка на согласование заявки.");
                    default:
                        throw new Exception(data.RedirectResult.Info);
                }
            }

            // Merges both rule lists into the comma-separated FieryFields string. Both rule
            // strings must be non-null, since Split is called on them directly. Example:
            // "Service,TaskType,User" and "AssetType,,Priority" split to six items. Filtering
            // drops Service, TaskType and the empty item, leaving User, AssetType and Priority.
            // Renaming maps them to Creator, Asset and Priority. Distinct and the union with
            // Priority give "Creator,Asset,Priority", so Priority is present whatever the rules
            // say.
            string fieryFields = string.Join(",", (data.TaskConfigutation.WorkflowDefinitionRule.Split(',').ToArray().Concat(data.TaskConfigutation.ServiceLevelDefinitionRule.Split(',').ToArray()).Where(x => !string.IsNullOrEmpty(x) && !new[] { "Service", "TaskType", "Company" }.Contains(x)).Select(x => x == "AssetType" ? "Asset" : x == "User" ? "Creator" : x)).Distinct().Union(new[] { "Priority" }));
            // Name and Description take the rights' configured default value when one exists,
            // overriding the model's own values. Priority, Service, Status, Workflow, ServiceRole,
            // Creator and TaskRights are dereferenced without checks, so the view model must
            // supply them all.
            NewTaskView taskView = new NewTaskView
            {
                FieryFields = fieryFields,
                Data = data.Data != null ? data.Data.ToString() : null,
                Deadline = data.Deadline,
                Description = data.TaskRights.Description.HasDefaultValue ? data.TaskRights.Description.DefaultValue : data.Description,
                ExecutorGroup = data.TaskExecutorGroup != null ? data.TaskExecutorGroup.Name : null,
                ExecutorGroupId = data.ExecutorGroupId,
                ExecutorIds = data.ExecutorIds != null && data.ExecutorIds.Length > 0 ? string.Join(",", data.ExecutorIds) : null,
                Executors = data.Executors != null && data.Executors.Any() ? string.Join(",", data.Executors.Select(x => x.Name)) : null,
                Name = data.TaskRights.Name.HasDefaultValue ? data.TaskRights.Name.DefaultValue : data.Name,
                ObserverIds = data.ObserverIds != null && data.ObserverIds.Length > 0 ? string.Join(",", data.ObserverIds) : null,
                Observers = data.Observers != null && data.Observers.Any() ? string.Join(",", data.Observers.Select(x => x.Name)) : null,
                ParentId = data.ParentId,
                PriorityDescription = data.Priority.Description,
                PriorityId = data.PriorityId,
                PriorityName = data.Priority.Name,
                ReactionDate = data.ReactionDate,
                ServiceCode = data.Service.Code,
                ServiceDescription = data.Service.Description,
                ServiceId = data.ServiceId,
                ServiceName = data.Service.Name,
                ServiceStage = null,
                ServiceStageId = null,
                StatusDescription = data.Status.Description,
                StatusId = data.StatusId,
                StatusName = data.Status.Name,
                Type = data.TaskType != null ? data.TaskType.Name : null,
                TypeId = data.TypeId,
                WorkflowId = data.Workflow.Id,
                IsClient = !data.ServiceRole.IsExecutor,
                CreatorId = data.Creator.Id,
                Creator = data.Creator.Name
            };
            // Ids are joined with ", " but names with "||". Categories must be non-null whenever
            // ids are present.
            if (data.CategoryIds != null && data.CategoryIds.Length > 0)
            {
                taskView.CategoryIds = string.Join(", ", data.CategoryIds);
                taskView.Categories = string.Join("||", data.Categories.Select(x => x.Name).ToArray());
            }

            List<string> includeItems = new List<string>();
            if (include != null)
            {
                // Include items are upper-cased, stripped of spaces and split on commas, so
                // "priority, Service" yields PRIORITY and SERVICE. The checks below match whole
                // items, so TASKTYPE does not also switch on TASKTYPESETTINGS.
                includeItems = include.ToUpper().Replace(" ", "").Split(',').ToList();
            }
            bool priority = includeItems.Contains("PRIORITY");
            bool service = includeItems.Contains("SERVICE");
            bool status = includeItems.Contains("STATUS");
            bool user = includeItems.Contains("USER");
            bool userTaskRights = includeItems.Contains("USERTASKRIGHTS");
            bool typeSettings = includeItems.Contains("TASKTYPESETTINGS");
            bool taskType = includeItems.Contains("TASKTYPE");

            // Copies every NewTaskView property except Data into the expando by reflection. A
            // property added to NewTaskView therefore appears in the output with no change here.
            dynamic NewTaskModel = new ExpandoObject();
            foreach (string columnName in typeof(NewTaskView).GetProperties().Where(x => x.Name != "Data").Select(x => x.Name).ToList())
            {
                ((IDictionary<string, Object>)NewTaskModel)[columnName] = taskView.GetType().GetProperty(columnName).GetValue(taskView);
            }

            // Data is expected to be XML; XElement.Parse throws on malformed text.
            if (taskView.Data != null)
            {
                XElement root = XElement.Parse(taskView.Data);
                XmlReader xReader = root.CreateReader();
                xReader.MoveToContent();
                // The expando's Data holds only the root element's inner XML, i.e. its children
                // without the root wrapper.
                NewTaskModel.Data = xReader.ReadInnerXml();
                // Takes every descendant element at any depth as a field. Each must carry an
                // integer id attribute, or the conversion on the next line throws.
                List<XElement> fields = root.DescendantNodes().Select(n => new { n = n, xElement = n as XElement }).Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element).Select(a => a.xElement).ToList();
                int[] fieldIds = fields.Select(f => Convert.ToInt32(f.Attribute("id").Value)).ToArray();
                // All matching field definitions are loaded in one query and looked up in memory
                // inside the loop.
                var loadFields = dc.TaskTypeFields.Where(f => fieldIds.Contains(f.Id)).ToList();
                foreach (XElement field in fields)
                {
                    string sFieldId = field.Attribute("id").Value;
                    // Values are stored under "Field" plus the id, e.g. id 12 becomes Field12. A
                    // later element with the same id overwrites an earlier one.
                    string columnName = "Field" + sFieldId;
                    int fieldId = Convert.ToInt32(sFieldId);
                    var fieldItem = loadFields.SingleOrDefault(x => x.Id == fieldId);
                    // Date fields are parsed and shifted into the caller's time zone; text that
                    // does not parse becomes an empty string. Type 4 becomes a bool that is true
                    // for any non-empty text. Unknown field ids and other types keep the raw
                    // element text.
                    if (fieldItem != null &&
                        fieldItem.FieldTypeId == (int)FieldType.Date)
                    {
                        DateTime dateTime;
                        ((IDictionary<string, Object>)NewTaskModel)[columnName] = DateTime.TryParse(field.Value, out dateTime) ? (object)dateTime.ConvertToTimeZone(identity.TimeZoneId) : string.Empty;
                    }
                    else if (fieldItem != null &&
                             fieldItem.FieldTypeId ==
                             4)
                    {
                        ((IDictionary<string, Object>)NewTaskModel)[columnName] = !string.IsNullOrEmpty(field.Value);
                    }
                    else if (fieldItem != null &&
                             fieldItem.FieldTypeId ==
                             6)
                    {
                        // For type 6 the value is the id of the first attached file for this
                        // field, formatted with the invariant culture, or an empty string when
                        // none is attached.
                        var file =
                            data.TaskTypeFieldFiles.FirstOrDefault(x => x.FieldId == fieldId);
                        ((IDictionary<string, Object>)NewTaskModel)[columnName] = file != null
                            ? file.Id.ToString(CultureInfo.InvariantCulture)
                            : string.Empty;
                    }
                    else
                    {
                        ((IDictionary<string, Object>)NewTaskModel)[columnName] = field.Value;
                    }
                }
            }
            TaskFormView model1 = new TaskFormView
            {
                Task = NewTaskModel
            };

            if (userTaskRights)
            {
                var rights = taskRightsService.Get(dc, identity, -1, -1, data);
                model1.Rights = rights;
            }

            if (typeSettings)
            {
                // A standard task type uses the common settings built with true; any other type
                // gets settings built from that type. TaskType is dereferenced without a check, so
                // TASKTYPESETTINGS needs a resolved type.
                var typeSetting = data.TaskType.IsStandart ? new TaskTypeCommonSettigs(dc, true) : new TaskTypeCommonSettigs(dc, data.TaskType);
                model1.TaskTypeSettings = typeSetting;
            }

            TaskTypeView type = null;
            if (taskType)
            {
                // When no type matches TypeId, the TaskType section is silently left null.
                var t = dc.TaskTypes.FirstOrDefault(x => x.Id == taskView.TypeId);
                if (t != null)
                {
                    string imagesTaskTypeFolder = ApiUrlHelper.GetTaskTypesImageFolderUrl(baseUrl);
                    type = new TaskTypeView
                    {
                        Description = t.Description,
                        Id = t.Id,
                        Image16Url = imagesTaskTypeFolder + t.Image16,
                        IsArchive = t.IsArchive,
                        Name = t.Name
                    };
                    int serviceUserRoleId = data.ServiceRole.Id;
                    type.TaskTypeFields = new List<TaskTypeFieldView>();
                    // A field is shown when this role's permission row has CanInput or any CanEdit
                    // value, true or false, or when the field has no row for this role at all.
                    // Example: a field whose only row has this role with CanInput false and
                    // CanEdit null is excluded.
                    var fields =
                        t.TaskTypeFields.Where(
                            x =>
                            x.TaskTypeFieldPermissions.Any(
                                y =>
                                y.RoleId == serviceUserRoleId && (y.CanInput || y.CanEdit.HasValue)) ||
                            x.TaskTypeFieldPermissions.All(p => p.RoleId != serviceUserRoleId));

                    var seq = fields.Select(x => x.Id).ToArray();
                    // Combo boxes for all selected field ids are fetched together and split per
                    // field in the loop below.
                    var comboBoxes =
                        TaskTypeComboBox.GetActuals(dc).InRange(wr => wr.TaskTypeFieldId, 2000, seq).ToArray();
                    foreach (TaskTypeField f in fields)
                    {
                        TaskTypeFieldView tf = new TaskTypeFieldView
                        {
                            FieldTypeId = f.FieldTypeId,
                            Hint = f.Hint,
                            Id = f.Id,
                            IsRequired = f.IsRequired,
                            Name = f.Name,
                            Unit = f.Unit,
                            ContainerId = f.ContainerId
                        };
                        // For Bool fields any stored default, whatever its text, becomes "True";
                        // only a null default gives "False".
                        if (f.FieldType == FieldType.Bool)
                        {
                            tf.DefaultValue = f.DefaultValue != null ? bool.TrueString : bool.FalseString;
                        }
                        else
                        {
                            tf.DefaultValue = f.DefaultValue;
                        }

                        // Rights is a sum of flags. CanEdit false adds View and CanEdit true adds
                        // Edit, so at most one of those is added. CanInput adds Input on top.
                        // Without a row for the role nothing is added.
                        var permissions = f.TaskTypeFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUserRoleId);
                        if (permissions != null && permissions.CanEdit != null && permissions.CanEdit == false)
                        {
                            tf.Rights += (int)TaskTypeFieldRights.View;
                        }
                        if (permissions != null && permissions.CanEdit != null && permissions.CanEdit == true)
                        {
                            tf.Rights += (int)TaskTypeFieldRights.Edit;
                        }

                        if (permissions != null && permissions.CanInput)
                        {
                            tf.Rights += (int)TaskTypeFieldRights.Input;
                        }

                        var boxes = comboBoxes.Where(x => x.TaskTypeFieldId == f.Id).ToList();
                        if (boxes.Any())
                        {
                            // Conversion runs only for fields that actually have combo boxes,
                            // leaving TaskTypeComboBoxes unset otherwise.
                            tf.TaskTypeComboBoxes = _taskTypeService.GetTaskTypeComboBoxes(boxes);
                        }
                        type.TaskTypeFields.Add(tf);
                    }
                    model1.TaskType = type;
                }
            }

            // The creator, executors, observers and coordinators are gathered, with null arrays
            // treated as empty. The database is queried only when USER was requested.
            List<int> userOnFormIds = new List<int> { data.CreatorId };
            userOnFormIds.AddRange(data.ExecutorIds ?? new int[] { });
            userOnFormIds.AddRange(data.ObserverIds ?? new int[] { });
            userOnFormIds.AddRange(data.CoordinatorIds ?? new int[] { });

            if (user)
            {
                // Duplicates are removed first, so a person who is both creator and executor
                // appears once in the user list.
                userOnFormIds = userOnFormIds.Distinct().ToList();
                model1.Users =
                    dc.Users.Where(u => userOnFormIds.Contains(u.Id))
                      .OrderBy(u => u.Name)
                      .Select(u => new Models.Views.UserView
                      {
                          ADGuid = u.ADGuid,
                          Comments = u.Comments,
                          CompanyId = u.CompanyId,
                          CompanyName = u.Company.Name,
                          CurrentLanguage = u.CurrentLanguage,
                          Email = u.Email,
                          Id = u.Id,
                          IsArchive = u.IsArchive,
                          Login = u.Login,
                          MobilePhone = u.MobilePhone,
                          Name = u.Name,
                          Phone = u.Phone,
                          Position = u.Position,
                          RoleId = u.RoleId,
                          TimeZone = u.TimeZone
                      }).Distinct().ToList();
            }
            if (priority)
            {
                // Name and description come from the localized XML columns through XmlHelper in
                // the current language, unlike the plain Name used in the task view. The image URL
                // is the folder URL followed by the file name.
                TaskPriorityView item = new TaskPriorityView
                {
                    Description = XmlHelper.GetCurrentLanguageText(data.Priority.DescriptionXml),
                    Id = data.PriorityId,
                    Image16Url = prioritiesImageFolder + data.Priority.Image16,
                    Name = XmlHelper.GetCurrentLanguageText(data.Priority.NameXml)
                };

                // Priorities, statuses and services each hold exactly one item: the one chosen for
                // the new task.
                model1.Priorities = new List<TaskPriorityView> { item };
            }
            if (status)
            {
                // Besides localized text, this carries the status flags IsCommentRequired, IsFinal
                // and IsFixed, plus both image sizes.
                TaskStatusView item = new TaskStatusView
                {
                    Id = data.StatusId,
                    Name = XmlHelper.GetCurrentLanguageText(data.Status.NameXml),
                    Description = XmlHelper.GetCurrentLanguageText(data.Status.DescriptionXml),
                    Image16Url = statusesImageFolder + data.Status.Image16,
                    Image24Url = statusesImageFolder + data.Status.Image24,
                    IsCommentRequired = data.Status.IsCommentRequired,
                    IsFinal = data.Status.IsFinal,
                    IsFixed = data.Status.IsFixed,
                };
                model1.Statuses = new List<TaskStatusView> { item };
            }
            if (service)
            {
                // Built from the task's service with localized name and description, its code, its
                // archive and public flags, its parent id and its path.
                ServiceView item = new ServiceView
                {
                    Id = data.ServiceId,
                    Code = data.Service.Code,
                    Name = XmlHelper.GetCurrentLanguageText(data.Service.NameXml),
                    Description = XmlHelper.GetCurrentLanguageText(data.Service.DescriptionXml),
                    IsArchive = data.Service.IsArchive,
                    IsPublic = data.Service.IsPublic,
                    ParentId = data.Service.ParentId,
                    Path = data.Service.Path
                };

                model1.Services = new List<ServiceView> { item };

            }
            return model1;
        }
    }
}
