using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit;
using AlraNix.Common;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Helpers.Notification;
using AlraNix.Domain.Helpers.NotifierData;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.API;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Helpers.Json;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        private readonly global::AlraNix.Domain.Services.ITaskService _alraNixTaskService;

        /// <summary>
        /// Builds the full ticket form for ticket id and, for each status in it, sets IsCancel from
        /// taskRightsService.CanApplyStatus. Returns null when the domain service finds no ticket.
        /// </summary>
        public async Task<TaskFormView?> Get(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, int id, string include, int? newTaskTypeId = null, int? newServiceId = null)
        {
            var taskRights = await taskRightsService.Get(id);
            // Includes are lower-cased and empty entries dropped, so "" or a trailing comma yields
            // no extra include names.
            var includes = include.ToLower().Split(',').Where(x => x != "").ToArray();
            var cacheManager = new HybridCacheManager();
            var logger = LoggerHelper.GetDefaultLogger("AlraNix.API.Domain.TaskService.Get", GlobalConfiguration.Config);
            var tasksService = new global::AlraNix.Domain.Services.TaskService(dc, principal.Identity, cacheManager, logger);
            var taskView = tasksService.Get(id, taskRights, includes);
            if (taskView == null) return null;
            TaskFormView taskFormView = taskView;
            // Rights are checked one status at a time, awaiting each call in turn, so cost grows
            // with the number of statuses on the form.
            foreach (var statusView in taskFormView.Statuses)
            {
                statusView.IsCancel = await taskRightsService.CanApplyStatus(id, statusView.Id);
            }
            return taskFormView;
        }

        /// <summary>
        /// Recalculates workflow, statuses and SLA deadlines after form field number field changes.
        /// Only 1 to 4 are accepted; any other value throws ArgumentException.
        /// </summary>
        public TaskPartialView? Get(AlraNixDataContext dc, IAlraNixIdentity identity, int field, int oldworkflowid, int serviceid, int priorityid, int statusid
            , int? taskid = null, int? creatorid = null, int? tasktypeid = null, string assetids = null, string categoryids = null)
        {
            // Zero or negative type ids are treated as no type; null stays null because the
            // comparison is false.
            if (tasktypeid <= 0) tasktypeid = null;
            int[] assetIds = null;
            // Empty items are skipped, so "3,,5" gives [3, 5]; a non-numeric item makes
            // Convert.ToInt32 throw FormatException.
            if (!string.IsNullOrEmpty(assetids))
                assetIds = assetids.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
            int[] categoryIds = null;
            if (!string.IsNullOrEmpty(categoryids))
                categoryIds = categoryids.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
            TaskFieldEnum byField;
            switch (field)
            {
                case 1:
                    byField = (TaskFieldEnum)field;
                    break;
                case 2:
                    byField = (TaskFieldEnum)field;
                    break;
                case 3:
                    byField = (TaskFieldEnum)field;
                    break;
                case 4:
                    byField = (TaskFieldEnum)field;
                    break;
                default:
                    throw new ArgumentException("Параметр \"field\" задан некорректно");
            }
            // Raises ArgumentException here, before calling the domain service, when field is out
            // of range.
            var workflowAndSLA = _alraNixTaskService.GetWorkflowAndSLA(byField, oldworkflowid, serviceid, priorityid, taskid, statusid, creatorid, tasktypeid, assetIds, categoryIds, dc, identity);
            if (workflowAndSLA != null)
            {
                var taskPartialView = new TaskPartialView();
                // Each part is filled only when its flag is set, so the caller receives null for
                // parts that were not recalculated.
                if (workflowAndSLA.CalculateSLAData)
                {
                    taskPartialView.ReactionDate = (DateTime?)workflowAndSLA.SLAData?.ReactionTime;
                    taskPartialView.Deadline = (DateTime?)workflowAndSLA.SLAData?.ResolutionTime;
                }
                if (workflowAndSLA.CalculateWorkflowData)
                {
                    // When WorkflowData is null, StatusId, Statuses and WorkflowId all stay null
                    // even though the flag is set.
                    taskPartialView.StatusId = workflowAndSLA.WorkflowData != null ? (int?)workflowAndSLA.WorkflowData.SelectedStatusId : new int?();
                    taskPartialView.Statuses = workflowAndSLA.WorkflowData?.Statuses.Select<StatusView, IdName>((Func<StatusView, IdName>)(x => new IdName()
                    {
                        Id = x.Id,
                        Name = x.Name
                    })).ToArray();
                    taskPartialView.WorkflowId = workflowAndSLA.WorkflowData != null ? (int?)workflowAndSLA.WorkflowData.WorkflowId : new int?();
                }
                return taskPartialView;
            }
            // A null result gives an empty view rather than null, unlike the ticket form Get
            // above.
            return new TaskPartialView();
        }

        /// <summary>
        /// Creates the ticket as the standard type through the Api channel, then sets IsCancel on
        /// each returned status for the new ticket id.
        /// </summary>
        public async Task<TaskFormView?> Create(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, object taskEdit)
        {
            var cacheManager = new HybridCacheManager();
            var logger = LoggerHelper.GetDefaultLogger("AlraNix.API.Domain.TaskService.Create", GlobalConfiguration.Config);
            // May be null when no standard type exists; the null is passed to the domain Create
            // unchanged.
            var taskTypeId = GetStandartTypeId(dc);
            var tasksService = new global::AlraNix.Domain.Services.TaskService(dc, principal.Identity, cacheManager, logger);
            var taskIView = await tasksService.Create(taskEdit, taskTypeId, SettingsMonitoringTypeSystemEnum.Api, true)
                ?? throw new ServerAPIException(StatusCodes.InternalError, "Не удалось создать заявку.");
            TaskFormView taskFormView = taskIView.Item1;
            var taskView = taskIView.Item2;
            var taskId = taskView.Id;

            foreach (var statusView in taskFormView.Statuses)
            {
                statusView.IsCancel = await taskRightsService.CanApplyStatus(taskId, statusView.Id);
            }

            return taskFormView;
        }

        private int? GetStandartTypeId(AlraNixDataContext dc)
        {
            // Only a standard type with no controller name counts; a null or empty name both
            // qualify, and the first match wins.
            var taskType = dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == null || x.ControllerName == ""));
            if (taskType == null) return null;
            return taskType.Id;
        }
    }
}
