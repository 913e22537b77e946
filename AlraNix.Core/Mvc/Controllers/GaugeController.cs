/*
 * Serves the gauge dashboard over HTTP. Each action reads request values through
 * RequestHelper.QueryForm and parses them leniently with TryParse, so bad or missing input falls
 * back to a default instead of failing. It then passes them to the one GaugeService that the
 * constructor creates, and answers with JSON, a rendered view, a redirect or nothing. Actions tied
 * to a user look up the current identity first and return without a response when there is none.
 * The period actions convert their dates between the user's time zone and the server's local zone
 * before calculating.
 */
using System;
using System.Linq;
using System.Web;
using AlraNix.Domain.Services.Impl;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Controllers
{
    [global::AlraNix.Security.Security]
    public class GaugeController : ControllerBase, IDisposable
    {
        /// <summary>
        /// Owned by this controller: created in the constructor, used by every action and released
        /// in Dispose.
        /// </summary>
        private GaugeService gs;

        public GaugeController()
            : base()
        {
            if (gs == null)
            {
                gs = new GaugeService();
            }
        }

        public IQueryable<Gauge> GetGauges()
        {
            // The single-int overload takes a selector, so this asks for selector 0 without a user
            // id.
            return gs.GetGauges(0);
        }

        /// <summary>
        /// Passes the given user id, which may be null, with selector 0.
        /// </summary>
        public IQueryable<Gauge> GetGauges(int? uid)
        {
            return gs.GetGauges(uid, 0);
        }

        public void GetGaugesJson()
        {
            // Without an identity the method returns before writing anything, so the caller gets
            // an empty response.
            var cu = Identity;
            if (cu == null)
            {
                return;
            }
            var defpers = 0;
            var selector = 0;
            int nopersshowglob = 0;
            // A missing or non-numeric value leaves the variable at 0, so every flag here is off
            // by default.
            int.TryParse(RequestHelper.QueryForm(Request, "defpersswitch"), out defpers);
            int.TryParse(RequestHelper.QueryForm(Request, "selector"), out selector);
            int.TryParse(RequestHelper.QueryForm(Request, "nopersshowglob"), out nopersshowglob);

            // Any nonzero nopersshowglob drops the user id: "1" gives null, while "0" or a missing
            // value gives the current user's id.
            int? uid = nopersshowglob != 0 ? null : (int?)cu.Id;

            // With defpers above 0 the user-scoped overload is used; otherwise only the selector
            // is sent and uid is ignored.
            var gauges = new
            {
                gauges = (defpers > 0 ? gs.GetGauges(uid, selector) : gs.GetGauges(selector))
            };
            RenderJson(gauges);
        }

        public void AverageEvaluation()
        {
            DateTime ps = new DateTime();
            // If parsing fails, ps is DateTime.MinValue, and that value goes on to the conversion
            // and the calculation unchanged.
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodstart"), out ps);
            DateTime pe = new DateTime();
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodend"), out pe);
            var tz = global::AlraNix.Security.AlraNixIdentityExtensions.GetTimeZoneInfo(Identity);
            // Ids are compared after lowercasing, so two ids that differ only in case count as the
            // same zone and no conversion is done.
            if (tz != null && tz.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // Both bounds go through the same conversion, between the user's zone and the
                // server's local zone, so the period keeps its length.
                ps = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(ps, tz.Id, TimeZoneInfo.Local.Id);
                pe = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(pe, tz.Id, TimeZoneInfo.Local.Id);
            }
            var result = new
            {
                evaluation = gs.CalculateAverageEvaluation(ps, pe, Principal)
            };
            RenderJson(result);
        }

        public void TicketsInTime()
        {
            // Same parsing and time zone handling as AverageEvaluation; only the service call and
            // the JSON key "itt" differ.
            DateTime ps = new DateTime();
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodstart"), out ps);
            DateTime pe = new DateTime();
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodend"), out pe);
            var tz = global::AlraNix.Security.AlraNixIdentityExtensions.GetTimeZoneInfo(Identity);
            if (tz != null && tz.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                ps = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(ps, tz.Id, TimeZoneInfo.Local.Id);
                pe = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(pe, tz.Id, TimeZoneInfo.Local.Id);
            }
            var result = new
            {
                itt = gs.CalculateTicketsInTime(ps, pe, Principal)
            };
            RenderJson(result);
        }

        public void ReactionInTime()
        {
            // Same handling again; the result goes out under the JSON key "rit".
            DateTime ps = new DateTime();
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodstart"), out ps);
            DateTime pe = new DateTime();
            DateTime.TryParse(RequestHelper.QueryForm(Request, "periodend"), out pe);
            var tz = global::AlraNix.Security.AlraNixIdentityExtensions.GetTimeZoneInfo(Identity);
            if (tz != null && tz.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                ps = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(ps, tz.Id, TimeZoneInfo.Local.Id);
                pe = AlraNix.Common.Helpers.FormatHelper.ConvertToTimeZone(pe, tz.Id, TimeZoneInfo.Local.Id);
            }
            var result = new
            {
                rit = gs.CalculateReactionInTime(ps, pe, Principal)
            };
            RenderJson(result);
        }

        public void SetupGauge()
        {
            var gid = 0;
            // A missing or bad gid reaches the service as 0.
            int.TryParse(RequestHelper.QueryForm(Request, "gid"), out gid);
            var result = new
            {
                gauge = gs.GetGauge(gid)
            };

            RenderJson(result);
        }

        public void DeletePersonalGauges()
        {
            // An identity that is not an IAlraNixIdentity is treated like no user: nothing is
            // deleted and nothing is written.
            var cu = Principal.Identity as IAlraNixIdentity;
            if (cu == null)
            {
                return;
            }
            gs.DeletePersonalGauges(cu.Id);
        }

        public void SaveGaugeSettings()
        {
            string name = "",
                action = "",
                suffix;
            int id = 0,
                ticks = 0,
                showOrder;
            decimal target,
                max,
                greenrangestart,
                greenrangeend,
                yellowrangestart,
                yellowrangeend,
                redrangestart,
                redrangeend;
            bool showondashboard;
            bool primegaugesflag = false,
                primegausgesettingsflag = false;
            int defpers = 0;
            int? uid = null;

            // bool.TryParse accepts only "true" or "false" in any case, so a value such as "1" or
            // "on" gives false.
            bool.TryParse(RequestHelper.QueryForm(Request, "primegauges"), out primegaugesflag);
            bool.TryParse(RequestHelper.QueryForm(Request, "primegaugesettings"), out primegausgesettingsflag);
            int.TryParse(RequestHelper.QueryForm(Request, "defpersswitch"), out defpers);
            var cu = Identity;
            if (cu == null)
            {
                return;
            }
            uid = cu.Id;
            // Only when both prime flags are true is the gauge saved with no user id; otherwise
            // the current user's id goes with it.
            if (primegaugesflag && primegausgesettingsflag)
            {
                uid = null;
            }

            var af = System.Globalization.NumberStyles.Float;
            var ci = System.Globalization.CultureInfo.InvariantCulture;

            name = RequestHelper.QueryForm(Request, "name");
            action = RequestHelper.QueryForm(Request, "action");
            int.TryParse(RequestHelper.QueryForm(Request, "id"), out id);
            int.TryParse(RequestHelper.QueryForm(Request, "ticks"), out ticks);
            // Caps ticks at 40, so 55 becomes 40; zero or negative values are passed on as parsed.
            if (ticks > 40)
            {
                ticks = 40;
            }
            // Commas become dots before an invariant-culture parse, so "12,5" reads as 12.5. Text
            // with a thousands separator, such as "1,234.5", becomes "1.234.5", fails to parse and
            // gives 0.
            decimal.TryParse(RequestHelper.QueryForm(Request, "targetvalue").Replace(',', '.'), af, ci, out target);
            decimal.TryParse(RequestHelper.QueryForm(Request, "maxvalue").Replace(',', '.'), af, ci, out max);
            suffix = RequestHelper.QueryForm(Request, "suffix");

            decimal.TryParse(RequestHelper.QueryForm(Request, "greenrangestart").Replace(',', '.'), af, ci, out greenrangestart);
            decimal.TryParse(RequestHelper.QueryForm(Request, "greenrangeend").Replace(',', '.'), af, ci, out greenrangeend);

            decimal.TryParse(RequestHelper.QueryForm(Request, "yellowrangestart").Replace(',', '.'), af, ci, out yellowrangestart);
            decimal.TryParse(RequestHelper.QueryForm(Request, "yellowrangeend").Replace(',', '.'), af, ci, out yellowrangeend);

            decimal.TryParse(RequestHelper.QueryForm(Request, "redrangestart").Replace(',', '.'), af, ci, out redrangestart);
            decimal.TryParse(RequestHelper.QueryForm(Request, "redrangeend").Replace(',', '.'), af, ci, out redrangeend);

            // Same strict true/false parsing as the prime flags; anything else leaves
            // showondashboard false.
            bool.TryParse(RequestHelper.QueryForm(Request, "showondashboard"), out showondashboard);
            int.TryParse(RequestHelper.QueryForm(Request, "showorder"), out showOrder);

            // Every value, parsed or defaulted, goes to the service in one call; this method
            // renders nothing itself.
            gs.SetGauge(name, action, id, ticks, target, max
                , suffix, greenrangestart, greenrangeend, yellowrangestart
                , yellowrangeend, redrangestart, redrangeend, uid
                , showOrder, defpers, showondashboard);
        }

        public void SaveFilter()
        {
            // The whole request collection is handed to the service, which picks out the filter
            // fields.
            gs.SaveFilter(RequestHelper.QueryCollection(Request), Principal);
            BackToDashboard();
        }

        /// <summary>
        /// A plain form post (the filter page) goes back to the dashboard; script calls keep their empty answer.
        /// </summary>
        private void BackToDashboard()
        {
            // Only requests sent by script carry this header value; any other request, such as a
            // plain form post, is redirected.
            if (Request.Headers["X-Requested-With"] != "XMLHttpRequest")
            {
                RedirectToAction("dashboard", "default", null);
            }
        }

        public void CreatePersonalGauges()
        {
            // Same identity check as DeletePersonalGauges; with no matching identity no gauges are
            // created.
            var cu = Principal.Identity as IAlraNixIdentity;
            if (cu == null)
            {
                return;
            }
            gs.CreatePersonalGauges(cu.Id);
        }

        public void DeleteFilter()
        {
            var cu = Principal.Identity as IAlraNixIdentity;
            if (cu == null)
            {
                return;
            }

            gs.DeleteFilter(cu.Id);
            // Runs only after a successful delete, because the method returns earlier when there
            // is no identity.
            BackToDashboard();
        }

        public void LoadFilter()
        {
            // Script and stylesheet are registered before RenderView so the filter template can
            // include them.
            this.RegisterScript("hiddenfilter.js");
            this.RegisterStylesheet("hiddenfilter.css");

            TemplatePath = "~/views/dashboard/filter.haml";
            LayoutPath = "none";
            // The filter comes from the principal and reaches the template through
            // ViewData["Filter"].
            var filter = gs.GetFilter(Principal);
            ViewData["Filter"] = filter;

            RenderView();
        }

        public void Dispose()
        {
            if (gs != null)
            {
                gs.Dispose();
            }
            // Setting the field to null means a second Dispose call skips the service's Dispose.
            gs = null;
        }
    }
}
