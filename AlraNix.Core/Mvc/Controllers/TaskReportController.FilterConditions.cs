/*
 * Builds the task report's filter by replacing Filter with a new Filter<Task> and adding
 * conditions in a fixed order. The order runs through status and priority, dates and text, service
 * and ownership, people and companies, the conditions given a trailing "additional" argument, and
 * finally one condition for each custom field of each task type. The render flag decides whether
 * the service tree, the categories and the assets list are queried; when it is false, those
 * conditions get null sources. Task.IsBetaTfv picks between the TaskField* and Xml* condition
 * classes for custom fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Controllers;
using AlraNix.Security;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Web.Toolkit;
using static AlraNix.ResourceHelper;

namespace AlraNix.Mvc.Controllers
{
    partial class TaskReportController : ReportController<AlraNixDataContext, Task>
    {

        /// <summary>
        /// Called with render false, the method still registers every condition, but the service,
        /// category and asset conditions receive null data sources instead of queries.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // A new Filter is assigned on each call, so a repeated call rebuilds the list from
            // scratch instead of appending duplicate conditions.
            Filter = new Filter<Task>();
            // Read once and passed to every date condition below, including the custom date
            // fields, so they all convert with the current user's zone.
            var timeZoneInfo = Identity.GetTimeZoneInfo();

            // Options come straight from the Status table in SortOrder order; the key "statusid"
            // names the column being filtered.
            Filter.Conditions.Add(new SelectFilterCondition<Task>("statusid", GeneralResource("Task.Status"), 
                dc.Status.OrderBy(s => s.SortOrder)));

            Filter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", GeneralResource("Task.Priority"), 
                dc.Priorities.OrderBy(p => p.SortOrder)));

            // Most date conditions here pass true as the fourth argument; only the "created"
            // condition passes false.
            Filter.Conditions.Add(new DateFilterCondition<Task>("deadline", GeneralResource("Task.ExecuteTime"),
                timeZoneInfo, true));

            // nameof keeps this key in step with the property name if Task.ResolutionDateFact is
            // renamed.
            Filter.Conditions.Add(new DateFilterCondition<Task>(nameof(Task.ResolutionDateFact), GeneralResource("Task.ResolutionDateFactShort"),
                timeZoneInfo, true));

            Filter.Conditions.Add(new NumericFilterCondition<Task>("id", GeneralResource("Task.Number")));

            Filter.Conditions.Add(new StringFilterCondition<Task>("name", GeneralResource("Task.Name")));

            Filter.Conditions.Add(new StringFilterCondition<Task>("description", GeneralResource("Task.Description")));

            // Both stay null unless render is true, and are handed on as null to the service and
            // category conditions.
            IQueryable<Service> services = null;
            IQueryable<Category> categories = null;
            if (render)
            {
                // Collects the distinct ids of services linked to the current user through rows
                // that are not deleted and whose service is not archived, joined into one string;
                // ids 3 and 7 give "3,7".
                var sids = string.Join(",",
                        dc.ServiceUserSimplyViews
                        .Where(su => su.UserId == Identity.Id && !su.IsDeleted && !su.ServiceIsArchive)
                        .Select(su => su.ServiceId)
                        .Distinct()
                        .ToList());

                // The services whose id, as text, matches a part of sids when split on commas are
                // selected by the database; their Path strings are then split in memory on '|',
                // blank parts are dropped and each part goes through Convert.ToInt32, which throws
                // on a non-numeric part. Paths "|1|3|" and "|1|7|" yield the distinct ids 1, 3 and
                // 7.
                var serviceIds = dc.Services.Where(s => dc.SDF_SplitString(sids, ',').Any(ss => ss.part == s.Id.ToString()))
                    .Select(s => s.Path)
                    .ToList()
                    .SelectMany(s => s.Split('|').Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id)))
                    .Distinct();
                // serviceIds is an in-memory sequence, so its values are sent into this query for
                // Contains; the result is ordered by OrderNumber and stays unexecuted until the
                // condition enumerates it.
                services = dc.Services.Where(s => serviceIds.Contains(s.Id))
                                    .OrderBy(s => s.OrderNumber);
                // Every category is offered, with no per-user restriction.
                categories = dc.Categories.AsQueryable();
            }

            // The key "Service.Path" follows the task's Service navigation to its Path.
            Filter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path", GeneralResource("Task.Service"), 
                services, "service.ivp/Search"));

            // The owner and deputies conditions share the same relation, key columns, user list
            // and lookup URLs; they differ only in class and label.
            Filter.Conditions.Add(new ServiceOwnerFilterCondition<Task, User>("Service.ServiceOwners", 
                                                "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwner"), 
                                                dc.Users.OrderBy(u => u.Name),
                                                Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

            Filter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Task, User>("Service.ServiceOwners",
                                                "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwnerDeputies"),
                                                dc.Users.OrderBy(u => u.Name),
                                                Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

            // The type selector is added only when more than one task type exists; with one type
            // it is left out.
            if (TaskTypes.Count() > 1)
                Filter.Conditions.Add(new SelectFilterCondition<Task>("typeid", GeneralResource("Task.Type"), TaskTypes.OrderBy(x => x.SortOrder).AsQueryable()));

            Filter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", GeneralResource("Task.Categories"), categories));
            // "Path" and "FullName" name the company properties this condition reads.
            Filter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", GeneralResource("Task.DivisionExecutive"), dc.Companies.OrderBy(c => c.FullName), "Path", "FullName"));
            // default(int) is 0, so the select URL ends in tb_serviceid=0, which matches the "/0"
            // on the search URL.
            Filter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskExecutors", "UserId", "TaskId", GeneralResource("Task.Executors"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id, "service.ivp/findexecutors/0",
                "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=" + default(int), false));

            // Unlike the other lists, executor groups are sorted by name in descending order.
            Filter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid", GeneralResource("Task.ExecutorGroup"), 
                dc.ExecutorGroups.OrderByDescending(s => s.Name)));

            // This condition and the next both use the TaskCoordinators relation with the same
            // URLs; they differ only in class and label.
            Filter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition("TaskCoordinators", "UserId", "TaskId", GeneralResource("Task.Coordinators"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id, "service.ivp/findcoordinators/0",
                "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=" + default(int)));

            Filter.Conditions.Add(new UserRelationCoordinationFilterCondition("TaskCoordinators", "UserId", "TaskId", GeneralResource("Task.NeedCoordination"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id, "service.ivp/findcoordinators/0",
                "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=" + default(int)));

            Filter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants", "UserId", "TaskId", GeneralResource("Task.Observers"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id, "service.ivp/findparticipants/0",
                "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=" + default(int), false));

            // Companies are projected into PathEntity with only Id, Path and FullName, the two
            // property names passed after it, and an empty string argument.
            Filter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path", GeneralResource("Task.UnitApplicant"),
                dc.Companies.OrderBy(c => c.FullName).Select(c => new Common.Domain.PathEntity { Id = c.Id, Path = c.Path, FullName = c.FullName }), "Path", "FullName", "", "company.ivp/Search", "company.ivp/SelectList"));

            // The creator picker reuses the participants lookup URLs.
            Filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", GeneralResource("Task.Opener"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id, "service.ivp/findparticipants/0",
                "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=" + default(int)));

            // This is the only date condition that passes false as its fourth argument.
            Filter.Conditions.Add(new DateFilterCondition<Task>("created", GeneralResource("Task.CreatedDate"),
                timeZoneInfo, false));

            Filter.Conditions.Add(new DateFilterCondition<Task>("changed", GeneralResource("Task.DateChange"),
                timeZoneInfo, true));

            Filter.Conditions.Add(new DateFilterCondition<Task>("closed", GeneralResource("Task.ClosedDate"),
                timeZoneInfo, true));

            // This date condition receives no time zone, unlike the other date conditions.
            Filter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", GeneralResource("Task.DateLabor")));

            // Archived evaluations are left out, and the rest are ordered by Number.
            Filter.Conditions.Add(new SelectFilterCondition<Task>("evaluationid", GeneralResource("Task.Evaluation"), dc.Evaluations.Where(e => !e.isArchive).OrderBy(e => e.Number)));

            // The label is the resource text with ", %" appended.
            Filter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", GeneralResource("Task.Done") + ", %", "additional"));

            Filter.Conditions.Add(new NumericFilterCondition<Task>("hours", GeneralResource("Task.Hours"), true, "additional"));

            Filter.Conditions.Add(new NumericFilterCondition<Task>("price", GeneralResource("Task.Price"), true, "additional"));

            Filter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", GeneralResource("Task.Attachments"), "additional"));

            Filter.Conditions.Add(new DateFilterCondition<Task>(nameof(Task.LastStatusChangedDate), GeneralResource("Task.LastStatusChangedDate"), timeZoneInfo, true, "additional"));
            Filter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", GeneralResource("Task.ReactionOverdue"), "additional"));
            Filter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", GeneralResource("Task.ResolutionOverdue"), "additional"));
            // The asset list is queried only when render is true; otherwise null is passed.
            Filter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId",
                GeneralResource("Task.Actives"),
                render ? dc.Assets.OrderBy(a => a.Name) : null, Identity.Id, "asset.ivp/findassets",
                "assettable.ivp/select", "additional"));

            Filter.Conditions.Add(new DateFilterCondition<Task>("reactiondate", GeneralResource("Task.ReactionDatePlan"), timeZoneInfo, true, "additional"));
            Filter.Conditions.Add(new DateFilterCondition<Task>(nameof(Task.ReactionDateFact), GeneralResource("Task.ReactionDateFact"), timeZoneInfo, true, "additional"));

            // EntityTypes.Task tells this condition which entity type it applies to.
            Filter.Conditions.Add(new ReportsManualFilter<Task>("manual", GeneralResource("Task.More"), "additional", EntityTypes.Task));

            // Read once before the loops, so every custom field takes the same branch.
            var isBetaTfv = Task.IsBetaTfv;

            // One condition is added for each field of each task type, with no de-duplication
            // across types.
            foreach (var taskType in TaskTypes)
            {
                foreach (var taskTypeField in taskType.TaskTypeFields)
                {
                    // FieldTypeId is cast to FieldType; a value not matched by a case adds no
                    // condition.
                    switch ((FieldType)taskTypeField.FieldTypeId)
                    {
                        case FieldType.Bool:
                            if (isBetaTfv)
                            {
                                // The key has the form Data_{typeId}_{fieldId}, so field 12 of
                                // type 4 gives "Data_4_12"; GroupName sets the task type's name as
                                // the condition's group.
                                Filter.Conditions.Add(new TaskFieldBoolFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            else
                            {
                                // Takes the same key, label and group as the bool branch above it.
                                Filter.Conditions.Add(new XmlBoolFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            break;
                        // Numeric fields follow the same pattern: same key form and group,
                        // different condition class.
                        case FieldType.Numeric:
                            if (isBetaTfv)
                            {
                                Filter.Conditions.Add(new TaskFieldNumericFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            else
                            {
                                Filter.Conditions.Add(new XmlNumericFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            break;
                        // Date fields also receive the shared time zone.
                        case FieldType.Date:
                            if (isBetaTfv)
                            {
                                Filter.Conditions.Add(new TaskFieldDateFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name, timeZoneInfo,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            else
                            {
                                Filter.Conditions.Add(new XmlDateFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name, timeZoneInfo,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            break;
                        case FieldType.Select:
                            // field is the local that the query lambdas below capture.
                            var field = taskTypeField;
                            if (isBetaTfv)
                            {
                                // Only root options (ParentId null) of this field are offered,
                                // taken from TaskTypeComboBox.GetActuals(dc).
                                Filter.Conditions.Add(new TaskFieldComboBoxFilterCondition(dc, $"Data_{field.TaskType.Id}_{field.Id}", field.Name,
                                    TaskTypeComboBox.GetActuals(dc).Where(x => x.TaskTypeFieldId == field.Id && x.ParentId == null),
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            else
                            {
                                // This branch reads root options of the field directly from
                                // dc.TaskTypeComboBoxes instead of GetActuals.
                                Filter.Conditions.Add(new XmlSelectTreeFilterCondition(dc, $"Data_{field.TaskType.Id}_{field.Id}", field.Name,
                                    dc.TaskTypeComboBoxes.Where(x => x.TaskTypeFieldId == field.Id && x.ParentId == null),
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            break;
                        // Text and String fields share one case and get the same string condition.
                        case FieldType.Text:
                        case FieldType.String:
                            if (isBetaTfv)
                            {
                                Filter.Conditions.Add(new TaskFieldStringFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            else
                            {
                                Filter.Conditions.Add(new XmlStringFilterCondition(dc, $"Data_{taskTypeField.TaskType.Id}_{taskTypeField.Id}", taskTypeField.Name,
                                    "additional filtertype")
                                {
                                    GroupName = taskType.Name
                                });
                            }
                            break;
                    }
                }
            }
        }
    }
}
