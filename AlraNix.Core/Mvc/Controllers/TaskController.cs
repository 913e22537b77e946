/*
 * Turns requests for Task pages into HTTP redirects under the app's path base. List sends all
 * query pairs to Task/Index via RedirectToActionMvc, which URL-encodes them; Default redirects
 * there with no query; View places the id in the path as given.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Routing;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    public class TaskController : ControllerBase
    {
        public void List()
        {
            var parameters = new RouteValueDictionary();
            foreach (var quesryKey in Request.Query.Keys)
            {
                // A key sent twice is joined by ToString, so ?a=1&a=2 arrives as the single value
                // "1,2".
                parameters.Add(quesryKey, Request.Query[quesryKey].ToString());
            }
            RedirectToActionMvc("Task", "Index", parameters);
        }

        public void Default()
        {
            RedirectToActionMvc("Task", "Index", null);
        }

        public void View(string id)
        {
            Response.Redirect(string.Format("{0}/Task/View/{1}", Request.PathBase, id));
        }

        private void RedirectToActionMvc(string controllerName, string actionName, RouteValueDictionary parameters)
        {
            var virtualPath = Request.PathBase + "/" + controllerName + "/" + actionName;
            // A null or empty dictionary gives the bare path, with no trailing "?".
            if (parameters != null && parameters.Any())
            {
                var queryString = string.Join("&",
                    parameters.Select(x => string.Format("{0}={1}", HttpUtility.UrlEncode(x.Key), HttpUtility.UrlEncode(Convert.ToString(x.Value)))).ToArray()).Trim();

                Response.Redirect(string.Format("{0}?{1}", virtualPath, queryString));
                // Returning here stops the second Response.Redirect below from running.
                return;
            }

            Response.Redirect(virtualPath);
        }
    }
}
