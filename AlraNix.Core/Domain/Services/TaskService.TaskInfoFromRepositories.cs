/*
 * Builds the TaskInfoDto for a task page from the task, its service, executors, observers, files,
 * history, child tasks and edit rights. Executor and observer search lists are filled from one
 * source, checked in order: a task being copied, the posted form after an error, the task's own
 * assignments, or a subdivision initiator. The submit model is then initialised, and any search
 * results it holds take precedence over those lists. A missing service or subdivision on the
 * submit model is filled with a default before the DTO is assembled.
 */
using Common.Extensions;
using Common.Helpers;
using Common.Helpers.TransliterationGenerator;
using Common.Tools;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Events;
using AlraNix.Events.Impl;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace AlraNix.Domain.Services
{
    public partial class TaskService : ITaskService, ITaskCoordinationService, ITaskListService, ITaskViewService
    {
        /// <summary>
        /// Returns TaskInfoDto to show in on the Index page.
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="dbTask"></param>
        /// <param name="copyTaskId"></param>
        /// <param name="submitModel"></param>
        /// <param name="editToken"></param>
        /// <param name="principal"></param>
        /// <param name="error"></param>
        /// <param name="debug"></param>
        /// <param name="serviceRoleId"></param>
        /// <param name="maxExecutors"></param>
        /// <param name="maxObservers"></param>
        /// <returns></returns>
        public virtual async Task<TaskInfoDto> GetTaskInfoViewModelAsync(AlraNixDataContext dc, Models.Task dbTask, int serviceRoleId, int? copyTaskId, ITaskSubmitModel submitModel, EditTokenViewModel editToken, IAlraNixPrincipal principal,
            bool error = false, int maxExecutors = 5, int maxObservers = 5, bool debug = false)
        {
            var repository = dc.GetRepository<Models.Task>(); // use for managing tasks
            var serviceRepository = dc.GetRepository<Service>(); // use for managing services
            var token = Guid.NewGuid().ToString(); // task token
            Event e = default; // event of changing task creating, null because the task has not yet been created
            Models.Task oldTask = default; // last task version, null
            var service = await dc.Services.FirstOrDefaultAsync(x => x.Id == dbTask.ServiceId); // Service from db
            var executorService = repository.ExecutorSearch; // search in executors
            // The observer search is obtained from the executor search through Clone, and the two
            // lists are filled separately below.
            var observerService = executorService.Clone(); // search in observers
            EditModel editModel = default; // model containing task editing data
            editModel = dbTask.GetEditModel(dc, principal);
            // If copyTaskId matches no row, copyTask stays null and the later branches choose the
            // sources instead.
            var copyTask = copyTaskId is null
                ? null
                : await dc.Tasks.FirstOrDefaultAsync(x => x.Id == copyTaskId);
            if (copyTask is not null)
            {
                // A copy keeps the current task's service only when the form sent none and that
                // service is the same as the copied task's service.
                if (!submitModel.ServiceId.HasValue && service is not null && service.Id.Equals(copyTask.ServiceId))
                    submitModel.ServiceId = service.Id;
                var noActiveExecutors = !dbTask.Executors.Any(x => x.IsActive == true);
                // The copied task's single executor is added as a TaskExecutor only when dbTask
                // has no active executor. It is added to the context here, so it is stored only if
                // the caller saves.
                if (copyTask.ExecutorId.HasValue && noActiveExecutors)
                    dc.TaskExecutors.Add(new TaskExecutor() { ExecutorId = copyTask.ExecutorId.Value, Task = dbTask });
                executorService.Executors.AddRange(copyTask.TaskExecutors);
                observerService.Executors.AddRange(copyTask.TaskObservers);
            }
            else if (error)
            {
                // After a failed submit, the users posted in the form are shown again instead of
                // the stored assignments.
                executorService.Executors.AddRange(submitModel.GetExecutors());
                observerService.Executors.AddRange(submitModel.GetObservers());
            }
            else if (dbTask.Executors.Any() || dbTask.Observers.Any())
            {
                executorService.Executors.AddRange(dbTask.Executors);
                observerService.Executors.AddRange(dbTask.Observers);
            }
            else if (dbTask.SubdivisionId.HasValue)
            {
                // With no assignments but a known subdivision, the initiator found for the service
                // role, subdivision and current user becomes the only executor, if one exists.
                var currentUserId = principal.ToUser().UserId;
                var executor = serviceRepository.GetInitiator(serviceRoleId, dbTask.SubdivisionId.Value, currentUserId);
                if (executor is not null) executorService.Executors.Add(executor);
            }
            await submitModel.Init(editModel, dc, principal, debug);
            var executorSummary = submitModel.GetExecutorSearchResult()?.GetAllVisibleUsers().Select(User.GetSearchResultMapping(principal)) ?? executorService.GetResultTableData(principal);
            var observerSummary = submitModel.GetObserverSearchResult()?.GetAllVisibleUsers().Select(User.GetSearchResultMapping(principal)) ?? observerService.GetResultTableData(principal);

            // do not assign default service when cloned task by admin not provided ServiceId
            if (!dbTask.HasEvents && copyTask == null && submitModel.ServiceId == null)
            {
                // Applies only to a task with no events that is not a copy and has no submitted
                // service. A missing subdivision on either side is passed as 0.
                service = serviceRepository.GetInitial(serviceRoleId, dbTask.SubdivisionId.GetValueOrDefault(), submitModel.SubdivisionId ?? 0);
                submitModel.ServiceId = service.Id;
            }
            // The pattern binds before &&, so a submitted 0 or null with no stored subdivision
            // falls back to the current user's subdivision.
            if (submitModel.SubdivisionId is null or 0 && dbTask.SubdivisionId == null)
            {
                var initiator = principal.ToUser();
                submitModel.SubdivisionId = initiator.SubdivisionId;
            }

            // After an error, the posted HTML is sanitised before it is shown again; otherwise the
            // stored description is used.
            var description = error
                ? HtmlSanitizerHelper.Sanitize(submitModel.Description)
                : dbTask.Description;
            // Rate takes the newest rate by Date, and DefaultSubdivisionId prefers the task's own
            // subdivision over the submitted one.
            var model = new TaskInfoDto()
            {
                Task = dbTask,
                AlraNixPrincipal = principal,
                Copy = copyTask,
                Services = serviceRepository.Items.ToList(),
                Files = dbTask.Files?.Select(TaskFile.GetMapping(dc, principal)).ToList(),
                Description = description,
                ChangeHistoryRecords = dbTask.GetHistoryTable(dc, principal),
                Children = dbTask.GetChildrenResultTable(dc, serviceRepository.Items, principal, debug),
                IsEditable = dbTask.IsEditable(dc, principal),
                Event = e,
                AllUsers = principal.AllUsers,
                Editors = dbTask.GetEditorsList(dc).Select(User.GetApproverMapping(principal)).ToList(),
                LastVersion = oldTask != null,
                Rate = dbTask.TaskRates?.OrderByDescending(x => x.Date).FirstOrDefault(),
                DefaultSubdivisionId = dbTask.SubdivisionId ?? submitModel.SubdivisionId,
                ExecutorSearchSummary = executorSummary,
                ObserverSearchSummary = observerSummary,
                SubmitModel = submitModel
            };

            // A task without an event is editable, and the current user counts as its editor.
            // Otherwise both flags come from checks against the principal.
            if (dbTask.EventId is null)
            {
                model.IsEditable = true;
                model.IsEditor = true;
            }
            else
            {
                model.IsEditable = dbTask.IsEditable(dc, principal);
                model.IsEditor = dbTask.IsEditor(dc, principal);
            }
            return model;
        }
    }
}
