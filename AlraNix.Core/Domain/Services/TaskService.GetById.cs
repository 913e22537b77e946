/*
 * Builds the full form model for one task as the current user sees it. It loads the user, task
 * type, service and service role, and throws 403 unless the user is an undeleted member of the
 * task's service. It then fills a TaskInfoDto with the task's fields, people, coordinators, files,
 * custom fields and values, rights, lifecycle entries and subtask tree. Access is checked again
 * for existing tasks through CanViewAsync once role permissions are known, and editability comes
 * from CanEdit and the final-status flag. When the error flag is set, coordinators, executors and
 * participants come from the submitted form rather than the database. With debug on, each stage's
 * elapsed milliseconds are returned in DebugLog.
 */
using AlraNix.Common.Models;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services.Iternal;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Domain.ViewModels.Notifications;
using AlraNix.Domain.ViewModels.Setting;
using AlraNix.Common.Helpers;
using AlraNix.Common.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Security;
using AlraNix.Helpers;
using Microsoft.Graph;
using MimeKit;
using System;
using System.Security.Claims;
using LinqKit;
using AlraNix.Domain.ViewModels.DataModels.Dto;
using System.Diagnostics;
using AlraNix.Common.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using AlraNix.Common.Enums;
using AlraNix.Domain.ViewModels.Request;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services;

