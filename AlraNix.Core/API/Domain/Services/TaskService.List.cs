/*
 * Builds one page of the task list for the API. Tasks are narrowed in a fixed order: visibility by
 * user and service, an optional saved filter, the TaskFilter, search conditions, then text search.
 * The result is counted only when asked, sorted and cut to a page. Each task becomes a dictionary
 * holding only the requested fields, whose values come from TryGetTaskValue. Related priorities,
 * services, statuses and users of that page are gathered on request. Paging state lives in the
 * Page, PageSize, Count, PageCount and CountOnPage members and is read back into the Paginator at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.API.Domain.Models;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CommonHelpers = AlraNix.Common.Helpers;
using HelpersAlraNix = AlraNix.Helpers;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.API.Domain.Services
{
    public partial class TaskService : BaseService, ITaskService
    {
        /// <summary>
        /// One page of the tasks the caller may see: narrowed by service, saved filter (filterid), TaskFilter,
        /// search hint conditions and search text, ordered by sort ("Column [desc], ..."). fields chooses the
        /// TaskView properties (and Field{id} custom fields) of each task; include adds the priorities,
        /// services, statuses and users the page refers to. Without count the total is not counted.
        /// </summary>
        public TaskListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, string fields, string sort,
            string include, string search, int serviceid, int filterid, bool archive, int pagesize, int page, bool isLikeSearch = false, bool count = true, bool rights = false,
            TaskFilter taskFilter = null, Dictionary<string, List<object>> searchConditions = null, bool allcount = false)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            // A zero or negative serviceid becomes 0 here.
            var tasks = _alraNixTaskService.FilterTasksByUser(dc, dc.Tasks, identity, serviceid > 0 ? serviceid : 0, archive);
            if (filterid > 0)
            {
                // A saved filter is usable only if the user owns it, it is public, or a permission
                // names the user or the user's role; otherwise an exception is thrown.
                var saved = dc.Filter.FirstOrDefault(f => f.Id == filterid && (f.UserId == identity.Id || f.IsPublic || f.FilterPermissions.Any(p => p.UserId == identity.Id || p.RoleId == identity.RoleId)))
                    ?? throw new Exception($"Нет фильтра с ID = {filterid}");
                // The filter is built for the requested service, which is null if no service has
                // that id, with an empty task type list.
                var filter = _alraNixTaskService.GetTaskFilter(dc, dc.Services.FirstOrDefault(x => x.Id == serviceid), new List<AlraNix.Domain.ViewModels.TaskTypeView>(), principal, false);
                // A state that deserializes to null is replaced by an empty collection, so Init
                // always gets a value.
                filter.Init(AlraNix.Common.State.StateHelper.DeserializeState(saved.SerializeFilter) ?? new System.Collections.Specialized.NameValueCollection());
                tasks = filter.ApplyFilter(tasks);
            }
            tasks = FilterTaskList(tasks, taskFilter, serviceid, identity);
            if (searchConditions != null)
                tasks = TaskSearchHelper.SearchFilter(tasks, searchConditions);
            tasks = _alraNixTaskService.Search(dc, tasks, search, 100, identity, isLikeSearch);

            // With neither count nor allcount, Paginate gets 0 instead of a real total, which
            // saves a count query.
            Paginate(count || allcount ? tasks.Count() : 0, pagesize, page);
            // Without a count, Page is set straight to the requested page, whatever Paginate
            // derived from the zero total.
            if (!count && !allcount) Page = page;
            // One row more than a page is read so a next page can be detected without counting:
            // PageSize 20 and Page 3 skip 40 and take 21, and 21 rows mean hasNextPage is true.
            var pageTasks = _alraNixTaskService.Sorting(dc, tasks, sort, identity).Skip((Page - 1) * PageSize).Take(PageSize + 1).ToList();
            var hasNextPage = pageTasks.Count > PageSize;
            pageTasks = pageTasks.Take(PageSize).ToList();

            // A null fields means every TaskView property; "Name, ,Status" becomes Name and
            // Status, because spaces are stripped and empty entries dropped.
            var wanted = fields?.Replace(" ", "").Split(',').Where(f => f != "").ToList() ?? typeof(AlraNix.API.Domain.Models.Views.TaskView).GetProperties().Select(p => p.Name).ToList();
            var result = new TaskListView { Tasks = new List<object>(), Priorities = new List<object>(), Services = new List<object>(), Statuses = new List<object>(), Users = new List<object>() };
            foreach (var t in pageTasks)
            {
                // An ExpandoObject lets each task carry only the keys asked for, with Id always
                // present.
                var item = (IDictionary<string, object>)new ExpandoObject();
                item["Id"] = t.Id;
                foreach (var name in wanted.Where(n => n != "Id"))
                {
                    // Names that TryGetTaskValue rejects are left out of the item rather than set
                    // to null.
                    if (TryGetTaskValue(dc, t, name, identity, out var value))
                        item[name] = value;
                }
                result.Tasks.Add(item);
                CountOnPage++;
            }

            // Include names are matched case-insensitively with spaces removed, so "Priority,
            // User" selects priority and user.
            var includes = (include ?? "").ToLower().Replace(" ", "").Split(',');
            var baseUrl = ApiUrlHelper.GetBaseUrl();
            if (includes.Contains("priority"))
            {
                var folder = ApiUrlHelper.GetPrioritiesImageFolderUrl(baseUrl);
                // Distinct compares the entity objects, so a priority shared by several tasks on
                // the page appears once.
                result.Priorities.AddRange(pageTasks.Select(t => t.Priority).Where(p => p != null).Distinct()
                    .Select(p => (object)new TaskPriorityView { Id = p.Id, Name = p.Name, Description = p.Description, Image16Url = folder + p.Image16 }));
            }
            if (includes.Contains("service"))
                result.Services.AddRange(pageTasks.Select(t => t.Service).Where(x => x != null).Distinct()
                    .Select(x => (object)new AlraNix.API.Domain.Models.Views.ServiceView { Id = x.Id, Code = x.Code, Name = x.Name, Description = x.Description, IsArchive = x.IsArchive, IsPublic = x.IsPublic, ParentId = x.ParentId, Path = x.Path }));
            if (includes.Contains("status"))
            {
                var folder = ApiUrlHelper.GetStatusesImageFolderUrl(baseUrl);
                result.Statuses.AddRange(pageTasks.Select(t => t.Status).Where(x => x != null).Distinct()
                    .Select(x => (object)new TaskStatusView { Id = x.Id, Name = x.Name, Description = x.Description, Image16Url = folder + x.Image16, IsFinal = x.IsFinal, IsFixed = x.IsFixed, IsCommentRequired = x.IsCommentRequired }));
            }
            if (includes.Contains("user"))
            {
                // User ids come from executors, participants, creator and editor of the page's
                // tasks; a task with no editor contributes 0.
                var userIds = pageTasks.SelectMany(t => t.TaskExecutors.Select(e => e.UserId).Concat(t.TaskParticipants.Select(p => p.UserId)).Append(t.CreatorId).Append(t.EditorId ?? 0)).Distinct().ToArray();
                // All users are fetched in one query by the collected ids and projected to an
                // anonymous object.
                result.Users.AddRange(dc.Users.Where(u => userIds.Contains(u.Id)).Select(u => (object)new { u.Id, u.Name, u.Email, u.Phone, u.MobilePhone, u.Position, u.CompanyId, u.RoleId, u.IsArchive }).ToList());
            }

            // Count and PageCount are null when the total was not counted; HasNextPage is still
            // known from the extra row.
            result.Paginator = new Paginator
            {
                Count = count || allcount ? Count : null, Page = Page, PageCount = count || allcount ? PageCount : null, PageSize = PageSize, CountOnPage = CountOnPage, HasNextPage = hasNextPage
            };
            return result;
        }

        /// <summary>The value of one TaskView property or Field{id} custom field of the task; false when there is none.</summary>
        private static bool TryGetTaskValue(AlraNixDataContext dc, Task t, string name, IAlraNixIdentity identity, out object value)
        {
            // Known names map to related names or joined id lists, for example ExecutorIds "3,7".
            value = name switch
            {
                "Creator" => t.Creator?.Name,
                "StatusName" => t.Status?.Name,
                "StatusIsFinal" => t.Status?.IsFinal,
                "PriorityName" => t.Priority?.Name,
                "ServiceName" => t.Service?.Name,
                "ServiceCode" => t.Service?.Code,
                "Type" => t.TaskType?.Name,
                "ExecutorGroup" => t.ExecutorGroup?.Name,
                "ExecutorIds" => string.Join(",", t.TaskExecutors.Select(e => e.UserId)),
                "ObserverIds" => string.Join(",", t.TaskParticipants.Select(e => e.UserId)),
                "Observers" => t.Participants,
                "CategoryIds" => string.Join(",", t.TaskCategories.Select(e => e.CategoryId)),
                "AssetIds" => string.Join(",", t.TaskAssets.Select(e => e.AssetId)),
                "IsMassIncident" => t.MassIncidents,
                "Data" => t.DataMapped,
                _ => null
            };
            // A null from the switch falls through to the later lookups, so a task without a
            // creator makes "Creator" reach the reflection check, where a non-string reference
            // property returns false and the key is omitted.
            if (value != null) return true;
            // "Field12" gives fieldId 12 and looks in the task's XML Data for an element whose id
            // attribute is "12".
            if (name.StartsWith("Field") && int.TryParse(name.Substring(5), out var fieldId))
            {
                value = t.Data?.Elements().FirstOrDefault(e => (string)e.Attribute("id") == fieldId.ToString())?.Value;
                // True even when no element matches, so the item gets the key with a null value.
                return true;
            }
            var property = typeof(Task).GetProperty(name);
            // Only string and value-type properties of Task are returned; navigation properties
            // and collections are refused.
            if (property == null || property.PropertyType != typeof(string) && !property.PropertyType.IsValueType) return false;
            value = property.GetValue(t);
            // A nullable DateTime with a value also boxes as DateTime, so both are shown in the
            // user's time zone.
            if (value is DateTime date) value = CommonHelpers.FormatHelper.ConvertToTimeZone(date, identity.TimeZoneId);
            return true;
        }
    }
}
