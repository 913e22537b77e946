/*
 * Returns one page of users as loosely shaped objects, narrowed by the caller's company scope, an
 * optional filter and a free-text search. The query is composed step by step on an EF Core
 * IQueryable and joined with companies. It is counted once for paging, then only the current page
 * is read. Each row is copied into an ExpandoObject holding only the requested fields. Paging
 * state set by Paginate on the base service is read back to build both the Skip/Take and the
 * returned Paginator.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;

namespace AlraNix.API.Domain.Services
{
    public partial class UserService : BaseService, IUserService
    {
        /// <summary>
        /// Callers need the viewusers or editusers role. The principal's identity must be an
        /// IAlraNixIdentity, because its CompanyId and TimeZoneId are read later.
        /// </summary>
        [Authorize(Roles = "viewusers,editusers")]
        public UserListView GetAll(
            AlraNixDataContext alraNixDataContext,
            IAlraNixPrincipal principal,
            string fields = null, UserFilter userFilter = null, string search = null,
            int pagesize = 25, int page = 1)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            var users = alraNixDataContext.Users.AsQueryable();

            // Without showusersall, the list is limited to users whose company path begins with
            // the caller's company path.
            if (!principal.IsInRole("showusersall"))
            {
                var path = "";
                // SingleOrDefault yields null when the caller's company is missing, and then the
                // prefix stays empty; more than one match throws.
                var company = alraNixDataContext.Companies.SingleOrDefault(c => c.Id == identity.CompanyId);
                if (company != null)
                {
                    path = company.Path;
                }
                users = users.Where(u => u.Company.Path.StartsWith(path));
            }

            // The optional UserFilter is applied after the scope restriction, so it can only
            // narrow the scoped set further.
            users = FilterUserList(identity, users, userFilter);

            // The search is skipped for null or empty text. Otherwise a user matches if any listed
            // text column contains it, lowercased on both sides. Phone numbers are compared
            // without lowercasing.
            if (!string.IsNullOrEmpty(search))
            {
                users = users.Where(u => u.Email.ToLower().Contains(search.ToLower()) 
                || u.Login.ToLower().Contains(search.ToLower()) 
                || u.Name.ToLower().Contains(search.ToLower()) 
                || u.UserPhones.Any(x => x.Phone.Contains(search))
                || u.Company.Name.ToLower().Contains(search.ToLower()) 
                || u.Position.ToLower().Contains(search.ToLower()));
                

            }

            // The join supplies company name and path, and results are ordered by user name so
            // pages stay stable between requests.
            var result =
                from u in users
                join c in alraNixDataContext.Companies on u.CompanyId equals c.Id
                orderby u.Name
                select new UserView()
                {                    
                    // Every UserView property is projected here. Trimming to the requested fields
                    // happens later, after the page is read.
                    ADGuid = u.ADGuid,
                    Comments = u.Comments,
                    CompanyId = u.CompanyId,
                    CompanyName = c.Name,
                    CompanyPath = c.Path,
                    CurrentLanguage = u.CurrentLanguage,
                    Email = u.Email,
                    Id = u.Id,
                    IsArchive = u.IsArchive,
                    Login = u.Login,
                    MobilePhone = u.MobilePhone,
                    Name = u.Name,
                    Phone = u.Phone,
                    Position = u.Position,
                    RoleId = u.RoleId,
                    TimeZone = u.TimeZone,
                    Changed = u.Changed,
                    DetectManagerRule = u.DetectManagerRule,
                    ManagerId = u.DetectManagerRule == 1 ?
                    c.CompanyManagers.Select(s => s.UserId).FirstOrDefault(): u.ManagerId,                    
                    Phones = u.UserPhones.Select(x => new UserPhoneView 
                    {
                        Id = x.Id, Phone = x.Phone,
                        IsMain = x.IsMain.GetValueOrDefault(), 
                        IsMobile = x.IsMobile.GetValueOrDefault()
                    }).ToArray(),
                    
                };

            List<string> selectableFields;
            // With no fields argument, every public UserView property name is selectable.
            if (fields == null)
            {
                selectableFields = typeof(UserView).GetProperties().Select(x => x.Name).ToList();
            }
            else
            {
                // Spaces are stripped and the text is split on commas, so "Name, Email" becomes
                // ["Name","Email"]. Matching below is exact and case-sensitive.
                selectableFields = fields.Replace(" ", "").Split(',').ToList();
            }

            // Each flag is computed once here rather than per row. A name that matches no property
            // simply selects nothing.
            var filterADGuid = selectableFields.Contains(nameof(UserView.ADGuid));
            var filterComments = selectableFields.Contains(nameof(UserView.Comments));
            var filterCompanyId = selectableFields.Contains(nameof(UserView.CompanyId));
            var filterCompanyName = selectableFields.Contains(nameof(UserView.CompanyName));
            var filterCompanyPath = selectableFields.Contains(nameof(UserView.CompanyPath));
            var filterCurrentLanguage = selectableFields.Contains(nameof(UserView.CurrentLanguage));
            var filterEmail = selectableFields.Contains(nameof(UserView.Email));
            var filterIsArchive = selectableFields.Contains(nameof(UserView.IsArchive));
            var filterLogin = selectableFields.Contains(nameof(UserView.Login));
            var filterMobilePhone = selectableFields.Contains(nameof(UserView.MobilePhone));
            var filterName = selectableFields.Contains(nameof(UserView.Name));
            var filterPhone = selectableFields.Contains(nameof(UserView.Phone));
            var filterPosition = selectableFields.Contains(nameof(UserView.Position));
            var filterRoleId = selectableFields.Contains(nameof(UserView.RoleId));
            var filterTimeZone = selectableFields.Contains(nameof(UserView.TimeZone));
            var filterChanged = selectableFields.Contains(nameof(UserView.Changed));
            var filterManaderId = selectableFields.Contains(nameof(UserView.ManagerId));
            

            // The total is counted before Skip/Take so the paginator can report the full result
            // size, not the page size.
            Paginate(result.Count(), pagesize, page);

            // Page and PageSize are read after Paginate has run. With page 3 and pagesize 25 kept
            // as given, this skips 50 rows and takes 25.
            var selectList =
                result
                   .Skip((Page - 1) * PageSize).Take(PageSize);

            var resList = new List<dynamic>();
            foreach (var key in selectList)
            {
                // An ExpandoObject lets each row carry only the chosen members, so omitted fields
                // are absent rather than null.
                dynamic newKey = new ExpandoObject();
                
                // Id is always included, whatever fields were requested.
                newKey.Id = key.Id;
                if (filterADGuid)
                {
                    newKey.ADGuid = key.ADGuid;
                }
                if (filterComments)
                {
                    newKey.Comments = key.Comments;
                }
                if (filterCompanyId)
                {
                    newKey.CompanyId = key.CompanyId;
                }
                if (filterCompanyName)
                {
                    newKey.Companyname = key.CompanyName;
                }
                if (filterCompanyPath)
                {
                    newKey.CompanyPath = key.CompanyPath;
                }
                if (filterCurrentLanguage)
                {
                    newKey.CurrentLanguage = key.CurrentLanguage;
                }
                if (filterEmail)
                {
                    newKey.Email = key.Email;
                }
                if (filterIsArchive)
                {
                    newKey.IsArchive = key.IsArchive;
                }
                if (filterLogin)
                {
                    newKey.Login = key.Login;
                }
                if (filterMobilePhone)
                {
                    newKey.MobilePhone = key.MobilePhone;
                }
                if (filterName)
                {
                    newKey.Name = key.Name;
                }
                if (filterPhone)
                {
                    newKey.Phone = key.Phone;
                }
                if (filterPosition)
                {
                    newKey.Position = key.Position;
                }
                if (filterRoleId)
                {
                    newKey.RoleId = key.RoleId;
                }
                if (filterTimeZone)
                {
                    newKey.TimeZone = key.TimeZone;
                }
                if (filterChanged)
                {
                    // Changed is converted into the caller's time zone rather than returned as
                    // stored.
                    newKey.Changed = FormatHelper.ConvertToTimeZone(key.Changed, identity.TimeZoneId);
                }
                if (filterManaderId)
                {
                    newKey.ManagerId = key.ManagerId;
                }
                if (filterManaderId)
                {
                    newKey.DetectManagerRule = key.DetectManagerRule;
                }

                resList.Add((ExpandoObject)newKey);
                // CountOnPage is a member of the service, incremented once per row that is
                // emitted.
                CountOnPage++;
            }

            // The paginator copies the service's paging members as they stand after the loop.
            var paginator = new Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            var view = new UserListView
            {
                Users = resList,
                Paginator = paginator
            };
            return view;

            
        }
    }
}
