/*
 * Duplicates a service together with its related settings, either as a copy or as a move under a
 * parent, and can recurse into its child services. CopySettings loads the source service in its
 * own data context, renames it and assigns a code, then runs the Copy* helpers in a fixed order.
 * Each helper empties the matching collection on the new service and refills it from the source.
 * After saving, the new id is handed back and the sibling order is written through _saveOrder,
 * which SaveOrder also calls directly from request values. MoveTasks repoints tasks from one
 * service id to another, and database failures in both saving paths are reported as JSON or as
 * view exceptions.
 */
using System.Linq;
using System;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.ExtendedProperties;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SqlException = System.Data.Common.DbException;
using System.Linq.Dynamic.Core;
using System.Transactions;

namespace AlraNix.Mvc.Controllers
{
	/// <summary>
	/// Контроллер услуг
	/// </summary>
	public partial class ServiceController : AlraNix.Web.Infrastructure.Controller.TableController<AlraNix.Domain.Models.AlraNixDataContext, AlraNix.Domain.Models.Service>
	{
		/// <summary>
		/// Копировать подразделения
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyDepartaments(AlraNixDataContext dc, Service parent, Service child)
		{
			// Existing company links are removed and submitted first, so the refill below starts
			// from an empty collection; the other helpers follow the same clear, submit and refill
			// pattern.
			child.ServiceCompanies.Clear();
			dc.SubmitChanges();

			// Each company link is cloned and pointed at the child's Id; the added rows are saved
			// by a later SubmitChanges, not here.
			foreach (var c in parent.ServiceCompanies)
			{
				{ var n = LINQHelper.CopyObject<ServiceCompany>(c); n.ServiceId = child.Id; child.ServiceCompanies.Add(n); }
			}
		}

		/// <summary>
		/// Копировать ответственных
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyUsers(AlraNixDataContext dc, Service parent, Service child)
		{
			// Both the user list and the knowledge-base folder permissions are dropped and
			// submitted before copying.
			dc.ServiceUsers.RemoveRange(child.ServiceUsers);
			dc.KBFolderPermissions.RemoveRange(child.KBFolderPermissions);
			dc.SubmitChanges();
			// Role ids of the parent's workflow, read once into an array, decide which user role
			// assignments survive the copy.
			var workflowRoles = parent.GetWorkflowRoles(dc).Select(w => w.RoleId).ToArray();

			foreach (var u in parent.ServiceUsers)
			{
				var newOne = LINQHelper.CopyObject<ServiceUser>(u);
				// A role is kept only if it belongs to the parent's workflow and is cleared
				// otherwise, with a null role tested as 0. Example: with workflow roles {3, 5},
				// RoleId 5 stays 5 and RoleId 7 becomes null.
				newOne.RoleId = workflowRoles.Contains(u.RoleId ?? 0) ? u.RoleId : null;
				// Each user is copied once; a later parent entry with the same UserId is skipped.
				if (!child.ServiceUsers.Any(x => x.UserId == newOne.UserId))
				{
					child.ServiceUsers.Add(newOne);
				}
			}

			foreach (var o in parent.KBFolderPermissions)
			{
				// A permission is skipped when the child already has one for the same folder and
				// the same non-null user or non-null company. Two entries whose user and company
				// ids are both null never count as duplicates.
				if (!child.KBFolderPermissions.Any(x => x.FolderId == o.FolderId && ((x.UserId != null && x.UserId == o.UserId) || (x.CompanyId != null && x.CompanyId == o.CompanyId))))
				{
					child.KBFolderPermissions.Add(LINQHelper.CopyObject<KBFolderPermission>(o));
				}
			}
		}

		/// <summary>
		/// Копировать группы исполнителей
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyExecutorGroups(AlraNixDataContext dc, Service parent, Service child)
		{
			child.ServiceExecutorGroups.Clear();
			dc.SubmitChanges();

			foreach (var g in parent.ServiceExecutorGroups)
			{
				{ var n = LINQHelper.CopyObject<ServiceExecutorGroup>(g); n.ServiceId = child.Id; child.ServiceExecutorGroups.Add(n); }
			}
		}

