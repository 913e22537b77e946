/*
 * Redirects the List and View actions to the TaskType routes under the request's path base. It
 * also saves a new sort order for task types posted from the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Common.ActionResult;
using AlraNix.Helpers;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Routing;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("edittasktypes")]
	public class TaskTypeController : ControllerBase
	{
		public void List() {
            var routeValues = new RouteValueDictionary();
            // Each key from RequestHelper.AllKeys is paired with its query-string value, so List
            // redirects to PathBase/TaskType/?key=value.
            foreach (var key in RequestHelper.AllKeys(Request))
            {
                routeValues.Add(key, Request.Query[key]);
            }
            RedirectToActionMvc("TaskType", "", routeValues);
        }

        public void View(string id)
        {
            Response.Redirect($"{Request.PathBase}/TaskType/View/{id}");
        }

        private void RedirectToActionMvc(string controllerName, string actionName, RouteValueDictionary parameters)
        {
            var redirectUrl = Request.PathBase + "/" + controllerName + "/" + actionName;

            if (parameters != null && parameters.Any())
            {
                // Pairs are joined as key=value with &, and with no parameters the URL ends at the
                // slash before the empty action name.
                var urlEnd = string.Join("&", parameters.Select(x => $"{x.Key}={x.Value}").ToArray()).Trim();
                Response.Redirect($"{redirectUrl}?{urlEnd}");
            }
            else
            {
                Response.Redirect(redirectUrl);
            }
        }

        public void SaveOrder()
		{
			int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
			int order = 1;
			try
			{
				using (var dc = new AlraNixDataContext())
				{
					// SortOrder follows the posted id order and counts only ids that exist; ids 7,
					// 99, 4 with no 99 give 7 order 1 and 4 order 2.
					foreach (int id in ids)
					{
						TaskType tt = dc.TaskTypes.SingleOrDefault(s => s.Id == id);
						if (tt != null)
						{
							tt.SortOrder = order;
							order++;
						}
					}
					// One submit stores all orders, and any failure is returned as an AJAXResult
					// built from the exception.
					dc.SubmitChanges();
				}
			}
			catch (Exception ex)
			{
				RenderJson(new AJAXResult(ex));
				return;
			}
			RenderJson(new AJAXResult());
		}
	}
}
