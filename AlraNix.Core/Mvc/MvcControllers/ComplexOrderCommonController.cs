/*
 * Answers small JSON and boolean requests made while complex order task rows are filled in. It
 * tells which task type a service implies, checks whether a task type or an executor belongs to a
 * service, and suggests default executors. It also computes per-row reaction and resolution dates,
 * decides whether the executor field may be set, and fetches a task type's required fields. Most
 * actions open their own AlraNixDataContext for the call and dispose it before returning, and
 * where an injected service needs a context it receives that one. The controller keeps no state of
 * its own between calls, so the actions may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using AlraNix.Specifications;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Mvc.MvcControllers {
    /// <summary>
    /// Методы для ComplexOrderController, вызываемые из JavaScript
    /// </summary>
    public class ComplexOrderCommonController : Controller {
        private readonly ITaskService _taskService;
        private readonly ITaskAutoAssignService _taskAutoAssignService;
        private readonly ITaskTypeListService _taskTypeListService;

        public ComplexOrderCommonController(
            ITaskService taskService,
            ITaskAutoAssignService taskAutoAssignService,
            ITaskTypeListService taskTypeListService) {
            _taskService = taskService;
            _taskAutoAssignService = taskAutoAssignService;
            _taskTypeListService = taskTypeListService;
        }

        [HttpPost]
        /// <summary>
        /// Когда выбрали всего один вид обращения (Тип задачи), то подставляем его в списке видов обращений (иначе ошибка в EditTaskTable при применении инструментов массового редактирования)
        /// </summary>
        public JsonResult GetTaskTypeByService(int serviceId) {
            using (AlraNixDataContext dc = new AlraNixDataContext()) {
                // The query is built once and run twice, once by Count and once by First.
                var q = dc.ServiceTaskTypes.Where(p => p.ServiceId == serviceId);
                // Exactly one link is required: with zero or several task types on the service,
                // JSON null is returned.
                if (q.Count() != 1)
                    return Json(null);
                var sp = q.First();
                // The reply is a key/value pair with the id as a string, e.g. {k: "7", v: the task
                // type name}.
                return Json(new { k = sp.TaskTypeId.ToString(), v = sp.TaskType.Name });
            }
        }

        [HttpPost]
        /// <summary>
        /// Проверка на наличие записи в базе
        /// </summary>
        public bool ValidateComplexOrderTaskType(int? taskTypeId, int? serviceId) {
            // A missing id counts as invalid here, while the Ex variant below reports no error in
            // that case.
            if (!taskTypeId.HasValue || !serviceId.HasValue)
                return false;

            using (AlraNixDataContext dc = new AlraNixDataContext()) {
                return dc.ServiceTaskTypes.Any(p => p.ServiceId == serviceId && p.TaskTypeId == taskTypeId);
            }
        }

        [HttpPost]
        /// <summary>
        /// Проверка на наличие записи в базе для типа обращения (Тип задачи) с детальным сообщением об ошибках
        /// </summary>
        public JsonResult ValidateComplexOrderTaskTypeEx(int? taskTypeId, int? serviceId, IAlraNixIdentity identity) {
            // While either id is still unset, no error is reported, so this check passes until
            // both values are chosen.
            if (!taskTypeId.HasValue || !serviceId.HasValue)
                return Json(new { IsError = false, Message = "" });

            using (AlraNixDataContext dc = new AlraNixDataContext()) {
                if (!dc.ServiceTaskTypes.Any(p => p.ServiceId == serviceId && p.TaskTypeId == taskTypeId))
                    return Json(new { IsError = true, Message = ResourceHelper.GeneralResource("ComplexOrder.Error1") });
                // The success reply carries no Message property, unlike the reply for missing ids.
                return Json(new { IsError = false });
            }
        }

        [HttpPost]
        /// <summary>
        /// Проверка на наличие записи в базе
        /// </summary>
        public bool ValidateComplexOrderExecutor(string executorIdStr, int? serviceId, string etype) {
            // An empty executor is accepted without touching the database.
            if (String.IsNullOrEmpty(executorIdStr))
                return true;

            if (!serviceId.HasValue)
                return false;

            int executorId;
            // A non-numeric string leaves executorId at 0, and the lookup then searches for id 0.
            Int32.TryParse(executorIdStr, out executorId);

            using (AlraNixDataContext dc = new AlraNixDataContext()) {
                // isError ends up true only when a matching link exists, so true means the
                // executor belongs to the service; an etype other than group or user yields false.
                bool isError = false;

                if (etype == "group")
                    isError = dc.ServiceExecutorGroups.Where(p => p.ServiceId == serviceId && p.ExecutorGroupId == executorId).Any();
                else if (etype == "user")
                    isError = dc.ServiceUserSimplyViews.Where(ServiceUserViewSpecifications.ActualServiceUsers(serviceId.Value).And(ServiceUserViewSpecifications.Executors()).Predicate).Any(p => p.UserId == executorId);

                return isError;
            }
        }

        /// <summary>
        /// Определяет кол-во найденных кандидатов на исполнителя (пользователь и бригада)
        /// </summary>
        public JsonResult GetAutoAssignExecutors(int serviceId, int taskTypeId, int? executorUserId, int? executorGroupId, IAlraNixIdentity identity) {
            // When both a user and a group are already chosen there is nothing to suggest, so JSON
            // null is returned.
            if (executorGroupId.HasValue && executorUserId.HasValue)
                return Json(null);

            using (var dc = new AlraNixDataContext()) {
                // "eus" holds the user suggestion and "egs" the group suggestion; each key is
                // added only when that kind of executor is not chosen yet, so with both missing
                // both keys are present.
                Dictionary<string, object> execPairs = new Dictionary<string, object>();

                if (!executorUserId.HasValue) {
                    int[] executorIds = _taskAutoAssignService.GetDefaultExecutorIdsOnCreateTask(serviceId, dc);
                    int i = 0, tc = 0;
                    string name = "";

                    if (executorIds != null) {
                        tc = executorIds.Length;
                        // tc counts the candidates and i is the first one's id, e.g. ids [12, 40]
                        // give k "12" and tc "2", while null or empty gives k "0", an empty name
                        // and tc "0".
                        i = tc > 0 ? executorIds[0] : 0;
                        // First throws when no user has that id, so every id returned by the
                        // service must exist in Users.
                        name = i > 0 ? dc.Users.First(p => p.Id == i).Name : "";
                    }

                    execPairs.Add("eus", new { k = i.ToString(), v = name, tc = tc.ToString() });
                }

                if (!executorGroupId.HasValue) {
                    var eg = _taskAutoAssignService.GetDefaultExecutorGroupsOnCreateTask(serviceId, dc);
                    int i = 0, tc = 0;
                    string name = "";

                    if (eg != null) {
                        tc = eg.Length;
                        i = tc > 0 ? eg[0].Id : 0;
                        // The group name comes from the returned object itself, with no further
                        // query.
                        name = i > 0 ? eg[0].Name : "";
                    }

                    execPairs.Add("egs", new { k = i.ToString(), v = name, tc = tc.ToString() });
                }

                return Json(execPairs);
            }
        }

        /// <summary>
        /// One row sent for date calculation; RowIndex is copied unchanged into the result so each
        /// answer can be tied to its row.
        /// </summary>
        public class TaskTableSlaOnCreateModel {
            public int RowIndex { get; set; }
            public Int32 TemplateServiceId { get; set; }
            public Int32 TemplateTaskTypeId { get; set; }
        }

        public JsonResult GetTaskTableSlaOnCreate(int creatorId, List<TaskTableSlaOnCreateModel> data, IAlraNixIdentity identity) {
            if (data == null)
                return Json(null);

            using (var dc = new AlraNixDataContext()) {
                var result = new List<object>();

                foreach (var item in data) {
                    // Rows without a service or task type get no entry at all, so the result can
                    // be shorter than data.
                    if (item.TemplateServiceId == 0 || item.TemplateTaskTypeId == 0)
                        continue;

                    int rowIndex = item.RowIndex;
                    string terminationDt = "", reactionDt = "";
                    // Dates are computed only when the current identity is a user of the row's
                    // service who is neither deleted nor archived; otherwise the row comes back
                    // with empty date strings.
                    var su = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == item.TemplateServiceId && su.UserId == identity.Id && (!su.IsDeleted && !su.IsArchive));

                    if (su != null) {
                        // A service without a default priority is passed as priority 0.
                        int priorityId = su.Service.DefaultPriorityId.HasValue ? su.Service.DefaultPriorityId.Value : 0;
                        var sla = _taskService.GetReactionAndResolutionDates(item.TemplateServiceId, priorityId, 0, creatorId, item.TemplateTaskTypeId, new int[0], new int[0], dc, identity);

                        // A null result from the SLA calculation also leaves both dates empty.
                        if (sla != null) {
                            terminationDt = sla.ResolutionTime.ToDateString();
                            reactionDt = sla.ReactionTime.ToDateString();
                        }
                    }

                    result.Add(new { RowIndex = rowIndex, TerminationDt = terminationDt, ReactionDt = reactionDt });
                }

                return Json(result);
            }
        }

        /// <summary>
        /// Проверяет видимость формы для роли пользователя которая его будет выполнять задачу
        /// </summary>
        public JsonResult CheckComplexOrderPermissions(int? taskTypeId, int serviceId, IAlraNixIdentity identity) {
            // Without a task type, JSON null is returned instead of a CanCreate flag.
            if (!taskTypeId.HasValue)
                return Json(null);

            using (AlraNixDataContext dc = new AlraNixDataContext()) {
                // canCreate stays false when the identity is not an active user of the service.
                bool canCreate = false;

                var suv = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == serviceId && su.UserId == identity.Id && ( !su.IsDeleted && !su.IsArchive));

                if (suv != null) {
                    // The Executors main field of the task type is looked up together with its
                    // permission for the user's role on this service; a missing field or a missing
                    // permission row falls back to true, e.g. a task type without an Executors
                    // main field lets any active service user set the executor.
                    canCreate = dc.TaskTypeMainFields
                            .Where(p => p.TaskTypeId == taskTypeId)
                            .Select(p => new { Field = p.MainField, FiedlRolePermision = p.TaskTypeMainFieldPermissions.FirstOrDefault(c => c.RoleId == suv.RoleId) })
                            .FirstOrDefault(x => x.Field == (int)TaskMainFieldsEnum.Executors)?.FiedlRolePermision?.CanCreate ?? true;
                }

                return Json(new { CanCreate = canCreate }); 
            }
        }

        /// <summary>
        /// Получаем необходимые поля при создании и редактировании задачи по виду обращения (Тип задачи)
        /// </summary>
        /// <param name="taskTypeId">Тип задачи</param>
        public JsonResult CheckTaskTypeRequiredFields(int taskTypeId, IAlraNixIdentity identity) {
            // The list holds the Creator and Executors main-field values and is passed as the last
            // argument.
            List<int> roles = new List<int>() {
                (int)TaskMainFieldsEnum.Creator,
                (int)TaskMainFieldsEnum.Executors
            };

            // Both boolean flags are passed as true, and the service result is sent back as the
            // data property of the JSON object.
            var data = _taskTypeListService.CheckTaskTypeRequiredFields(taskTypeId, true, true, identity, roles);
            return Json(new { data });
        }
    }
}
