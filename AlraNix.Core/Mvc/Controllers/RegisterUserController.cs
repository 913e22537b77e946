/*
 * Handles self-service user registration: Default reads the password policy into the view and
 * shows the form, and Save builds a new User from the request and inserts it. Save calls the
 * overridden hooks in order: BeforeSubmit finds the company by customer key, checks the captcha,
 * login uniqueness and password strength, then hashes the password; AfterSubmit queues
 * notification messages and redirects to the success page. The plain password passes from
 * BeforeSubmit to AfterSubmit through the _password field, so both must run on the same controller
 * instance. View, Delete and List are overridden with empty bodies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.Linq.Expressions;
using System.Security.Cryptography;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Common.ActionResult;

using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;

using AlraNix.Domain.Models;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;

using AlraNix.Security;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;


namespace AlraNix.Mvc.Controllers {
	public class RegisterUserController : EntityListController<User, AlraNixDataContext> {
		
		/// <summary>
		/// Holds the submitted plain-text password between BeforeSubmit, which sets it just before
		/// hashing, and AfterSubmit, which puts it into the welcome message body.
		/// </summary>
		private string _password;
		
		public override void View(string entityid) {
		}

		public override void Delete() {
		}		
		
		public override void List() {
		}
		
		public void Default() {
			// The flag is true only when the stored setting reads "true" in any letter case.
			ViewData["strongPassword"] = (AlraNix.Common.Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE");
			
			int passwordMinLength;
			// A failed parse leaves 0; any value outside 3..24 then falls back to 8, so "30" or
			// "abc" give 8 while "5" stays 5.
			int.TryParse(AlraNix.Common.Settings.GetFromDatabase("passminlength"), out passwordMinLength);
			// Если не сохранено или ошибка, то по умолчанию 8
			if (passwordMinLength == 0 || passwordMinLength < 3 || passwordMinLength > 24) passwordMinLength = 8;
			ViewData["passMinLength"] = passwordMinLength;
			RegisterStylesheet("password.css");
			
			
			// Rendering goes through Create, which sets the page layout before the base form
			// rendering.
			Create();
		}
		
		public override void Create() {
			LayoutPath = "~/views/layouts/page.haml";
			base.Create();
		}
		
		public override void Save() {
			LayoutPath = "~/views/layouts/page.haml";
			
			using (var dc = new AlraNixDataContext()) {
				var entity = new User();
				try {
					BeforeEntityInitialized(dc, entity);
					RequestHelper.InitializeFromRequest(Request, entity);
					// Id is forced to 0 after binding, so a posted id cannot turn the save into an
					// update; the redirect at the end treats a non-zero Id as proof of the insert.
					entity.Id = 0;
					
					dc.Users.Add(entity);
					
					NewEntity = true;
					BeforeSubmit(dc, entity);
					var changes = dc.GetChangeSet();
					// SubmitChanges runs only when the change set is non-empty; after Add there is
					// at least one insert.
					if (changes.Updates.Count > 0 || changes.Inserts.Count > 0 || changes.Deletes.Count > 0) {
						dc.SubmitChanges();
					}
					AfterSubmit(dc, entity);
					Session.SetInt32(Name + "_changed", 0);
					ViewData["postback"] = true;
				} catch (AlraNixWebException) {
          // Rethrown untouched so the broader Exception handler below does not turn it into a form
          // error.
          throw;
        } catch (SqlException sqlException) {
          var se = SqlExceptionHelper.WrapException(sqlException);
          
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json"))) {
            RenderJson(new AJAXResult(se));
            return;							
					} else {
            ViewData.Exceptions.Add(se);
          }
				} catch (DbUpdateException updateException) {
          var se = SqlExceptionHelper.WrapException(updateException);

					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json"))) {
            RenderJson(new AJAXResult(se));
            return;							
					} else {
            ViewData.Exceptions.Add(se);
          }
				} catch (Exception exception) {
          // Validation failures thrown by BeforeSubmit (unknown customer key, wrong captcha,
          // duplicate login, weak password) land here: JSON requests get them as an AJAXResult,
          // others see them on the redisplayed form.
          if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json"))) {
            RenderJson(new AJAXResult(exception));
            return;
          } else {
            ViewData.Exceptions.Add(exception);
          }
				}
				EntityLoaded(dc, entity);
				
				if (ViewData.Exceptions.Count == 0) {
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave"))) {
						ViewData["closeaftersave"] = true;
					}
					if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "returnaftersave"))) {
						ReturnAfterSave(RequestHelper.QueryForm(Request, "returnaftersave"));
						return;
					}
				}
				
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json"))) {
					RenderJson(entity);
					return;
				}
				
                RegisterFormScripts();
				
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab"))) ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");
				ViewData["entity"] = entity;
				
				if (ViewData.Exceptions.Count > 0) {
					// On failure the entity and the error list are also kept in the session under
					// ErrorEntity and ErrorText.
					Session.SetObject("ErrorEntity", entity);
					Session.SetObject("ErrorText", ViewData.Exceptions);
				}
				if (string.IsNullOrEmpty(TemplatePath)) TemplatePath = "~/views/" + Name + "/form.haml";
				if (string.IsNullOrEmpty(LayoutPath)) LayoutPath = "~/views/layouts/page.haml";
				RenderView();
				
				// A non-zero Id means the insert went through, so this redirect only follows a
				// successful save.
				if (entity != null && entity.Id != 0) RedirectAfterSave(entity.Id);
			}
		}
		
		/// <summary>
		/// Compares the value with the captcha text stored in the session. The stored text is
		/// replaced with a random number before the comparison, so each code is good for one
		/// attempt only. A null value or a missing session entry gives false.
		/// </summary>
		public bool IsValid(object value) {
			if (value == null) return false;
			
			var name = "CaptchaValidationText_";
	        var validValue = Session.GetString(name);

			// всегда меняем значение
			Session.SetString(name, RandomNumberGenerator.GetInt32(int.MaxValue).ToString());
			
			if (validValue == null) return false;
			return value.ToString() == validValue.ToString();
		}
		
		protected override void BeforeSubmit(AlraNixDataContext dc, User entity) {
			ViewData["customerkey"] = RequestHelper.QueryForm(Request, "customerkey");

			// SingleOrDefault throws when more than one company shares the key. The new user gets
			// the company's default role, or the default value when the company has none.
			var company = dc.Companies.SingleOrDefault(c => c.CustomerKey == RequestHelper.QueryForm(Request, "customerkey"));
			if (company != null) {
			    entity.CompanyId = company.Id;
				if (company.DefaultRoleId.HasValue) entity.RoleId = company.DefaultRoleId.Value;
				else entity.RoleId = default;
			} else {
				throw new ArgumentException(ResourceHelper.GeneralResource("User.CompanyCodeNotFoundRefine"));
			}
			
			if (!IsValid(RequestHelper.QueryForm(Request, "captcha"))) {
				throw new ArgumentException(ResourceHelper.GeneralResource("User.YouInputWrongCodeTryAgain"));
			}
			
			// должен ли логин быть уникальным
			var uniqueLogin = dc.Settings.FirstOrDefault(s => s.Key.IndexOf("UniqueLogin") > -1);
			// The setting used is the first one whose key contains "UniqueLogin"; the check
			// applies only when its value is "true" in any case.
			if (uniqueLogin != null && uniqueLogin.Value.ToUpperInvariant() == "TRUE") {
				// For a new user Id is 0, so any existing user with the same login counts as a
				// clash.
				if (dc.Users.Any(x => x.Login == entity.Login && (x.Id != entity.Id || entity.Id == 0))) {
					throw new Exception(ResourceHelper.GeneralResource("User.UniqueLogin"));
				}
			}
			
			var strongPassword = AlraNix.Common.Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE";
			if (strongPassword) {
					if (!PasswordHelper.ValidatePasswordStrength(entity.Password)) {
						throw new Exception(ResourceHelper.GeneralResource("User.PasswordTooWeak"));
					}
			}
			
			// Order matters: strength is checked on the plain text, which is then saved in
			// _password before the entity gets its MD5 hash.
			_password = entity.Password;
			entity.Password = RequestHelper.MD5Encode(entity.Password);
		}

		protected override void AfterSubmit(AlraNixDataContext dc, User entity) {
			// The company is looked up again by the same customer key, because BeforeSubmit keeps
			// no reference to it.
			var company = dc.Companies.SingleOrDefault(c => c.CustomerKey == RequestHelper.QueryForm(Request, "customerkey"));
			if (company != null && company.NotifyDirectorOnRegistration) {
					if (company.DirectorId.HasValue) {
						// The director message uses the same formatted resource for subject and
						// body, filled with the user's name and the company name.
						var notification = new Notification(){InsertDate = DateTime.Now, Recipient = company.Director.Email, Subject = string.Format(ResourceHelper.GeneralResource("User.UserRegisteredCompany"), entity.Name, company.Name), Body = string.Format(ResourceHelper.GeneralResource("User.UserRegisteredCompany"), entity.Name, company.Name)};
						dc.Notifications.Add(notification);
					}
			}
			
			// The welcome body is formatted with ViewData["Base"], the login and the plain
			// password from _password.
			var newNotification = new Notification(){InsertDate = DateTime.Now, Recipient = entity.Email, Subject = ResourceHelper.GeneralResource("User.YouSuccessfullyLoggedAlraNix"), Body = string.Format(ResourceHelper.GeneralResource("User.YouSuccessfullyLoggedAlraNixHtml"), ViewData["Base"], entity.Login, _password)};
			dc.Notifications.Add(newNotification);
			// A second submit stores the queued notifications, since the user insert was already
			// committed by Save.
			dc.SubmitChanges();
			
			// на страницу успешно регистрации
			RedirectToAction("success");
		}
		
		/// <summary>
		/// Shows the success page in the external layout instead of the page layout used by the
		/// form.
		/// </summary>
		public void Success() {
			LayoutPath = "~/views/layouts/external.haml";
			TemplatePath = "~/views/registeruser/success.haml";
			RenderView();
		}
		
		public override void RegisterFormScripts() {
      // login.css is registered before the base form scripts.
      RegisterStylesheet("login.css");
			base.RegisterFormScripts();
		}
	}
}
