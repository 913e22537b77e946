/*
 * Builds a CompanyView for one company id, for callers in the viewusers or editusers role. Get
 * checks access and limits the lookup to the caller's own company subtree unless they hold
 * showusersall. It then copies the entity's columns and reads address, email and note from the
 * company's XML data. GetCompanyCustomFieldValue supplies those three values by mapping a custom
 * field number to a company field id and finding the element carrying that id.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace AlraNix.API.Domain.Services
{
    public partial class CompanyService
    {
        [Authorize(Roles = "viewusers,editusers")]
        public CompanyView Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            // The exception is thrown only when the identity's Id differs from the requested id
            // and the caller has neither role; a null identity skips the check.
            if (identity != null && identity.Id != id && !principal.IsInRole("viewusers") && !principal.IsInRole("editusers"))
            {
                throw new Exception("Access denied");
            }

            var showAllUsers = principal.IsInRole("showusersall");
            var path = "";

            // Path stays empty when the caller's company is not found, and an empty prefix matches
            // every company.
            if (!showAllUsers)
            {
                var company = alraNixDataContext.Companies.SingleOrDefault(c => c.Id == identity.CompanyId);

                if (company != null)
                {
                    path = company.Path;
                }
            }

            // With caller path "/1/5/", companies at "/1/5/" and "/1/5/9/" match, while "/1/6/"
            // does not.
            var dc = alraNixDataContext.Companies.Where(c => c.Id == id && (showAllUsers || c.Path.StartsWith(path))).FirstOrDefault();

            if (dc == null)
            {
                return null;
            }

            // ManagerId is the first non-substitute manager, or null when there is none.
            var manager = dc.CompanyManagers.ToList().FirstOrDefault(x => x.IsSubstitute == false);

            var result = new CompanyView
            {
                Id = dc.Id,
                Name = dc.Name,
                ServiceDeskPath = dc.ServiceDeskPath,
                IsArchive = dc.IsArchive,
                ParentId = dc.ParentId,
                FullName = dc.FullName,
                Path = dc.Path,
                Domain = dc.Domain,
                ADGuid = dc.ADGuid,
                TypeId = dc.TypeId,
                TimeZone = dc.TimeZone,
                Phone = dc.Phone,
                WEB = dc.WEB,
                CurrentLanguage = dc.CurrentLanguage,
                ContactPersonId = dc.ContactPersonId,
                ManagerId = manager?.UserId,
                Changed = dc.Changed.ConvertToTimeZone(identity.TimeZoneId),
            };

            // Data receives the root's inner XML without the root tag, read before the field
            // lookups change any element text.
            if (dc.Data != null)
            {
                var r = dc.Data.CreateReader();
                r.MoveToContent();
                result.Data = r.ReadInnerXml();
                result.Address = GetCompanyCustomFieldValue(alraNixDataContext, dc.Data, 1);
                result.Note = GetCompanyCustomFieldValue(alraNixDataContext, dc.Data, 3);
                result.Email = GetCompanyCustomFieldValue(alraNixDataContext, dc.Data, 2);
            }
            return result;
        }

        private string GetCompanyCustomFieldValue(AlraNixDataContext dc, XElement data, int fieldid)
        {
            // FirstOrDefault yields 0 when no company field maps to this custom field number,
            // giving an empty string.
            var id = dc.CompanyFields.Where(x => x.CustomFieldId == fieldid).Select(x => x.Id).FirstOrDefault();
            if (id == 0) return "";
            var el = data.DescendantNodes()
                .Select(n => new { n, xElement = n as XElement })
                .Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString(CultureInfo.InvariantCulture))
                .Select(a => a.n).FirstOrDefault() as XElement;
            if (el != null)
            {
                // Each double quote becomes two single quotes, and the change is written back into
                // the element.
                el.Value = el.Value.Replace("\"", "''");
                return el.Value;
            }
            return "";
        }
    }
}
