/*
 * Holds task-list actions for this controller. One action checks whether the current user has an
 * executor role on the service of a given task. Another renders extra filter fields as HTML, and
 * two more start or break an Excel export keyed by a report token. The Excel action hands the
 * client the token that it can later pass to BreakByToken. Failures in the check and the Excel
 * action come back as a JsonMessage JSON body instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace AlraNix.Mvc.MvcControllers
{
    public partial class TaskController : Controller
    {
        [HttpPost]
        public JsonResult CheckIsExecutor(int id, [FromServices]IAlraNixIdentity identity)
        {
            try
            {
                // For an unknown task id, FirstOrDefault yields the default value, and the
                // membership lookup below runs with it.
                var serviceId = _dc.Tasks.Where(s => s.Id == id).Select(s => s.ServiceId).FirstOrDefault();
                
                // Membership rows flagged as deleted are ignored.
                var serviceuser = _dc.ServiceUserSimplyViews.FirstOrDefault(su => 
                    su.ServiceId == serviceId && 
                    su.UserId == identity.Id && 
                    !su.IsDeleted);

                if (serviceuser == null)
                {
                    return Json(new { d = false, });
                }
                else
                {
                    return Json(new { d = serviceuser.Role.IsExecutor, });
                }
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        [HttpPost]
        public string loadLazyFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal, string additionalkey)
        {
            var res = _taskTableService.GetAditionalFilterByName(_dc, tableState, principal, additionalkey);

            var sb = new StringBuilder();
            foreach (var r in res)
            {
                // Drops the "additional" marker from each field's class, so class="filterfield
                // additional x" becomes class="filterfield x".
                sb.Append(r.Render().Replace("class=\"filterfield additional", "class=\"filterfield"));
            }
            return sb.ToString();
        }

        public virtual async Task<JsonResult> ExcelToken([TableStateModelBinder]TableState tableState, IAlraNixPrincipal principal)
        {
            try
            {
                var tokenreport = RequestHelper.QueryFormIgnoreCase(Request, "tokenreport", null);
                // A token sent by the client is kept; a blank or missing one is replaced by a new
                // GUID.
                tokenreport = string.IsNullOrWhiteSpace(tokenreport) ? Guid.NewGuid().ToString() : tokenreport;

                var token = _taskTableService.GetExcelTokenModel(tableState, principal, tokenreport);
                // The filter state is saved only for requests from the popup.
                if(tableState.SaveFromPopup)
                    _tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);

                // Success needs a model with a non-null Token; the report token is echoed either
                // way.
                return Json(new { success = token?.Token != null, tokenreport });

            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        public JsonResult BreakByToken(string tokenreport)
        {
            return Json(new { success = _taskTableService.BreakByToken(tokenreport) });
        }
    }
}
