using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Printable coordination lists of a task: one list (started by a lifetime entry) or all of them.
    /// </summary>
    public class CoordinationListService : ICoordinationListService
    {
        public CoordinationListViewModel GetPrintViewModel(AlraNixDataContext dc, int coordinationListId, int taskId, int taskLifeTimeId, IAlraNixPrincipal principal)
        {
            var task = GetTask(dc, taskId, principal);
            var list = dc.CoordinationLists.Include(l => l.Initiator).Include(l => l.Coordinators).ThenInclude(c => c.User)
                .FirstOrDefault(l => l.Id == coordinationListId && l.TaskId == taskId) ?? throw new AlraNixWebException(404);
            var lifetime = dc.TaskLifetimes.Include(l => l.User).Include(l => l.Status).FirstOrDefault(l => l.Id == taskLifeTimeId && l.TaskId == taskId);
            var item = GetItem(dc, task, list, lifetime);
            return new CoordinationListViewModel
            {
                TaskId = task.Id, TaskName = task.Name, TaskDescription = task.Description, TaskDeadline = task.Deadline,
                TaskExecutors = Names(task.TaskExecutors.Select(e => e.User)), TaskObservers = Names(task.TaskParticipants.Select(e => e.User)),
                CoordinationStatusName = item.CoordinationStatusName, Initiator = item.Initiator, Created = item.Created,
                Closed = item.Closed, Coordinators = item.Coordinators, IsAborted = item.IsAborted
            };
        }

        public CoordinationsListViewModel GetPrintViewModel(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal)
        {
            var task = GetTask(dc, taskId, principal);
            var lists = dc.CoordinationLists.Include(l => l.Initiator).Include(l => l.Coordinators).ThenInclude(c => c.User)
                .Where(l => l.TaskId == taskId).OrderBy(l => l.Created).ToList();
            var lifetimes = dc.TaskLifetimes.Include(l => l.User).Include(l => l.Status)
                .Where(l => l.TaskId == taskId && l.CoordinationListId != null).OrderBy(l => l.Date).ToList();
            return new CoordinationsListViewModel
            {
                TaskId = task.Id, TaskName = task.Name, TaskDescription = task.Description, TaskDeadline = task.Deadline,
                TaskExecutors = Names(task.TaskExecutors.Select(e => e.User)), TaskObservers = Names(task.TaskParticipants.Select(e => e.User)),
                CoordinationList = lists.Select(l => GetItem(dc, task, l, lifetimes.FirstOrDefault(lt => lt.CoordinationListId == l.Id))).ToArray()
            };
        }

        private static Task GetTask(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal)
        {
            var task = dc.Tasks.Include(t => t.TaskExecutors).ThenInclude(e => e.User).Include(t => t.TaskParticipants).ThenInclude(e => e.User)
                .FirstOrDefault(t => t.Id == taskId) ?? throw new AlraNixWebException(404);
            if (!task.CanView(dc, principal.Identity as IAlraNixIdentity))
                throw new AlraNixWebException(403);
            return task;
        }

        private static string Names(IEnumerable<User> users) => string.Join(", ", users.Where(u => u != null).Select(u => u.Name));

        private static CoordinationListItem GetItem(AlraNixDataContext dc, Task task, CoordinationList list, TaskLifetime lifetime)
        {
            // A list closed before every coordinator agreed was aborted.
            bool aborted = list.Closed != null && list.Coordinators.Any(c => !c.IsCoordinated);
            var comments = dc.TaskLifetimes.Where(l => l.TaskId == task.Id && l.CoordinationListId == list.Id && l.EditorId != null && l.Comments != null && l.Comments != "")
                .OrderBy(l => l.Date).Select(l => new { l.Id, l.EditorId, l.Date, l.Comments }).ToList()
                .Where(l => l.Id != lifetime?.Id).ToList();
            return new CoordinationListItem
            {
                CoordinationStatusName = lifetime?.Status == null ? null : lifetime.Status.NameXml.GetCurrentLanguageText(),
                Initiator = (lifetime?.User ?? list.Initiator) is User initiator ? (UserView)initiator : null,
                Created = list.Created,
                Closed = list.Closed,
                IsAborted = aborted,
                Coordinators = list.Coordinators.OrderBy(c => c.SortOrder).ThenBy(c => c.Id).Select(c =>
                {
                    var own = comments.Where(l => l.EditorId == c.UserId)
                        .Select(l => new CoordinationComment { IsCoordinated = c.IsCoordinated, Date = l.Date, Comment = l.Comments }).ToArray();
                    var status = c.IsCoordinated ? TaskCoordinatorStatus.CoordinatedTask
                        : c.Changed != null || list.Closed != null
                            ? (own.Length > 0 ? TaskCoordinatorStatus.NotCoordinatedWithComment : TaskCoordinatorStatus.NotCoordinatedWithOutComment)
                            : (own.Length > 0 ? TaskCoordinatorStatus.WaitCoordinateWithComment : TaskCoordinatorStatus.WaitCoordinate);
                    return new CoordinatorView { Id = c.Id, User = c.User, IsCoordinated = c.IsCoordinated, Changed = c.Changed, TaskCoordinatorStatus = status, CoordinationComments = own };
                }).ToArray()
            };
        }
    }
}