/// <summary>
/// Сервис заявок
/// </summary>
public partial class TaskService : ITaskService
{
    /// <summary>
    /// Returns the form model for dbTask as seen by principal acting under serviceRoleId. A dbTask
    /// with Id 0 counts as new, which skips the view check, file and mail loading, the repeat rule
    /// and the subtask tree. A non-null copyTaskId makes assets load from that task instead of this
    /// one. Throws AlraNixWebException(403) when the user is not a member of the task's service or
    /// cannot view an existing task.
    /// </summary>
    public async Task<ViewModels.Dto.TaskInfoDto> GetByIdAsync(AlraNixContext dc, Task dbTask, ClaimsPrincipal principal,
        int serviceRoleId, bool debug, int? copyTaskId, bool error, ITaskSubmitModel submitModel)
    {
        // logList gets one entry per stage only when debug is true, and is joined with newlines
        // into DebugLog at the end.
        var logList = new List<string>();
        var stopwatch = new Stopwatch();
        if (debug)
        {
            stopwatch.Start();
        }
        // now is the reference time for IncrementLog and moves forward after every logged stage.
        var now = DateTime.Now;
        // Records the milliseconds since the previous call and then resets now, so each entry
        // measures only its own stage. For example, stages ending 12 ms and 30 ms after start log
        // 12 and 18. Does nothing when debug is false.
        void IncrementLog(string str)
        {
            if (!debug)
            {
                return;
            }
            logList.Add($"{str}, заняло: {(DateTime.Now - now).TotalMilliseconds}");
            now = DateTime.Now;
        }

        IncrementLog("init");
        // The identity must implement IAlraNixIdentity, because its Id and TimeZoneId drive every
        // user-specific query and date conversion below.
        var identity = (IAlraNixIdentity)principal.Identity;

        // user is passed to CanViewAsync and CanEdit further down.
        var user = await dc.Users.FirstOrDefaultAsync(s => s.Id == identity.Id);
        IncrementLog("user");

        // taskType is null when no type from GetTaskTypes matches the task's TypeId.
        var taskType = dc.GetTaskTypes().FirstOrDefault(x => x.Id == dbTask.TypeId);
        IncrementLog("tasktype");

        var service = await dc.Services.FirstOrDefaultAsync(s => s.Id == dbTask.ServiceId);
        IncrementLog("service");

        // serviceRole supplies the rate shown to users with edit rights on expenses and is passed
        // to the lifecycle view.
        var serviceRole = await dc.Roles.FirstOrDefaultAsync(s => s.Id == serviceRoleId);
        IncrementLog("serviceRole");

        var userTimeZoneId = identity.TimeZoneId;

        // An unsaved task has Id 0.
        var isNew = dbTask.Id == 0;
        // True when the user has a non-deleted membership row for the task's service; it is tested
        // only after the concurrences query below has run.
        var serviceUser = await dc.ServiceUserSimplyViews.AnyAsync(su =>
            su.ServiceId == service.Id &&
            su.UserId == identity.Id &&
            !su.IsDeleted);
        // concurrStatusIds lists the statuses flagged IsConcurrence. concurrences then pairs each
        // lifetime entry of this task that has a coordination list and one of those statuses with
        // its list id: Id is the lifetime id and Id_1 is the list id. The result is exposed as
        // CoordinationListIds.
        var concurrStatusIds = dc.GetStatuses().Where(s => s.IsConcurrence).Select(s => s.Id).ToList();
        var concurrences = await dc.TaskLifetimes.Where(s =>
                s.TaskId == dbTask.Id &&
                s.CoordinationListId != null &&
                s.StatusId != null &&
                concurrStatusIds.Contains(s.StatusId.Value))
            .Select(s => new IdId { Id = s.Id, Id_1 = s.CoordinationListId })
            .ToListAsync();

        IncrementLog("serviceUser");

        // Service membership is the first access gate; without it nothing is built.
        if (!serviceUser)
            throw new AlraNixWebException(403);

        // Mostly copied from dbTask, with dates converted to the user's time zone. Categories,
        // executors and observers are queried from their link tables only when the task's matching
        // string column is not blank; otherwise an empty list is used. TaskToken joins the current
        // ticks, the user id and a dashless GUID. Durations stored in minutes are turned into a
        // TimeSpan before formatting, so ReactionTime 90 becomes 1 h 30 min; null gives an empty
        // string.
        var model = new ViewModels.Dto.TaskInfoDto()
        {
            Id = dbTask.Id,
            TaskFormHubIsEnable = TaskFormHub.IsEnable,
            ParentId = dbTask.ParentId,
            Name = dbTask.Name,
            Description = dbTask.Description,
            TaskType = taskType,
            Categories = !string.IsNullOrWhiteSpace(dbTask.Categories) ? (await dc.TaskCategories
                        .Where(s => s.TaskId == dbTask.Id)
                        .Select(s => s.Category)
                        .ToListAsync()
                    )!.Select(s => new IdName { Id = s.Id, Name = s.FullName }).OrderBy(s => s.Name).ToList()
                : new List<IdName>(),
            Creator = dbTask.Creator,
            Deadline = dbTask.Deadline.ConvertToTimeZone(userTimeZoneId)?.ToDateString(),
            ResolutionTimeLeft = dbTask.ResolutionTimeLeft,
            Created = dbTask.Created.ConvertToTimeZone(userTimeZoneId).ToDateString(),
            Changed = dbTask.Changed?.ConvertToTimeZone(userTimeZoneId).ToString("dd.MM.yyyy HH:mm:ss"),
            CreatedText = dbTask.Created.ConvertToTimeZone(userTimeZoneId).ToString("d MMMM yyyy HH:mm"),
            TaskExecutorGroup = dbTask.ExecutorGroupId != null
                ? new IdNameHash
                {
                    Id = dbTask.ExecutorGroupId.Value,
                    Name = dbTask.ExecutorGroup.Name
                }
                : null,
            HasExecutorGroups = dc.ServiceExecutorGroups.Any(seg =>
                seg.ServiceId == dbTask.ServiceId),

            Executors = !string.IsNullOrWhiteSpace(dbTask.Executors)
                ? await dc.TaskExecutors
                    .Where(s => s.TaskId == dbTask.Id)
                    .Select(s => new UserDto
                    {
                        Id = s.UserId,
                        Name = s.User.Name,
                        IsArchive = s.User.IsArchive,
                        CompanyId = s.User.CompanyId,
                        Company = new CompanyDto
                        {
                            Id = s.User.Company.Id,
                            FullName = s.User.Company.FullName,
                            Name = s.User.Company.Name,
                            Path = s.User.Company.Path
                        }
                    })
                    .ToListAsync()
                : new List<UserDto>(),
            Issuer = dbTask.Issuer,
            Priority = new PriorityView
            {
                Id = dbTask.PriorityId,
                NameXml = dbTask.Priority.NameXml,
                Image16 = dbTask.Priority.Image16
            },
            Status = dc.GetStatuses().FirstOrDefault(s => s.Id == dbTask.StatusId),
            Service = new ServiceView
            {
                Id = service.Id,
                NameXml = service.NameXml,
                ParentId = service.ParentId,
                BreadCrumbs = service.BreadCrumbs,
                IsArchive = service.IsArchive
            },
            Observers = !string.IsNullOrWhiteSpace(dbTask.Participants)
                ? await dc.TaskParticipants
                    .Where(s => s.TaskId == dbTask.Id)
                    .Select(s => new UserDto
                    {
                        Id = s.UserId,
                        Name = s.User.Name,
                        IsArchive = s.User.IsArchive,
                        CompanyId = s.User.CompanyId,
                        Company = new CompanyDto
                        {
                            Id = s.User.Company.Id,
                            FullName = s.User.Company.FullName,
                            Name = s.User.Company.Name,
                            Path = s.User.Company.Path
                        }
                    })
                    .ToListAsync()
                : new List<UserDto>(),
            Version = dbTask.Version,
            MassIncidents = dbTask.MassIncidents,
            ReactionDateFact = dbTask.ReactionDateFact.ConvertToTimeZone(userTimeZoneId)?.ToDateString(),
            ResolutionDateFact = dbTask.ResolutionDateFact.ConvertToTimeZone(userTimeZoneId)?.ToDateString(),
            Closed = dbTask.Closed.ConvertToTimeZone(userTimeZoneId)?.ToDateString(),
            TaskToken = $"{DateTime.Now.Ticks}_{identity.Id.ToString()}_{Guid.NewGuid().ToString().Replace("-", "")}",
            CoordinationListId = dbTask.ActiveCoordinationListId,
            CreatorIP = dbTask.CreatorIP,
            ReactionDate = dbTask.ReactionDate.ConvertToTimeZone(userTimeZoneId).ToDateString(),
            ReactionTime = dbTask.ReactionTime == null ? ""
                : FormatHelper.GetTimeString(new TimeSpan(0, dbTask.ReactionTime.Value, 0)),
            ReactionTimeFact = dbTask.ReactionTimeFact == null ? ""
                : FormatHelper.GetTimeString(new TimeSpan(0, dbTask.ReactionTimeFact.Value, 0)),
            ResolutionTime = dbTask.ResolutionTime == null ? ""
                : FormatHelper.GetTimeString(new TimeSpan(0, dbTask.ResolutionTime.Value, 0)),
            ResolutionTimeFact = dbTask.ResolutionTimeFact == null ? ""
                : FormatHelper.GetTimeString(new TimeSpan(0, dbTask.ResolutionTimeFact.Value, 0)),

            ResolutionOverdue = dbTask.ResolutionOverdue,
            ReactionOverdue = dbTask.ReactionOverdue,
            Now = DateTime.Now.ConvertToTimeZone(userTimeZoneId).ToDateString(),
            IsCoordinator = dc.Coordinators.Any(tc => tc.UserId == identity.Id && tc.CoordinationListId == dbTask.ActiveCoordinationListId),
            CompletionStatus = dbTask.CompletionStatus,
            CoordinationListIds = concurrences
        };
        IncrementLog("TaskInfoDto");

        // True only for a valid submission (error false) whose form reports a service or task type
        // change. It gates both the type-change and service-change flags further down.
        var needChangeExecutorsAndObservers = !error && submitModel.ServiceOrTaskTypeChanged;
        model.CopyTaskId = copyTaskId;
        // copyTask is loaded only when copying. The int? cast lets the id compare directly with
        // the nullable copyTaskId.
        var copyTask = copyTaskId is not null
            ? await dc.Tasks.FirstOrDefaultAsync(p => (int?)p.Id == copyTaskId)
            : null;

        // isExecutor checks direct assignment in the Executors list just loaded.
        // isExecutorGroupExecutor checks membership in the task's executor group and is false when
        // the task has no group. Both feed CanEdit.
        var isExecutor = model.Executors.Any(e => e.Id == identity.Id);
        var isExecutorGroupExecutor = dbTask.ExecutorGroupId != null &&
                                      await dc.ExecutorGroupExecutors.AnyAsync(e =>
                                          e.ExecutorGroupId == dbTask.ExecutorGroupId.Value &&
                                          e.UserId == identity.Id);
        // Coordinators are loaded only while the task's status is a coordination status and the
        // task has an active coordination list.
        model.IsConcurrence = model.Status.IsConcurrence;
        if (model is
            {
                IsConcurrence: true, CoordinationListId: not null
            })
        {
            // On a normal load, the coordinators are the distinct users of the active coordination
            // list. After a failed submission (error true), they are the users whose ids were
            // posted in CoordinatorIds, so the form shows what was entered. Both queries are
            // projected the same way and sorted by name.
            var coordinatorsAll = !error
                ? dc.Coordinators.Where(c => c.CoordinationListId == dbTask.ActiveCoordinationListId).Select(tc => tc.User).Distinct()
                : dc.Users.Where(u => submitModel.CoordinatorIds.Contains(u.Id));
            var coordsList = await coordinatorsAll
                .Select(x => new UserDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    IsArchive = x.IsArchive,
                    Company = new CompanyDto
                    {
                        FullName = x.Company.FullName,
                        Name = x.Company.Name,
                        Id = x.CompanyId,
                        Path = x.Company.Path
                    }
                })
                .OrderBy(c => c.Name)
                .ToListAsync();
            model.Coordinators = coordsList;
        }

