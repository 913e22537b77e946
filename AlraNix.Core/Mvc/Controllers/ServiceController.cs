/*
 * Serves the service catalogue: it renders the tree, table and pop-up selection views, answers
 * type-ahead searches, and deletes services together with everything that refers to them. Delete
 * parses one or more ids from the request and removes the rule rows tied to those services, then
 * the service rows. EntityDeleted then calls UnbindService on each, which clears tasks, history,
 * user defaults and link rows and recurses into child services, all inside one transaction before
 * SubmitChanges. CountTaskInService uses the same id parsing to build the confirmation text shown
 * before a delete. The search actions format SearchServices results as pipe-separated text or as
 * JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Http;
using AlraNix.Common.ActionResult;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Primitives;
using NPOI.SS.Formula.Functions;

namespace AlraNix.Mvc.Controllers
{
	[Security]
	public partial class ServiceController : TableController<AlraNixDataContext, Service>
	{
		public bool Child;
		private IEnumerable<int> _userServices;
		private IEnumerable<int> _companyServices;
		private IEnumerable<int?> _folderServices;

		private int? OriginalParentId
		{
			get;
			set;
		}

		/// <summary>
		/// Reads the "tb_mode" key from table state, falling back to "tree" when it is absent, so
		/// Tree is true unless the state names some other mode.
		/// </summary>
		private string Mode => this.State["tb_mode"] ?? "tree";

		private bool Tree => Mode == "tree";

		public ServiceController()
		{
			// Every instance starts with the inherited page size set to zero.
			PageSize = 0;
		}

		[AllowedRole("editservices")]
		public override void View(string entityid)
		{
			RegisterScript(new string[2] { "service/serviceusers.js", "jquery.color.js" });
			RegisterStylesheet(new string[1] { "service/serviceusers.css" });
			RegisterServiceTableScript();
			RegisterTableStylesheet();
            // Only the presence of an "errorchildname" key anywhere in the request matters; its
            // value is ignored.
            if (RequestHelper.AllKeys(this.Request).Contains("errorchildname"))
            {
                ViewData["errorchildname"] = true;
            }
            // Any non-empty "popup" value switches to the pop-up layout and marks the view
            // read-only.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "popup")))
			{
                LayoutPath = "~/views/layouts/popup.haml";
				ViewData["readonly"] = true;
			}
			base.View(entityid);
		}

		/// <summary>
		/// Registers the shared table scripts, then adds a per-controller table.js or table.css
		/// only if that file exists on disk under ~/js/{Name}/ or ~/css/{Name}/. For example, a
		/// Name of "service" checks ~/js/service/table.js.
		/// </summary>
		private void RegisterServiceTableScript()
		{
			RegisterScript(new string[2] { "table.js", "jquery.multipleselect.js" });
			if (File.Exists(MapPath(String.Format(CultureInfo.InvariantCulture, "~/js/{0}/table.js", Name))))
			{
				RegisterScript(new string[1] { String.Format(CultureInfo.InvariantCulture, "{0}/table.js", Name) });
			}
			if (File.Exists(MapPath(String.Format(CultureInfo.InvariantCulture, "~/css/{0}/table.css", Name))))
			{
				RegisterStylesheet(new string[1] { String.Format(CultureInfo.InvariantCulture, "{0}/table.css", Name) });
			}
			RegisterScript(new string[1] { "columns.js" });
			RegisterScript(new string[1] { "kendo.web/kendo.web.min.js" });
			RegisterScript(new string[1] { "jquery.cookie.new.js" });
			RegisterScript(new string[1] { "resizablegrid/resizable-grid.js" });
		}

		[AllowedRole("editservices")]
		public override void Save()
		{
			base.Save();
		}

		/// <summary>
		/// Builds the confirmation text for a pending delete without changing data. The text is an
		/// optional "is a parent" prefix followed by exactly one of: the task count, a task-history
		/// notice, or the plain "are you sure" prompt.
		/// </summary>
		[AllowedRole("editservices")]
		public void CountTaskInService()
		{
			using (AlraNixDataContext db = new AlraNixDataContext())
			{
                int[] ids;
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "id")))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Common.NullId"));
                }
                // A comma after the first character selects the list parser, so "5,7" yields two
                // ids. "5" goes through TryParse, and ",5" also goes there and fails with the
                // bad-id error.
                if (RequestHelper.QueryForm(this.Request, "id").IndexOf(',') > 0)
                {
                    ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(this.Request, "id"));
                }
                else
                {
                    ids = new int[1];
                    if (!int.TryParse(RequestHelper.QueryForm(this.Request, "id"), out ids[0]))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Common.BadId"));
                    }
                }
                // The single-id path always yields one element, so only the list parser can
                // produce an empty array here.
                if (ids.Length > 0)
				{
					// The prefix appears when any existing service has one of the ids as its
					// ParentId; the plural resource is chosen when more than one id was sent.
					string message = db.Services.Any(s => s.ParentId != null && ids.Contains((int)s.ParentId)) ? ids.Count() > 1 ? ResourceHelper.GeneralResource("Service.ServicesIsParent") : ResourceHelper.GeneralResource("Service.ServiceIsParent") : "";
					// The query is deferred and is only counted in the isHasTask branch, where the
					// count fills the {0} placeholder of the resource string.
					var tasks = db.Tasks.Where(t => ids.Contains(t.ServiceId));
					bool isHasTask = db.Tasks.Any(t => ids.Contains(t.ServiceId));
					bool isHasTaskHistory = db.TaskHistories.Any(t => ids.Contains(t.ServiceId));
					if (isHasTask)
					{
						message += string.Format(ids.Count() > 1 ? ResourceHelper.GeneralResource("Service.ServicesHasTask") : ResourceHelper.GeneralResource("Service.ServiceHasTask"), tasks.Count());
					}
					else if (isHasTaskHistory)
					{
						message += ResourceHelper.GeneralResource("Service.ServicesHasTaskHistories");
					}
					else
					{
						message += ids.Count() > 1 ? ResourceHelper.GeneralResource("Service.SureDeleteServices") : ResourceHelper.GeneralResource("Service.SureDeleteService");
					}
					RenderJson(new AJAXResult { Result = message });
				}
				else
				{
					RenderJson(new AJAXResult(false));
				}
			}
		}

		/// <summary>
		/// Clears everything that references one service inside the caller's context. The raw
		/// ExecuteCommand statements hit the database immediately, while the RemoveRange calls and
		/// DefaultServiceId changes are only tracked until the caller runs SubmitChanges. Per task,
		/// the ImportMails link is cleared first, then its history and lifetime rows are deleted
		/// and its subtasks detached; only after that are the service's Task rows deleted.
		/// </summary>
		[AllowedRole("editservices")]
		public void UnbindService(int id, AlraNixDataContext dc)
		{
			var task = dc.Tasks.Where(t => t.ServiceId == id);
			// The raw IN clauses are run once per task id, each id passed as an integer parameter.
			// They run only when the task query returns at least one row.
			int[] ids = task.Select(t => t.Id).ToArray();
			if (task.Any())
			{
				foreach (int taskId in ids)
				{
					dc.ExecuteCommand("update \"ImportMails\" set \"TaskId\"=null  WHERE \"TaskId\" is not null and \"TaskId\" in({0})", taskId);
				}
			}
			if (task.Any())
			{
				foreach (int taskId in ids)
				{
					dc.ExecuteCommand("DELETE FROM \"TaskHistory\" WHERE \"TaskId\" in({0})", taskId);
					dc.ExecuteCommand("DELETE FROM \"TaskLifetime\" WHERE \"TaskId\" in({0})", taskId);
					dc.ExecuteCommand("update \"Task\" set \"ParentId\"=null where \"ParentId\" is not null and \"ParentId\" in({0})", taskId);
				}
				// One statement removes all of the service's tasks once their dependent rows are
				// gone.
				dc.ExecuteCommand("DELETE FROM \"Task\" where \"ServiceId\"={0}", id);
			}
			// Tasks moved to another service keep their history; its rows no longer name this
			// service as the one they came from.
			dc.ExecuteCommand("update \"TaskHistory\" set \"OldServiceId\"=null where \"OldServiceId\"={0}", id);
            // Users whose default service is this one get null; that change is tracked and saved
            // with the caller's SubmitChanges.
            foreach (var user in dc.Users.Where(u => u.DefaultServiceId != null && (int)u.DefaultServiceId == id))
            {
                user.DefaultServiceId = null;
            }
            dc.ServiceUsers.RemoveRange(dc.ServiceUsers.Where(t => t.ServiceId == id));
			dc.ServiceCompanies.RemoveRange(dc.ServiceCompanies.Where(t => t.ServiceId == id));
			dc.ServiceExecutorGroups.RemoveRange(dc.ServiceExecutorGroups.Where(x => x.ServiceId == id));
			// Child services are unbound depth-first by recursing with the same context, so a
			// subtree of any depth is cleared. The child service rows themselves are not removed
			// by this method.
			foreach (var s in dc.Services.Where(s => s.ParentId != null && s.ParentId == id))
			{
				UnbindService(s.Id, dc);
			}
		}

		/// <summary>
		/// Deletes the services named by the "id" request value in one ReadCommitted transaction.
		/// It answers with JSON when "json" is set and otherwise renders the list, with any error
		/// collected in ViewData.
		/// </summary>
		[AllowedRole("editservices")]
		public override void Delete()
		{
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // The connection is opened here if needed so that the transaction begun next has
                // an open connection.
                if (dc.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                {
                    dc.Database.GetDbConnection().Open();
                }
                using (IDbContextTransaction transaction = dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        int[] ids;
                        List<Service> deletedServices = new List<Service>();
                        // These ArgumentExceptions are thrown inside the try, so the general catch
                        // below reports them as JSON or in ViewData.
                        if (string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "id")))
                        {
                            throw new ArgumentException("Идентификатор записи не передан");
                        }
                        if (RequestHelper.QueryForm(this.Request, "id").IndexOf(',') > 0)
                        {
                            ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(this.Request, "id"));
                        }
                        else
                        {
                            ids = new int[1];
                            if (!int.TryParse(RequestHelper.QueryForm(this.Request, "id"), out ids[0]))
                            {
                                throw new ArgumentException("Неправильный идентификатор");
                            }
                        }
                        DbSet<Service> table = dc.Set<Service>();
                        // Remove Rules of IM accounts for deleting services
                        dc.IMAccountRules.RemoveRange(dc.IMAccountRules.Where(x => ids.Contains(x.ServiceId)));
                        // Remove Rules Levels for deleting services
                        var serviceLevelRuleIds = dc.ServiceLevelRuleServices.Where(x => ids.Contains(x.ServiceId)).Select(s => s.ServiceLevelRuleId).ToList();
                        var otherServiceLevelRuleIds = dc.ServiceLevelRuleServices.Where(x => !ids.Contains(x.ServiceId) && serviceLevelRuleIds.Contains(x.ServiceLevelRuleId)).Select(s => s.ServiceLevelRuleId).ToList();
                        var delServiceLevelRuleIds = serviceLevelRuleIds.Where(x => !otherServiceLevelRuleIds.Contains(x)).ToList();
                        dc.ServiceLevelRuleServices.RemoveRange(dc.ServiceLevelRuleServices.Where(x => ids.Contains(x.ServiceId)));
                        if (delServiceLevelRuleIds.Count > 0)
                        {
                            dc.ServiceLevelRules.RemoveRange(dc.ServiceLevelRules.Where(x => delServiceLevelRuleIds.Contains(x.Id)));
                        }
                        // Remove Rules for Bot for deleting services
                        dc.BotRules.RemoveRange(dc.BotRules.Where(x => ids.Contains(x.ServiceId)));
                        // Ids with no matching row are skipped without error, so deletedServices
                        // holds only the services actually found.
                        foreach (int i in ids)
                        {
                            var deleted = table.FirstOrDefault(x => x.Id == i);
                            if (deleted != null)
                            {
                                deletedServices.Add(deleted);
                                dc.Services.Remove(deleted);
                            }
                        }
                        // This runs after the rows are marked for removal; its raw commands
                        // execute at once inside the open transaction.
                        EntityDeleted(dc, deletedServices);
                        // SubmitChanges runs only when the change set holds deletions. If no id
                        // matches a service and no rule rows are linked, nothing tracked is saved.
                        if (dc.GetChangeSet().Deletes.Count > 0)
                        {
                            dc.SubmitChanges();
                        }
                        // A failed commit is rolled back and rethrown, so it reaches the catch
                        // blocks below like any other error.
                        try
                        {
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        var e2 = SqlExceptionHelper.WrapException(e);
                        if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "json")))
                        {
                            RenderJson(new AJAXResult(e2));
                            return;
                        }
                        ViewData.Exceptions.Add(e2);
                    }
                    catch (DbUpdateException de)
                    {
                        var e2 = SqlExceptionHelper.WrapException(de);
                        if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "json")))
                        {
                            RenderJson(new AJAXResult(e2));
                            return;
                        }
                        ViewData.Exceptions.Add(e2);
                    }
                    catch (Exception e)
                    {
                        if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "json")))
                        {
                            RenderJson(new AJAXResult(e));
                            return;
                        }
                        ViewData.Exceptions.Add(e);
                    }
                    // On success the JSON echoes the raw id string as received, for example "5,7".
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "json")))
                    {
                        AJAXResult json = new AJAXResult();
                        json.Id = RequestHelper.QueryForm(this.Request, "id");
                        RenderJson(json);
                        return;
                    }
                    // The non-JSON path renders the list, which also happens after an error, so
                    // the view can show the errors added to ViewData.Exceptions.
                    List();
                }
            }
		}

		/// <summary>
		/// All services are unbound before any DeleteRelations call, so the relation cleanup runs
		/// after every task and link row of the whole batch has been cleared.
		/// </summary>
		[AllowedRole("editservices")]
		protected override void EntityDeleted(AlraNixDataContext dc, List<Service> deleted)
		{
			foreach (int i in deleted.Select(s => s.Id))
			{
				UnbindService(i, dc);
			}
			foreach (Service service in deleted)
			{
				service.DeleteRelations(dc);
			}
		}

		/// <summary>
		/// Registers the nested-sortable tree assets and passes the view a flag for the
		/// "editownservices" role and the current user's id.
		/// </summary>
		[AllowedRole("editservices")]
		public override void List()
		{
			RegisterScript(new string[4] { "jquery.ui.nestedSortable.js", "service/tree.js", "jquery.cluetip.min.js", "hiddenfilter.js" });
			RegisterStylesheet(new string[3] { "service/servicetree.css", "cluetip/cluetip.css", "hiddenfilter.css" });
            if (Principal.IsInRole("editownservices"))
            {
                ViewData["editownservices"] = true;
            }
            ViewData["uId"] = this.Identity.Id;
			base.List();
		}

		[AllowedRole("editservices")]
		public override void Default()
		{
			base.Default();
		}

		/// <summary>
		/// Renders the service picker. "nolayout" chooses between the full pop-up page and the bare
		/// table template. The two added keys are kept out of filtering, and ActionKey is set to
		/// the current action so the table posts back here.
		/// </summary>
		[AllowedRole("editservices")]
		public void Select()
		{
			FilterIndependentKeys.AddRange(new List<string> { "tb_custom_mode", "tb_userid" });
			ViewData["popup"] = true;
			RegisterScript("table.js", "jquery.autocomplete.js", "jquery.multipleselect.js", "service/select.js", "columns.js");
			RegisterStylesheet("service/select.css");
			ActionKey = Action;
			if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
                LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/service/select.haml";
			}
			else
			{
				TemplatePath = "~/views/_table/table.haml";
			}
			ProcessTable();
		}

		/// <summary>
		/// Same picker as Select, with the autocomplete stylesheet registered as well.
		/// </summary>
		public void SelectList()
		{
			FilterIndependentKeys.AddRange(new List<string> { "tb_custom_mode", "tb_userid" });
			ViewData["popup"] = true;
			RegisterScript("table.js", "jquery.autocomplete.js", "jquery.multipleselect.js", "service/select.js", "columns.js");
			RegisterStylesheet("service/select.css", "autocomplete/autocomplete.css");
			ActionKey = Action;
			if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/service/select.haml";
			}
			else
			{
				TemplatePath = "~/views/_table/table.haml";
			}
			ProcessTable();
		}

		/// <summary>
		/// With an empty "q" this returns without writing anything; otherwise each match becomes
		/// one "FullName|Path" text line.
		/// </summary>
		public void Search()
		{
			IAlraNixIdentity id = Principal.Identity as IAlraNixIdentity;
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "q")))
            {
                return;
            }
            string str = RequestHelper.QueryForm(this.Request, "q").Trim();
			var serviceSearchModels = SearchServices(id, str);
			StringBuilder sb = new StringBuilder();
			foreach (var serviceSearchModel in serviceSearchModels)
			{
				sb.AppendLine(String.Format("{0}|{1}", serviceSearchModel.FullName, serviceSearchModel.Path));
			}
			Response.WriteAsync(sb.ToString()).Wait();
		}

        /// <summary>
        /// Returns the matches as {Result:[{Key:FullName, Value:{path}}]}.
        /// </summary>
        public void SearchJson()
        {
            List<object> result = new List<object>();
            var str = RequestHelper.QueryForm(this.Request, "q").Trim();
            IAlraNixIdentity id = this.Principal.Identity as IAlraNixIdentity;
            var query = SearchServices(id, str);
            foreach (var serviceSearchModel in query)
            {
                result.Add(new
                {
                    Key = serviceSearchModel.FullName,
                    Value = new
                    {
                        path = serviceSearchModel.Path
                    }
                });
            }
            RenderJson(new
            {
                Result = result
            });
        }

        /// <summary>
        /// Lists at most ten services available to the current user, ordered by OrderNumber. A
        /// non-empty "q" is trimmed, lower-cased and wrapped for a LIKE substring match, so " Mail
        /// " becomes "%mail%". The name is lower-cased too, making the match case-insensitive, and
        /// an empty "q" returns the first ten available services.
        /// </summary>
        public void SearchServicesJson()
        {
            var identity = this.Principal.Identity as IAlraNixIdentity;
            List<object> result = new List<object>();
            bool isEmpty = string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "q"));
            string searchString = !isEmpty ? string.Format("%{0}%", (object)RequestHelper.QueryForm(this.Request, "q").Trim().ToLower()) : "";
            using (AlraNixDataContext dataContext = new AlraNixDataContext())
            {
                var query1 = dataContext.Services.Where(ServiceSpecification.AvailableForView(dataContext, identity.Id).Predicate).AsQueryable();
                if (!isEmpty)
                    query1 = query1.Where(s => EF.Functions.Like(Convert.ToString(s.NameXmlMapped).ToLower(), searchString));
                var query2 = query1.OrderBy(e => e.OrderNumber);
                var serviceModels = query2.Take(10).Select(s => new
                {
                    id = s.Id,
                    path = s.Path,
                    full_name = s.BreadCrumbs
                });
                foreach (var serviceModel in serviceModels.ToArray())
                {
                    result.Add(new
                    {
                        Key = serviceModel.full_name,
                        Value = new
                        {
                            id = serviceModel.id,
                            path = serviceModel.path
                        }
                    });
                }
            }
            RenderJson(new
            {
                Result = result
            });
        }

        /// <summary>
        /// Works like Search, but each line is "FullName|Id" so the caller receives ids instead of
        /// paths.
        /// </summary>
        public void SearchIdName()
        {
            IAlraNixIdentity id = this.Principal.Identity as IAlraNixIdentity;
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(this.Request, "q")))
            {
                return;
            }
            string str = RequestHelper.QueryForm(this.Request, "q").Trim();
            var serviceSearchModels = SearchServices(id, str);
            StringBuilder sb = new StringBuilder();
            foreach (var serviceSearchModel in serviceSearchModels)
            {
                sb.AppendLine(string.Format("{0}|{1}", (object)serviceSearchModel.FullName, (object)serviceSearchModel.Id));
            }
            this.Response.WriteAsync(sb.ToString()).Wait();
        }
    }
}
