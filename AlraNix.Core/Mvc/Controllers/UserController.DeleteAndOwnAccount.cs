/*
 * Handles deleting users, editing the caller's own account, and preparing the user list and save
 * screens for the user table controller. Delete parses the requested ids and drops the caller's
 * own id. It checks each remaining user against the caller's company path and deletable roles,
 * then calls DeleteUser. DeleteUser clears or deletes every referencing row in its own transaction
 * before removing the user. SaveOwnAccount applies only the non-empty form fields to the caller's
 * own record and saves only when the change set is non-empty. Errors gather in
 * ViewData.Exceptions, and the count of entries there decides whether the response is JSON, a
 * redirect or a view.
 */
using System;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Exceptions;
using System.Transactions;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Specifications;
using Microsoft.AspNetCore.Http;
using AlraNix.Common.Enums;
using AlraNix.Common;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Helpers;
using AlraNix.Common.ActionResult;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
	public partial class UserController : TableController<AlraNixDataContext, User>
	{
		public override void Error()
		{
			RegisterScript("user/user.js");
			RegisterStylesheet("user/user.css");

			// A non-empty "from" parameter switches the error page to the popup layout and passes
			// the value on to the view.
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "from")))
			{
				LayoutPath = "~/Views/Layouts/popup.haml";
				ViewData["from"] = RequestHelper.QueryForm(Request, "from");
			}

			base.Error();
		}

		[AllowedRole("deleteusers")]
		public override void Delete()
		{
			// One data context serves the whole batch; the ChangeTracker.Clear in the loop keeps
			// each user's tracked changes separate.
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				int[] ids;
				// IndexOf(',') > 0 sends "3,5" to GetIdsFromString and "7" to the single-id
				// branch. A value starting with a comma, such as ",7", also falls to the single
				// branch, where TryParse fails and the ArgumentException is thrown.
				if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
				{
					ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
				}
				else
				{
					ids = new int[1];
					if (!int.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
					{
						throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
					}
				}

				// The caller's own id is filtered out and an error is recorded, but the other ids
				// are still processed. For example, ids {4, 9} for caller 4 leave {9}.
				if (ids.Any(id => id == this.Identity.Id))
				{
					ids = ids.Where(id => id != this.Identity.Id).ToArray();

					ViewData.Exceptions.Add(new Exception(string.Format(ResourceHelper.GeneralResource("User.DeleteError"), this.Identity.Name,
						" " + ResourceHelper.GeneralResource("User.CannotDeleteYourself"))));
				}
				bool dropConstraints = default(bool);
				// A missing or non-boolean "dropconstraints" value means false.
				if (!bool.TryParse(RequestHelper.QueryForm(Request, "dropconstraints"), out dropConstraints))
				{
					dropConstraints = false;
				}

				// The caller's role lists the role ids it may delete; a null or empty result
				// places no limit in the check below.
				int[] selectedRoles =
					RequestHelper.GetIdsFromString(
						dc.Users.FirstOrDefault(c => c.Id == this.Identity.Id).Role.AvailableRolesForDelete);
				// The caller's company path is the prefix that target users' company paths must
				// start with under editowncompanyusers.
				string path = dc.Companies.SingleOrDefault(c => c.Id == this.Identity.CompanyId).Path;

				foreach (var id in ids)
				{
					// Single needs exactly one match, and it runs outside the per-user try, so an
					// unknown id ends the whole request.
					User user = dc.Users.Single(u => u.Id == id);

					if (this.Principal.IsInRole("editowncompanyusers"))
					{
						var curCompany = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId);
						// The first user outside the caller's company path stops the loop and
						// shows the list. Users earlier in the list stay deleted, because each was
						// committed by DeleteUser in its own transaction.
						if (!curCompany.Path.StartsWith(path))
						{
							ViewData.Exceptions.Add(new Exception(String.Format(ResourceHelper.GeneralResource("User.DeleteError"), user.Name, ResourceHelper.GeneralResource("User.DeletePermissionError"))));
							List();
							return;
						}
					}

					// Selected roles for deleted
					if (selectedRoles != null && selectedRoles.Any() && !selectedRoles.Contains(user.RoleId))
					{
						// A role outside the allowed list also stops the loop. In JSON mode only
						// this message is returned, and errors collected earlier for other ids are
						// not sent.
						string errorMessage = string.Format(ResourceHelper.GeneralResource("User.DeleteError"),
							user.Name, ResourceHelper.GeneralResource("User.DeletePermissionError"));
						if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
						{
							AJAXResult ajaxResult = new AJAXResult { Description = errorMessage };
							RenderJson(ajaxResult);
							return;
						}
						else
						{
							ViewData.Exceptions.Add(new Exception(errorMessage));
							List();
							return;
						}
					}

					// Per-user failures are recorded and the loop moves on to the next id. The
					// DbException alias is caught before DbUpdateException and the general
					// Exception.
					try
					{
						DeleteUser(dc, user, dropConstraints);
					}
					catch (SqlException e)
					{
						ViewData.Exceptions.Add(new Exception(string.Format(ResourceHelper.GeneralResource("User.DeleteError"), user.Name, SqlExceptionHelper.WrapException(e).Message)));
					}
					catch (DbUpdateException e)
					{
						ViewData.Exceptions.Add(new Exception(string.Format(ResourceHelper.GeneralResource("User.DeleteError"), user.Name, SqlExceptionHelper.WrapException(e).Message)));
					}
					catch (Exception e)
					{
						ViewData.Exceptions.Add(new Exception(string.Format(ResourceHelper.GeneralResource("User.DeleteError"), user.Name, e.Message)));
					}
					finally
					{
						// Clearing the tracker detaches whatever the failed or finished user left
						// tracked, so the next user's SubmitChanges does not carry it along.
						dc.ChangeTracker.Clear();
					}
				}

				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
				{
					// JSON replies carry only the first collected exception. On success they echo
					// the raw "id" parameter, for example "3,5".
					AJAXResult ajaxResult = ViewData.Exceptions.Count > 0
						? new AJAXResult(ViewData.Exceptions.First())
						: new AJAXResult { Id = RequestHelper.QueryForm(Request, "id") };
					RenderJson(ajaxResult);
					return;
				}

				// The non-JSON path shows the list, with any collected exceptions displayed
				// through ViewData.
				List();
			}
		}

		private void DeleteUser(AlraNixDataContext dc, User user, bool dropConstraints)
		{
			Guid tmpName = Guid.NewGuid();
			// RequiresNew gives each user a separate transaction with a five-minute timeout at
			// ReadCommitted. If any step throws, Complete is skipped and disposing the scope rolls
			// back every command for this user.
			using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew,
				new TransactionOptions { Timeout = new TimeSpan(0, 5, 0), IsolationLevel = IsolationLevel.ReadCommitted }))
			{
				IQueryable<Task> tasks = dc.Tasks.Where(t => t.CreatorId == user.Id);
				// Таски, созданные им
				string taskStr = string.Join(",", tasks.Select(t => t.Id).ToArray());

				// Asset editor, owner and creator references to the user are nulled, and asset
				// links where the user is SecondUserId are deleted outright.
				dc.ExecuteCommand(@"UPDATE ""AssetHistory"" SET ""EditorId""=NULL WHERE ""EditorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""Asset"" SET ""OwnerId""=NULL WHERE ""OwnerId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""AssetLink"" SET ""CreatorId""=NULL WHERE ""CreatorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""AssetLink"" SET ""EditorId""=NULL WHERE ""EditorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""AssetHistory"" SET ""OwnerId""=NULL WHERE ""OwnerId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""AssetLink"" WHERE ""SecondUserId""={0}", user.Id);

				dc.SubmitChanges();

				// Editor references on task lifetime, history and task rows are nulled so those
				// records survive the user's removal.
				dc.ExecuteCommand(@"UPDATE ""TaskLifetime"" SET ""EditorId""=NULL WHERE ""EditorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""TaskHistory"" SET ""EditorId""=NULL WHERE ""EditorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""Task"" SET ""EditorId""=NULL WHERE ""EditorId""={0}", user.Id);
				if (!string.IsNullOrEmpty(taskStr))
				{
					// Clears ParentId on the user's own tasks, then passes the same comma list to
					// SDF_SplitString and nulls ImportMails.TaskId wherever the TaskId, compared
					// as text, matches a listed id.
					dc.ExecuteCommand(@"UPDATE  ""Task"" as t SET ""ParentId"" = NULL WHERE ""Id"" in (" + taskStr + ") ");
					dc.ExecuteCommand(@"UPDATE ""ImportMails"" as m SET ""TaskId"" = NULL WHERE EXISTS( SELECT NULL AS ""EMPTY"" FROM ""SDF_SplitString""('{0}', ',') AS t1 WHERE t1.part =  (""TaskId""::varchar(20)))", taskStr);
				}


				// Task files and history entries created by the user are deleted rather than
				// nulled.
				dc.ExecuteCommand(@"DELETE FROM ""TaskFile"" WHERE ""CreatorId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""TaskHistory"" WHERE ""CreatorId""={0}", user.Id);

				// Coordination lists keep their rows with no initiator, while the user's
				// coordinator entries are deleted.
				dc.ExecuteCommand(@"UPDATE ""CoordinationList"" set ""InitiatorId""=NULL WHERE ""InitiatorId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""Coordinator"" WHERE ""UserId""={0}", user.Id);
				if (dropConstraints)
				{
					// With dropConstraints, tasks issued by the user get their creator as issuer,
					// and then every task the user created is deleted. Without it, the created
					// tasks stay in place.
					dc.ExecuteCommand(@"UPDATE  ""Task"" SET ""IssuerId"" = ""CreatorId""  WHERE ""IssuerId""={0}", user.Id);
					dc.Tasks.Where(s => s.CreatorId == user.Id).Select(s => s.Id).ToList();
					dc.ExecuteCommand(@"DELETE FROM  ""Task"" WHERE ""CreatorId""={0}", user.Id);
				}
				dc.SubmitChanges();

				// Both executor and observer references in the two service rule tables are nulled.
				dc.ExecuteCommand(@"UPDATE ""ServiceStatusRuleExecutor"" SET ""ExecutorId""=NULL WHERE ""ExecutorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""ServiceStatusRuleExecutor"" SET ""ObserverId""=NULL WHERE ""ObserverId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""ServiceExecutorRule"" SET ""ExecutorId""=NULL WHERE ""ExecutorId""={0}", user.Id);
				dc.ExecuteCommand(@"UPDATE ""ServiceExecutorRule"" SET ""ObserverId""=NULL WHERE ""ObserverId""={0}", user.Id);

				// The company contact reference is nulled. Company documents the user created or
				// edited, escalation rule memberships and executor group memberships are deleted.
				dc.ExecuteCommand(@"UPDATE ""Company"" SET ""ContactPersonId""=NULL WHERE ""ContactPersonId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""CompanyDocument"" WHERE ""EditorId""={0} OR ""CreatorId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""ServiceEscalationRuleUser"" WHERE ""UserId""={0}", user.Id);
				dc.ExecuteCommand(@"DELETE FROM ""ExecutorGroupExecutor"" WHERE ""UserId""={0}", user.Id);
				// With dropConstraints, expenses the user edited or is assigned to are deleted.
				// Otherwise only CreatorId is nulled and Changed is stamped with the database's
				// now().
				if (dropConstraints)
				{
					dc.ExecuteCommand(@"DELETE FROM ""TaskExpenses"" WHERE ""EditorId""={0} OR ""UserId""={0}", user.Id);
				}
				else
				{
					dc.ExecuteCommand(@"UPDATE ""TaskExpenses"" SET ""CreatorId""=NULL,""Changed""=now() WHERE ""CreatorId""={0} ", user.Id);
				}
				dc.SubmitChanges();
				foreach (var wrtt in dc.ServiceLevelRuleUsers.Where(wrtt => wrtt.UserId == user.Id).Select(wrtt => wrtt.ServiceLevelRule))
				{
					// DeleteRule receives the rule's current user-link count before the user's own
					// links to that rule are removed.
					wrtt.DeleteRule(dc, wrtt.ServiceLevelRuleUsers.Count);
					dc.ServiceLevelRuleUsers.RemoveRange(wrtt.ServiceLevelRuleUsers.Where(wrtt => wrtt.UserId == user.Id));
				}
				// Удаление привязок пользователя к матрице отключения Widgets
				var dwidget = dc.WorkflowStatusMatrixes.Where(u => u.UserId == user.Id);
				dc.WorkflowStatusMatrixes.RemoveRange(dwidget);
				// Удаление привязок почтового аккаунта IM
				var IMAccountRuleUsers = dc.IMAccountRuleUsers.Where(u => u.UserId == user.Id);
				dc.IMAccountRuleUsers.RemoveRange(IMAccountRuleUsers);
				// Удаление сохранённых фильтров пользователя и доступов к чужим фильтрам
				dc.Filter.RemoveRange(dc.Filter.Where(f => f.UserId == user.Id));
				dc.FilterPermissions.RemoveRange(dc.FilterPermissions.Where(fp => fp.UserId == user.Id));
				// Удаление правил уведомлений и прав на папки базы знаний
				dc.NotificationRules.RemoveRange(dc.NotificationRules.Where(nr => nr.UserId == user.Id));
				dc.KBFolderPermissions.RemoveRange(dc.KBFolderPermissions.Where(kp => kp.UserId == user.Id));

				// The user row is removed last, after everything referencing it has been cleared
				// or deleted. The final SubmitChanges and Complete commit all of it together.
				dc.Users.Remove(user);

				dc.SubmitChanges();
				ts.Complete();
			}
		}


		[AllowedRole("editmyaccount")]
		public void SaveOwnAccount()
		{
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				int id = 0;
				// A missing or non-integer id throws before any lookup.
				if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) || !int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
				{
					throw new Exception("Неправильный идентификатор");
				}

				// access denied in save action for anothes users
				if (this.Identity.Id != id)
				{
					throw new AlraNixWebException(403);
				}

				var entity = dc.Users.FirstOrDefault(u => u.Id == id);

				try
				{
					// An empty password field leaves the stored password unchanged. The strength
					// check runs only when the UseStrongPasswords setting equals "TRUE" in any
					// letter case.
					string newPassword = RequestHelper.QueryForm(Request, "password");

					if (!string.IsNullOrEmpty(newPassword))
					{
						if (Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE")
						{
							if (!PasswordHelper.ValidatePasswordStrength(newPassword))
							{
								throw new Exception(ResourceHelper.GeneralResource("User.PasswordTooWeak"));
							}
						}
						entity.Password = RequestHelper.MD5Encode(newPassword);
					}

					// Each text field is written only when it is non-empty, so this action cannot
					// clear a field. Submitted values pass through XSSHelper.ClearXXS first.
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "name")))
					{
						entity.Name = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "name"));
					}
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "email")))
					{
						entity.Email = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "email"));
					}
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "comments")))
					{
						entity.Comments = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "comments"));
					}

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mainphoneid")))
					{
						// Marks only the chosen phone as main; other phones are not changed here.
						// A non-numeric value or an unknown id throws and lands in the general
						// catch.
						entity.UserPhones.First(x => x.Id == int.Parse(RequestHelper.QueryForm(Request, "mainphoneid"))).IsMain = true;
					}
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "phone")))
					{
						entity.UserPhones.Add(new UserPhone(XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "phone")), true, false));
					}

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "timezone")))
					{
						entity.TimeZone = RequestHelper.QueryForm(Request, "timezone");
					}

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "currentlanguage")))
					{
						entity.CurrentLanguage = RequestHelper.QueryForm(Request, "currentlanguage");
					}

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "defaultserviceid")))
					{
						int defaultServiceId = 0;

						if (int.TryParse(RequestHelper.QueryForm(Request, "defaultserviceid"), out defaultServiceId))
						{
							// A default service is accepted only if it is among the services the
							// user may view. Otherwise the value is ignored without an error.
							var defaultService = dc.Services.Where(ServiceSpecification.AvailableForView(dc, entity.Id).Predicate).FirstOrDefault(service => service.Id == defaultServiceId);

							if (defaultService != null)
								entity.DefaultServiceId = defaultService.Id;
						}
					}

					#region Processing photogrpahy
					// Triggers on any uploaded file whose name contains "photo", but reads only
					// the file named exactly "photo", so the null check below is needed.
					if (Request.Form.Files.Any(s => s.Name.Contains("photo")))
					{
						IFormFile photo = Request.Form.Files["photo"];

						var allowedExtensions = new[]
							{
								"jpg", "jpeg", "gif", "png", "bmp", "ico",
							};

						if (photo != null && photo.Length > 0)
						{
							string extension = Path.GetExtension(photo.FileName);

							if (!LINQHelper.CheckExtentionValid(photo.FileName, allowedExtensions))
							{
								throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"),
									string.Join(", ", allowedExtensions)));
							}

							Stream stream = photo.OpenReadStream();

							// JPEG streams get their orientation reset before being scaled with
							// bounds of 140 by 140.
							if (ImageHelper.GetImageFormat(photo.FileName) == ImageFormat.Jpeg)
							{
								stream = ImageHelper.ResetImageOrientation(stream);
							}

							var image = ImageHelper.ScaleImage(stream, 140, 140);

							using (MemoryStream memStream = new MemoryStream())
							{
								// The scaled image is encoded in the format implied by the file
								// name and stored as bytes, together with the upload's content
								// type.
								ImageHelper.Save(image, memStream, ImageHelper.GetImageFormat(photo.FileName));
								entity.Photo = memStream.ToArray();
							}


							entity.PhotoContentType = photo.ContentType;
						}
					}
					#endregion

					var changeSet = dc.GetChangeSet();
					// EditorId and Changed are stamped only when something is pending, so a
					// submission with no edits leaves the record untouched.
					if ((changeSet.Updates.Count > 0) || (changeSet.Inserts.Count > 0) ||
						(changeSet.Deletes.Count > 0))
					{
						entity.EditorId = this.Identity.Id;
						entity.Changed = DateTime.Now;
						dc.SubmitChanges();
					}
				}
				catch (AlraNixWebException)
				{
					// An AlraNixWebException is rethrown unchanged, while database and other
					// errors become a JSON reply or a form error.
					throw;
				}
				catch (SqlException e)
				{
					var ex = SqlExceptionHelper.WrapException(e);

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						this.RenderJson(new AJAXResult(ex));
						return;
					}
					else
					{
						ViewData.Exceptions.Add(ex);
					}
				}
				catch (DbUpdateException e)
				{
					var ex = SqlExceptionHelper.WrapException(e);

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						this.RenderJson(new AJAXResult(ex));
						return;
					}
					else
					{
						ViewData.Exceptions.Add(ex);
					}
				}
				catch (Exception e)
				{
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
					{
						this.RenderJson(new AJAXResult(e));
						return;
					}
					else
					{
						ViewData.Exceptions.Add(e);
					}
				}

				// EntityLoaded runs whether the save succeeded or failed.
				this.EntityLoaded(dc, entity);

				// The close and return-after-save options apply only when no error was collected.
				if (ViewData.Exceptions.Count == 0)
				{
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
					{
						ViewData["closeaftersave"] = true;
					}

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "returnaftersave")))
					{
						this.ReturnAfterSave(RequestHelper.QueryForm(Request, "returnaftersave"));
						return;
					}
				}

				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
				{
					RenderJson(entity);
					return;
				}

				RegisterFormScripts();

				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
				{
					ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");
				}

				ViewData["entity"] = entity;

				if (ViewData.Exceptions.Count != 0)
				{
					// On failure, the entity and the error list are kept in the session under
					// ErrorEntity and ErrorText before the redirect below.
					Session.SetObject("ErrorEntity", entity);
					Session.SetObject("ErrorText", ViewData.Exceptions);
				}

				if (string.IsNullOrEmpty(TemplatePath))
				{
					TemplatePath = "~/Views/" + Name + "/Form.haml";
				}

				if (string.IsNullOrEmpty(LayoutPath))
				{
					LayoutPath = "~/Views/Layouts/Page.haml";
				}

				// Any loaded entity with a nonzero id redirects. RenderView, and with it the
				// default template and layout, is reached only when the entity is null or has id
				// 0.
				if (entity != null)
				{
					if (entity.Id != 0)
					{
						this.RedirectAfterSave(entity.Id);
						return;
					}
				}

				RenderView();
			}
		}

		[AllowedRole("editusers", "editowncompanyusers")]
		public override void Save()
		{
			// A non-empty "popup" value switches to the popup layout and flags the view before the
			// base save runs.
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")))
			{
				ViewData["popup"] = true;
				LayoutPath = "~/Views/Layouts/popup.haml";
			}

			base.Save();
		}

		protected override void AfterEntityInitialized(AlraNixDataContext dc, User entityBefore, User entityAfter)
		{
			// The helper's return value is ignored, so any effect of the check must come from the
			// helper itself.
			SecurityHelper.IsExecutorsCountExceeded(dc, entityBefore, entityAfter);
		}

		protected override User CopyEnityBeforeInitialize(AlraNixDataContext dc, User entity)
		{
			// The Id is copied explicitly onto the cast clone so the before-snapshot keeps the
			// entity's identity.
			User entityClone = LINQHelper.Cast<User>(entity);
			entityClone.Id = entity.Id;

			return entityClone;
		}

		[AllowedRole("editusers", "editowncompanyusers", "viewusers")]
		public override void List()
		{
			RegisterScript("user/list.js", "jquery.alerts.js", "hiddenfilter.js");
			RegisterStylesheet("user/list.css", "hiddenfilter.css");

			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				var role = dc.Users.First(x => x.Id == this.Identity.Id).Role;

				// All roles count as available when the caller's role has an empty
				// AvailableRolesForCreate.
				bool IsAllRoleAvailable = string.IsNullOrEmpty(role.AvailableRolesForCreate);
				ViewData["IsAllRoleAvailable"] = IsAllRoleAvailable;

				// The form is read-only unless the role has editusers or editowncompanyusers.
				// Deleting needs both editusers and deleteusers.
				ViewData["Readonlyform"] = !(role.HasPermissionCache("editusers") || role.HasPermissionCache("editowncompanyusers"));

				ViewData["CanDeleteUsers"] = role.HasPermissionCache("editusers") && role.HasPermissionCache("deleteusers");

				// A non-empty "nolayout" value renders only the table template.
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
				{
					TemplatePath = "~/views/_table/resizetable.haml";
				}
			}

			base.List();
		}

		[AllowedRole("editusers", "viewusers")]
		public override void Default()
		{
			base.Default();
		}


		protected override void CustomInit(AlraNixDataContext dc)
		{
			var mode = State["tb_mode"]?.ToUpperInvariant();

			var b64taskfilteruserssetting = Request.Cookies["tb_taskfiltersetting"];
			// The filter setting is loaded from the tb_taskfiltersetting cookie when it is
			// present; otherwise false and an empty string are passed.
			Domain.Models.Filter.SetCurrentSetting(dc, ViewData, b64taskfilteruserssetting != null, b64taskfilteruserssetting ?? string.Empty,
				Identity.Id, true);
		}
	}
}