        IncrementLog("Concurrence");

        // Selects members of this service whose role type is not 1 and who are the task's
        // coordinators, observers or creator. The query runs only at ToList on the next line,
        // which maps each row to an id and name.
        var clientIds =
            dc.ServiceUserSimplyViews.Where(su =>
                su.ServiceId == dbTask.ServiceId &&
                su.Role!.TypeId != 1 &&
                (model.CoordinatorIds!.Contains(su.UserId) ||
                 model.ObserverIds!.Contains(su.UserId) ||
                 su.UserId == model.CreatorId));
        model.ClientUsers = clientIds.Select(su => new UserDto { Id = su.UserId, Name = su.User.Name }).ToList();

        IncrementLog("клиенты на заявке");

        // The role's permission identifiers, used by the filter below, by CanViewAsync and by
        // CanEdit.
        var userRolePermissionIds = dc.GetPermissionsByRole(serviceRoleId);

        IncrementLog("GetPermissionsByRole");

        // Keeps only those of these seven names that the role holds, in this order. The array is
        // replaced by the role's full permission list before the method returns.
        model.Permissions = new[]
            { "editsettings", "canaddcategorytoservice", "assignotherparticipants", "edittasksystemfields", "editothersexpenses", "mergetask", "editkb" }
            .Where(userRolePermissionIds.Contains).ToArray();

