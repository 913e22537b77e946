/*
 * Applies a partial edit to a stored company from a dynamic JSON payload and saves it. After
 * checking the id and role and loading the company, it gathers numbered "FIELD" members into a map
 * of custom attribute ids to text values. Address, Email and Note are folded into that map when
 * matching custom fields exist. Non-null scalar members are copied onto the entity and the
 * non-substitute manager is adjusted. The attribute XML is rebuilt when the map is non-empty, and
 * the result of SubmitChanges becomes true or false.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;

namespace AlraNix.API.Domain.Services;
public partial class CompanyService : BaseService, ICompanyService
{
    [Authorize(Roles = "editusers")]
    public bool Update(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic companyEdit)
    {
        var currentUser = principal.Identity;
        var companyId = 0;
        // Id must be present and parse as an int, otherwise the call throws before the role check
        // or any lookup.
        if (companyEdit.Id == null || !int.TryParse(companyEdit.Id.ToString(), out companyId))
        {
            throw new Exception("The user is not found");
        }

        // The role is also checked in code, so calls that bypass the attribute still need
        // "editusers".
        if (!principal.IsInRole("editusers"))
        {
            throw new Exception("Access denied");
        }
        var company = dc.Companies.FirstOrDefault(x => x.Id == companyId);

        if (company == null)
        {
            throw new Exception("The company is not found");
        }

        // Only a dynamic object backed by a JObject, as Newtonsoft deserialization produces, is
        // accepted; its meta object supplies the member names that were actually sent.
        IDynamicMetaObjectProvider dynObj = (companyEdit as IDynamicMetaObjectProvider);
        if (dynObj == null) throw new ArgumentException();
        DynamicMetaObject metaObj = dynObj.GetMetaObject(Expression.Constant(dynObj));
        var propertyNames = metaObj.GetDynamicMemberNames();
        JObject jObj = metaObj.Value as JObject;
        if (jObj == null) throw new ArgumentException();

        var parameteres = new Dictionary<int, string>();

        // The prefix match ignores case, and the text after its five characters must parse as an
        // int: "Field12" becomes key 12, while "FieldX" is skipped. Two names that parse to the
        // same id make Add throw.
        foreach (var field in propertyNames.Where(x => x.ToUpper().StartsWith("FIELD")))
        {
            var fieldId = 0;
            if (int.TryParse(field.Remove(0, 5), out fieldId))
            {
                parameteres.Add(fieldId, jObj.GetValue(field).ToString());
            }
        }

        var customAttributes = dc.CompanyFields.ToList();
        var hasName = companyEdit.Name != null;
        var hasServicedeskpath = companyEdit.ServiceDeskPath != null;
        var hasArchive = companyEdit.IsArchive != null;
        var hasParentId = companyEdit.ParentId != null;
        var hasDomain = companyEdit.Domain != null;
        var hasTypeId = companyEdit.TypeId != null;
        var hasTimeZone = companyEdit.TimeZone != null;
        var hasAddress = companyEdit.Address != null;
        var hasEmail = companyEdit.Email != null;
        var hasNote = companyEdit.Note != null;
        var hasPhone = companyEdit.Phone != null;
        var hasWeb = companyEdit.WEB != null;
        var hasCurrentLanguage = companyEdit.CurrentLanguage != null;
        var hasContactPersonId = companyEdit.ContactPersonId != null;
        // Zero or a negative ManagerId counts as absent, so it cannot clear the manager.
        var hasManagerId = companyEdit.ManagerId != null && companyEdit.ManagerId > 0;

        // Address, Email and Note go to the custom fields whose CustomFieldId is 1, 2 and 3. They
        // are used only when non-empty, and only if the payload did not already send that field
        // id, so an explicit FieldN value wins.
        if (hasAddress)
        {
            if (!string.IsNullOrEmpty((string)companyEdit.Address))
            {
                var addressField = customAttributes
                    .FirstOrDefault(x => x?.CustomFieldId == 1)?.Id;
                if (addressField.HasValue)
                {
                    if (parameteres.ContainsKey(addressField.Value))
                    {
                        //если прислали - то проигнорим значение, он поле камп. атрибута используется комбень для работы
                    }
                    else
                        parameteres.Add(addressField.Value, (string)companyEdit.Address);
                }
            }
        }

        if (hasEmail)
        {
            if (!string.IsNullOrEmpty((string)companyEdit.Email))
            {
                var emailField = customAttributes.FirstOrDefault(x => x?.CustomFieldId == 2)
                    ?.Id;
                if (emailField.HasValue)
                {
                    if (!parameteres.ContainsKey(emailField.Value))
                        parameteres.Add(emailField.Value, (string)companyEdit.Email);
                }
            }
        }

        if (hasNote)
        {
            if (!string.IsNullOrEmpty((string)companyEdit.Note))
            {
                var noteField = customAttributes.FirstOrDefault(x => x?.CustomFieldId == 3)?.Id;
                if (noteField.HasValue)
                    if (!parameteres.ContainsKey(noteField.Value))
                        parameteres.Add(noteField.Value, (string)companyEdit.Note);
            }
        }

        // This is computed after the merge above, so Address, Email or Note alone can trigger the
        // XML rebuild.
        var hasParameters = parameteres.Any();

        // Each member is copied only when non-null, so omitted members keep their stored values
        // and a null cannot clear them.
        if (hasName)
            company.Name = companyEdit.Name;
        if (hasServicedeskpath)
            company.ServiceDeskPath = companyEdit.ServiceDeskPath;
        if (hasArchive)
            company.IsArchive = companyEdit.IsArchive;
        if (hasParentId)
            company.ParentId = companyEdit.ParentId;
        if (hasDomain)
            company.Domain = companyEdit.Domain;
        if (hasTypeId)
            company.TypeId = companyEdit.TypeId;
        if (hasTimeZone)
            company.TimeZone = companyEdit.TimeZone;
        if (hasPhone)
            company.Phone = companyEdit.Phone;
        if (hasWeb)
            company.WEB = companyEdit.WEB;
        if (hasCurrentLanguage)
            company.CurrentLanguage = companyEdit.CurrentLanguage;
        if (hasContactPersonId)
            company.ContactPersonId = companyEdit.ContactPersonId;

        if (hasManagerId)
        {
            // Substitute managers are never touched. With managers 7 (primary) and 9 (substitute)
            // and ManagerId 8, 7 is removed, 8 is added and 9 stays. With ManagerId 7, nothing
            // changes.
            if (company.CompanyManagers.Any(x => !x.IsSubstitute))
            {
                //if we already have company.manager from list
                if (company.CompanyManagers
                    .Any(x => x.UserId != (int)companyEdit.ManagerId && !x.IsSubstitute))
                {
                    company.CompanyManagers.Remove(company.CompanyManagers.First(x => !x.IsSubstitute));
                    company.CompanyManagers.Add(new CompanyManager
                    {
                        UserId = companyEdit.ManagerId,
                        IsSubstitute = false,
                    });
                }
            }
            else
            {
                company.CompanyManagers.Add(new CompanyManager
                {
                    UserId = companyEdit.ManagerId,
                    IsSubstitute = false,
                });
            }
        }


        if (hasParameters)
        {
            // Data is replaced wholesale with XML built from the merged map and the full custom
            // field list.
            company.Data = Company.ConvertAttributesToXml(dc, company, parameteres, customAttributes);
        }

        try
        {
            // Only pending updates stamp Changed; a change set holding just inserted or deleted
            // manager rows leaves it untouched.
            if (dc.GetChangeSet().Updates.Count > 0)
            {
                company.Changed = DateTime.Now;
            }
            dc.SubmitChanges();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
