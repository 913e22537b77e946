/*
 * Keeps the service hierarchy in display order and adjusts how services are listed, searched,
 * exported and saved, and stores each service's outgoing mail settings. Moving a service renumbers
 * OrderNumber depth-first, so a single ascending sort lists every parent just before its children;
 * Order uses that sort for tree and select views. Each mail-setting action parses a numeric
 * service id, returns silently on zero or an unknown id, opens its own data context and submits
 * the change. The entity's ParentId is recorded before base initialization.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.Controllers
{
    public partial class ServiceController : TableController<AlraNixDataContext, Service>
    {
        protected enum FindUserType
        {
            Executor,
            Coordinator,
            Participant
        }

        /// <summary>
        /// Places the service at index `order` among the children of parentId, then renumbers
        /// depth-first. If the parent is unchanged, only the parent's subtree is renumbered,
        /// starting just after the parent's number; its node count does not change, so numbers
        /// outside it stay valid. If the parent changes, the new parent is saved first and the
        /// whole tree is renumbered from 0, because positions shift everywhere.
        /// </summary>
        private void _saveOrder(AlraNixDataContext dc, int serviceId, int? parentId, int order, bool forceAllService = false)
        {
            var currentService = dc.Services.FirstOrDefault(p => p.Id == serviceId);
            bool needChangeParent = currentService.ParentId != parentId;

            if (needChangeParent)
            {
                currentService.ParentId = parentId;
                dc.SubmitChanges();
            }

            var globalPosition = needChangeParent ? 0 : (currentService.ParentId != null ? (currentService.Parent.OrderNumber ?? 0) + 1 : 0);

            // Declared as null first so the lambda below can call itself.
            Func<int?, int> rec = null;

            // Numbers each child of recParentId, recursing into that child's subtree, and returns
            // the next free number. The moved service is left out of the sibling list and inserted
            // before the sibling at index `order`, or appended when `order` is past the end.
            // Example: parent numbered 4 with childless children A=5, B=6, C=7; moving C to order
            // 0 gives C=5, A=6, B=7.
            rec = (recParentId) =>
            {
                int i = 0;
                var services = (recParentId != null ? dc.Services.Where(p => p.ParentId == recParentId) : dc.Services.Where(p => p.ParentId == null)).Where(p => p.Id != serviceId).OrderBy(p => p.OrderNumber).ToList();
                var isComplete = false;
                foreach (var service in services)
                {
                    if (!isComplete && i == order && recParentId == parentId)
                    {
                        isComplete = true;
                        currentService.OrderNumber = globalPosition++;
                        globalPosition = rec(currentService.Id);
                    }
                    service.OrderNumber = globalPosition++;
                    globalPosition = rec(service.Id);
                    i++;
                }
                if (!isComplete && recParentId == parentId)
                {
                    currentService.OrderNumber = globalPosition++;
                    globalPosition = rec(currentService.Id);
                }
                return globalPosition;
            };

            if (!forceAllService && !needChangeParent)
            {
                rec(parentId);
            }
            else
            {
                rec(null);
            }

            dc.SubmitChanges();
        }

        public void GetDescription()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                int id;

                // A missing or non-numeric id parses to 0 and ends the request with no output.
                int.TryParse(RequestHelper.QueryForm(Request, "id"), out id);

                if (id == 0)
                {
                    return;
                }

                Service service = dc.Services.SingleOrDefault(s => s.Id == id);
                if (service == null)
                {
                    return;
                }
                ViewData["service"] = service;
                // An empty LayoutPath renders the description template on its own, without the
                // page layout.
                LayoutPath = "";
                TemplatePath = "~/views/service/_servicedescription.haml";
                RenderView();
            }
        }

        protected override IQueryable<Service> Order(AlraNixDataContext dc, IQueryable<Service> query)
        {
            var currentAction = ViewData["Action"].ToString();
            // Tree mode and the select views sort by OrderNumber, the depth-first number assigned
            // by _saveOrder, which keeps parents ahead of their children.
            if (Mode != "tree" && currentAction != ViewAsNameEnum.select.ToString() && currentAction != ViewAsNameEnum.selectlist.ToString())
            {
                return base.Order(dc, query);
            }
            else
            {
                return query.OrderBy(q => q.OrderNumber);
            }           
        }

        [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "string.Compare(System.String,System.String,System.StringComparison)")]
        protected override IQueryable<Service> Search(IQueryable<Service> query, DbContext dc)
        {
            if (!string.IsNullOrEmpty(State["tb_search"]))
            {
                // Adds matches on the mapped name and description to the generated search. The
                // lowercased, trimmed search text is bound as @0, and hits are listed with the
                // highest Id first.
                string whereString = LINQHelper.GenerateSearchString(typeof(Service), null);
                whereString += @"||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";               
                query = query.Where(whereString, State["tb_search"]?.ToLower().Trim()).OrderByDescending(q => q.Id);
            }
            return query;
        }

        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            base.PrepareDataTable(dc, ref dt);
            //Generate service url
            if (dt.Columns.Contains("Name"))
            {
                foreach (DataRow row in dt.Rows)
                {
                    int id;
                    // The Id cell may hold markup instead of a plain number, for example
                    // value="42", which the regex reduces to 42. If neither form parses, id stays
                    // 0.
                    if (!int.TryParse(row["Id"].ToString(), out id))
                    {
                        Regex fKeyRegEx = new Regex("value\\s?=\\s?\"(\\d+)\"");
                        Match match = fKeyRegEx.Match(row["Id"].ToString());
                        if (match.Success)
                        {
                            int.TryParse(match.Groups[1].Value, out id);
                        }
                    }
                    // Loads the current user once for every row, and throws if no such user
                    // exists.
                    User user = dc.Users.First(u => u.Id == Identity.Id);
                    if (ViewData.ContainsKey("excel"))
                    {                       
                        // Only in an Excel export is the name replaced by a service-desk redirect
                        // link followed by the original name.
                        row["Name"] = string.Format("{0}/redirect.htm?page=service.ivp/view/{1} {2}", user.GetServiceDeskPath().TrimEnd('/'), id, row["Name"]);
                    }
                }
            }
        }

        public void SaveEmailFrom(string sid)
        {
            int id;
            // A non-numeric sid, a zero id, a blank or invalid address, or an unknown service each
            // end the call with nothing saved and no response.
            if (int.TryParse(sid, out id))
            {
                if (id == 0)
                {
                    return;
                }
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "eMail")))
                {
                    return;
                }

                string emailFrom = RequestHelper.QueryForm(Request, "eMail");

                if (!Domain.Mail.ElvetixSmtpClient.ValidateEmail(emailFrom))
                {
                    return;
                }

                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    Service service = dc.Services.SingleOrDefault(s => s.Id == id);
                    if (service == null)
                    {
                        return;
                    }
                    service.EmailFrom = emailFrom;
                    dc.SubmitChanges();
                }
            }
        }

        public void SaveSmtp(string sid)
        {
            int id;
            if (int.TryParse(sid, out id))
            {
                if (id == 0)
                {
                    return;
                }

                int smtpId;
                // A missing smtpId parses to 0, which matches no SMTP record, so the service's
                // SMTP is cleared.
                int.TryParse(RequestHelper.QueryForm(Request, "smtpId"), out smtpId);
                

                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    Service service = dc.Services.SingleOrDefault(s => s.Id == id);
                    if (service == null)
                    {
                        return;
                    }
                    // Only non-archived SMTP records can be assigned. Clearing EmailFrom drops any
                    // earlier sender override along with the change of SMTP.
                    Smtp s = dc.Smtps.Where(s => s.Id == smtpId && s.IsArchive==false).FirstOrDefault();
                    service.SmtpId = s?.Id;
                    service.EmailFrom = null;
                    dc.SubmitChanges();

                    // With no SMTP chosen, the address reported back is the first default SMTP's.
                    // It is null if there is none.
                    if (s==null)
                    {
                        s = dc.Smtps.Where(s => s.IsDefault == true).FirstOrDefault();
                    }

                    RenderJson(new
                    {
                        EmailFrom = s?.EmailFrom
                    });
                }
            }
        }

        public void SetDefaultEmailFrom(string sid)
        {
            int id;
            if (int.TryParse(sid, out id))
            {
                if (id == 0)
                {
                    return;
                }
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    Service service = dc.Services.SingleOrDefault(s => s.Id == id);
                    if (service == null)
                    {
                        return;
                    }
                    // Clears the stored sender override; the SMTP assignment is left unchanged.
                    service.EmailFrom = null;
                    dc.SubmitChanges();
                }
            }
        }

        protected override void ReturnAfterSave(string page)
        {
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "backtoparent")))
            {
                // When the form asks to go back to the parent, the redirect goes to the parent
                // service's view using the posted parentid.
                RedirectToAction("service", "view", new string[] { RequestHelper.QueryForm(Request, "parentid") });
            }
            else
            {
                base.ReturnAfterSave(page);
            }
        }

        protected override IQueryable<Service> GenerateQuery(AlraNixDataContext dc)
        {
            if (RequestHelper.QueryForm(Request, "WithoutChilds") == "1")
            {
                // WithoutChilds=1 returns only leaf services and skips the base query entirely.
                return dc.Services.Where(p => !p.Services.Any());
            }

            return base.GenerateQuery(dc);
        }

        protected override void BeforeEntityInitialized(AlraNixDataContext dc, Service entity)
        {
            // Records ParentId before base initialization runs.
            OriginalParentId = entity.ParentId;
            base.BeforeEntityInitialized(dc, entity);
        }
    }
}
