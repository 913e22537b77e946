/*
 * Checks, normalizes and saves a service from posted request fields, and serves three autocomplete
 * lookups scoped to a service. BeforeSubmit rejects a duplicate sibling name, fills defaults for
 * new services, applies parent, workflow, service level, SMTP and owner fields, then calls
 * SubmitChanges and afterwards renumbers the service's position when it is new or has moved.
 * SaveOwners runs inside that flow, before the commit, so owner changes are saved with the
 * service. FindCategories, FindUsers and FindUsersJson each turn the "q" field into an ILike
 * pattern; two render JSON and FindUsers writes plain text lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Controllers
{
    public partial class ServiceController : TableController<AlraNixDataContext, Service>
    {
        protected override void BeforeSubmit(AlraNixDataContext dc, Service entity)
        {
            bool isNew = false;

            if (dc.Services != null)
            {
                // Counts other services with the same parent, where two null parents also count as
                // the same; a new entity (Id 0) is compared with every sibling. Names are compared
                // in memory after ToList, so the match is an ordinal, case-sensitive string
                // comparison: "Mail" and "mail" can both exist under one parent.
                var anyEquals = dc.Services.Where(x => (x.Id != entity.Id || entity.Id == 0) && (x.ParentId == entity.ParentId || (x.ParentId == null && entity.ParentId == null))).ToList().Count(x => x.Name == entity.Name);
                if (anyEquals > 0)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Service.SameName"));
                }
            }

            // This runs after the duplicate check, so that check used the name as submitted.
            entity.Name = entity.Name.ClearXXS();

            if (entity.Id == 0)
            {
                isNew = true;
                // A new service needs one standard task type with no controller name, and the save
                // fails when there is none.
                var taskType = dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == null || x.ControllerName == ""));

                if (taskType == null)
                {
                    throw new Exception(ResourceHelper.GeneralResource("Service.NoStandartTaskType"));
                }

               entity.ServiceTaskTypes.Add(new ServiceTaskType {TaskTypeId = taskType.Id});
            }

            entity.NameXml = LINQHelper.SetCurrentLanguageText(entity.Name, entity.NameXml);
            entity.DescriptionXml = LINQHelper.SetCurrentLanguageText(entity.Description, entity.DescriptionXml);

            if (!entity.IsExternal)
            {
                entity.ExternalUrl = null;
            }

            int pid;

            // A numeric parentid sets the parent, and Single throws if no service has that id. A
            // non-numeric value such as "abc" reaches the else branch, but there the field is not
            // empty, so the current parent is kept. Only an empty field clears the parent.
            if (!string.IsNullOrEmpty(Request.QueryForm("parentid")) && int.TryParse(Request.QueryForm("parentid"), out pid))
            {
                if (entity.Parent == null || entity.Parent.Id != pid)
                {
                    var parent = dc.Services.Single(c => c.Id == pid);

                    entity.Parent = parent;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(Request.QueryForm("parentid")) && entity.Parent != null)
                {
                    entity.Parent = null;
                }
            }
            
            // Convert.ToInt32 gives 0 for a null string and throws FormatException for text that
            // is not a number.
            entity.AddWorkflowRule(dc, Convert.ToInt32(Request.QueryForm("workflowid")));
            if (!string.IsNullOrEmpty(Request.QueryForm("servicelevelid")))
            {
                entity.AddServiceLevelRule(dc, Convert.ToInt32(Request.QueryForm("servicelevelid")));
            }

            if(string.IsNullOrWhiteSpace(Request.QueryForm("SmtpId")))
            {
                entity.SmtpId = null;
            }

            // Owners are changed before SubmitChanges so that a single commit saves them along
            // with the service.
            SaveOwners(dc, entity);

            entity.Changed = DateTime.Now;
            entity.EditorId = Identity.Id;

            // The commit comes before ordering so that a new service already has its generated Id
            // when it is passed to _saveOrder.
            dc.SubmitChanges();

            if (isNew || entity.ParentServiceChanged || entity.ParentId != OriginalParentId)
            {
                // A child goes after the highest sibling OrderNumber: with siblings at 1, 2 and 5
                // it gets 6, and when every OrderNumber is null it gets 1. A root service gets 0.
                int order = (entity.ParentId != null ? ((entity.Parent.Services.Max(p => p.OrderNumber) ?? 0) + 1) : 0);
                _saveOrder(dc, entity.Id, entity.ParentId, order, true);
            }
        }

        public void FindCategories(string serviceid)
        {
            int serviceId;
            // An id that does not parse leaves serviceId at 0.
            int.TryParse(serviceid, out serviceId);

            var isnotonservice = false;
            bool.TryParse(Request.QueryForm("isnotonservice"), out isnotonservice);

            var result = new List<object>();

            if (!string.IsNullOrEmpty(Request.QueryForm("q")))
            {
                // Spaces become wildcards, so "mail srv" becomes "%mail%srv%", and ILike matches
                // it without regard to case.
                var search = string.Format("%{0}%", Request.QueryForm("q").Replace(' ', '%'));

                using (var dc = new AlraNixDataContext())
                {
                    var CurrentLanguageName = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                    // Capitalizes the culture's two-letter code, for example "en" becomes "En",
                    // before passing it to uf_CategoryNameOrder.
                    CurrentLanguageName = char.ToUpper(CurrentLanguageName[0]).ToString() + CurrentLanguageName.Substring(1);

                    var data = dc.Categories
                        .Join(dc.uf_CategoryNameOrder(CurrentLanguageName), category => category.Id, func => func.Id, (category, func) => new { category, func })
                        .Where(x => EF.Functions.ILike(x.func.CurrentName, search));
                    // A missing or unparsable isnotonservice flag stays false, so by default only
                    // categories linked to this service are returned.
                    if (!isnotonservice)
                        data = data.Where(x => x.category.ServiceCategories.Any(sc => sc.ServiceId == serviceId));

                    // Returns at most 10 categories, ordered by their localized name.
                    foreach(var item in data.OrderBy(x => x.func.CurrentName).Select(x => x.category).Take(10).ToList())
                    {
                        result.Add(new
                        {
                            text = item.Name,
                            item = new
                            {
                                id = item.Id
                            }
                        });
                    }
                }
            }

            RenderJson(new
            {
                result
            });
        }

        public void FindUsers(string serviceid)
        {
            int serviceId;
            int.TryParse(serviceid, out serviceId);

            // An empty query returns without writing any body.
            if (string.IsNullOrEmpty(Request.QueryForm("q")))
                return;

            var search = string.Format("%{0}%", Request.QueryForm("q").Replace(' ', '%'));

            using (var dc = new AlraNixDataContext())
            {
                var builder = new StringBuilder();
                // Excludes deleted service-user rows and users whose own record is archived.
                var users = dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && !su.User.IsArchive && su.ServiceId == serviceId && EF.Functions.ILike(su.User.Name,search)).OrderBy(su => su.User.Name);
                var list = users.Select(su => new { Id = su.User.Id, CompanyName = su.Company.Name, Name = su.User.Name });

                foreach(var user in list)
                {
                    // Each match becomes one line in the form "Name|Company|Id".
                    builder.AppendLine(string.Format("{0}|{1}|{2}", user.Name, user.CompanyName, user.Id));
                }

                // Blocks until the asynchronous write has finished.
                Response.WriteAsync(builder.ToString()).Wait();
            }
        }

        public void FindUsersJson(string serviceid)
        {
            int serviceId;
            int.TryParse(serviceid, out serviceId);

            var result = new List<object>();

            if (!string.IsNullOrEmpty(Request.QueryForm("q")))
            {
                var search = string.Format("%{0}%", Request.QueryForm("q").Replace(' ', '%'));

                using (var dc = new AlraNixDataContext())
                {
                    // Here the archive filter reads the view row's IsArchive, not the user's.
                    // There is no Take, so every match is returned.
                    var users = dc.ServiceUserSimplyViews
                            .Where(su => !su.IsDeleted && !su.IsArchive && su.ServiceId == serviceId && EF.Functions.ILike(su.User.Name, search))
                            .OrderBy(su => su.User.Name).Select(su => new { Id = su.User.Id, CompanyName = su.Company.Name, Name = su.User.Name });

                    foreach (var user in users)
                    {
                        result.Add(new
                        {
                            text = user.Name,
                            item = new
                            {
                                id = user.Id,
                                company = user.CompanyName,
                            }
                        });
                    }
                }
            }

            RenderJson(new
            {
                result
            });
        }

        private void SaveOwners(AlraNixDataContext dc, Service service)
        {
            int ownerId;
            // A missing or non-numeric ownerid becomes 0, which means no principal owner.
            int.TryParse(Request.QueryForm("ownerid") ?? "0", out ownerId);

            // The principal owner is the first entry that is not a substitute. An id of 0 removes
            // it, a different id reassigns it, and a positive id with no existing owner adds one.
            // A negative id with no owner changes nothing.
            var serviceOwner = service.ServiceOwners.FirstOrDefault(x => !x.IsSubstitute);
            if (ownerId == 0 && serviceOwner != null)
            {
                dc.ServiceOwners.Remove(serviceOwner);
            }
            else if (serviceOwner != null && serviceOwner.UserId != ownerId)
            {
                serviceOwner.UserId = ownerId;
            }
            else if (ownerId > 0 && serviceOwner == null)
            {
                service.ServiceOwners.Add(new ServiceOwner { UserId = ownerId, IsSubstitute = false });
            }

            // Brings substitutes in line with the posted list: with existing substitutes {3, 4}
            // and a posted list {4, 7}, user 3 is removed and 7 is added.
            var substitutesIds = Request.QueryForm("substitutesids").GetIdsFromString();
            var existingSubstitutes = service.ServiceOwners.Where(x => x.IsSubstitute);

            var toRemove = existingSubstitutes.Where(x => !substitutesIds.Contains(x.UserId));
            dc.ServiceOwners.RemoveRange(toRemove);

            // existingSubstitutes is a deferred query, so it is evaluated again for each posted
            // id.
            foreach (var substitutesId in substitutesIds.Where(x => !existingSubstitutes.Any(y => y.UserId == x)))
            {
                service.ServiceOwners.Add(new ServiceOwner { UserId = substitutesId, IsSubstitute = true });
            }
        }
    }
}