        // New tasks skip this check. For existing tasks, a false result from CanViewAsync (given
        // the role permissions and mass-incident flag) throws 403.
        if (!isNew && !await CanViewAsync(dc, model.Id, user, userRolePermissionIds, model.MassIncidents))
            throw new AlraNixWebException(403);

        // CanEdit combines creator, service, user, direct and group executor status, and role
        // permissions into one flag.
        var canEdit = CanEdit(dc, identity, false, model.Id, dbTask.CreatorId, service, user, isExecutor,
            isExecutorGroupExecutor, userRolePermissionIds);

        IncrementLog("CanViewAsync canEdit");

        // Because && binds before ||, the form is read-only when the status is final or the user
        // cannot edit. A null status falls back to the canEdit test alone.
        var readOnly = model.Status != null && model.Status.IsFinal || !canEdit;

        model.ReadOnly = readOnly;
        model.CanEdit = canEdit;
        model.IsObserver = model.Observers.Any(s => s.Id == identity.Id);

        IncrementLog("IsObserver");

        // HasCategories and HasAssets only say whether the service has any category or asset
        // links. HasAssets is also passed to GetTaskAssets.
        model.HasCategories = await dc.ServiceCategories.AnyAsync(w => w.ServiceId == dbTask.ServiceId);

        IncrementLog("HasCategories");

        model.HasAssets = await dc.ServiceAssets.AnyAsync(sa => sa.ServiceId == dbTask.ServiceId);

        IncrementLog("HasAssets");

        // Assets are read from the copied task when copying and from this task otherwise. The
        // error flag is passed through to GetTaskAssets.
        var assets = GetTaskAssets(model.HasAssets, false, dbTask.ServiceId, copyTaskId is not null ? copyTask!.Id : model.Id, error, null, dc);

        IncrementLog("GetTaskAssets");

        // When the asset type puts the inventory number in the name and a number exists, the
        // display name becomes "number: name", or just the number if the name is empty. For
        // example, INV-7 and Printer give "INV-7: Printer". Otherwise the stored name is used.
        // This Select is deferred until Assets is enumerated.
        model.Assets = assets.Select(asset =>
            new AssetDto
            {
                Id = asset.Id,
                AssetTypeImage16 = asset.AssetTypeImage16,
                Name = asset.AssetTypeInventoryNumberInName && !string.IsNullOrWhiteSpace(asset.InventoryNumber)
                    ? !string.IsNullOrEmpty(asset.Name) ? $"{asset.InventoryNumber}: {asset.Name}" : asset.InventoryNumber
                    : asset.Name
            });

        model.IdentityId = identity.Id;
        // IsExecutor repeats the group test through the model's executor group, so either direct
        // or group assignment counts.
        model.IsCreator = model.Creator.Id == model.IdentityId;
        model.IsExecutor = isExecutor || model.TaskExecutorGroup != null &&
            dc.ExecutorGroupExecutors.Any(ege =>
                ege.ExecutorGroupId == model.TaskExecutorGroup.Id &&
                ege.UserId == identity.Id);
        // Yields the service role's type id, or the default value when no such role exists.
        model.ServiceRoleTypeId = await dc.Roles.Where(s => s.Id == serviceRoleId).Select(s => s.TypeId)
            .FirstOrDefaultAsync();
        var taskId = dbTask.Id;
        var taskTypeId = dbTask.TypeId;

        IncrementLog("IsCreator IsExecutor ServiceRoleTypeId");

        // Imported mails and files exist only for a saved task, so a new task skips both queries.
        if (taskId > 0)
        {
            model.ImportMails = await dc.ImportMails
                .Where(x => x.TaskId == taskId)
                .Select(x => new ImportMailView
                {
                    MailFileId = x.MailFileId,
                    Id = x.Id,
                    ImportMailMessageFileName = x.ImportMailMessageFile.Name,
                    Date = x.Date
                }).ToListAsync();

            // Undeleted files are ordered by creation time and then split. Files without a FieldId
            // are general attachments; the rest belong to a custom field and go to
            // TaskTypeFieldFiles.
            var files = await dc.TaskFiles
                .Where(x => x.TaskId == taskId && !x.IsDeleted)
                .Select(x => new TaskFileView
                {
                    Id = x.Id,
                    Created = x.Created,
                    Name = x.Name,
                    IsDeleted = x.IsDeleted,
                    UserName = x.User.Name,
                    FieldId = x.FieldId
                }).OrderBy(x => x.Created).ToListAsync();
            model.TaskFiles = files.Where(tf => tf.FieldId == null).ToList();
            model.TaskTypeFieldFiles = files.Where(tf => tf.FieldId != null).ToList();
            IncrementLog("Файлы и письма");
        }

