/*
 * Lists task statuses for the API, narrowed by an optional StatusFilter and ordered by SortOrder.
 * GetAll applies FilterList to the status table, then projects each status to a TaskStatusView
 * with image URLs and a Changed time in the user's time zone. The result is a query, so it runs
 * against the database when it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    public class TaskStatusService : BaseService, ITaskStatusService
    {
        public IEnumerable<TaskStatusView> GetAll(IAlraNixIdentity identity, AlraNixDataContext dc, StatusFilter filter = null)
        {
            var apiBaseUrl = ApiUrlHelper.GetBaseUrl();
            // Image URLs are the folder URL followed by the stored file name for each size.
            var statusesImageFolder = ApiUrlHelper.GetStatusesImageFolderUrl(apiBaseUrl); 

            var statuses = dc.Status.AsQueryable();
            // A null filter leaves every status in the list.
            statuses = FilterList(statuses, filter, identity);

            return statuses.OrderBy(s => s.SortOrder)
                .Select(s => new TaskStatusView
                {
                    Id = s.Id,
                    Name = s.Name,
                    Description = s.Description,
                    Image16Url = statusesImageFolder + s.Image16,
                    Image24Url = statusesImageFolder + s.Image24,
                    IsInitial = s.IsInitial,
                    IsCommentRequired = s.IsCommentRequired,
                    IsFinal = s.IsFinal,
                    IsFixed = s.IsFixed,
                    IsDeadlineAccountingPaused = s.IsDeadlineAccountingPaused,                 
                    IsConcurrence = s.IsConcurrence,
                    IsExternal = s.IsExternal,
                    Changed = s.Changed.ConvertToTimeZone(identity.TimeZoneId)
                    });
        }

        private IQueryable<Status> FilterList(IQueryable<Status> statuses, StatusFilter filter, IAlraNixIdentity identity)
        {
            // Each condition below is added only when its filter value is set; unset values do not
            // narrow the list, and set ones combine with AND.
            if (filter != null)
            {
                if (filter.IsInitial != null)
                {
                    statuses = statuses.Where(s => s.IsInitial == filter.IsInitial);
                }
                if (filter.IsFinal != null)
                {
                    statuses = statuses.Where(s => s.IsFinal == filter.IsFinal);
                }
                if (filter.IsFixed != null)
                {
                    statuses = statuses.Where(s => s.IsFixed == filter.IsFixed);
                }
                if (filter.IsCommentRequired != null)
                {
                    statuses = statuses.Where(s => s.IsCommentRequired == filter.IsCommentRequired);
                }
                if (filter.IsConcurrence != null)
                {
                    statuses = statuses.Where(s => s.IsConcurrence == filter.IsConcurrence);
                }
               
                if (filter.IsExternal != null)
                {
                    statuses = statuses.Where(s => s.IsExternal == filter.IsExternal);
                }
                if (filter.IsDeadlineAccountingPaused != null)
                {
                    statuses = statuses.Where(s => s.IsDeadlineAccountingPaused == filter.IsDeadlineAccountingPaused);
                }
                if (filter.ChangedLessThan != null)
                {
                    // Both bounds are inclusive and pass through ConvertToTimeZone with the user's
                    // and the server's local zone ids before the comparison.
                    statuses = statuses.Where(s => s.Changed <= filter.ChangedLessThan.ConvertToTimeZone(identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                if (filter.ChangedMoreThan != null)
                {
                    statuses = statuses.Where(s => s.Changed >= filter.ChangedMoreThan.ConvertToTimeZone(identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                if (filter.Changed != null)
                {
                    // Changed selects one whole day as a half-open range: 5 March 14:30 gives 5
                    // March 00:00 up to, but not including, 6 March 00:00, each bound converted
                    // between the two zones; statuses with no Changed value are excluded.
                    statuses = statuses.Where(s => s.Changed != null && s.Changed >= filter.Changed.Value.Date.ConvertToTimeZone(identity.TimeZoneId, TimeZoneInfo.Local.Id) && s.Changed < filter.Changed.Value.Date.AddDays(1).ConvertToTimeZone(identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
            }

            return statuses;
        }
    }
}
