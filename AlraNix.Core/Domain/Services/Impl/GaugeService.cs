/*
 * Serves dashboard gauges: it reads shared and per-user gauge definitions, creates, updates and
 * deletes them, and computes the evaluation and on-time figures they display. Each figure takes
 * finished tasks closed in a date range, passes them through PrefilterData and then reduces them
 * to a number. PrefilterData may narrow tasks to what the user is allowed to browse, then applies
 * the user's saved gauges filter, which GetFilter rebuilds from the stored serialized state.
 * SaveFilter writes that state and DeleteFilter removes it. All methods share one data context,
 * held by the instance until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Domain.Services.Impl
{
    public class GaugeService : IDisposable
    {
        /// <summary>
        /// Shared by every method; Dispose clears it, so the service is single-use after disposal.
        /// </summary>
        private AlraNixDataContext dc;
        /// <summary>
        /// Task list service that supplies filter construction and per-user task narrowing; exposed
        /// as FilterEngine.
        /// </summary>
        private ITaskListService tls;

        public GaugeService()
        {
            if (dc == null)
            {
                dc = new AlraNixDataContext();
            }

            if (tls == null)
            {
                tls = new TaskService(new SettingsService(), new TaskFileService(), new TaskAutoAssignService(),
                    AppServicesHelper.Services.GetService<IMapper>());
            }
        }

        public ITaskListService FilterEngine => tls;

        public IQueryable<Gauge> GetGauges(int selector = 0)
        {
            // Shared gauges only: a gauge with no UserId that is shown on the dashboard, in Id
            // order.
            var result = dc.Gauges.Where(x => x.ShowOnDashBoard && !x.UserId.HasValue).OrderBy(s => s.Id);
            // With selector 1 the query is enumerated here once and each Name is replaced by its
            // resource text with tags and "[?]" removed; the unexecuted query is still what is
            // returned.
            if (selector == 1)
            {
                foreach (var gauge in result)
                {
                    gauge.Name = HtmlHelper.Resource(gauge.Name).RemoveTags().Replace("[?]", string.Empty);
                }
            }

            return result;
        }

        public IQueryable<Gauge> GetGauges(int? uid, int selector = 0)
        {
            int? userId = null;
            // A uid with no matching user leaves userId null, so the call falls back to the shared
            // gauges instead of returning nothing.
            if (uid != null)
            {
                var user = dc.Users.FirstOrDefault(x => x.Id == uid);
                userId = user?.Id;
            }

            IQueryable<Gauge> result = userId != null
                ? dc.Gauges.Where(x => x.ShowOnDashBoard && x.UserId == userId).OrderBy(s => s.Id)
                : dc.Gauges.Where(x => x.ShowOnDashBoard && !x.UserId.HasValue).OrderBy(s => s.Id);

            if (selector == 1)
            {
                foreach (var gauge in result)
                {
                    gauge.Name = HtmlHelper.Resource(gauge.Name).RemoveTags().Replace("[?]", string.Empty);
                }
            }

            return result;
        }

        public double? CalculateAverageEvaluation(DateTime periodstart, DateTime periodend,
            IAlraNixPrincipal principal)
        {
            // An unset start (default DateTime) means January 1 of the current year, and an unset
            // end means today, so a call with neither date covers the year to date.
            var periodStart = periodstart == new DateTime(1, 1, 1) ? new DateTime(DateTime.Today.Year, 1, 1) : periodstart;
            var periodEnd = periodend == new DateTime(1, 1, 1) ? DateTime.Today : periodend;
            // Only tasks in a fixed, final status count, closed between BeginOfDay of the start
            // and EndOfDay of the end.
            var query = dc.Tasks.Where(x => x.Status.IsFixed && x.Status.IsFinal && x.Closed >= periodStart.BeginOfDay() && x.Closed <= periodEnd.EndOfDay());

            var fQuery = this.PrefilterData(query, principal);
            var result = fQuery.Where(x =>
                x.Evaluation != null && x.Service.IsArchive == false).Average(y => (double?)y.Evaluation.Number);

            // An empty set therefore reports 0.0 rather than null.
            return result.HasValue ? result : 0.0;
        }

        public double CalculateTicketsInTime(DateTime periodstart, DateTime periodend,
            IAlraNixPrincipal principal)
        {
            var periodStart = periodstart == new DateTime(1, 1, 1) ? new DateTime(DateTime.Today.Year, 1, 1) : periodstart;
            var periodEnd = periodend == new DateTime(1, 1, 1) ? DateTime.Today : periodend;
            var query = dc.Tasks.Where(x => x.Status.IsFixed && x.Status.IsFinal && x.Closed >= periodStart.BeginOfDay() && x.Closed <= periodEnd.EndOfDay());

            var fQuery = this.PrefilterData(query, principal);
            // A task counts as on time when ResolutionOverdue is null or false; only an explicit
            // true counts as late.
            var closedonTime = fQuery.Count(x => !x.ResolutionOverdue.HasValue || (x.ResolutionOverdue.HasValue && !x.ResolutionOverdue.Value));
            double result = fQuery.Count();

            // Percentage on time, e.g. 8 of 10 tasks gives (8 / 10.0) * 100 = 80; with no tasks
            // the result is 0, which avoids dividing by zero.
            return result > 0 ? (closedonTime / result) * 100 : 0;
        }

        public double CalculateReactionInTime(DateTime periodstart, DateTime periodend,
            IAlraNixPrincipal principal)
        {
            var periodStart = periodstart == new DateTime(1, 1, 1) ? new DateTime(DateTime.Today.Year, 1, 1) : periodstart;
            var periodEnd = periodend == new DateTime(1, 1, 1) ? DateTime.Today : periodend;
            var query = dc.Tasks.Where(x => x.Status.IsFixed && x.Status.IsFinal && x.Closed >= periodStart.BeginOfDay() && x.Closed <= periodEnd.EndOfDay());
            
            var fQuery = this.PrefilterData(query, principal);
            // Despite its name, this counts tasks whose reaction was overdue (ReactionOverdue
            // true); null counts as on time.
            var closedonTime = fQuery.Count(x => x.ReactionOverdue.HasValue && x.ReactionOverdue.Value);
            double result = fQuery.Count();

            // On-time share is the remainder: with 20 tasks and 5 overdue, ((20 - 5) / 20) * 100 =
            // 75; no tasks yields 0.
            return result > 0 ? (((result - closedonTime) / result) * 100) : 0;
        }

        public Gauge GetGauge(int id)
        {
            // Returns null for an unknown id and throws if more than one gauge has it.
            return dc.Gauges.SingleOrDefault(x => x.Id == id);
        }

        public void DeletePersonalGauges(int uid)
        {
            var gauges = dc.Gauges.Where(x => x.UserId == uid);
            // Changes are submitted only when the user actually has personal gauges.
            if (gauges.Any())
            {
                dc.Gauges.RemoveRange(gauges);
                dc.SubmitChanges();
            }
        }

        public void SetGauge(string name, string action, int id, int ticks, decimal targetvalue, decimal maxvalue, string suffix, decimal greenrangestart, decimal greenrangeend, decimal yellowrangestart, decimal yellowrangeend, decimal redrangestart, decimal redrangeend, int? uid, int showorder, int defpersswitch, bool showondashboard)
        {
            var user = dc.Users.FirstOrDefault(x => x.Id == uid);

            // The gauge is personal only when the user exists and defpersswitch is non-zero;
            // otherwise the shared gauge of that name is targeted.
            int? userId = user != null && defpersswitch != 0 ? user.Id : null;
            var gauges = dc.Gauges.Where(x => x.Name == name);

            Gauge gauge = null;
            if (userId != null)
            {
                // The name plus owner must identify at most one gauge; SingleOrDefault throws if
                // two match.
                gauge = gauges.SingleOrDefault(x => x.UserId == userId);
            }
            else
            {
                gauge = gauges.SingleOrDefault(x => x.UserId == null);
            }

            if (gauge != null)
            {
                // Updating leaves Action and ShowOrder untouched; those are set only on creation.
                gauge.Ticks = ticks;
                gauge.TargetValue = targetvalue;
                gauge.MaxValue = maxvalue;
                gauge.Suffix = suffix;
                gauge.GreenRangeStart = greenrangestart;
                gauge.GreenRangeEnd = greenrangeend;
                gauge.YellowRangeStart = yellowrangestart;
                gauge.YellowRangeEnd = yellowrangeend;
                gauge.RedRangeStart = redrangestart;
                gauge.RedRangeEnd = redrangeend;
                gauge.ShowOnDashBoard = showondashboard;
                dc.SubmitChanges();
            }
            else
            {
                // No gauge with this name and owner yet, so a new one is created with every
                // supplied value, including Action and ShowOrder.
                gauge = new Gauge
                {
                    Name = name,
                    Action = action,
                    Suffix = suffix,
                    Ticks = ticks,
                    TargetValue = targetvalue,
                    MaxValue = maxvalue,
                    GreenRangeStart = greenrangestart,
                    GreenRangeEnd = greenrangeend,
                    YellowRangeStart = yellowrangestart,
                    YellowRangeEnd = yellowrangeend,
                    RedRangeStart = redrangestart,
                    RedRangeEnd = redrangeend,
                    ShowOnDashBoard = showondashboard,
                    UserId = userId,
                    ShowOrder = showorder,
                };
                dc.Gauges.Add(gauge);
                dc.SubmitChanges();
            }
        }

        public void SaveFilter(NameValueCollection req, IAlraNixPrincipal principal)
        {
            // Task types with their fields are loaded into memory to be handed to the filter
            // builder.
            var types = dc.TaskTypes.AsQueryable().Select(t => new TaskTypeView
            {
                Id = t.Id,
                NameXml = t.NameXml,
                TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView
                {
                    Id = ttf.Id,
                    FieldType = (FieldType)ttf.FieldTypeId,
                    NameXml = ttf.NameXml,
                    ShowAdditionalFields = ttf.ShowAdditionalFields
                })
            })
            .ToList();

            // The filter is built and filled from the request before the identity check, so a
            // principal without an IAlraNixIdentity does this work and saves nothing.
            Filter<Task> filter = FilterEngine.GetTaskFilter(dc, null, types, principal, true);
            filter.Init(req);

            if (!(principal.Identity is IAlraNixIdentity identity))
            {
                return;
            }

            // An existing saved filter is matched by user and page only, whatever its name, and is
            // overwritten in place.
            var sf = dc.Filter.FirstOrDefault(x =>
                x.UserId == identity.Id && x.Page.Trim() == "gauges");
            if (sf == null)
            {
                var newFilter = new Filter
                {
                    Name = "gauges_filter",
                    UserId = identity.Id,
                    Page = "gauges",
                    IsPublic = false,
                    SerializeFilter = filter.Serialize()
                };
                dc.Filter.Add(newFilter);
            }
            else
            {
                sf.SerializeFilter = filter.Serialize();
            }

            // One submit covers both the insert and the update.
            dc.SubmitChanges();
        }

        public void CreatePersonalGauges(int uid)
        {
            // Every shared dashboard gauge is copied once for uid; each call adds a full set of
            // copies, so the user is expected to have no personal gauges yet, or SetGauge's
            // SingleOrDefault would later find duplicates.
            var gauges = dc.Gauges.Where(x => x.ShowOnDashBoard && !x.UserId.HasValue);
            foreach (var gauge in gauges)
            {
                var newGauge = new Gauge
                {
                    Name = gauge.Name,
                    Action = gauge.Action,
                    Suffix = gauge.Suffix,
                    Ticks = gauge.Ticks,
                    MaxValue = gauge.MaxValue,
                    TargetValue = gauge.TargetValue,
                    GreenRangeStart = gauge.GreenRangeStart,
                    GreenRangeEnd = gauge.GreenRangeEnd,
                    YellowRangeStart = gauge.YellowRangeStart,
                    YellowRangeEnd = gauge.YellowRangeEnd,
                    RedRangeStart = gauge.RedRangeStart,
                    RedRangeEnd = gauge.RedRangeEnd,
                    ShowOnDashBoard = gauge.ShowOnDashBoard,
                    ShowOrder = gauge.ShowOrder,
                    UserId = uid
                };
                dc.Gauges.Add(newGauge);
            }

            // All copies are saved in a single submit.
            dc.SubmitChanges();
        }

        public void DeleteFilter(int uid)
        {
            var filter = dc.Filter.FirstOrDefault(x =>
                x.Name.Trim() == "gauges_filter" && x.Page.Trim() == "gauges" && x.UserId == uid);
            if (filter == null)
            {
                return;
            }

            dc.Filter.Remove(filter);
            dc.SubmitChanges();
        }

        public IQueryable<Task> PrefilterData(IQueryable<Task> tasks, IAlraNixPrincipal principal)
        {
            var types = dc.TaskTypes.AsQueryable().Select(t => new TaskTypeView
            {
                Id = t.Id,
                NameXml = t.NameXml,
                TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView
                {
                    Id = ttf.Id,
                    FieldType = (FieldType)ttf.FieldTypeId,
                    NameXml = ttf.NameXml,
                    ShowAdditionalFields = ttf.ShowAdditionalFields
                })
            })
            .ToList();

            // The user's saved gauges filter, or an empty one if none is stored.
            Filter<Task> filter = GetFilter(principal);

            var identity = principal.Identity as IAlraNixIdentity;

            // Only principals in the browsedatawithrightsinreports role get their tasks narrowed
            // by the task list service; others see the incoming query unchanged.
            IQueryable<Task> pTasks = principal.IsInRole("browsedatawithrightsinreports")
                ? this.tls.FilterTasksByUser(dc, tasks, identity, 0, false, null, 100)
                : tasks;

            // The saved filter is applied after that narrowing, so it can only shrink the set
            // further.
            pTasks = filter.ApplyFilter(pTasks);

            return pTasks;
        }

        public Filter<Task> GetFilter(IAlraNixPrincipal principal)
        {
            // Assumes the identity is an IAlraNixIdentity; otherwise identity.Id below throws.
            var identity = principal.Identity as IAlraNixIdentity;

            var types = new List<TaskTypeView>();
            var nvc = new NameValueCollection();
            // Task types and the saved state are read through a separate, short-lived context
            // disposed at the end of this block, independent of the service's shared context.
            using (var db = new AlraNixDataContext())
            {
                types = db.TaskTypes.AsQueryable().Select(t => new TaskTypeView
                {
                    Id = t.Id,
                    NameXml = t.NameXml,
                    TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView
                    {
                        Id = ttf.Id,
                        FieldType = (FieldType)ttf.FieldTypeId,
                        NameXml = ttf.NameXml,
                        ShowAdditionalFields = ttf.ShowAdditionalFields
                    })
                })
                .ToList();

                var qst = db.Filter
                    .Where(x =>
                        x.Page.Trim() == "gauges" && x.UserId == identity.Id && x.Name == "gauges_filter")
                    .Select(x => x.SerializeFilter).FirstOrDefault();

                // Without saved state the collection stays empty, so the filter is initialised
                // with no values.
                if (qst != null)
                {
                    nvc = StateHelper.DeserializeState(qst);
                }
            }

            // The filter is built from the task types and initialised from the restored values,
            // the same way SaveFilter builds it from a request.
            Filter<Task> filter = FilterEngine.GetTaskFilter(new AlraNixDataContext(), null, types, principal, true);
            filter.Init(nvc);

            return filter;
        }

        public void Dispose()
        {
            // Guarded and nulled so that a second Dispose call does nothing.
            if (dc != null)
            {
                dc.Dispose();
                dc = null;
            }
        }
    }
}