        // Field definitions for the task's type are loaded in SortOrder and copied into views.
        // ToEntityFormAttributeGroup builds the grouped form from the same list.
        var taskTypeFieldsDb = await dc.TaskTypeFields.Where(ttf => ttf.TypeId == taskTypeId)
            .OrderBy(ttf => ttf.SortOrder)
            .ToListAsync();

        var taskTypeFields = taskTypeFieldsDb.Select(ttf => new TaskTypeFieldView
        {
            Id = ttf.Id,
            FieldType = (FieldType)ttf.FieldTypeId,
            NameXml = ttf.NameXml,
            ShowAdditionalFields = ttf.ShowAdditionalFields,
            DefaultValue = ttf.DefaultValue,
            IsRequired = ttf.IsRequired,
            SortOrder = ttf.SortOrder,
            BlockStyle = ttf.BlockStyle,
            FieldTypeId = ttf.FieldTypeId,
            Hint = ttf.Hint,
            Parameters = ttf.Parameters,
            ContainerId = ttf.ContainerId,
            HideLabel = ttf.HideLabel,
            HintXml = ttf.HintXml,
            InputStyle = ttf.InputStyle,
            LabelStyle = ttf.LabelStyle,
            StyleXml = ttf.StyleXml,
            AjaxEditURL = ttf.AjaxEditURL,
            DeleteURL = ttf.DeleteURL,
            HasStyle = ttf.HasStyle,
            Unit = ttf.Unit,
            IsSelectTree = ttf.IsSelectTree
        }).ToList();
        model.TaskTypeFields = taskTypeFields;
        model.TaskTypeFieldGroups = taskTypeFields.ToEntityFormAttributeGroup();
        // Combo box options are fetched only when at least one field is a Select. They are limited
        // to the entries TaskTypeComboBox.GetActuals returns for those field ids.
        if (taskTypeFields.Any(x => x.FieldType == FieldType.Select))
        {
            var selectTypeids = taskTypeFields.Where(ttf => ttf.FieldType == FieldType.Select)
                .Select(ttf => ttf.Id);
            var comboBoxes = await TaskTypeComboBox.GetActuals(dc)
                .Where(x => selectTypeids.Contains(x.TaskTypeFieldId)).ToListAsync();
            model.TaskTypeComboBoxes = comboBoxes.Select(s => new TaskTypeComboboxViewModel
            {
                Id = s.Id,
                NameXmlMapped = s.NameXmlMapped,
                IsArchive = s.IsArchive,
                ParentId = s.ParentId,
                Path = s.Path,
                TaskTypeFieldId = s.TaskTypeFieldId,
                SortOrder = s.SortOrder
            });
        }

        IncrementLog("Типы заявок");

        // taskType1 is read from TaskTypes directly, separately from taskType at the top, and is
        // used only to build default settings.
        var taskType1 = dc.TaskTypes.FirstOrDefault(x => x.Id == taskTypeId);

        // Settings stored on the task take priority. Otherwise common settings are built from the
        // context, passing the task type only when it is not standard. taskType1 is dereferenced
        // here, so the type must exist when the task has no settings of its own.
        model.TypeSettingsValues = dbTask.TaskTypeSettings ?? (taskType1!.IsStandart
            ? new TaskTypeCommonSettigs(dc)
            : new TaskTypeCommonSettigs(dc, taskType1));

