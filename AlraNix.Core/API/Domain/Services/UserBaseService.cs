/*
 * Builds one page of users as dynamic objects that carry only the requested fields. A
 * comma-separated field list, or every UserView property name when none is given, sets per-field
 * flags and is then rewritten into member names for a dynamic projection. The full query is
 * counted and passed to the base class's Paginate before its Page and PageSize values drive Skip
 * and Take. Each projected row is copied into an ExpandoObject, with Changed converted into the
 * caller's time zone.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace AlraNix.API.Domain.Services
{
    public class UserBaseService : BaseService
    {
        public List<dynamic> GetDynamicUserList(IQueryable<User> userQuery, int pagesize, int page, string TimeZoneId, string fields = null, bool withOrder = true)
        {
            // Spaces are stripped, so "Name, Email" yields Name and Email. Matching is
            // case-sensitive, and unrecognised names stay in the list and reach SelectDynamic
            // unchanged.
            var wantedFields = fields?.Replace(" ", "").Split(',').ToList() ??
                typeof(UserView).GetProperties().Select(x => x.Name).ToList();

            // The flags are taken before the list is rewritten below, so they still hold the
            // caller's view-level names.
            var selADGuid = wantedFields.Contains(nameof(UserView.ADGuid));
            var selComments = wantedFields.Contains(nameof(UserView.Comments));
            var selCompanyId = wantedFields.Contains(nameof(UserView.CompanyId));
            var selCompanyName = wantedFields.Contains(nameof(UserView.CompanyName));
            var selCompanyPath = wantedFields.Contains(nameof(UserView.CompanyPath));
            var selCurrentLanguage = wantedFields.Contains(nameof(UserView.CurrentLanguage));
            var selEmail = wantedFields.Contains(nameof(UserView.Email));
            var selIsArchive = wantedFields.Contains(nameof(UserView.IsArchive));
            var selLogin = wantedFields.Contains(nameof(UserView.Login));
            var selMobilePhone = wantedFields.Contains(nameof(UserView.MobilePhone));
            var selName = wantedFields.Contains(nameof(UserView.Name));
            var selPhone = wantedFields.Contains(nameof(UserView.Phone));
            var selPosition = wantedFields.Contains(nameof(UserView.Position));
            var selRoleId = wantedFields.Contains(nameof(UserView.RoleId));
            var selTimeZone = wantedFields.Contains(nameof(UserView.TimeZone));
            var selChanged = wantedFields.Contains(nameof(UserView.Changed));

            // CompanyName and CompanyPath are replaced by the Company member so the projection
            // loads it, and the output later reads Name or Path from it.
            if (selCompanyName)
            {
                wantedFields.Remove(nameof(UserView.CompanyName));
                wantedFields.Add("Company");
            }
            if (selCompanyPath)
            {
                wantedFields.Remove(nameof(UserView.CompanyPath));
                wantedFields.Add("Company");
            }

            // Id is always projected and emitted even if not requested; Distinct drops repeats,
            // such as the second Company added when both CompanyName and CompanyPath are asked
            // for.
            wantedFields.Add("Id");
            wantedFields = wantedFields.Distinct().ToList();

            // The count uses the unordered, unpaged query, so the total covers every matching
            // user.
            Paginate(userQuery.Count(), pagesize, page);

            if (withOrder)
            {
                userQuery = userQuery.OrderBy(u => u.Name);
            }

            // With Page 3 and PageSize 20 the Skip is (3 - 1) * 20 = 40 rows. When withOrder is
            // false, no ordering is applied before paging.
            var users = userQuery
                .SelectDynamic(wantedFields)
                .Cast<dynamic>()
                .Skip((Page - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            var usersT = new List<dynamic>();

            foreach (var u in users)
            {
                dynamic obj = new ExpandoObject();

                obj.Id = u.Id;
                if (selADGuid)
                    obj.ADGuid = u.ADGuid;
                if (selComments)
                    obj.Comments = u.Comments;
                if (selCompanyId)
                    obj.CompanyId = u.CompanyId;
                if (selCompanyName)
                    obj.CompanyName = u.Company.Name;
                if (selCompanyPath)
                    obj.CompanyPath = u.Company.Path;
                if (selCurrentLanguage)
                    obj.CurrentLanguage = u.CurrentLanguage;
                if (selEmail)
                    obj.Email = u.Email;
                if (selIsArchive)
                    obj.IsArchive = u.IsArchive;
                if (selLogin)
                    obj.Login = u.Login;
                if (selMobilePhone)
                    obj.MobilePhone = u.MobilePhone;
                if (selName)
                    obj.Name = u.Name;
                if (selPhone)
                    obj.Phone = u.Phone;
                if (selPosition)
                    obj.Position = u.Position;
                if (selRoleId)
                    obj.RoleId = u.RoleId;
                if (selTimeZone)
                    obj.TimeZone = u.TimeZone;
                if (selChanged)
                    obj.Changed = FormatHelper.ConvertToTimeZone(u.Changed, TimeZoneId);

                usersT.Add(obj);
                // CountOnPage rises by one for each row returned.
                CountOnPage++;
            }

            return usersT;
        }
    }
}
