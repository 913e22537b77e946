/*
 * Turns one raw task report row into display form by resolving status, type, service and priority
 * from preloaded lists or the service's own status list, and by loading category names only when
 * that column is visible. It also shifts the row's dates into the caller's time zone and formats
 * durations and file links. The caller supplies the lookups and the report view model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services {
    public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam> {
        /// <summary>
        /// Fills one report row in place from the lookup lists and returns the same instance; each
        /// lookup other than the task type is expected to find a match, because the fields it
        /// supplies are read below without a null check.
        /// </summary>
        private async Task<TaskReportViewModel> FillRowAsync(TaskReportViewModel t, IAlraNixPrincipal principal, AlraNixDataContext dc, List<IdNameParentId> services, List<Priority> priorities, ReportViewModel<TaskReportParam> vm, string deskPath) {
            // The identity's TimeZoneId drives every ConvertToTimeZone call below, so all
            // converted dates share one zone.
            var identity = principal.Identity as IAlraNixIdentity;
            StatusView status = _statuses.FirstOrDefault(s => s.Id == t.StatusId);
            TaskTypeView type = dc.GetTaskTypes().FirstOrDefault(s => s.Id == t.TypeId);
            var service = services.FirstOrDefault(s => s.Id == t.ServiceId);
            Priority priority = priorities.FirstOrDefault(s => s.Id == t.PriorityId);

            //Собираем категории
            var categories = vm.TableData.TableState.VisibleColumns.Any(s => s.Id.ToLower() == "categories")
                ? (await dc.TaskCategories.Where(s => s.TaskId == t.Id).Select(s => new { s.Category.NameXmlMapped }).ToListAsync()).Select(s => s.NameXmlMapped?.GetCurrentLanguageText()).ToList()
                : new List<string>();

            string fileLinks = Models.Task.GetFileLinks(Models.Task.GetFileNames(t.Files), true);
            // Only Excel output gets a path prefix, e.g. deskPath "D", Id 42, Name "Fix" gives
            // "D/task/view/42 Fix".
            t.Name = _isExcel ? $"{deskPath}/task/view/{t.Id} {t.Name}" : t.Name;
            t.Deadline = t.Deadline.ConvertToTimeZone(identity.TimeZoneId);
            t.ReactionDate = t.ReactionDate.ConvertToTimeZone(identity.TimeZoneId);
            t.Created = t.Created.ConvertToTimeZone(identity.TimeZoneId);
            t.Changed = t.Changed.ConvertToTimeZone(identity.TimeZoneId);
            t.Closed = t.Closed.ConvertToTimeZone(identity.TimeZoneId);
            t.LastStatusChangedDate = t.LastStatusChangedDate.ConvertToTimeZone(identity.TimeZoneId);

            t.Files = fileLinks;
            t.Categories = string.Join(",", categories);
            t.HoursMinutes = t.Hours.HoursToHoursMinutes();
            // Because Files now holds the built links, this tests whether any link was produced,
            // not the raw stored value.
            t.HasAttachment = !string.IsNullOrEmpty(t.Files);
            t.AttachmentIcon = Models.Task.HasNotDeletedAttachmentsByFileLinks(fileLinks, false);
            t.NoExecutors = string.IsNullOrEmpty(t.Executors);

            // Priority, status and service are read without null checks, so a row whose id is
            // absent from its list fails here.
            t.PriorityName = priority.Name;
            t.StatusName = status.Name;
            t.StatusIsFinal = status.IsFinal;
            t.StatusIcon = status.Image16;
            t.PriorityIcon = priority.Image16;
            t.ServiceName = service.Name;
            t.TypeName = type?.Name;
            t.TypeIcon = type?.Image16 ?? "withouttype.gif";
            t.Lifetime = "";
            t.ReactionDateFact = t.ReactionDateFact.ConvertToTimeZone(identity.TimeZoneId);
            t.ResolutionDateFact = t.ResolutionDateFact.ConvertToTimeZone(identity.TimeZoneId);
            // The plan and fact times are turned into integer minutes, then rendered as
            // hours-minutes text.
            t.ResolutionTimePlan = t.ResolutionTimePlan.ToInteger().MinutesToHoursMinutes();
            t.ReactionTimePlan = t.ReactionTimePlan.ToInteger().MinutesToHoursMinutes();
            t.ReactionTimeFact = t.ReactionTimeFact.ToInteger().MinutesToHoursMinutes();

            return t;
        }
    }
}