        // Mixes values from the type settings with values from the settings service. MaxExecutors
        // and MaxParticipants default to 5 when configuration has no value. HideComplete is the
        // inverse of ShowCompleteFieldFromTaskForm.
        model.TaskConfigutation = new TaskViewConfiguration
        {
            TaskHasChild = TaskHasChilds(dc, taskId),
            TaskHasSibling = TaskHasSiblings(dc, taskId, dbTask.ParentId),
            IsMassIncedentEnabled = model.TypeSettingsValues.MassIncident,
            LastCommentsOnTop = _settingsService.GetFromDatabase<bool>("LastCommentsOnTop"),
            ChangeStatusWhenAssignExecutor = _settingsService.GetFromDatabase("ChangeStatusWhenAssignExecutor"),
            IsFullLifeCycle = _settingsService.GetFromDatabase<bool>("FullInfoInLifeCycle"),
            OneCategoryOnTicket = model.TypeSettingsValues.OneCategoryOnTicket,
            OneExecutorOnTicket = model.TypeSettingsValues.OneExecutorOnTicket,
            ExecutorsFromExecutorGroup = model.TypeSettingsValues.ExecutorsFromExecutorGroup,
            ExecutorWithoutRightOfRefusal = model.TypeSettingsValues.ExecutorWithoutRightOfRefusal,
            CommentAboveLifeTime = _settingsService.GetFromDatabase<bool>("CommentAboveLifeTime"),
            MaxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5,
            MaxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5,
            ExpendituresRequired = model.TypeSettingsValues.ExpendituresRequired,
            ChangeListOfCoordinatorsInCoordinationProcess = _settingsService.GetFromDatabase<bool>("ChangeListOfCoordinatorsInCoordinationProcess"), 
            BlockTaskCreate = _settingsService.GetFromDatabase<bool>("BlockTaskCreate"),
            WorkflowDefinitionRule = _settingsService.GetFromDatabase("WorkflowDefinitionRule"),
            ServiceLevelDefinitionRule = _settingsService.GetFromDatabase("ServiceLevelDefinitionRule"),
            HideComplete = !_settingsService.GetFromDatabase<bool>("ShowCompleteFieldFromTaskForm")
        };

        // Narrows the change flag to a real task type change, where the submitted TypeId differs
        // from OldTypeId.
        var serviceOrTaskTypeChanged = needChangeExecutorsAndObservers &&
                                       submitModel.TypeId != submitModel.OldTypeId;
        var removeExecutorsOnServiceChange = model.TypeSettingsValues.RemoveExecutorsOnServiceChange;
        var removeParticipantsOnInitialStatus = model.TypeSettingsValues.RemoveParticipantsOnInitialStatus;
        // Records whether the task has any category ids. This decides whether category-assignment
        // lifecycle entries are kept.
        var hasCategories = model.CategoryIds.Length != 0;

        // Candidate executors and participants are resolved from the service. Category ids are
        // passed only for a new task and null for saved ones. The submitted ids and the error flag
        // let a failed submission keep the user's picks. The participant call also gets the
        // creator's company.
        var executorsAndGroupByService = GetTaskExecutorIds2(model.Id, dbTask.Status, submitModel.ServiceOrTaskTypeChanged,
            removeExecutorsOnServiceChange, dbTask.ServiceId, submitModel.ExecutorIds,
            model.Id > 0 ? null : model.CategoryIds, error, dc);

        var participantsAndGroupByService = GetTaskObserverIds2(model.Id, dbTask.Status, submitModel.ServiceOrTaskTypeChanged,
            removeParticipantsOnInitialStatus, dbTask.ServiceId, submitModel.ParticipantIds,
            model.Id > 0 ? null : model.CategoryIds, error, dc, model.Creator.CompanyId);

        // Runs only when the service has executor groups. The group chosen for the task is
        // resolved, and its observers are added to the participant candidates under that group's
        // id. With no group, an empty id array is added under a null id.
        if (model.HasExecutorGroups)
        {
            // True only for a valid submission whose service id differs from the previous one.
            var isOldServiceOrTaskTypeChanged = needChangeExecutorsAndObservers &&
                                                submitModel.ServiceId != submitModel.OldServiceId;
            var creatorCompanyId = model.Creator.CompanyId;

            var executorGroupByTaskWithInfo = GetTaskExecutorGroup2(model.Id, dbTask.Status, creatorCompanyId, dbTask.ServiceId, true,
                isOldServiceOrTaskTypeChanged, serviceOrTaskTypeChanged, removeExecutorsOnServiceChange, model.ExecutorGroupId, error,
                participantsAndGroupByService.Users, identity, dc, model.CategoryIds);

            // Item2 of the returned tuple is the executor group. A null result leaves both the
            // group and its id null.
            var executorGroupByTask = executorGroupByTaskWithInfo?.Item2;

            var groupByExecutorGroup = executorGroupByTask?.Id;

            participantsAndGroupByService?.AddUsersToGroup(groupByExecutorGroup,
                executorGroupByTask?.ExecutorGroupObservers != null
                    ? executorGroupByTask.ExecutorGroupObservers.Select(ego => ego.UserId).ToArray()
                    : new int[0]);
        }

