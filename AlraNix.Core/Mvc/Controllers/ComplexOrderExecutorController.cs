/*
 * Supplies the executor-selection table for complex orders, configured from executor.xml.
 * GenerateQuery finds the service id and returns users who are current executors of that service
 * and visible to the current principal. The Excel, Save, View, Create and Delete overrides have
 * empty bodies, so those table actions do nothing here. SelectList renders the table as a popup.
 * SearchJson returns up to ten name matches as JSON.
 */
using System;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    using AlraNix.Domain.Specifications;
    using AlraNix.Specifications;

    public class ComplexOrderExecutorController : TableController<AlraNixDataContext, User>
    {
        public ComplexOrderExecutorController()
        {
            ConfiguratorPath = "~/xml/complexorderdialogs/executor.xml";
        }

        protected override IQueryable<User> GenerateQuery(AlraNixDataContext dc)
        {
            int serviceId = 0;
            // The service id comes first from a tb_serviceid request key, then from serviceid,
            // then from the saved table state, and keys match in any letter case. For example, a
            // request carrying only ServiceId=12 gives 12. An unparsable value leaves serviceId at
            // 0.
            int.TryParse((
                             RequestHelper.AllKeys(Request).Any(s => s.ToLower() == "tb_serviceid")
                                 ? RequestHelper.QueryFormIgnoreCase(Request, "tb_serviceid", null)
                                 : RequestHelper.AllKeys(Request).Any(s => s.ToLower() == "serviceid")
                                     ? RequestHelper.QueryFormIgnoreCase(Request, "serviceid", null)
                                     : State["tb_serviceid"]), out serviceId);
            // Service-user rows are filtered to current executors of the service, projected to
            // their users, and then limited to the users visible to Principal.
            return
                dc.ServiceUserSimplyViews.Where(ServiceUserViewSpecifications.ActualServiceUsers(serviceId).And(ServiceUserViewSpecifications.Executors()).Predicate).
                    Select(su => su.User).Where(UserSpecification.VisibleFor(dc, Principal).Predicate);
        }

        public override void Excel()
        {
        }

        public override void Save()
        {
        }

        public override void View(string entityid)
        {
        }

        public override void Create()
        {
        }

        public override void Delete()
        {
        }

        public void SelectList()
        {
            ViewData["popup"] = true;
            RegisterScript("table.js", "common.js", "complexorder/selectlist.js", "jquery-ui.min.js", "columns.js");
            // ActionKey must be set to the current action before ProcessTable runs.
            ActionKey = Action;
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/complexorderexecutor/selectlist.haml";
            }
            else
            {
                // With nolayout only the bare table-select template is rendered.
                TemplatePath = "~/views/_table/tableselect.haml";
            }

            ProcessTable();
        }

        public void SearchJson()
        {
            string search = RequestHelper.QueryForm(Request, "q");
            // An empty q skips the search filter and returns the first ten executors by name.
            bool getAll = String.IsNullOrEmpty(search);
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var query = GenerateQuery(dc);

                if (!getAll)
                {
                    query = query.Where(UserSpecification.Search(search).Predicate);
                }

                // Sorts by name and takes ten. Each item carries value as the name and data.id as
                // the id in string form.
                var result =
                    query.OrderBy(p => p.Name).Take(10).Select(
                        s => new { value = s.Name, data = new { id = s.Id.ToString() } })
                        .ToList();
                RenderJson(new { items = result });
            }
        }
    }
}
