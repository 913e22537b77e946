/*
 * Serves task-screen actions for knowledge base lookup and for adding or removing categories on
 * several tasks at once, plus two helpers for task editing. The KB actions load documents from _dc
 * and check view permission against the current user before returning a dialog, search results,
 * details or plain-text content. The category dialogs first call getChooseCategoryExtendData to
 * split the selected tasks into those whose type lets the user's role edit categories and those
 * refused per task type, and the views receive both parts through ViewBag. The apply actions hand
 * the lists to _taskService and show its result.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlraNix.Mvc.MvcControllers
{
    public partial class TaskController : Controller
    {
        /// <summary>
        /// Checks in a fixed order: a ViewResult on the model wins, then a RedirectResult, and only
        /// when both are null is the success callback invoked with the model.
        /// </summary>
        [NonAction]
        protected ActionResult GetTaskActionResult(ITaskViewModel model, Func<ITaskViewModel, ActionResult> success)
        {
            if (model.ViewResult != null)
            {
                return View(model.ViewResult.ViewPath, model.ViewResult.Model);
            }
            if (model.RedirectResult != null)
            {
                return RedirectToAction(model.RedirectResult.Action, model.RedirectResult.Controller, model.RedirectResult.RouteValues);
            }
            return success.Invoke(model);
        }

        // База знаний
        [HttpGet]
        public ActionResult KbSearchDialog()
        {
            return View("KbSearch/Dialog");
        }

        /// <summary>
        /// Builds up to 50 visible documents as an Id-to-Name map for the results view.
        /// </summary>
        public ActionResult FindKbDocuments(string q, [FromServices] IAlraNixPrincipal principal)
        {
            q = q?.Trim();
            // The "tid" value is treated as absent when it is empty, whitespace or the literal
            // "null"; otherwise "3,7" becomes [3, 7], and any non-numeric item makes int.Parse
            // throw.
            var tagIds = RequestHelper.QueryForm(Request, "tid") == "null" || String.IsNullOrWhiteSpace(RequestHelper.QueryForm(Request, "tid")) ? null : RequestHelper.QueryForm(Request, "tid").Split(',').Select(int.Parse).ToArray();
            var currentUserId = ((IAlraNixIdentity)principal.Identity).Id;
            var source = _dc.KBDocuments.AsQueryable();
            if (!String.IsNullOrEmpty(q))
            {
                // With a search term, text matches and tag matches are combined and deduplicated,
                // so a document found both ways appears once; without a term every document is a
                // candidate.
                source = KBDocument.GetDocumentTextSearchQuery(_dc, q, 0, currentUserId).Concat(KBDocument.GetTagSearchQuery(_dc, q, 0)).Distinct();
            };
            if (tagIds != null && tagIds.Length > 0)
            {
                // Only documents carrying at least one of the requested tags are kept.
                source = source.Where(s => s.KBDocumentTags.Any(d => tagIds.Contains(d.TagId)))
                               .OrderByDescending(s => s.KBDocumentTags.Count(d => tagIds.Contains(d.TagId))); ;
            }
            source = source.OrderByDescending(e => e.Rating);
            // Materializes the query so CanUserView, which needs _dc and the user id, runs in
            // memory on each candidate; the rating order is applied before this step and the
            // 50-item cap after it.
            source = source.ToList().Where(e => e.CanUserView(_dc, currentUserId)).AsQueryable();
            ViewData.Model = source.Take(50).ToDictionary(e => e.Id, e => e.Name);
            return View("KbSearch/Result");
        }

        public ActionResult KbDocumentDetails(int id)
        {
            // First throws when no document has this id, so an unknown id fails before the
            // permission check rather than returning NotFound.
            var document = _dc.KBDocuments.First(e => e.Id == id);
            if (!CanCurrentUserViewKbDocument(document))
            {
                return NotFound();
            }
            ViewData.Model = document;
            return View("KbSearch/Details");
        }

        public ActionResult KbDocumentPaste(int id)
        {
            var document = _dc.KBDocuments.First(e => e.Id == id);
            if (!CanCurrentUserViewKbDocument(document))
            {
                return NotFound();
            }
            // A null description is replaced by a single space so the string calls below have
            // input.
            var desc = document.Description ?? " ";
            // Closing paragraph, list item and br tags become line breaks before the remaining
            // markup is stripped, keeping the text's block structure as plain lines.
            desc = FormatHelper.RemoveTags(FormatHelper.RemoveLiTag(desc.Replace("</p>", Environment.NewLine)).Replace("</li>", Environment.NewLine).Replace("<br>", Environment.NewLine));
            // Any run of CR and LF characters, such as a blank line between paragraphs, collapses
            // to one Environment.NewLine.
            desc = Regex.Replace(desc, @"[\r\n]+", Environment.NewLine);
            return Content(desc.Replace("&nbsp;", " "));
        }

        /// <summary>
        /// Resolves the principal from request services because the calling actions do not receive
        /// it as a parameter.
        /// </summary>
        private bool CanCurrentUserViewKbDocument(KBDocument document)
        {
            var principal = HttpContext.RequestServices.GetRequiredService<IAlraNixPrincipal>();
            var currentUserId = ((IAlraNixIdentity)principal.Identity).Id;
            return document.CanUserView(_dc, currentUserId);
        }

        [HttpPost]
        public ActionResult TasksUnsetCategoriesDialog(List<int> taskIds, [FromServices]IAlraNixIdentity identity)
        {
            var slaWorkflowSettings = _taskService.GetSlaWorkflowSettingsFromDatabase();

            // True when Category appears in either list returned by
            // GetSlaWorkflowSettingsFromDatabase, letting the dialog show that categories take
            // part in those settings.
            ViewBag.IsSlaAndWorkflowSettings = slaWorkflowSettings.Item1.Contains(TaskFieldEnum.Category) || slaWorkflowSettings.Item2.Contains(TaskFieldEnum.Category);

            var chooseCategoryData = getChooseCategoryExtendData(taskIds, identity);
            ViewBag.tasksSuccess = chooseCategoryData.Item1;
            ViewBag.canEditTaskTypes = chooseCategoryData.Item2;


            // Lists each category attached to at least one editable task once, grouped by category
            // id, with TaskIds limited to the editable tasks that carry it, so tasks the user may
            // not edit never appear in the unset dialog.
            List<TaskListUnsetCategoryViewModel> cats = _dc.TaskCategories
                 .Where(p => chooseCategoryData.Item1.Contains(p.TaskId))
                 .Select(s => s.Category)
                 .GroupBy(p => p.Id)
                 .Select(
                        s => new TaskListUnsetCategoryViewModel
                        {
                            Id = s.First().Id,
                            Name = s.First().Name,
                            TaskIds = s.SelectMany(ss => ss.TaskCategories.Where(p => chooseCategoryData.Item1.Contains(p.TaskId)).Select(sss => sss.TaskId)).Distinct()
                        }
                        ).ToList();
            return View("ListChooseCategories/TasksUnsetCategoriesDialog", cats);
        }

        [HttpPost]
        public ActionResult TasksUnsetCategories(List<int> tids, List<int> cids, [FromServices]IAlraNixIdentity identity)
        {
            TasksChooseCategoryResult result = _taskService.UnsetCategories(_dc, tids, cids, identity, true);
            return View("ListChooseCategories/TasksChooseCategoryResult", result);
        }

        [HttpPost]
        public ActionResult TasksSetCategoriesDialog(List<int> taskIds, IAlraNixIdentity identity)
        {
            var slaWorkflowSettings = _taskService.GetSlaWorkflowSettingsFromDatabase();

            ViewBag.IsSlaAndWorkflowSettings = slaWorkflowSettings.Item1.Contains(TaskFieldEnum.Category) || slaWorkflowSettings.Item2.Contains(TaskFieldEnum.Category);

            var chooseCategoryData = getChooseCategoryExtendData(taskIds, identity);
            ViewBag.tasksSuccess = chooseCategoryData.Item1;
            ViewBag.canEditTaskTypes = chooseCategoryData.Item2;

            return View("ListChooseCategories/TasksSetCategoriesDialog");
        }

        [HttpPost]
        public ActionResult TasksSetCategories(List<int> tids, List<int> cids, [FromServices]IAlraNixIdentity identity)
        {
            TasksChooseCategoryResult result = _taskService.SetCategories(_dc, tids, cids, identity, true);
            return View("ListChooseCategories/TasksChooseCategoryResult", result);
        }

        private bool CheckEditSystemField(Task task, TaskSubmitModel model, [FromServices] IAlraNixPrincipal principal)
        {
            // Closed counts as unchanged when both values are null or both format to the same
            // minute with the invariant culture, so seconds and finer differences are ignored.
            var evalChanged = (!task.Closed.HasValue && !model.Closed.HasValue)
                || (task.Closed.HasValue && model.Closed.HasValue
                    && task.Closed.Value.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture) == model.Closed.Value.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture));
            var reactioDateChanged = task.ReactionDate == model.ReactionDate;
            var reactioDateFactChanged = task.ReactionDateFact == model.ReactionDateFact;
            var resolutionDateFactChanged = task.ResolutionDateFact == model.ResolutionDateFact;
            // When evaluation, mass-incident flag, closed time and the reaction and resolution
            // dates all match the stored task, the method returns without touching the model.
            if (task.EvaluationId == model.EvaluationId &&
                task.MassIncidents == model.MassIncidents &&
                evalChanged &&
                reactioDateChanged &&
                resolutionDateFactChanged &&
                reactioDateFactChanged)
            {
                return false;
            }

            var identity = (IAlraNixIdentity)principal.Identity;
            // Looks for a non-deleted assignment of the current user to the model's service;
            // without one, the permission lookup is skipped.
            var serviceAgent = _dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == model.ServiceId && su.UserId == identity.Id && !su.IsDeleted);
            if (serviceAgent != null)
            {
                var serviceRole = serviceAgent.Role;
                // Reads CanEdit of the EvaluationId main field on the model's task type for the
                // user's service role; a missing field or role entry yields null, which is not
                // treated as permission.
                var permissionService = _dc.TaskTypeMainFields
                    .Where(x => x.TaskTypeId == model.TypeId
                            && x.MainField == (int)TaskMainFieldsEnum.EvaluationId)
                    .Select(x => new TaskMainFieldsPermissionView
                    {
                        Field = (TaskMainFieldsEnum)x.MainField,
                        DefaultValue = x.DefaultValue,
                        Hint = x.Hint,
                        Name = x.Name,
                        FiedlRolePermision = x.TaskTypeMainFieldPermissions
                        .Select(s => new TaskTypeMainFieldPermissionView
                        {
                            CanCreate = s.CanCreate,
                            CanEdit = s.CanEdit,
                            IsRequired = s.IsRequired,
                            RoleId = s.RoleId,
                        }).FirstOrDefault(c => c.RoleId == serviceRole.Id)
                    })
                    .FirstOrDefault()
                    ?.FiedlRolePermision?.CanEdit;

                if (permissionService == true)
                {
                    return false;
                }
            }
            // Reached when system fields differ and no service-role permission allowed editing:
            // the submitted values are overwritten with the stored ones so the edit does not take
            // effect.
            model.ReactionDate = task.ReactionDate;
            model.ReactionDateFact = task.ReactionDateFact;
            model.ResolutionDateFact = task.ResolutionDateFact;
            model.EvaluationId = task.EvaluationId;
            model.MassIncidents = task.MassIncidents;
            return false;
        }

        /// <summary>
        /// Returns the ids of tasks whose type allows the user's role to edit categories, and per
        /// task type id its name, that permission and the refused task ids.
        /// </summary>
        private Tuple<List<int>, Dictionary<int, Tuple<string, bool, List<int>>>> getChooseCategoryExtendData(
            List<int> taskIds, [FromServices]IAlraNixIdentity identity)
        {
            List<int> tasksSuccess = new List<int>();
            Dictionary<int, Tuple<string, bool, List<int>>> canEditTaskTypes = new Dictionary<int, Tuple<string, bool, List<int>>>();

            // A null id list yields an empty list and an empty dictionary.
            if (taskIds != null)
            {

                taskIds.ForEach(tid =>
                {
                    // A task that does not exist or has no type is skipped and lands in neither
                    // result.
                    var taskType = _dc.Tasks
                         .Where(p => p.Id == tid)
                         .Select(s => s.TaskType).FirstOrDefault();
                    if (taskType != null)
                    {
                        Tuple<string, bool, List<int>> taskTypeInfo;
                        // The permission is computed once per task type and cached, so several
                        // tasks of one type reuse it; for example tasks 5 and 9 of a type without
                        // permission give that type's entry (name, false, [5, 9]).
                        if (!(canEditTaskTypes.TryGetValue(taskType.Id, out taskTypeInfo)))
                        {
                            // Missing configuration for the Categories field or no permission row
                            // for identity.RoleId counts as not editable.
                            bool canEdite = taskType.TaskTypeMainFields.FirstOrDefault(p => p.MainField == (int)TaskMainFieldsEnum.Categories)
                                                      ?.TaskTypeMainFieldPermissions.FirstOrDefault(p => p.RoleId == identity.RoleId)
                                                      ?.CanEdit == true;
                            taskTypeInfo = Tuple.Create(taskType.Name, canEdite, new List<int>());
                            canEditTaskTypes[taskType.Id] = taskTypeInfo;
                        }
                        if (taskTypeInfo.Item2)
                        {
                            tasksSuccess.Add(tid);
                        }
                        else
                        {
                            taskTypeInfo.Item3.Add(tid);
                        }
                    }

                });
            }

            return Tuple.Create(tasksSuccess, canEditTaskTypes);
        }
    }
}