        // Maps each candidate participant id to strings of group and category ids that the form
        // reads.
        model.ObserversMetadata = new Dictionary<int, UserMetadataDto>();
        if (participantsAndGroupByService != null)
        {
            foreach (var userId in participantsAndGroupByService.Users)
            {
                // Keeps only the user's groups that match the task's executor group. For example,
                // a user in groups 3 and 8 on a task with group 8 gets [8]; with no group on the
                // task the list is empty.
                var groupsIds = (participantsAndGroupByService?.GroupsIdsByUserId(userId)
                    .Intersect(model.ExecutorGroupId != null ? new[] { model.ExecutorGroupId.Value } : new int[0]) ?? new int[0]).ToList();
                // For a saved task, -1 is appended when the user is not in the task's executor
                // group and shares none of the task's categories, or the task has none. For
                // example, a user in groups 3 and 8 on a task with group 5 and no shared category
                // gets "-1".
                if (model.Id > 0 && (model.ExecutorGroupId == null || !participantsAndGroupByService.GroupsIdsByUserId(userId).Contains(model.ExecutorGroupId.Value)) && (!model.CategoryIds.Any() || !participantsAndGroupByService.CategoryIdsByUserId(userId).Any(id => model.CategoryIds.Contains(id))))
                {
                    groupsIds.Add(-1);
                }
                // The Data fields hold the intersections with the task's group and categories;
                // GroupIds and CategoryIds hold all of the user's groups and categories.
                // Dictionary.Add throws on a repeated key, so Users must not contain duplicates.
                model.ObserversMetadata.Add(userId, new UserMetadataDto
                {
                    DataGroupIds = string.Join(";", groupsIds),
                    DataCategoryIds = string.Join("; ", participantsAndGroupByService?.CategoryIdsByUserId(userId).Intersect(model.CategoryIds) ?? Array.Empty<int>()),
                    GroupIds = string.Join("; ", participantsAndGroupByService?.GroupsIdsByUserId(userId) ?? Array.Empty<int>()),
                    CategoryIds = string.Join("; ", participantsAndGroupByService?.CategoryIdsByUserId(userId) ?? Array.Empty<int>())
                });
            }
        }

        model.ExecutorsMetadata = new Dictionary<int, UserMetadataDto>();
        // For saved tasks, [0] is the fallback group list; for new tasks it is empty.
        var executorsAllGroups = model.Id > 0 ? new[] { 0 } : Array.Empty<int>();
        if (executorsAndGroupByService != null)
        {
            foreach (var userId in executorsAndGroupByService.Users)
            {
                // For a saved task every executor gets data group "0". For a new task,
                // DataGroupIds is the user's groups intersected with the task's executor group,
                // joined by ";".
                model.ExecutorsMetadata.Add(userId, new UserMetadataDto
                {
                    DataGroupIds = model.Id > 0 ? "0" : string.Join(";",
                executorsAndGroupByService?.GroupsIdsByUserId(userId)
                    .Intersect(model.ExecutorGroupId != null ? new[] { model.ExecutorGroupId!.Value } : Array.Empty<int>()) ?? executorsAllGroups),
                    DataCategoryIds = string.Join(";", executorsAndGroupByService?.CategoryIdsByUserId(userId).Intersect(model.CategoryIds) ?? Array.Empty<int>()),
                    GroupIds = string.Join(";", executorsAndGroupByService?.GroupsIdsByUserId(userId) ?? executorsAllGroups),
                    CategoryIds = string.Join(";", executorsAndGroupByService?.CategoryIdsByUserId(userId) ?? Array.Empty<int>())
                });
            }
        }

        // GetTaskRights reads the assembled model, so it must run after the fields above are
        // filled.
        model.TaskRights = GetTaskRights(dc, model, serviceRoleId, principal);

        if (model.TaskRights.Expenses.Rate == FieldDisplayType.Edit) //Если право редактирования, проставляем курс
            model.ServiceRoleRate = serviceRole.Rate;

        IncrementLog("TaskRights");

        // All field values for this task id are loaded and cast to TaskFieldValueView. Only values
        // whose field definition exists and is not an additional field are sent as id-value pairs.
        var taskFieldValues = (await dc.TaskFieldValues
            .Where(s => s.EntityId == taskId)
            .ToListAsync()).Select(s => (TaskFieldValueView)s).ToList();
        model.TaskFieldValues = taskFieldValues
            .Where(s => s.TaskTypeField is { ShowAdditionalFields: false })
            .Select(tfv => new IdValue
            {
                Id = tfv.TaskTypeField!.Id,
                Value = tfv.Value
            })
            .ToList();

        IncrementLog("значения доп полей");
        // Replaces the seven-name filtered array set earlier with the role's full permission list.
        model.Permissions = userRolePermissionIds;

        // The breadcrumb list is built by the service entity from the context.
        model.ServiceLinkList = service.GetListServiceView(dc);
        IncrementLog("service breadcrumbs");

        // Archived categories are looked up only when the service has categories and the task has
        // at least one. The result marks which of the task's categories are archived in this
        // service.
        if (model.HasCategories && model.CategoryIds.Length != 0)
        {
            model.ArchiveCategoryIds = await dc.ServiceCategories.Where(x =>
                    x.ServiceId == model.ServiceId &&
                    x.IsArchive &&
                    model.CategoryIds.Contains(x.CategoryId))
                .Select(x => x.CategoryId).ToArrayAsync();
        }