		/// <summary>
		/// Копирование настройик ктивов
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyActives(AlraNixDataContext dc, Service parent, Service child)
		{
			dc.ServiceAssets.RemoveRange(child.ServiceAssets);
			// Submits only when the change set holds pending deletions of any entity, so an empty
			// asset list costs no database round trip.
			if (dc.GetChangeSet().Deletes.Any())
			{
				dc.SubmitChanges();
			}
			foreach (var a in parent.ServiceAssets)
			{
				{ var n = LINQHelper.CopyObject<ServiceAsset>(a); n.ServiceId = child.Id; child.ServiceAssets.Add(n); }
			}
		}

		/// <summary>
		/// Копировать настройки правил назначения
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyExecutorsAppointment(AlraNixDataContext dc, Service parent, Service child)
		{
			// Assignment rules are rebuilt from scratch, with the old ones removed and submitted
			// first.
			dc.ServiceExecutorRules.RemoveRange(child.ServiceExecutorRules);
			dc.SubmitChanges();

			// These are the active, non-archived users of the parent. The query is deferred, so
			// each Contains below is evaluated against the database.
			var users = dc.ServiceUserSimplyViews.Where(x => !x.IsArchive && !x.IsDeleted && x.ServiceId == parent.Id).Select(x => x.UserId);
			// These groups are read from the child, so CopyExecutorGroups must run first; a rule
			// naming a group the child lacks is dropped.
			var groups = child.ServiceExecutorGroups.Select(x => x.ExecutorGroupId);
			var categories = child.GetCategories(dc).Select(x => x.Id);

			foreach (var a in parent.ServiceExecutorRules)
			{
				if (a.ExecutorId != null && !users.Contains(a.ExecutorId.Value))
					continue;
				if (a.ExecutorGroupId != null && !groups.Contains(a.ExecutorGroupId.Value))
					continue;
				// The category filter applies only when the child has categories; with none, rules
				// of every category are copied.
				if (a.CategoryId != null && categories.Any() && !categories.Contains(a.CategoryId.Value))
					continue;

				child.ServiceExecutorRules.Add(LINQHelper.CopyObject<ServiceExecutorRule>(a));
			}

			//Удаляем все настройки правил переходов
			foreach (var r in child.ServiceStatusRules)
			{
				dc.ServiceStatusRuleExecutors.RemoveRange(r.ServiceStatusRuleExecutors);
			}
			// The child's status rules are deleted and submitted together with their executor
			// rows, which were marked for removal just above.
			dc.ServiceStatusRules.RemoveRange(child.ServiceStatusRules);
			dc.SubmitChanges();

			var rank = 0;
			foreach (var r in parent.ServiceStatusRules)
			{
				// A status rule is copied only if its status appears in the child's status list,
				// which GetListStatuses reloads for each rule.
				if (!child.GetListStatuses(dc).Select(x => x.Id).Contains(r.StatusId) || child.ServiceStatusRules == null)
				{
					continue;
				}

				var newRule = LINQHelper.CopyObject<ServiceStatusRule>(r);
				child.ServiceStatusRules.Add(newRule);
				rank++;

				foreach (var e in r.ServiceStatusRuleExecutors)
				{
					// Executors under a copied status rule pass the same user and group filters as
					// the assignment rules above.
					if (e.ExecutorId != null && !users.Contains(e.ExecutorId.Value))
						continue;
					if (e.ExecutorGroupId != null && !groups.Contains(e.ExecutorGroupId.Value))
						continue;

					newRule.ServiceStatusRuleExecutors.Add(LINQHelper.CopyObject<ServiceStatusRuleExecutor>(e));
				}
			}
		}

