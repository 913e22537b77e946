/*
 * Builds the dashboard table of services with task counts per status, on top of the generic table
 * controller. CreateColumns loads the dashboard statuses into Statuses and adds one count column
 * per status. RowAdded fills those columns by counting tasks under each service's path.
 * CustomFilter limits rows to services on the current user's non-archived leaf paths, and
 * CalculateTotal sums only leaf rows. List registers scripts and puts gauge data and saved task
 * filters into ViewData before calling the base listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SqlException = System.Data.Common.DbException;
using AlraNix.Security;
using AlraNix.Domain.Models;
using AlraNix.Common.Table;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Mvc.ViewHelpers;
using System.IO;
using AlraNix.Common.Helpers;
using System.Globalization;
using System.Data.Common;
using System.Data;
using System.Xml.Linq;
using System.Collections.Specialized;
using Microsoft.EntityFrameworkCore;
using System.Security.Principal;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class DashboardController : TableController<AlraNixDataContext, Service>
    {
        /// <summary>
        /// RowAdded iterates this list to fill the per-status cells, so CreateColumns must have
        /// filled it before any row is added.
        /// </summary>
        protected List<Domain.Models.Status> Statuses;
        /// <summary>
        /// Filled in CustomInit with the current user's service links that are not deleted.
        /// </summary>
        protected List<ServiceUserSimplyView> ServiceUsers;

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            Columns.Add(new Column("Code", HtmlHelper.Resource("Dashboard.Code"), 1) { SortAlias = "" });
            Columns.Add(new Column("Name", HtmlHelper.Resource("Dashboard.Service"), 28) { SortAlias = "" });
            // Only statuses flagged for the dashboard, in SortOrder. Each becomes a column id
            // "StatusId" plus its Id (status 5 gives "StatusId5"), and RowAdded must write exactly
            // those keys.
            Statuses = dc.Status.Where(s => s.ShowOnDashboard == true).OrderBy(s => s.SortOrder).ToList();
            foreach (var item in Statuses)
            {
                // The header is an icon with a tooltip, and the status name is HTML-encoded there.
                // CountTotal marks the column for summing in CalculateTotal.
                Columns.Add(new Column("StatusId" + item.Id, string.Format("<img src='{0}' title='{1}' align='right'/>", "img/statuses/" + item.Image16, HtmlHelper.Resource("Dashboard.NumberRequestsStatus") + System.Net.WebUtility.HtmlEncode(item.Name) + "&quot;."), 2) { SortAlias = "", CountTotal = true, CssClass = "numeric", Title = HtmlHelper.Resource("Dashboard.NumberRequestsStatus") + item.Name + "&quot;." });
            }
            // CountTotal makes CalculateTotal sum this column as well.
            Columns.Add(new Column("Total", string.Format("<div class='right'>{0}</div>", HtmlHelper.Resource("Dashboard", "Total")), "{@Total}", 2) { SortAlias = "", CountTotal = true, CssClass = "numeric", Title = HtmlHelper.Resource("Dashboard", "Total") });
        }

        protected override NameValueCollection FormatRow(object entity)
        {
            return TableRowFormatHelper.AddLinksToCell(base.FormatRow(entity), VisibleColumns, "Task/Index?tb_serviceid=");
        }
        protected override void CustomInit(AlraNixDataContext dc)
        {
            ServiceUsers = dc.ServiceUserSimplyViews.Where(su => su.UserId == Identity.Id && !su.IsDeleted).ToList();

            // With no cookie, SetCurrentSetting gets false and an empty string instead of a stored
            // setting.
            var filtersetting = Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, filtersetting != null, filtersetting != null ? filtersetting : string.Empty, Identity.Id, true);
        }
        public void Default()
        {
            List();
        }
        public override void List()
        {
            RegisterScript(
            "dashboard/dashboard.js",
            "hiddenfilter.js",
            "gauge/excanvas.min.js",
            "gauge/jgauge-0.3.0.a3.js",
            "gauge/jQueryRotateCompressed.js",

            "jquery.validate.pack.js",
            "jquery.validate.additional.js",
            "jquery.form.js",
            "jsnoty/jquery.noty.js",
            "jsnoty/themes/default.js",
            "jsnoty/layouts/inline.js",
            "jquery-ui.min.js",
            "hiddenfilter.js"
            );

            RegisterStylesheet(
                "hiddenfilter.css",
                "gauge/jgauge.css"
            );
            // Localized validation messages are added only for non-English languages, and only if
            // the file exists under js in the base directory. For example, Language "de" looks for
            // jquery.validate.messages-de.js.
            if (Language.ToUpper() != "EN")
            {
                string validateMesagesJsFile = string.Format("jquery.validate.messages-{0}.js", Language.ToLower());
                if (System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"js\" + validateMesagesJsFile)))
                {
                    RegisterScript(validateMesagesJsFile);
                }

            }

            var context = Context.User;
            var identity = Principal.Identity as IAlraNixIdentity;
            int? userId = identity.Id;
            GaugeController gaugesController = new GaugeController();
            // One call passes the user id for the user's own gauges; the call without an argument
            // fills the default gauges.
            ViewData["gauges"] = gaugesController.GetGauges(userId);
            ViewData["defaultgauges"] = gaugesController.GetGauges();
            // isGFilterExist is true only when this user has a filter named gauges_filter on page
            // "gauges", with Page compared after trimming.
            var filter = new AlraNixDataContext().Filter.FirstOrDefault(x => x.Page.Trim() == "gauges" && x.UserId == identity.Id && x.Name == "gauges_filter");
            if (filter != null)
            {
                ViewData["isGFilterExist"] = true;
            }
            else
            {
                ViewData["isGFilterExist"] = false;
            }
            // Saved filters are loaded before base.List so that ViewData["SavedStates"] is already
            // set when the listing runs.
            InitSavedStates();
            base.List();
            gaugesController.Dispose();
        }

        public override void RegisterTableScripts()
        {
            RegisterScript("table.js", "jquery.multipleselectnew.js", "jquery.devbridgeAutocomplete.js");
            RegisterStylesheet("devbridgeAutocomplete.css");

            // A controller-specific table script or stylesheet is registered only if the file
            // exists under a folder named after this controller.
            if (System.IO.File.Exists(MapPath(string.Format(CultureInfo.InvariantCulture, "~/js/{0}/table.js", Name))))
                RegisterScript(string.Format(CultureInfo.InvariantCulture, "{0}/table.js", Name));

            if (System.IO.File.Exists(MapPath(string.Format(CultureInfo.InvariantCulture, "~/css/{0}/table.css", Name))))
                RegisterStylesheet(string.Format(CultureInfo.InvariantCulture, "{0}/table.css", Name));

            RegisterScript("columns.js");

            RegisterScript("jquery-ui.min.js");
            RegisterScript("kendo.web/kendo.web.min.js");
            RegisterScript("jquery.cookie.new.js");
            RegisterScript("resizablegrid/resizable-grid.js");
        }
        protected override void InitDefaultState()
        {
            // Order always sorts by OrderNumber as well.
            DefaultState["tb_orderby"] = "OrderNumber";
        }
        protected override IQueryable<Service> CustomFilter(AlraNixDataContext dc, IQueryable<Service> query)
        {
            int[] servicesIds;
            // These archived ids are used to drop any leaf whose path passes through an archived
            // service.
            var archive = dc.Services.Where(s => s.IsArchive == true).Select(s => s.Id).ToArray();
            // Takes leaf services (no children) that the user is linked to by a link that is
            // neither deleted nor archived. It keeps their Path strings, drops paths containing
            // any archived id, then joins them and splits on '|' to get every id along those
            // paths. Example: "|1|4|" and "|1|7|" join to "|1|4||1|7|", which gives ids 1, 4 and
            // 7. With an empty separator, ids stay apart only when each Path starts or ends with
            // '|'.
            servicesIds = string.Join("", dc.Services.Where(s => !s.Services.Any() && dc.ServiceUserSimplyViews.Any(suw => suw.ServiceId == s.Id && !suw.IsDeleted && !suw.IsArchive && suw.UserId == Identity.Id)).ToList().Select(s => s.Path).ToArray<string>().Where(ids => !ids.Split('|').Any(id => !string.IsNullOrEmpty(id) && archive.Contains(int.Parse(id)))).ToArray<string>()).Split('|').Distinct().Where(s => !string.IsNullOrEmpty(s)).Select(s => Convert.ToInt32(s)).ToArray();
            // Ancestors of accessible leaves also pass the filter, so parent rows appear above
            // their children.
            return query.Where(s => servicesIds.Contains(s.Id));
        }

        protected override void RowAdded(AlraNixDataContext dc, object rawService, ref DataRow dr)
        {
            Service service = (Service)rawService;
            // Level 0 rows get a plain link. Deeper rows are indented by a spacer Level * 20
            // pixels wide plus a child icon, so Level 2 gives 40 pixels.
            string name = service.Level == 0 ?
                @"<a class=""openlink""" + (service.IsArchive ? "archive" : "") + @"href=""" + string.Format(@"Task/Index?tb_serviceid={0}", service.Id) + @""">" + System.Net.WebUtility.HtmlEncode(service.Name) + "</a>" :
                @"<a class=""openlink""" + (service.IsArchive ? "archive" : "") + @"href=""" + string.Format(@"Task/Index?tb_serviceid={0}", service.Id) + @""">" + string.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", service.Level * 20) + System.Net.WebUtility.HtmlEncode(service.Name);
            dr["Name"] = name;

            // Matching by path prefix includes tasks of all descendant services. Status ids are
            // fetched once and then counted in memory for each dashboard status.
            var statusids = dc.Tasks.Where(t => t.Service.Path.StartsWith(service.Path)).Select(t => t.StatusId).ToList();
            foreach (var status in Statuses)
            {
                int count = statusids.Count(i => i == status.Id);
                dr["StatusId" + status.Id] = count;
            }
            // This counts tasks in every status, including statuses not shown on the dashboard, so
            // it can exceed the sum of the status columns.
            dr["Total"] = dc.Tasks.Where(t => t.Service.Path.StartsWith(service.Path)).Select(t => t.Id).Count();
        }

        protected override void InitSavedStates()
        {
            try
            {
                // Clearing first keeps repeated calls from adding the same filters twice.
                SavedStates.Clear();
                using (var dc = new AlraNixDataContext())
                {
                    // The raw command below needs an open connection, so it is opened here if it
                    // is not already.
                    if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                    // Selects the user's own filters plus shared ones. A shared filter has no
                    // UserId and is either public or granted by a FilterPermission row for this
                    // user or role.
                    cmd.CommandText = @"SELECT f.""Id"",f.""Name"",f.""UserId"",f.""IsDefault"",f.""NameXml"" FROM ""Filter"" as f "
                                    + @"WHERE f.""Page"" = @Page AND ((f.""UserId"" IS NULL AND (f.""IsPublic""=true OR EXISTS"
                                    + @"(SELECT fp.""Id"" FROM ""FilterPermission"" as fp WHERE fp.""FilterId""=f.""Id"" AND (fp.""UserId"" = @UserId OR fp.""RoleId"" = @RoleId)))) OR f.""UserId"" = @UserId) "
                                    + @"ORDER BY f.""UserId"" DESC, f.""Name""";
                    // The saved states offered here are those of the task page.
                    cmd.Parameters.AddWithValue("@Page", "task");
                    // Without an identity, 0 is bound for both the user and the role.
                    cmd.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                    cmd.Parameters.AddWithValue("@RoleId", Identity == null ? 0 : Identity.RoleId);

                    using (DbDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            // The user's own filters use the Name column. Shared filters take
                            // localized text from NameXml, or a placeholder text when NameXml is
                            // null.
                            SavedStates.Add(new SavedState
                            {
                                Id = rd.GetInt32(0),
                                Name = rd["UserId"] != DBNull.Value ? rd.GetString(1) : rd["NameXml"] == DBNull.Value || rd.GetString(4) == null ? "name doesn't exist" : XElement.Parse(rd.GetString(4)).GetCurrentLanguageText(),
                                UserId = rd["UserId"] == DBNull.Value ? default(int?) : rd.GetInt32(2),
                                Public = rd["UserId"] == DBNull.Value,
                                Default = rd.GetBoolean(3)
                            });
                        }
                    ViewData["SavedStates"] = SavedStates;
                }
            }
            catch (SqlException ex)
            {
                // Database errors are collected in ViewData rather than thrown. In that case
                // ViewData["SavedStates"] is not set.
                ViewData.Exceptions.Add(ex);
            }
        }

        protected override IQueryable<Service> Order(AlraNixDataContext dc, IQueryable<Service> query)
        {
            // CalculateTotal matches DataTable rows to services by position, so this ordering must
            // be the same as the one used to build the rows.
            return query.OrderBy(q => q.OrderNumber);
        }

        protected override void CalculateTotal(IQueryable query, DataTable dt)
        {
            Dictionary<string, decimal> total = new Dictionary<string, decimal>();

            foreach (var column in VisibleColumns.Where(col => col.CountTotal))
            {
                decimal value = 0;
                // This relies on row i of dt belonging to services[i].
                List<Service> services = query.Cast<Service>().ToList();

                for (int i = 0; i < services.Count(); i++)
                {
                    // Parent rows already include their descendants' tasks through the path
                    // prefix, so only leaves are summed. A parent whose single child has 3 tasks
                    // adds 3 to the total, not 6.
                    if (!services[i].Services.Any())
                    {
                        object val = dt.Rows[i][column.Id];
                        if (val != null && val != DBNull.Value)
                        {
                            value += Convert.ToDecimal(val);
                        }
                    }
                }
                total[column.Id] = value;
            }

            // When every column total is zero, ViewData["Total"] is left unset.
            if (total.Any(t => t.Value > 0))
            {
                ViewData["Total"] = total;
            }
        }
    }
}
