/*
 * Builds the row query for a task report: each task is wrapped in a TaskReportViewModel that
 * carries a group key chosen by vm.Param.GroupField, and the rows are then ordered and flattened
 * into report fields. The first switch picks the key, which is an id, a date, a path or a name.
 * For coordinators, executors, categories and executor companies it uses SelectMany, so one task
 * can yield several rows. The second switch orders by the matching key, bucketing dates by year,
 * quarter or month. A table-state column can add a secondary order, but only after IsTaskOrdering
 * accepts it.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using LinqKit;
using DateTime = System.DateTime;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
    {
        /// <summary>
        /// Returns a still-untranslated query, so nothing runs against the database until the
        /// caller enumerates it. The caller's table state must contain a "tb_orderby" entry, and
        /// the Assets column check uses the same table state.
        /// </summary>
        protected async Task<IQueryable> PrepareQuery(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IQueryable<Models.Task> tasks, AlraNix.Security.IAlraNixPrincipal principal)
        {
            // Each call reloads the statuses from the data context into the instance field
            // _statuses, which is a side effect kept outside the returned query.
            _statuses = dc.GetStatuses();
            // Every case of the following switch assigns query, including default, so it is never
            // null after the switch.
            IQueryable<TaskReportViewModel> query = null;
            switch (vm.Param.GroupField)
            {
                // Grouping by the priority's SortOrder rather than its id makes the later OrderBy
                // on GroupId follow the configured priority order.
                case TaskReportParam.GroupFieldEnum.Priority:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupId = s.Priority.SortOrder,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Status:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupId = s.Status.SortOrder,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Deadline:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupDate = s.Deadline,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Changed:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupDate = s.Changed,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Closed:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupDate = s.Closed,
                        Task = s
                    });
                    break;
                // GroupPath keeps the service path for display, but the second switch orders
                // Service groups by GroupId, which holds OrderNumber.
                case TaskReportParam.GroupFieldEnum.Service:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupPath = s.Service.Path,GroupId = s.Service.OrderNumber,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Coordinators:
                    // DefaultIfEmpty gives left-join behaviour. A task with three coordinators
                    // yields three rows. A task with none yields one row whose group fields come
                    // out null.
                    query = tasks.SelectMany(s => s.TaskCoordinators.DefaultIfEmpty(), (t, te) => 
                        new TaskReportViewModel()
                        {                            
                            GroupId = te.UserId,
                            GroupNameXml = te.User.Name,
                            Task = t
                        });
                    break;
                case TaskReportParam.GroupFieldEnum.Executors:
                    query = tasks.SelectMany(s => s.TaskExecutors.DefaultIfEmpty(), (t, te) =>
                        new TaskReportViewModel()
                        {
                            GroupId = te.UserId,
                            GroupNameXml = te.User.Name,
                            Task = t
                        });
                    // With an active executor filter, only rows for the filtered users are kept. A
                    // task with executors A and B, filtered to A, then shows in A's group only.
                    // The null-GroupId row of a task with no executors is also dropped.
                    if (vm.Filter.Conditions.OfType<TaskExecutorFilterCondition>().Any(s => s.Active))
                    {
                        var userIdsCondition = vm.Filter.Conditions
                            .SingleOrDefault(c => c.Column == "UserId" && c.Active && c is TaskExecutorFilterCondition) as TaskExecutorFilterCondition;
                        if (userIdsCondition != null)
                        {
                            var ids = await userIdsCondition.GetUserIds(dc, principal.Identity as AlraNix.Security.IAlraNixIdentity);
                            // A null or empty id list leaves the rows unrestricted rather than
                            // filtering everything out.
                            if (ids != null && ids.Count > 0)
                            {
                                query = query.Where(s=>s.GroupId != null && ids.Contains(s.GroupId.Value));
                            }
                        }
                    }
                    break;
                case TaskReportParam.GroupFieldEnum.TaskType:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupId = s.TypeId,                  
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Evaluation:
                    // Tasks without an evaluation get 0 as their sort value in this pre-ordering.
                    query = tasks.OrderBy(s => s.EvaluationId != null ? s.Evaluation.Number : 0).Select(s => new TaskReportViewModel()
                    {
                           GroupId = s.EvaluationId,
                           Task = s
                    });;
                    break;
                case TaskReportParam.GroupFieldEnum.CreatorCompany:
                    // Besides the company id used as the key, the company path and full name are
                    // captured; the second switch orders this grouping by the name.
                    query = tasks.OrderBy(s => s.Creator.Company.FullName).Select(s => new TaskReportViewModel()
                    {
                        GroupPath = s.Creator.Company.Path,
                        GroupId = s.Creator.CompanyId,
                        GroupNameXml = s.Creator.Company.FullName,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Creator:
                    query = tasks.OrderBy(s => s.Creator.Name).Select(s => new TaskReportViewModel()
                    {
                        GroupId = s.CreatorId,
                        GroupNameXml = s.Creator.Name,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Editor:
                    // A task without an editor gets an empty group name, so in ascending order
                    // these rows sort ahead of named editors.
                    query = tasks.OrderBy(s => s.EditorId!=null? s.Editor.Name:"").Select(s => new TaskReportViewModel()
                    {
                        GroupId = s.EditorId,
                        GroupNameXml = s.EditorId != null ? s.Editor.Name : "",
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Created:
                    query = tasks.OrderBy(s => s.Created).Select(s => new TaskReportViewModel()
                    {
                        GroupDate = s.Created,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.ReactionDate:
                    query = tasks.Select(s => new TaskReportViewModel()
                    {
                        GroupDate = s.ReactionDate,
                        Task = s
                    });
                    break;
                case TaskReportParam.GroupFieldEnum.Category:
                    // GroupPath holds the string form of the category name, because the second
                    // switch orders Category groups by GroupPath.
                    query = tasks.SelectMany(s => s.TaskCategories.DefaultIfEmpty(), (t, te) =>
                        new TaskReportViewModel()
                        {
                            GroupId = te.CategoryId,
                            GroupNameXml = te.Category.NameXmlMapped,
                            GroupPath = Convert.ToString(te.Category.NameXmlMapped),
                            Task = t
                        });
                    break;
                case TaskReportParam.GroupFieldEnum.ExecutorsCompany:
                    // The inner Distinct on (TaskId, CompanyId) collapses executors from the same
                    // company, so a task with two executors in one company contributes one row to
                    // it. The company name is fetched by a correlated subquery on dc.Companies.
                    query = tasks.SelectMany(s => s.TaskExecutors.Select(ss=> new {TaskId = ss.TaskId, CompanyId = ss.User.CompanyId}).Distinct().DefaultIfEmpty(), 
                        (t, te) =>
                        new TaskReportViewModel()
                        {
                            GroupId = te.CompanyId,
                            GroupNameXml = dc.Companies.Where(s=>s.Id == te.CompanyId).Select(s=>s.FullName).FirstOrDefault(),
                            Task = t
                        });
                    break;
                default:
                    // Unlisted group fields, None included, put every task into a single
                    // null-keyed group.
                    query = tasks.Select(s => new TaskReportViewModel() { GroupId = null, Task = s });
                    break;
            }

            // ActualAssets calls uf_GetTaskAssets for each row, so that call is only placed in the
            // projection when the table shows an "Assets" column.
            var hasAssets = vm.TableData.TableState.Columns.Any(s => s.Id == "Assets");
            // A GroupField value must appear in one of the cases below, or groupExpression stays
            // null when ThenBy or Select is applied.
            IOrderedQueryable<TaskReportViewModel> groupExpression = null;
            switch (vm.Param.GroupField)
            {
                case TaskReportParam.GroupFieldEnum.None:
                case TaskReportParam.GroupFieldEnum.Priority:
                case TaskReportParam.GroupFieldEnum.Status:
                case TaskReportParam.GroupFieldEnum.Service:
                case TaskReportParam.GroupFieldEnum.TaskType:
                case TaskReportParam.GroupFieldEnum.Evaluation:
                    groupExpression = query.OrderBy(s => s.GroupId);
                    break;
                case TaskReportParam.GroupFieldEnum.Deadline:
                case TaskReportParam.GroupFieldEnum.Changed:
                case TaskReportParam.GroupFieldEnum.Closed:
                case TaskReportParam.GroupFieldEnum.ReactionDate:
                case TaskReportParam.GroupFieldEnum.Created:
                    switch (vm.Param.DateGroupField)
                    {
                        case TaskReportParam.DateGroupEnum.Month:
                            // A month bucket key is year*100+month, so year Y and month 7 give
                            // Y*100+7. Null dates sort as 0, ahead of every bucket.
                            groupExpression = query.OrderBy(s => s.GroupDate != null? s.GroupDate.Value.Date.Year * 100 + s.GroupDate.Value.Date.Month : 0);
                            break;
                        case TaskReportParam.DateGroupEnum.Year:
                            groupExpression = query.OrderBy(s => s.GroupDate != null? s.GroupDate.Value.Date.Year : 0);
                            break;
                        case TaskReportParam.DateGroupEnum.Quarter:
                            // Months 1–3, 4–6, 7–9 and 10–12 map to quarters 1–4. Month 8 fails
                            // the >9 test and passes >6, giving Y*100+3.
                            groupExpression = query.OrderBy(s => s.GroupDate != null? s.GroupDate.Value.Date.Year * 100 + (s.GroupDate.Value.Date.Month > 9? 4 : s.GroupDate.Value.Date.Month > 6? 3 : s.GroupDate.Value.Date.Month > 3? 2 : 1) : 0);
                            break;
                        default:
                            // Without a bucket setting, rows are ordered by calendar day with the
                            // time of day stripped. Null dates become a null DateTime? and sort
                            // with the other nulls.
                            groupExpression = query.OrderBy(s => s.GroupDate != null? s.GroupDate.Value.Date : (DateTime?)null);
                            break;
                    }
                    break;
                case TaskReportParam.GroupFieldEnum.Category:
                    groupExpression = query.OrderBy(s=>s.GroupPath);
                    break;
                case TaskReportParam.GroupFieldEnum.ExecutorsCompany:
                case TaskReportParam.GroupFieldEnum.Executors:
                case TaskReportParam.GroupFieldEnum.Coordinators:
                case TaskReportParam.GroupFieldEnum.CreatorCompany:
                case TaskReportParam.GroupFieldEnum.Creator:
                case TaskReportParam.GroupFieldEnum.Editor:
                    // All name-based groupings sort alphabetically by the group's display name,
                    // not by id.
                    groupExpression = query.OrderBy(s=>s.GroupNameXml);
                    break;
            }

            var orderBy = vm.TableData.TableState.State["tb_orderby"];
            // The column comes from the table state as a string and is applied through
            // System.Linq.Dynamic.Core. It is prefixed with "Task." because rows wrap the entity,
            // so "Name desc" becomes "Task.Name desc". ThenBy keeps the group order primary, and
            // an empty or rejected string leaves the group ordering alone.
            groupExpression = !string.IsNullOrEmpty(orderBy) && IsTaskOrdering(orderBy) ? groupExpression.ThenBy("Task."+orderBy) : groupExpression;

            // Flattens each row into the report model. ExecutorCompany is filled from GroupNameXml
            // for every grouping, not only ExecutorsCompany. EditorName falls back to "AlraNix"
            // when there is no editor. HasAttachment is true only for a non-null, non-empty Files
            // string.
            return groupExpression.Select(t => new TaskReportViewModel()
            {
                GroupId = t.GroupId,
                GroupDate = t.GroupDate,
                GroupNameXml = t.GroupNameXml,
                GroupPath = t.GroupPath,
                    Id = t.Task.Id,
                    PriorityId = t.Task.PriorityId,
                    StatusId = t.Task.StatusId,
                    ServiceId = t.Task.ServiceId,
                    ParentId = t.Task.ParentId,
                    TypeId = t.Task.TypeId,
                    Path = t.Task.Path,
                    Name = t.Task.Name,
                    Description = t.Task.Description,
                    Deadline = t.Task.Deadline,
                    ReactionDate = t.Task.ReactionDate,
                    Created = t.Task.Created,
                    Changed = t.Task.Changed,
                    Closed = t.Task.Closed,
                    LastStatusChangedDate = t.Task.LastStatusChangedDate,
                    CreatorId = t.Task.CreatorId,
                    CreatorData = t.Task.Creator.UserData != null ? t.Task.Creator.UserData.DataMapped : null,
                    CreatorDepartment = t.Task.Creator.Company.FullName,
                    EditorId = t.Task.EditorId,
                    CacheExecutors = t.Task.Executors,
                    ExecutorCompany = t.GroupNameXml,
                    Coordinators = t.Task.Coordinators,
                    Participants = t.Task.Participants,
                    Files = t.Task.Files,
                    Categories = t.Task.Categories,
                    Hours = t.Task.Hours,
                    Price = t.Task.Price,
                    ReactionOverdue = t.Task.ReactionOverdue,
                    ResolutionOverdue = t.Task.ResolutionOverdue,
                    Escalated = t.Task.Escalated,
                    Assets = t.Task.Assets,
                    ActualAssets = hasAssets ? dc.uf_GetTaskAssets(t.Task.Id) : null,
                    HasAttachment = t.Task.Files != null && t.Task.Files != "",
                    HasChildren = t.Task.Tasks.Any(),
                    NoExecutors = string.IsNullOrEmpty(t.Task.Executors),
                    CreatorName = t.Task.Creator.Name,
                    CreatorEmail = t.Task.Creator.Email,
                    EditorName = t.Task.EditorId != null ? t.Task.Editor.Name : "AlraNix",
                    Data = t.Task.DataMapped,
                    EvaluationId = t.Task.EvaluationId,
                    EvaluationName = t.Task.EvaluationId != null? t.Task.Evaluation.Name : "",
                    CompletionStatus = t.Task.CompletionStatus,
                    ReactionDateFact = t.Task.ReactionDateFact,
                    ResolutionDateFact = t.Task.ResolutionDateFact,
                    ResolutionTimePlan = t.Task.ResolutionTime != null? t.Task.ResolutionTime.ToString() : null,
                    ReactionTimePlan = t.Task.ReactionTime != null? t.Task.ReactionTime.ToString() : null,
                    ReactionTimeFact = t.Task.ReactionTimeFact != null? t.Task.ReactionTimeFact.ToString() : null,
                    ExecutorGroup = t.Task.ExecutorGroup != null? t.Task.ExecutorGroup.Name : ""
            });
        }

        /// <summary>
        /// Accepts only a property path of Models.Task, optionally followed by a sort direction, so
        /// no other text reaches the dynamic ThenBy parser.
        /// </summary>
        private static bool IsTaskOrdering(string ordering)
        {
            var tokens = ordering.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Whitespace-only input gives no tokens, and input such as "Name desc extra" gives
            // three; both are rejected.
            if (tokens.Length == 0 || tokens.Length > 2)
                return false;
            // Any second token other than asc, desc, ascending or descending, in any letter case,
            // rejects the ordering.
            if (tokens.Length == 2
                && !tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase)
                && !tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                && !tokens[1].Equals("ascending", StringComparison.OrdinalIgnoreCase)
                && !tokens[1].Equals("descending", StringComparison.OrdinalIgnoreCase))
                return false;
            var type = typeof(Models.Task);
            // Each dot-separated segment must name a property on the type reached so far, so
            // "Creator.Name" checks Task.Creator and then Name on Creator's type. For a collection
            // property, the next segment is looked up on the collection type itself, not its
            // element.
            foreach (var name in tokens[0].Split('.'))
            {
                // Matching ignores case and skips indexers. If two properties differ only by case,
                // the first one returned wins.
                var property = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    return false;
                // The walk continues from the property's declared type, so the next segment is
                // checked against that type.
                type = property.PropertyType;
            }
            return true;
        }
    }
}
