/*
 * Returns one page of a task's history entries after checking that the caller may view the task.
 * Callers who are not executors of the task's service get only public entries. Each row is turned
 * into a dynamic object, with its date moved into the caller's time zone and its status name in
 * the current language. The statuses used on the page can be added. Paginate fills the base-class
 * paging state, which drives Skip/Take and the returned paginator, and the loop adds to
 * CountOnPage.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common;
using AlraNix.Common.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using Newtonsoft.Json;
using AlraNix.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;


namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Сервис, содержащий логику обработки жизненного цикла заявок.
    /// </summary>
    public partial class TaskLifetimeService : BaseService, ITaskLifetimeService
    {
        /// <summary>
        /// The history of a task the caller may view: clients see only public entries. include "status"
        /// adds the statuses met; dates are in the caller's time zone.
        /// </summary>
        public TaskLifetimeListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixIdentity identity, int taskid, string include, bool? lastcommentsontop, int pagesize, int page)
        {
            var dc = alraNixDataContext;
            var task = dc.Tasks.FirstOrDefault(t => t.Id == taskid);
            if (task == null || !task.CanView(dc, identity))
                throw new Exception($"Нет заявки с ID = {taskid} или у вас недостаточно прав для её просмотра");

            // Needs a non-deleted membership in the task's service whose role type is Executor;
            // members with other roles are filtered like outsiders.
            var isExecutor = dc.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId && su.UserId == identity.Id && !su.IsDeleted && su.Role.TypeId == (int)AlraNix.Domain.Enums.RoleType.Executor);
            var query = dc.TaskLifetimes.Where(l => l.TaskId == taskid && (isExecutor || l.IsPublic));
            // Only an explicit true puts the newest first; null and false both sort oldest first,
            // and Id breaks ties between entries with equal dates.
            query = lastcommentsontop == true ? query.OrderByDescending(l => l.Date).ThenByDescending(l => l.Id) : query.OrderBy(l => l.Date).ThenBy(l => l.Id);

            // Paginate runs before Skip/Take because it sets Page and PageSize; for example, page
            // 3 with size 20 skips 40 rows and takes 20.
            Paginate(query.Count(), pagesize, page);
            var items = query.Skip((Page - 1) * PageSize).Take(PageSize).Select(l => new
            {
                l.Id, l.Date, l.EditorId, Editor = l.User.Name, l.Comments, l.IsPublic, l.StatusId, StatusNameXml = l.Status.NameXmlMapped,
                l.Creator, l.Executors, l.ExecutorsGroup, l.Participants, l.Files
            }).ToList();

            var lifetimes = new List<object>();
            foreach (var l in items)
            {
                dynamic item = new ExpandoObject();
                item.Id = l.Id;
                item.Date = FormatHelper.ConvertToTimeZone(l.Date, identity.TimeZoneId);
                item.EditorId = l.EditorId;
                item.Editor = l.Editor;
                item.Comments = l.Comments;
                item.IsPublic = l.IsPublic;
                item.StatusId = l.StatusId;
                item.StatusName = l.StatusNameXml.GetCurrentLanguageText();
                item.Creator = l.Creator;
                item.Executors = l.Executors;
                item.ExecutorsGroup = l.ExecutorsGroup;
                item.Participants = l.Participants;
                item.Files = l.Files;
                lifetimes.Add(item);
                // CountOnPage ends equal to the number of entries placed on this page.
                CountOnPage++;
            }

            var statuses = new List<object>();
            // A null include counts as empty, and matching ignores case but not spaces, so
            // "priority, status" would not match " status".
            if ((include ?? "").ToLower().Split(',').Contains("status"))
            {
                // Entries without a status are skipped, so only statuses on the current page are
                // returned, not those of the whole history.
                var statusIds = items.Where(l => l.StatusId.HasValue).Select(l => l.StatusId.Value).Distinct().ToArray();
                var folder = ApiUrlHelper.GetStatusesImageFolderUrl(ApiUrlHelper.GetBaseUrl());
                // The image URL is built after ToList, on objects already loaded.
                statuses.AddRange(dc.Status.Where(s => statusIds.Contains(s.Id)).ToList()
                    .Select(s => (object)new { s.Id, s.Name, s.Description, Image16Url = folder + s.Image16, s.IsFinal }));
            }

            // Priorities and Services are always returned as empty lists.
            return new TaskLifetimeListView
            {
                TaskLifetimes = lifetimes,
                Priorities = new List<object>(),
                Services = new List<object>(),
                Statuses = statuses,
                Paginator = new Paginator { Count = Count, Page = Page, PageCount = PageCount, PageSize = PageSize, CountOnPage = CountOnPage }
            };
        }
    }
}