		/// <summary>
		/// Копировать оповещения
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyNotifications(AlraNixDataContext dc, Service parent, Service child)
		{
			// Notification rules are replaced, and the SMTP setting and sender address are taken
			// over from the parent in the same submit.
			dc.NotificationRules.RemoveRange(child.NotificationRules);
			child.SmtpId = parent.SmtpId;
			child.EmailFrom = parent.EmailFrom;
			dc.SubmitChanges();

			var rank = 0;
			foreach (var r in parent.NotificationRules)
			{
				child.NotificationRules.Add(LINQHelper.CopyObject<NotificationRule>(r));
				// The rule just added is found again by position, as the rank-th element of the
				// child's collection. This relies on the collection holding exactly the rules
				// added in this loop, in insertion order; for example, the third parent rule is
				// read back at index 2.
				var childRule = child.NotificationRules.ElementAtOrDefault(rank++);
				foreach (var t in r.NotificationRuleTemplates)
				{
					childRule.NotificationRuleTemplates.Add(LINQHelper.CopyObject<NotificationRuleTemplate>(t));
				}
			}
		}

		/// <summary>
		/// Копировать настройки эскалации
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyEscalationRules(AlraNixDataContext dc, Service parent, Service child)
		{
			// Escalation rule ids are captured first so that their user rows can be deleted by
			// query before the rules themselves.
			var ser = child.ServiceEscalationRules.Select(er => er.Id).ToArray();
			dc.ServiceEscalationRuleUsers.RemoveRange(dc.ServiceEscalationRuleUsers.Where(x => ser.Contains(x.EscalationRuleId)));
			dc.ServiceEscalationRules.RemoveRange(child.ServiceEscalationRules);
			dc.SubmitChanges();

			var rank = 0;
			foreach (var r in parent.ServiceEscalationRules)
			{
				var newRule = LINQHelper.CopyObject<ServiceEscalationRule>(r);
				child.ServiceEscalationRules.Add(newRule);

				// Unlike the assignment rules, these users and roles belong to the child service,
				// so CopyUsers must run first. Both queries are rebuilt for every rule.
				var users = dc.ServiceUserSimplyViews.Where(x => x.ServiceId == child.Id && !x.IsArchive && !x.IsDeleted).Select(x => x.UserId);
				var roles = child.GetWorkflowRoles(dc).Select(x => x.RoleId);

				rank++;
				foreach (var e in r.ServiceEscalationRuleUsers)
				{
					if (e.RoleId != null)
					{
						if (!roles.Contains(e.RoleId.Value))
							continue;
					}
					// An entry with a role must match a child workflow role. The user filter
					// applies only when the child has at least one active user; with none, user
					// entries are copied unfiltered.
					if (e.UserId != null && users.Count() > 0)
					{
						if (!users.Contains(e.UserId.Value))
							continue;
					}
					newRule.ServiceEscalationRuleUsers.Add(LINQHelper.CopyObject<ServiceEscalationRuleUser>(e));
				}
			}
		}

		/// <summary>
		/// Копировать настройки полезрассчетного времени
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyWorkflowRuleServices(AlraNixDataContext dc, Service parent, Service child)
		{
			child.WorkflowRuleServices.Clear();
			// As in CopyActives, the submit happens only when some deletion is pending.
			if (dc.GetChangeSet().Deletes.Any())
			{
				dc.SubmitChanges();
			}
			foreach (var r in parent.WorkflowRuleServices)
			{
				// Workflow rules are not cloned; the child is linked to the same WorkflowRule
				// entities as the parent.
				child.WorkflowRuleServices.Add(new WorkflowRuleService { Service = child, WorkflowRule = r.WorkflowRule });
			}
		}
		/// <summary>
		/// Копировать настройки основного графика
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="parent"></param>
		/// <param name="child"></param>
		private void CopyServiceLevelRules(AlraNixDataContext dc, Service parent, Service child)
		{
			child.ServiceLevelRuleServices.Clear();
			if (dc.GetChangeSet().Deletes.Any())
			{
				dc.SubmitChanges();
			}
			foreach (var r in parent.ServiceLevelRuleServices)
			{
				// The child is linked to the parent's existing service level rules rather than to
				// copies of them.
				child.ServiceLevelRuleServices.Add(new ServiceLevelRuleService { Service = child, ServiceLevelRule = r.ServiceLevelRule });
			}
		}