        // Only saved tasks show a repeat rule. Value holds the rule's period and Name its rule
        // string; a missing rule leaves TaskRepeatRule unset.
        if (!isNew && dbTask.TaskRepeatRuleId != null)
        {
            var taskRepeatRule =
                await dc.TaskRepeatRule.FirstOrDefaultAsync(x => x.Id == dbTask.TaskRepeatRuleId);
            if (taskRepeatRule != null)
            {
                model.TaskRepeatRule = new IdValue
                {
                    Id = taskRepeatRule.Id,
                    Value = taskRepeatRule.GetRulePeriod(),
                    Name = taskRepeatRule.RuleString
                };
            }
        }

        IncrementLog("ServiceLevel");


        // Entries come from GetLifetimeShortView, ordered by the LastCommentsOnTop setting, with
        // files included only when the Files right is not 0. Entries without comments are dropped,
        // and so are category-assignment entries unless the task has categories.
        model.TaskLifetimes =
            GetLifetimeShortView(dc, taskId, !isNew, serviceRole, _settingsService.GetFromDatabase<bool>("LastCommentsOnTop"),
                    identity: identity,
                    includeFiles: model.TaskRights.Files.DisplayType != 0)
                .TaskLifetimes
            .Where(s => !string.IsNullOrWhiteSpace(s.Comments))
            .Where(s => hasCategories && model.CategoryIds.Length != 0 ||
                        s.Type is not ("AssignCategories" or "AssignCategoriesAuto"))
            .Select(s => new TaskLifetimeDto
            {
                Id = s.Id,
                AssetChanges = s.AssetChanges,
                CategoryChanges = s.CategoryChanges,
                Comments = s.Comments,
                Created = s.Created,
                ExecutorChanges = s.ExecutorChanges,
                Files = s.Files,
                LifetimeUser = new UserDto { Id = s.LifetimeUserId, Name = s.LifetimeUserName },
                MassIncidents = s.MassIncidents,
                StatusChanges = s.StatusChanges,
                StatusImage16 = s.StatusImage16,
                TaskImportEmailChanges = s.TaskImportEmailChanges,
                TaskImportMess = s.TaskImportMess,
                TaskImportMessFileId = s.TaskImportMessFileId,
                TaskToken = s.TaskToken,
                Type = s.Type
            }).ToList();

        IncrementLog("Жизненный цикл");

        //представляет ссылками связи заявки с её подзадачами
        if (!isNew && (model.ParentId > 0 || model.TaskConfigutation.TaskHasChild))
        {
            // level5 is the depth of the parent, so the tree's top row is the parent at level 0.
            // For a path like "1/4/9" with a parent, there are 2 slashes minus 1, giving 1. "1/4"
            // then gets level 0, "1/4/9" level 1 and "1/4/9/12" level 2.
            var path5 = dbTask.Path;
            var parentId5 = model.ParentId;
            var level5 = path5.Count(c => c == '/') - (parentId5.HasValue ? 1 : 0);

            // Collects, under the same root, this task, every descendant whose path starts with
            // this path plus "/" (matched with ILike), and the direct parent, all sorted by path.
            var relatedTasks = await (from t in dc.Tasks.Where(t => t.RootId == dbTask.RootId &&
                                                                   (t.Path == dbTask.Path || EF.Functions.ILike(t.Path, dbTask.Path + "/%") ||
                                                                    dbTask.ParentId.HasValue &&
                                                                    t.Id == dbTask.ParentId))
                                      orderby t.Path
                                      select new TaskTreeView
                                      {
                                          Id = t.Id,
                                          StatusImage16 = t.Status.Image16,
                                          StatusNameXml = t.Status.NameXml,
                                          Name = t.Name,
                                          Path = t.Path,
                                          ParentId = t.ParentId
                                      }).ToListAsync();
            var relatedTasksIds = relatedTasks.Select(s => s.Id);
            // taskIds keeps the related tasks the user may see according to FilterTasksByUser. The
            // others are marked ReadOnly in the tree.
            var taskIds = FilterTasksByUser(dc, dc.Tasks.AsQueryable(), identity)
                .Select(s => s.Id)
                .Where(t => relatedTasksIds.Contains(t))
                .ToList();

            foreach (var task in relatedTasks)
            {
                task.ReadOnly = !taskIds.Contains(task.Id);
                task.Level = task.Path.Split('/').Count() - 1 - level5;
                // Childs links each node to its direct children from the same list, so TaskTree is
                // flat while each node still nests its children.
                task.Childs = relatedTasks.Where(p => p.ParentId == task.Id).ToList();
            }

            model.TaskTree = relatedTasks;
        }
        IncrementLog("Подзадачи");
        // In debug mode, the final stage is logged and all entries are joined into DebugLog.
        if (debug)
        {
            logList.Add($"Сформировали, заняло: {(DateTime.Now - now).TotalMilliseconds}");
            stopwatch.Stop();
            model.DebugLog = string.Join("\n", logList);
        }
        return model;
    }
}
