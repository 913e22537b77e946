/*
 * Lists notification rules for saved filters in a table and lets callers rename a filter or mark
 * it as default. The table's request state picks a mode: FILTER narrows rows to one filter, USER
 * to one user, and any other mode shows nothing. The same mode hides the column that would only
 * repeat the chosen filter or user. Rows are turned into display objects with localized period and
 * send-empty labels. The rename and default actions check that the caller owns the filter or has
 * the editfilters role before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    [AlraNix.Security.Security]
    public class FilterNotificationController : TableController<AlraNixDataContext, FilterNotificationRule>
    {
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<FilterNotificationRule> query)
        {
            // Maps each SubscribePeriod's int value to its localized label; a PeriodId with no
            // matching enum value makes the indexer below throw KeyNotFoundException.
            var subscribePeriods = Enum.GetValues(typeof(SubscribePeriod)).Cast<SubscribePeriod>().ToDictionary(period => (int)period, period => ResourceHelper.GeneralResource("Notificationrule." + period));
            // ToList runs the database query first, so the resource lookups and dictionary access
            // run in memory, not in SQL.
            return query.ToList().Select(n => new FilterNotificationDetails
            {
                Id = n.Id,
                FilterId = n.FilterId,
                FilterName = n.Filter.Name,
                UserName = n.User.Name,
                Period = subscribePeriods[n.PeriodId],
                SendEmpty = ResourceHelper.GeneralResource("Notificationrule." + n.SendEmpty)
            }).AsQueryable();
        }

        protected override IQueryable<FilterNotificationRule> CustomFilter(AlraNixDataContext dc, IQueryable<FilterNotificationRule> query)
        {
            var mode = State["tb_mode"] != null ? State["tb_mode"].ToUpperInvariant() : "NONE";
            ViewData["mode"] = mode;
            switch (mode)
            {
                case "FILTER":
                    // If the id is missing or not a number, the query stays unfiltered here but
                    // still goes through the role check after the switch.
                    int filterId;
                    if (State["tb_filterid"] != null && int.TryParse(State["tb_filterid"], out filterId))
                    {
                        var filter = dc.Filter.FirstOrDefault(f => f.Id == filterId);
                        // An id that parses but matches no filter is refused with 403.
                        if (filter == null)
                            throw new AlraNixWebException(403);

                        query = query.Where(q => q.FilterId == filterId).Distinct();

                        ViewData["filter"] = filter;
                    }
                    break;

                case "USER":
                    int userId;
                    if (State["tb_userid"] != null && int.TryParse(State["tb_userid"], out userId))
                    {
                        query = query.Where(q => q.UserId == userId).Distinct();
                    }
                    // USER mode returns at once and skips the shared-filter role check below.
                    return query;

                default:
                    // An unknown or missing mode yields an empty result instead of every rule.
                    query = query.Where(q => false);
                    return query;
            }

            // Only FILTER mode reaches this check; when the rows include a shared filter (no
            // owner) and the caller lacks editfilters, only the caller's own rules are kept.
            if (Principal != null && query.Any(q => q.Filter.UserId == null) && !Principal.IsInRole("editfilters"))
            {
                query = query.Where(q => q.UserId == Identity.Id).Distinct();
            }

            return query;
        }

        public override void List()
        {
            RegisterScript("table.js", "jquery.multipleselect.js", "user/select.js", "jquery-ui.min.js", "savedfilter/savedfilter.js");
            RegisterStylesheet("notification/notification.css");
            LayoutPath = "~/views/layouts/popup.haml";
            base.List();
        }

        protected override void ColumnsInitialized()
        {
            var mode = State["tb_mode"] != null ? State["tb_mode"].ToUpperInvariant() : "NONE";
            switch (mode)
            {
                case "FILTER":
                    // Single throws if no column has this Id, or if more than one does.
                    Columns.Single(c => c.Id == "FilterName").Visible = false;
                    break;

                case "USER":
                    Columns.Single(c => c.Id == "UserName").Visible = false;
                    break;
            }
        }

        public void RenameFilter()
        {
            // int.Parse throws on a missing or non-numeric id, and First below throws if no filter
            // has it.
            var id = int.Parse(RequestHelper.QueryForm(Request, "id"));
            var name = RequestHelper.QueryForm(Request, "name");
            using (var dc = new AlraNixDataContext())
            {
                var filter = dc.Filter.First(f => f.Id == id);
                // Only the filter's owner or an editfilters user may rename it.
                if (filter.UserId != Identity.Id && (Principal == null || !Principal.IsInRole("editfilters")))
                    throw new AlraNixWebException(403);
                // Shared filters also store the name in NameXml for the current language.
                if (!filter.UserId.HasValue)
                    filter.NameXml = LINQHelper.SetCurrentLanguageText(name, filter.NameXml);
                filter.Name = name;
                dc.SubmitChanges();
            }
        }

        public void SetDefaultFilter()
        {
            var id = int.Parse(RequestHelper.QueryForm(Request, "id"));
            using (var dc = new AlraNixDataContext())
            {
                var filter = dc.Filter.First(f => f.Id == id);
                if (filter.UserId != Identity.Id && (Principal == null || !Principal.IsInRole("editfilters")))
                    throw new AlraNixWebException(403);
                filter.IsDefault = true;
                dc.SubmitChanges();
            }
        }
    }
}
