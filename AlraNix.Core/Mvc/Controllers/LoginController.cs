/*
 * Forwards login requests to the LogOn action of the Login controller and answers password checks
 * as JSON. List copies each request key and value into the redirect query, while Default redirects
 * with no parameters; both go through RedirectToActionMvc, which builds an app-relative URL. The
 * Ajax actions pass the posted "password" value to PasswordHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Domain.Helpers;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Controllers
{
    public class LoginController : ControllerBase
    {
        
        public void List()
        {
            // прием запроса c выбранным ключем и переадресация на авторизацию

            var parameters = new List<KeyValuePair<string, string>>();
            foreach (string key in RequestHelper.AllKeys(Request))
            {
                // Each key is paired with the value QueryForm returns for it, so the target action
                // receives the incoming values under the same names.
                parameters.Add(new KeyValuePair<string, string>(key, RequestHelper.QueryForm(Request, key)));
            }

            RedirectToActionMvc("Login", "LogOn", parameters);

        }

        public void Default()
        {
            RedirectToActionMvc("Login", "LogOn", null);         
        }


        private void RedirectToActionMvc(string controllerName, string actionName, List<KeyValuePair<string, string>> parameters)
        {
            // перенаправление в стиле MVC Action

            string url = string.Concat('~', '/', controllerName, "/", actionName);

            // An empty list is handled like null, giving a URL with no '?'.
            if (parameters != null && parameters.Any())
            {
                // Keys and values are encoded separately, so pairs (a, 1) and (b, "x y") give
                // ~/Login/LogOn?a=1&b=x+y.
                string suffix = string.Join("&", parameters.Select(x => string.Format("{0}={1}", HttpUtility.UrlEncode(x.Key), HttpUtility.UrlEncode(x.Value))).ToArray()).Trim();
                Response.Redirect(String.Format("{0}?{1}", url, suffix));
            }
            else
            {
                Response.Redirect(url);
            }
        }

        public void ValidatePasswordStrengthAjax()
        {
            var passwordResult = PasswordHelper.ValidatePasswordStrength(RequestHelper.QueryForm(Request, "password"));
            // The bool result is upper-cased, so True is sent as "TRUE".
            RenderJson(new AJAXResult
            {
                IsOK = true,
                Result = passwordResult.ToString().ToUpperInvariant()
            });
        }

        public bool ValidatePasswordStrength(string password)
        {
            return PasswordHelper.ValidatePasswordStrength(password);
        }

        public void GetPasswordWeightAjax()
        {
            // The weight is sent in its default string form, with its case unchanged.
            var pw = PasswordHelper.GetPasswordWeight(RequestHelper.QueryForm(Request, "password"));
            RenderJson(new AJAXResult
            {
                IsOK = true,
                Result = pw.ToString()
            });
        }
    }
}
