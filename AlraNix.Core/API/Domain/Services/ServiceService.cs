/*
 * Lists and fetches services for the calling user through an EF Core data context. GetAll first
 * narrows the Services set according to the "for" mode and the caller's service links or role. It
 * then maps the requested field names onto entity columns and pages the ordered query using state
 * inherited from BaseService. Finally it builds one dynamic row per item, with localized name and
 * description. Get returns a single ServiceView only when the caller has a non-deleted link to
 * that exact service.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.API.Domain.Services
{
    public class ServiceService : BaseService, IServiceService
    {
        public ServiceListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, string @for = null, string fields = null, bool archive = false, int pagesize = 25, int page = 1)
        {
#region Access

            var identity = (IAlraNixIdentity)((IPrincipal)principal).Identity;
            var serviceIds = new int[0];
            var canCreateTaskServiceIds = new int[0];
            var hasTaskTypeServiceIds = new int[0];
            if(@for == null)
            {
                @for = string.Empty;
            }
            // The query starts out empty, so an unrecognized mode returns no rows unless the
            // caller has the editservices role.
            IQueryable<Service> services = dc.Services.Where(x => false);
            switch(@for.ToUpper())
            {
                case "FILTERTASKS":
                    // Takes each service the caller is linked to through a non-deleted link,
                    // skipping archived ones unless archive is true. It splits each Path on '|'
                    // and converts every non-empty part to an id, so ancestors on the path are
                    // included too; a Path "3|7" yields ids 3 and 7.
                    serviceIds = (from s in dc.Services.Where(s => dc.ServiceUserSimplyViews.Any(su => su.ServiceId == s.Id && su.UserId == identity.Id &&
                        (archive || (!archive && !su.ServiceIsArchive)) && !su.IsDeleted)).SelectMany(s => dc.SDF_SplitString(s.Path, '|').Select(p => p.part)).Distinct().Where(s => s != string.Empty).Select(s => Convert.ToInt32(s))
                                 select s).ToArray();
                    services = dc.Services.Where(s => serviceIds.Contains(s.Id));
                    break;
                case "CREATETASK":
                    // Builds the same visible id set as the FILTERTASKS case.
                    serviceIds = (from s in dc.Services.Where(s => dc.ServiceUserSimplyViews.Any(su => su.ServiceId == s.Id && su.UserId == identity.Id &&
                        (archive || (!archive && !su.ServiceIsArchive)) && !su.IsDeleted)).SelectMany(s => dc.SDF_SplitString(s.Path, '|').Select(p => p.part)).Distinct().Where(s => s != string.Empty).Select(s => Convert.ToInt32(s))
                                 select s).ToArray();

                    // Collects the parent of every visible service, so any visible service that
                    // has a visible child appears here.
                    var parentIds = (from s in dc.Services.Where(s => serviceIds.Contains(s.Id) && s.ParentId.HasValue)
                                     select s.ParentId).ToArray();

                    // Only visible services that are no visible service's parent, meaning leaves
                    // of the visible tree, can create tasks.
                    canCreateTaskServiceIds = (from s in dc.Services.Where(s => serviceIds.Contains(s.Id) && !parentIds.Contains(s.Id))
                                               select Convert.ToInt32(s.Id)).ToArray();
                    // Narrows those leaves to the ones with at least one ServiceTaskTypes row.
                    hasTaskTypeServiceIds = (from s in dc.Services.Where(s => canCreateTaskServiceIds.Contains(s.Id) && dc.ServiceTaskTypes.Any(x => x.ServiceId == s.Id))
                                               select s.Id).ToArray();
                    services = dc.Services.Where(s => serviceIds.Contains(s.Id));

                    break;
                default:
                    // With no recognized mode, only the editservices role sees every service,
                    // including archived ones.
                    if(((IPrincipal)principal).IsInRole("editservices"))
                    {
                        services = dc.Services.AsQueryable();
                    }
                    break;
            }

#endregion
#region Fields

            // With no fields given, every ServiceView property is requested. Names are matched
            // case-sensitively after spaces are removed.
            var fs = fields != null ? fields.Replace(" ", "").Split(',').ToList() : typeof(ServiceView).GetProperties().Select(x => x.Name).ToList();
            var fIds = fs.Contains("Id");
            var fCode = fs.Contains("Code");
            var fName = fs.Contains("Name");
            var fDescription = fs.Contains("Description");
            var fIsArchive = fs.Contains("IsArchive");
            var fIsPublic = fs.Contains("IsPublic");
            var fParentId = fs.Contains("ParentId");
            var fPath = fs.Contains("Path");

            // Name and Description are read from their XML columns, and each row later picks the
            // current-language text from them.
            if(fName)
            {
                fs.Remove("Name");
                fs.Add("NameXml");
            }
            if(fDescription)
            {
                fs.Remove("Description");
                fs.Add("DescriptionXml");
            }
            // Id is always projected because the CanCreateTask lookups need it, even when the
            // caller did not request it; Distinct drops a duplicate Id.
            fs.Add("Id");
            fs = fs.Distinct().ToList();

#endregion

            var items = services.OrderBy(x => x.OrderNumber).SelectDynamic(fs).Cast<dynamic>();
            // The total is counted on the filtered query before projection. Paginate sets the Page
            // and PageSize used next; page 3 with pagesize 25 skips 50 rows.
            Paginate(services.Count(), pagesize, page);
            var _items = items.Skip((Page - 1) * PageSize).Take(PageSize);

            var ret = new List<dynamic>();

            foreach(dynamic item in _items)
            {
                // CountOnPage is inherited state and goes up by one per returned row.
                CountOnPage++;
                dynamic row = new System.Dynamic.ExpandoObject();
                if(fIds) { row.Id = item.Id; }
                if(fCode) { row.Code = item.Code; }
                if(fName) { row.Name = XmlHelper.GetCurrentLanguageText(item.NameXml); }
                if(fDescription) { row.Description = XmlHelper.GetCurrentLanguageText(item.DescriptionXml); }
                if(fIsArchive) { row.IsArchive = item.IsArchive; }
                if(fIsPublic) { row.IsPublic = item.IsPublic; }
                if(fParentId) { row.ParentId = item.ParentId; }
                if(fPath) { row.Path = item.Path; }
                // CanCreateTask is set only in CREATETASK mode, and HasTaskTypes only when
                // CanCreateTask is true, so otherwise the row has no such member.
                if(@for.ToUpper() == "CREATETASK")
                {
                    var canCreateTask = canCreateTaskServiceIds.Contains((int)item.Id);
                    row.CanCreateTask = canCreateTask;
                    if(canCreateTask)
                    {
                        row.HasTaskTypes = hasTaskTypeServiceIds.Contains((int)item.Id);
                    }
                }
                ret.Add(row);
            }

            var paginator = new Paginator { Count = Count, Page = Page, PageCount = PageCount, PageSize = PageSize, CountOnPage = CountOnPage };
            return new ServiceListView { Services = ret, Paginator = paginator };
        }

        public ServiceView Get(AlraNixDataContext dc, int id, IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)((IPrincipal)principal).Identity;
            var query = dc.Services.Select(s =>
                new ServiceView {
                    Id = s.Id,
                    Code = s.Code,
                    Name = s.Name,
                    Description = s.Description,
                    IsArchive = s.IsArchive,
                    IsPublic = s.IsPublic,
                    ParentId = s.ParentId,
                    Path = s.Path
                });
            // Returns null for an unknown id or when the caller has no non-deleted direct link.
            // Ancestor access through Path does not count here, and archive state is not checked.
            return query.FirstOrDefault(s => s.Id == id && dc.ServiceUserSimplyViews.Any(su => su.UserId == identity.Id && su.ServiceId == id && !su.IsDeleted));
        }
    }
}