		/// <summary>
		/// Основной метод копирования услуги
		/// </summary>
		/// <param name="isCopy">Копирование или перемещение</param>
		/// <param name="originalId">Id копироуемой услуги</param>
		/// <param name="name">Имя(для копирования услуги с графиком)</param>
		/// <param name="code">Код(для копирования услуги с графиком)</param>
		/// <param name="parentId">Id новой родительской услуги</param>
		/// <param name="copyId">Выходной id созданной услуги</param>
		/// <param name="isFirstCall">Для рекурсии</param>
		private void CopySettings(bool isCopy, int originalId, string name, string code, int? parentId, out int copyId, bool isFirstCall)
		{
			using (var dc = new AlraNixDataContext())
			{
				// copyId stays 0 if the source service is missing or the save fails.
				copyId = 0;

				//Исходная услуга
				var original = dc.Services.SingleOrDefault(s => s.Id == originalId);
				if (null == original) return;

				//Создаем копию
				var copy = LINQHelper.CopyObject<Service>(original);

				//Переименовываем если нужно
				if (!string.IsNullOrEmpty(name))
				{
					copy.Name = name;
					copy.NameXml = copy.Name.SetCurrentLanguageText(null);
				}
				//иначе "Service - Date"
				else
				{
					// Without a given name, the suffix is the current date and time for a copy, or
					// the request's newname form value for a move. For example, copying "Support"
					// gives "Support-" followed by the current timestamp.
					copy.Name = string.Format("{0}-{1}", copy.Name, isCopy ? Convert.ToString(DateTime.Now) : RequestHelper.QueryForm(Request, "newname"));
					copy.NameXml = copy.Name.SetCurrentLanguageText(null);
				}

				// The name is compared with the localized names, in the current user's language,
				// of services whose parent is the source service, and a match throws.
				if (dc.Services.Any(x => x.Id != copy.Id && x.ParentId == original.Id && dc.uf_GetServiceName(x.Id, Identity.Language) == copy.Name))
				{
					throw new Exception(ResourceHelper.GeneralResource("Service.SameName"));
				}

				//Меняем код услуги
				if (!string.IsNullOrEmpty(code))
				{
					// A given code is used only if no service already has it; otherwise the copy
					// keeps the code it got from CopyObject.
					if (dc.Services.All(s => s.Code != code))
					{
						copy.Code = code;
					}
				}
				else
				{
					// Without a code, a counter is appended to the resource prefix until the
					// result is unused. If prefix0 and prefix1 exist, the copy gets prefix2; the
					// counter restarts at 0 on every call.
					var ct = 0;
					var newcode = string.Format("{0}{1}", ResourceHelper.GeneralResource("Service.Code"), ct);
					while (dc.Services.Any(s => s.Code == newcode))
					{
						ct++;
						newcode = string.Format("{0}{1}", ResourceHelper.GeneralResource("Service.Code"), ct);
					}
					copy.Code = newcode;
				}

				// The helpers run in this order because later ones read what earlier ones put on
				// the copy: appointment rules use its executor groups and categories, and
				// escalation rules use its users and roles.
				CopyGeneralSettings(dc, original, copy);
				CopyCategories(dc, original, copy);
				CopyTaskTypes(dc, original, copy);
				CopyDepartaments(dc, original, copy);
				CopyUsers(dc, original, copy);
				CopyExecutorGroups(dc, original, copy);
				CopyActives(dc, original, copy);
				CopyExecutorsAppointment(dc, original, copy);
				CopyNotifications(dc, original, copy);
				CopyEscalationRules(dc, original, copy);
				CopyServiceLevelRules(dc, original, copy);
				CopyWorkflowRuleServices(dc, original, copy);

				//Определяем родителя
				if (!isCopy)
				{
					// A child service goes under the given new parent (a nested copy), else under
					// the original service.
					copy.ParentId = parentId ?? originalId;
				}
				else
				{
					// For a copy, the parent changes only when one is given; otherwise ParentId
					// stays as CopyObject produced it.
					if (parentId.HasValue)
						copy.ParentId = parentId;
				}

				try
				{
					// The entity is added as a new row only when its Id is 0.
					if (copy.Id == 0) dc.Services.Add(copy);
					dc.SubmitChanges();

					// Detaching and reloading replaces the tracked instance with the row as stored
					// in the database.
					dc.Entry(copy).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
					copy = dc.Services.FirstOrDefault(s => s.Id == copy.Id);
				}
				catch (SqlException e)
				{
					// Database errors are wrapped and shown either as a JSON result, when the
					// request has a json form value, or as a view error. The method then returns
					// with copyId still 0, so no children are copied and no order is saved.
					var ex = SqlExceptionHelper.WrapException(e);
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						RenderJson(new AJAXResult(ex));
						return;
					}
					ViewData.Exceptions.Add(ex);
					View(originalId.ToString());
					return;
				}
				catch (Microsoft.EntityFrameworkCore.DbUpdateException e)
				{
					var ex = SqlExceptionHelper.WrapException(e);
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						RenderJson(new AJAXResult(ex));
						return;
					}
					ViewData.Exceptions.Add(ex);
					View(originalId.ToString());
					return;
				}

