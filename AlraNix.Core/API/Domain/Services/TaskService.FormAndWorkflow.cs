/*
 * Connects the ticket form and workflow endpoints to lower-level task helpers. The id-based Get
 * and Create pass their arguments, in a different order, to other overloads. The field-based Get
 * parses comma-separated asset and category ids and accepts only four changed fields. It then asks
 * _alraNixTaskService for workflow and SLA data and copies into a TaskPartialView only the parts
 * flagged as recalculated.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit;
using AlraNix.Common;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        /// <summary>
        /// Builds the full ticket form for ticket id (GetTaskFormAsync); typeId and serviceId redraw it
        /// for a pending type or service change. Returns null when no ticket has this id.
        /// </summary>
        public Task<TaskFormView?> Get(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, int id, string embeddedFields, int? typeId = null, int? serviceId = null)
        {
            // The principal is cast to ClaimsPrincipal, so an implementation that is not one
            // throws InvalidCastException here.
            return GetTaskFormAsync(dc, id, (ClaimsPrincipal)principal, embeddedFields, typeId, serviceId, taskRightsService);
        }

        public TaskPartialView? Get(AlraNixDataContext dc, IAlraNixIdentity identity, int field, int oldworkflowid, int serviceid, int priorityid, int statusid
            , int? taskid = null, int? creatorid = null, int? tasktypeid = null, string assetids = null, string categoryids = null)
        {
            // Zero or negative means no type. A null value stays null because a lifted comparison
            // with null is false.
            if (tasktypeid <= 0) tasktypeid = null;
            int[] assetIds = null;
            // A null or empty list leaves assetIds null rather than an empty array. Empty entries
            // are dropped, so "3,,5," gives [3, 5], while a non-numeric entry makes
            // Convert.ToInt32 throw FormatException.
            if (!string.IsNullOrEmpty(assetids))
                assetIds = assetids.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
            int[] categoryIds = null;
            if (!string.IsNullOrEmpty(categoryids))
                categoryIds = categoryids.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
            TaskFieldEnum byField;
            // Only Priority, User, AssetType and Category are accepted; any other field value
            // throws ArgumentException before any workflow lookup.
            switch (field)
            {
                case (int)TaskFieldEnum.Priority:
                    byField = (TaskFieldEnum)field;
                    break;
                case (int)TaskFieldEnum.User:
                    byField = (TaskFieldEnum)field;
                    break;
                case (int)TaskFieldEnum.AssetType:
                    byField = (TaskFieldEnum)field;
                    break;
                case (int)TaskFieldEnum.Category:
                    byField = (TaskFieldEnum)field;
                    break;
                default:
                    throw new ArgumentException("Параметр \"field\" задан некорректно");
            }
            var workflowAndSLA = _alraNixTaskService.GetWorkflowAndSLA(byField, oldworkflowid, serviceid, priorityid, taskid, statusid, creatorid, tasktypeid, assetIds, categoryIds, dc, identity);
            if (workflowAndSLA != null)
            {
                var taskPartialView = new TaskPartialView();
                // SLA dates are copied only when the helper reports them as recalculated;
                // otherwise they stay unset, so the caller keeps its current values.
                if (workflowAndSLA.CalculateSLAData)
                {
                    taskPartialView.ReactionDate = workflowAndSLA.SLAData?.ReactionTime;
                    taskPartialView.Deadline = workflowAndSLA.SLAData?.ResolutionTime;
                }
                if (workflowAndSLA.CalculateWorkflowData)
                {
                    // When WorkflowData is null, StatusId, Statuses and WorkflowId all come out
                    // null.
                    taskPartialView.StatusId = workflowAndSLA.WorkflowData != null ? workflowAndSLA.WorkflowData.SelectedStatusId : new int?();
                    taskPartialView.Statuses = workflowAndSLA.WorkflowData?.Statuses.Select(x => new IdName()
                    {
                        Id = x.Id,
                        Name = x.Name
                    }).ToArray();
                    taskPartialView.WorkflowId = workflowAndSLA.WorkflowData != null ? workflowAndSLA.WorkflowData.WorkflowId : new int?();
                }
                return taskPartialView;
            }
            // A null lookup result still yields an empty view, so neither path returns null.
            return new TaskPartialView();
        }

        /// <summary>
        /// Creates the ticket from the posted fields (the dynamic Create of this class).
        /// </summary>
        public Task<TaskFormView?> Create(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, object taskEdit)
        {
            // Forwards to the overload that takes taskRightsService before principal.
            return Create(dc, taskRightsService, principal, taskEdit);
        }

        private int? GetStandartTypeId(AlraNixDataContext dc)
        {
            // This is the first standard type whose ControllerName is null or empty. With no
            // ordering, the database decides which one wins when several match. The method returns
            // null when none match.
            var taskType = dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == null || x.ControllerName == ""));
            if (taskType == null) return null;
            return taskType.Id;
        }
    }
}