				copyId = copy.Id;

				//Копируем вложенные услуги
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "copychildrens")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "copychildrens")))
				{
					// Each child of the source is copied recursively under the new service with an
					// empty name and code, so it gets a suffix and a generated code. Passing
					// isFirstCall as false makes it keep its own order number.
					foreach (var service in original.Services)
					{
						var id = 0;
						CopySettings(isCopy, service.Id, "", "", copyId, out id, false);
					}
				}

				//Определяем порядок среди вложенных услуг
				int order = (isFirstCall) ? dc.Services.Where(s => s.ParentId != null &&
					s.ParentId == copy.ParentId).Max(p => p.OrderNumber).GetValueOrDefault() + 1 : copy.OrderNumber.GetValueOrDefault();

				// The top-level copy is placed after its siblings, at the highest OrderNumber
				// under its parent (the copy included) plus one, or 1 when it has no parent or no
				// numbered sibling. Recursive copies keep their copied OrderNumber, or 0.
				_saveOrder(dc, copy.Id, copy.ParentId, order, true);
			}
		}

		/// <summary>
		/// Перемещение привязанных задач
		/// </summary>
		/// <param name="copyId">Id новой услуги</param>
		/// <param name="originalId">Id старой услуги</param>
		private void MoveTasks(int copyId, int originalId)
		{
			using (var dc = new AlraNixDataContext())
			{
				// Every task of the source service is repointed to the new id, and all of them are
				// saved in one submit.
				foreach (var t in dc.Tasks.Where(t => t.ServiceId == originalId))
				{
					t.ServiceId = copyId;
				}
				try
				{
					dc.SubmitChanges();
				}
				catch (SqlException e)
				{
					// Errors are reported as in CopySettings, but only DbException is caught here.
					var ex = SqlExceptionHelper.WrapException(e);
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						RenderJson(new AJAXResult(ex));
						return;
					}
					ViewData.Exceptions.Add(ex);
					View(originalId.ToString());
					return;
				}
			}
		}

		/// <summary>
		/// Сохранить порядок услуги
		/// </summary>
		public void SaveOrder()
		{
			using (var dc = new AlraNixDataContext())
			{
				int cid, order;
				// TryParse leaves 0 for a missing or invalid serviceId or order.
				int.TryParse(RequestHelper.QueryForm(Request, "serviceId"), out cid);
				int.TryParse(RequestHelper.QueryForm(Request, "order"), out order);
				var pids = RequestHelper.QueryForm(Request, "parentId");
				int? pid = null;
				// An empty value or "root" means top level, a null parent; a non-numeric parentId
				// parses to 0 rather than null.
				if (!string.IsNullOrEmpty(pids) && pids != "root")
				{
					int p;
					int.TryParse(pids, out p);
					pid = p;
				}
				_saveOrder(dc, cid, pid, order, false);
			}
		}
	}
}
