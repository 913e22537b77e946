/*
 * Serves the company (department) pages: tree or flat lists of own, client and external companies,
 * popup pickers, autocomplete lookups, the view/edit form, and small text or JSON endpoints for a
 * company's users, services, managers and asset links. The list actions (List, ClientsCompany,
 * ExternalCompany, Select, SelectList, Excel) set templates and ActionKey and then run
 * ProcessTable, which calls the table hooks in a fixed order: state, CustomInit, columns, filter
 * conditions, then CustomFilter, FilterRows, Search, Order and Paginate, and finally conversion to
 * a DataTable. The chosen company type lives in the session key "tb_companytype", written by
 * BindModel and the list actions and read through CompanyTypeId. That type decides which filter
 * conditions, custom-field columns, query limits and saved filters apply. The queries treat Path
 * as a '|'-separated chain of ancestor ids. Users without showusersall are held to companies whose
 * Path starts with their own company's Path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using SqlException = System.Data.Common.DbException;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Filters.CompanyFilter;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Filters;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Security;
using AlraNix.Specifications;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Class-wide role gate: actions need editusers or viewusers. Actions with their own
    /// AllowedRole attribute declare a different role set; for example the search actions and
    /// SelectList use "all".
    /// </summary>
    [AllowedRole("editusers", "viewusers")]
    public class CompanyController : TableController<AlraNixDataContext, Company>
    {
        #region Fields
        /// <summary>
        /// Values of CompanyField.CustomFieldId that AddCustomColumns maps to table column widths:
        /// Address gets 20, Email 9, Comments 15, and any other value 12.
        /// </summary>
        enum CompanyCustomField
        {
            Address = 1,
            Email = 2,
            Comments = 3
        }

        /// <summary>
        /// Ids of companies that already have a permission on the knowledge-base folder named in
        /// state "tb_kbfolderid". CustomInit fills it, and FormatRow disables those checkboxes in
        /// select mode. It stays null when the state has no numeric folder id.
        /// </summary>
        IEnumerable<int?> _folderCompaniesIds;
        /// <summary>
        /// Ids of companies already linked to the service in state "tb_serviceid". CustomInit fills
        /// it, and FormatRow uses it, together with the folder set, to disable checkboxes in select
        /// mode.
        /// </summary>
        IEnumerable<int> _folderCompaniesServiceIds;
        /// <summary>
        /// Table display mode, "tree" when the state has none. CustomInit rewrites "tb_mode" on
        /// each table request: "table" when a filter or search is applied, otherwise "tree".
        /// </summary>
        private string Mode
        {
            get { return State["tb_mode"] ?? "tree"; }
        }
        /// <summary>
        /// True in tree mode. FormatRow then indents names by the company's Level instead of
        /// showing the flat FullName.
        /// </summary>
        private bool Tree
        {
            get { return Mode == "tree"; }
        }
        /// <summary>
        /// Company type is kept as a string in the session, and "1" is used when the session has
        /// none. Excel sends "2" to ExternalCompany and "3" to ClientsCompany. CreateColumns,
        /// CreateFilterConditions and PrepareDataTable add custom-field data only for "3" or for
        /// select action keys.
        /// </summary>
        private string CompanyTypeId
        {
            get => Session.GetString("tb_companytype") ?? "1";
            set => Session.SetString("tb_companytype", value);
        }

        #endregion

        #region OperationActions

        #region object selection

        /// <summary>
        /// Popup picker for companies. Without "nolayout" it renders the full popup page (layout
        /// plus select.haml). With "nolayout" only the bare table template is rendered, for
        /// reloading the grid inside an open popup.
        /// </summary>
        public void Select()
        {
            ViewData["popup"] = true;
            RegisterScript("table.js", "jquery.multipleselect.js", "company/select.js", "jquery-ui.min.js", "columns.js");
            RegisterStylesheet("company/select.css");

            // CustomFilter, CreateColumns, CreateFilterConditions and FormatRow all branch on
            // ActionKey, so it must be set before ProcessTable runs.
            ActionKey = Action;
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/company/select.haml";
            }
            else
            {
                TemplatePath = "~/views/_table/table.haml";
            }
            ProcessTable();
        }

        /// <summary>
        /// Same picker as Select, with extra autocomplete assets. Any role may open it.
        /// CustomFilter limits its rows to AvailableUserCompanies when the action key is
        /// "selectlist".
        /// </summary>
        [AllowedRole("all")]
        public void SelectList()
        {
            ViewData["popup"] = true;
            RegisterScript("table.js", "jquery.autocomplete.js", "jquery.multipleselect.js", "company/select.js", "jquery-ui.min.js", "columns.js");
            RegisterStylesheet("autocomplete/autocomplete.css", "company/select.css");
            ActionKey = Action;
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/company/select.haml";
            }
            else
            {
                TemplatePath = "~/views/_table/table.haml";
            }
            ProcessTable();
        }

        #endregion

        #region companies search

        /// <summary>
        /// Plain-text autocomplete source. Each line holds "FullName|Path" for up to ten companies
        /// from SearchCompanies. A missing or empty "q" produces an empty response body.
        /// </summary>
        [AllowedRole("all")]
        public void Search()
        {
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "q")))
                return;
            // The term is trimmed before matching, so " acme " and "acme" give the same result
            // set.
            var search = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "q").Trim();
            var companies = SearchCompanies(Principal, search);
            var sb = new StringBuilder();
            foreach (var company in companies)
            {
                sb.AppendLine(string.Format("{0}|{1}", company.FullName, company.Path));
            }
            // Wait blocks until the whole text has been written to the response.
            Response.WriteAsync(sb.ToString()).Wait();
        }

        /// <summary>
        /// JSON variant of Search: {Data: [{name, data: {path}}]}. A missing "q" still renders
        /// JSON, with an empty Data list, instead of an empty body.
        /// </summary>
        [AllowedRole("all")]
        public void SearchJson()
        {
            List<object> data = new List<object>();
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
            {
                var search = RequestHelper.QueryForm(Request, "q").Trim();
                var companies = SearchCompanies(Principal, search);
                foreach (var company in companies)
                {
                    data.Add(new
                    {
                        name = company.FullName,
                        data = new
                        {
                            path = company.Path
                        }
                    });
                }
            }
            RenderJson(new
            {
                Data = data
            });
        }

        /// <summary>
        /// JSON list of {name, value, data: {id}} for a company dropdown. With a term it searches.
        /// Without one it returns the first ten companies available to the user, ordered by
        /// FullName, so the list is filled before anything is typed.
        /// </summary>
        public void SearchCompanyJson()
        {
            List<object> data = new List<object>();
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
            {
                var search = RequestHelper.QueryForm(Request, "q").Trim();
                var companies = SearchCompanies(Principal, search);
                foreach (var company in companies)
                {
                    data.Add(new
                    {
                        name = company.FullName,
                        value = company.Id,
                        data = new
                        {
                            id = company.Id
                        }
                    });
                }
            }
            else
            {
                var companies = GetTopCompanies(Principal);
                foreach (var company in companies)
                {
                    data.Add(new
                    {
                        name = company.FullName,
                        value = company.Id,
                        data = new
                        {
                            id = company.Id
                        }
                    });
                }
            }
            RenderJson(new
            {
                Data = data
            });
        }

        /// <summary>
        /// Same as Search, but each line is "FullName|Id" so the caller can store the id.
        /// </summary>
        public void SearchIdName()
        {
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;
            var search = RequestHelper.QueryForm(Request, "q").Trim();
            var companies = SearchCompanies(Principal, search);
            var sb = new StringBuilder();
            foreach (var company in companies)
            {
                sb.AppendLine(string.Format("{0}|{1}", company.FullName, company.Id));
            }
            Response.WriteAsync(sb.ToString()).Wait();
        }

        /// <summary>
        /// Combines the user's available-companies specification with the search specification
        /// through And, sorts by FullName and keeps ten. ToArray runs the query inside the using
        /// block, so the returned array does not depend on the disposed context.
        /// </summary>
        Company[] SearchCompanies(IAlraNixPrincipal principal, string searchString)
        {
            Company[] companies = new Company[0];
            using (var dc = new AlraNixDataContext())
            {
                companies = dc.Companies.Where(CompanySpecifications.AvailableUserCompanies(dc, principal).And(CompanySpecifications.SearchCompany(searchString)).Predicate).OrderBy(e => e.FullName).Take(10).ToArray();
            }
            return companies;
        }

        /// <summary>
        /// Same as SearchCompanies with no search term: the ten available companies with the lowest
        /// FullName.
        /// </summary>
        Company[] GetTopCompanies(IAlraNixPrincipal principal)
        {
            Company[] companies = new Company[0];
            using (var dc = new AlraNixDataContext())
            {
                companies = dc.Companies.Where(CompanySpecifications.AvailableUserCompanies(dc, principal).Predicate).OrderBy(e => e.FullName).Take(10).ToArray();
            }
            return companies;
        }

        #endregion

        #region Users

        /// <summary>
        /// Предоставляет список пользователей компании с идентификатором cid
        /// и формирует представление списка.
        /// </summary>
        /// <param name="cid">Идентификатор компании</param>
        public void CompanyUsers(string cid)
        {
            // The context stays open until RenderView has run, because the user query is built
            // here and executed further down.
            using (var dc = new AlraNixDataContext())
            {
                int companyId;
                // An unparseable cid leaves companyId at 0. No company matches 0, so the existence
                // check below renders an empty list.
                int.TryParse(cid, out companyId);

                LayoutPath = "none";
                TemplatePath = "~/views/company/_users.haml";
                ViewData["readonly"] = false;

                if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup")))
                {
                    ViewData["popup"] = true;
                }

                // Matches users of the company itself, of companies whose Path starts with "cid|",
                // and of companies whose Path holds "|cid|" and passes the IndexOf comparison.
                // Example: cid 5 and Path "1|5|9|": Contains("|5|") is true, IndexOf("|5|") is 1
                // and IndexOf("5|") is 2, so the user is included. Each row is projected to
                // UserDetails with the role's NameXml.
                var query = dc.Users.Where(u => u.CompanyId == companyId || u.Company.Path.StartsWith(cid + "|") || (u.Company.Path.Contains(string.Format("|{0}|", cid)) && u.Company.Path.IndexOf(string.Format("|{0}|", cid)) <= u.Company.Path.IndexOf(string.Format("{0}|", cid)))).OrderBy(u => u.Name)
                    .Select(u => new UserDetails
                    {
                        Id = u.Id,
                        IsArchive = u.IsArchive,
                        Name = u.Name,
                        Login = u.Login,
                        Email = u.Email,
                        Phone = u.Phone,
                        MobilePhone = u.MobilePhone,
                        Position = u.Position,
                        RoleNameXml = u.Role.NameXml
                    });
                // CompanyId is set before the existence check, so the view gets it even when it
                // renders the empty list.
                ViewData["CompanyId"] = companyId;

                if (dc.Companies.FirstOrDefault(c => c.Id == companyId) == null)
                {
                    ViewData["users"] = new List<UserDetails>();
                    RenderView();
                    return;
                }

                ViewData["users"] = query.OrderBy(u => u.Name).ToList();
                // The edit flag comes from the current principal, not from the company, and is set
                // only when the company exists.
                ViewData["permission_edit"] = Principal.IsInRole("editusers");

                RenderView();
            }
        }
        #endregion

        #region Services

        /// <summary>
        /// Предоставляет представление списка услуг компании (department)
        /// </summary>
        /// <param name="cid">Идентификатор компании</param>
        public void Services(string cid)
        {
            int companyId;
            // A non-numeric cid becomes 0, which finds no company and renders an empty service
            // list.
            int.TryParse(cid, out companyId);
            LayoutPath = "none";
            TemplatePath = "~/views/company/services.haml";
            ViewData["readonly"] = false;
            if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup")))
            {
                ViewData["popup"] = true;
            }
            using (var dc = new AlraNixDataContext())
            {
                var company = dc.Companies.FirstOrDefault(c => c.Id == companyId);
                if (company == null)
                {
                    ViewData["services"] = new List<Service>();
                    RenderView();
                    return;
                }

                // Services are read through the company's ServiceCompanies links and sorted by
                // OrderNumber.
                var services = company.ServiceCompanies.Select(sc => sc.Service).OrderBy(s => s.OrderNumber);
                ViewData["services"] = services.ToList();
                // The "readonly" flag set above stays false on the not-found path. Here it becomes
                // true for users without editusers.
                ViewData["readonly"] = !Principal.IsInRole("editusers");
                RenderView();
            }
        }

        /// <summary>
        /// Добавляет указанные услуги к компании
        /// </summary>
        [AllowedRole("editusers")]
        public void AddSelectedServices()
        {
            int cid;
            // Bad input (missing or non-numeric companyid, no ids, unknown company) ends the
            // request with no JSON at all, not with an error result.
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid")) || !int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid"), out cid))
            {
                return;
            }

            // Ids come from the "ids[]" field. DeleteByServiceId reads "ids" instead.
            int[] ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "ids[]"));
            if (ids.Length == 0)
            {
                return;
            }

            AJAXResult result = new AJAXResult();
            using (var dc = new AlraNixDataContext())
            {
                var department = dc.Companies.SingleOrDefault(u => u.Id == cid);
                if (department == null)
                {
                    return;
                }

                try
                {
                    // Runs before any link is added. If it throws, the catch turns the exception
                    // into the AJAX result and no insert is submitted.
                    SecurityHelper.IsExceedExecutorsWhenCompaniesAddOnService(dc, new int[] { cid });

                    foreach (var id in ids)
                    {
                        var service = dc.Services.SingleOrDefault(s => s.Id == id);
                        // Unknown ids, archived services and services already linked to the
                        // company are skipped silently.
                        if (service == null || service.IsArchive || department.ServiceCompanies.Any(sc => sc.ServiceId == id))
                        {
                            continue;
                        }

                        // Both the key values and the navigation objects are set on the new link
                        // row.
                        var companyService = new ServiceCompany
                        {
                            CompanyId = cid,
                            Company = department,
                            ServiceId = id,
                            Service = service
                        };

                        dc.ServiceCompanies.Add(companyService);
                    }

                    // Submits only when something was queued. If every id was skipped, nothing is
                    // written and the result is still OK.
                    if (dc.GetChangeSet().Inserts.Any())
                    {
                        dc.SubmitChanges();
                    }
                }
                catch (Exception ex)
                {
                    result = new AJAXResult(ex);
                }
            }

            // The result is an OK AJAXResult unless an exception was caught above.
            RenderJson(result);
        }

        /// <summary>
        /// Удаляет указанные услуги из компании
        /// </summary>
        [AllowedRole("editusers")]
        public void DeleteByServiceId()
        {
            int cid;
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid")) || !int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid"), out cid))
            {
                return;
            }

            int[] ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "ids"));
            if (ids.Length == 0)
            {
                return;
            }

            using (var dc = new AlraNixDataContext())
            {
                var company = dc.Companies.SingleOrDefault(u => u.Id == cid);

                // If the company is missing or none of the ids is linked to it, the refreshed
                // services partial is rendered unchanged. For a missing company that partial holds
                // an empty list.
                if (company == null || !company.ServiceCompanies.Any(sc => ids.Contains(sc.ServiceId)))
                {
                    Services(cid.ToString(CultureInfo.InvariantCulture));
                    return;
                }

                // Each id is looked up as a service, one query per id. Ids with no service or no
                // link to this company are dropped, and the remaining ids are mapped to their
                // ServiceCompany rows. Example: ids [3,7] with only 7 linked leaves one row, the
                // link for 7.
                var companyServices = (from id in ids
                                       select new
                                       {
                                           id,
                                           service = dc.Services.SingleOrDefault(s => s.Id == id)
                                       }).Where(a => a.service != null && company.ServiceCompanies.Any(sc => sc.ServiceId == a.id)).Select(a => company.ServiceCompanies.SingleOrDefault(sc => sc.ServiceId == a.id)).ToList();

                dc.ServiceCompanies.RemoveRange(companyServices);

                // Saves only when at least one link row was queued for deletion.
                if (dc.GetChangeSet().Deletes.Any())
                {
                    dc.SubmitChanges();
                }

                // The response is the re-rendered services partial, not JSON, so the client can
                // swap in the updated list.
                Services(cid.ToString(CultureInfo.InvariantCulture));
            }
        }

        #endregion

        #region Filter

        /// <summary>
        /// Plain save from the filter dialog: the saved state is loaded first and the request is
        /// treated as not coming from a popup.
        /// </summary>
        public override void SaveState()
        {
            SaveState(true, false);
        }


        /// <summary>
        /// Stores the current table state as a named filter. Validation failures and database
        /// errors are caught. Their message goes to ViewData["SaveStateException"], and outside
        /// popup saves the client gets IsOK=false. On success TableState.StateId holds the filter's
        /// id, and outside popup saves it is returned in Result.
        /// </summary>
        public override void SaveState(bool loadSavedState = true, bool saveFromPopup = false)
        {
            // The state must be initialized before SaveFilter and SerializeState can read it.
            InitState(null);
            if (!SaveFilter)
            {
                RenderJson(new AJAXResult { IsOK = false });
                return;
            }
            try
            {
                if (Identity == null)
                {
                    throw new ArgumentNullException("Авторизуйтесь, чтобы иметь возможность сохранять фильтры.");
                }

                using (var dc = new AlraNixDataContext())
                {
                    int oldFilterId = 0;

                    // A popup save takes the name from the form field "sfpfiltername". A normal
                    // save takes "filtername" from the query or form.
                    var filterName = saveFromPopup ? (string)Request.Form["sfpfiltername"] : AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "filtername");

                    var xmlData = SerializeState();

                    if (String.IsNullOrEmpty(filterName))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));
                    }


                    // A non-numeric "oldfilterid" leaves 0, which means a new filter is inserted
                    // rather than an existing one updated.
                    if (!String.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "oldfilterid")))
                        Int32.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "oldfilterid"), out oldFilterId);

                    if (String.IsNullOrEmpty(xmlData))
                    {
                        throw new ArgumentException("Невозможно сохранить пустой фильтр");
                    }
                    // A "commonfilter" value in the request makes the filter common: UserId null
                    // and IsPublic true. Action records the company type: type "3" gives
                    // "ClientsCompany?companytype=3" and type "1" gives "list?companytype=1".
                    // InitSavedStates matches on "companytype=<type>", so a filter is offered only
                    // under the type it was saved with.
                    var filter = new Filter
                    {
                        Name = filterName,
                        Page = Name,
                        UserId = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "commonfilter") != null ? null : (int?)Identity.Id,
                        SerializeFilter = xmlData,
                        IsDefault = !string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "isdefault")),
                        Action = CompanyTypeId != "1" ? "ClientsCompany?companytype=" + CompanyTypeId : "list?companytype=1",
                        NameXml = LINQHelper.SetCurrentLanguageText(filterName, null),
                        IsPublic = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "commonfilter") != null
                    };

                    if (!saveFromPopup)
                    {
                        if (oldFilterId == 0)
                        {
                            dc.Filter.Add(filter);
                        }
                        else
                        {
                            // An update may touch only the user's own filter, or a common filter
                            // that is being saved as common again. If no row matches, Single
                            // throws and the catch reports IsOK=false.
                            var ff = dc.Filter.Single(f => f.Id == oldFilterId && (f.UserId == Identity.Id || f.UserId == null && filter.UserId == null));
                            ff.Name = filter.Name;
                            ff.Page = filter.Page;
                            ff.UserId = filter.UserId;
                            ff.SerializeFilter = filter.SerializeFilter;
                            ff.IsDefault = filter.IsDefault;
                            ff.Action = filter.Action;
                            ff.NameXml = LINQHelper.SetCurrentLanguageText(filter.Name, ff.NameXml);
                            // A filter that has explicit FilterPermission rows is stored as not
                            // public even when "commonfilter" was sent.
                            ff.IsPublic = filter.IsPublic && !ff.FilterPermissions.Any();
                        }

                    }
                    else
                    {
                        // A popup save has no filter id, so the existing filter is found by name.
                        // The localized name is looked for as ">name<" inside the lowercased
                        // NameXml text, or Name must equal it exactly when NameXml is null. Page
                        // and Action must also match.
                        var sf = dc.Filter.Where(f =>
                                                (f.NameXml != null
                                                && EF.Functions.Like(Convert.ToString(f.NameXmlMapped).ToLower(), "%>" + filterName.ToLower() + "<%")
                                                || f.NameXml == null && f.Name.Equals(filterName))
                                                && f.Page.Equals(filter.Page)
                                                && ((filter.Action == null && f.Action == null) || (filter.Action != null && f.Action.Equals(filter.Action))));

                        // Private saves look only at the user's own filters, and common saves only
                        // at filters with no owner. A same-named filter of the other kind is
                        // therefore left alone and a new row is added.
                        if (!filter.IsPublic)
                            sf = sf.Where(f => f.UserId == filter.UserId);
                        else
                            sf = sf.Where(f => f.UserId == (int?)(null));

                        var f = sf.FirstOrDefault();

                        if (f != null)
                        {
                            oldFilterId = f.Id;
                            f.Name = filter.Name;
                            f.Page = filter.Page;
                            f.UserId = filter.UserId;
                            f.SerializeFilter = filter.SerializeFilter;
                            f.IsDefault = filter.IsDefault;
                            f.Action = filter.Action;
                            f.NameXml = LINQHelper.SetCurrentLanguageText(filter.Name, f.NameXml);
                            f.IsPublic = filter.IsPublic && !f.FilterPermissions.Any();
                        }
                        else
                        {
                            dc.Filter.Add(filter);
                        }
                    }
                    // One SubmitChanges covers insert and update in both branches. On insert it
                    // also assigns filter.Id, which is read next.
                    dc.SubmitChanges();

                    // Example: updating filter 12 gives StateId 12. Inserting gives the id just
                    // generated for the new row.
                    TableState.StateId = oldFilterId > 0 ? oldFilterId : filter.Id;
                }
            }
            catch (Exception ex)
            {
                ViewData["SaveStateException"] = ex.Message;
                if (!saveFromPopup)
                {
                    RenderJson(new AJAXResult { IsOK = false });
                }
                return;
            }
            if (!saveFromPopup)
            {
                RenderJson(new AJAXResult { IsOK = true, Result = TableState.StateId.ToString() });
            }
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // First throws if the current user has no row. The role decides which custom fields
            // may appear as conditions.
            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;

            var permissions = dc.CompanyFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();

            // A new condition set is built on every call. Id, Name, Domain, ServiceDeskPath and
            // IsArchive conditions apply to every company type.
            Filter = new Filter<Company>();
            Filter.Conditions.Add(new NumericFilterCondition<Company>("Id", "Id"));
            Filter.Conditions.Add(new StringFilterCondition<Company>("Name", ResourceHelper.GeneralResource("Company.Name")));
            Filter.Conditions.Add(new StringFilterCondition<Company>("Domain", ResourceHelper.GeneralResource("Company.FilterDomain")));
            Filter.Conditions.Add(new StringFilterCondition<Company>("ServiceDeskPath", ResourceHelper.GeneralResource("Company.FilterServiceDeskPath")));

            // Contract start and end conditions and the manual condition exist only on the client
            // and external lists. The key is compared in upper case, so "clientscompany" matches.
            if (ActionKey.ToUpper() == "CLIENTSCOMPANY" || ActionKey.ToUpper() == "EXTERNALCOMPANY")
            {
                Filter.Conditions.Add(new ContractActiveDateBeginFilterCondition("DateBegin", ResourceHelper.GeneralResource("Company.ContractBegin")) {  });
                Filter.Conditions.Add(new ContractActiveDateEndFilterCondition("DateEnd", ResourceHelper.GeneralResource("Company.ContractEnd")) {  });
                Filter.Conditions.Add(new ManualFilterCondition<Company>("manual", ResourceHelper.GeneralResource("Task.More"), "", EntityTypes.Company ));
            }

            Filter.Conditions.Add(new BoolFilterCondition<Company>("IsArchive", ResourceHelper.GeneralResource("User.IsArchive")) { });

            // Conditions on custom fields are added only for company type "3" or for select action
            // keys, the same gate as CreateColumns uses for the custom columns.
            if (CompanyTypeId != Convert.ToString(3) && !ActionKey.Contains("select")) return;

            // All combo-box options are loaded once and grouped per field in memory below, instead
            // of one query per field.
            var cfcblist = dc.CompanyFieldComboBoxes.ToList();

            // A field is offered when the role has no permission row for it, or has a row with
            // Deny false. Example: rows {field 4: Deny}: field 4 is hidden and field 5, with no
            // row, is shown.
            foreach (var f in dc.CompanyFields.ToList().Where(x => permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny)))
            {
                // Each field becomes a condition keyed "Data_<field id>" in the Additional fields
                // group. Company.IsBetaCfv chooses between the CompanyField* condition classes and
                // the Xml* ones. Field types not handled here get no condition.
                switch (f.FieldType)
                {
                    case FieldType.Bool:
                        if (Company.IsBetaCfv)
                            Filter.Conditions.Add(new CompanyFieldBoolFilterCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        else
                            Filter.Conditions.Add(new XmlBoolFilterCompanyCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Numeric:
                        if (Company.IsBetaCfv)
                            Filter.Conditions.Add(new CompanyFieldNumericFilterCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        else
                            Filter.Conditions.Add(new XmlNumericFilterCompanyCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Date:
                        // Date conditions get the user's time zone, so date boundaries are read in
                        // the user's local time.
                        if (Company.IsBetaCfv)
                            Filter.Conditions.Add(new CompanyFieldDateFilterCondition(dc, "Data_" + f.Id, f.Name, Identity.GetTimeZoneInfo(), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        else
                            Filter.Conditions.Add(new XmlDateFilterCompanyCondition(dc, "Data_" + f.Id, f.Name, Identity.GetTimeZoneInfo(), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                    case FieldType.Select:
                        // Select fields get an option map of combo-box id to name, taken from the
                        // options loaded above for this field.
                        var ttf = dc.CompanyFields.FirstOrDefault(x => x.Id == f.Id);
                        if (ttf != null)
                        {
                            if (Company.IsBetaCfv)
                                Filter.Conditions.Add(new CompanyComboBoxFilterCondition2(dc, "Data_" + f.Id, f.Name, cfcblist.Where(p => p.FieldId == f.Id).ToDictionary(p => p.Id, p => p.Name), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                            else
                                Filter.Conditions.Add(new CompanyComboBoxFilterCondition(dc, "Data_" + f.Id, f.Name, cfcblist.Where(p => p.FieldId == f.Id).ToDictionary(p => p.Id, p => p.Name), "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        }
                        break;
                    case FieldType.Text:
                    case FieldType.String:
                        if (Company.IsBetaCfv)
                            Filter.Conditions.Add(new CompanyFieldStringFilterCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        else
                            Filter.Conditions.Add(new XmlStringFilterCompanyCondition(dc, "Data_" + f.Id, f.Name, "additional filtertype") { GroupName = ResourceHelper.GeneralResource("Common.AdditionalFields") });
                        break;
                }
            }

        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Prepares ViewData for the company form, for both a new and an existing company.
        /// Everything after the early return for Id 0 applies to existing companies only.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, Company entity)
        {
            RegisterScript("jquery.autocomplete.js", "companydocument/list.js", "table.js", "jquery.ajax-form.js", "jquery.multipleselect.js", "columns.js", "assetlink/assetlink.js", "jquery.cluetip.min.js", "jquery.liMenuVert.js", "companydocumentrule/list.js");
            RegisterStylesheet("autocomplete/autocomplete.css", "cluetip/cluetip.css", "company/company.css", "limenuvert/menuvert.css", "company/companydocument.css");

            ViewData["Roles"] = dc.Roles.ToList();

            int pid;
            var company = entity;
            // A new company opened with a numeric "parentid" is placed under that parent. Single
            // throws when no company has that id.
            if (company.Id == 0 && !string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "parentid")) &&
                int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "parentid"), out pid))
            {
                company.ParentId = pid;
                company.Parent = dc.Companies.Single(c => c.Id == pid); // при создании нового отдела может не быть родителя
            }

            int typeid;
            // A new company takes its type from "typeid" when that is numeric, otherwise from the
            // session type. An existing company keeps its stored TypeId.
            if (company.Id == 0 && !string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "typeid")) &&
                int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "typeid"), out typeid))
            {
                company.TypeId = typeid;
            }
            else if (company.Id == 0)
            {
                company.TypeId = Convert.ToInt32(CompanyTypeId);
            }
            ViewData["typeid"] = company.TypeId;

            if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "tab")))
            {
                ViewData["tab"] = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "tab");
            }

            if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "backtoparent")))
            {
                ViewData["backtoparent"] = true;
            }

            // Employees and parent candidates are listed only for saved companies. Candidates
            // exclude every company whose Path starts with this company's Path, that is the
            // company itself and its subtree.
            if (company.Id > 0)
            {
                ViewData["employees"] = company.Users;
                ViewData["parents"] = dc.Companies.Where(c => !c.Path.StartsWith(entity.Path)).OrderBy(c => c.FullName).ToList();
            }

            ViewData["roles"] = dc.Roles;
            // The manager and deputy selects offer the users that FindUsers finds, and the company's current managers.
            var managerIds = company.CompanyManagers.Select(m => m.UserId).ToList();
            // Without showusersall the candidates are narrowed to users whose company Path starts
            // with the current user's company Path.
            var managerUsers = dc.Users.Where(u => !u.IsArchive || managerIds.Contains(u.Id));
            if (!Principal.IsInRole("showusersall"))
            {
                var userPath = dc.Users.Single(u => u.Id == Identity.Id).Company.Path;
                managerUsers = managerUsers.Where(u => u.Company.Path.StartsWith(userPath));
            }
            ViewData["managerusers"] = managerUsers.OrderBy(u => u.Name).ToList();
            ViewData["timezones"] = TimeZoneInfo.GetSystemTimeZones();

            ViewData["languages"] = Enum.GetValues(typeof(LanguageEnum)).Cast<LanguageEnum>()
                .ToDictionary(x => x.ToString(), x => x.ToString());


            if (company.Id > 0)
            {
                // Finds an enabled sync profile with Step at least 5, a user role and a schedule,
                // whose CompanyId is the first or an inner segment of this company's Path.
                // Example: profile company 4 matches Path "4|10|" through "4|%" and Path "1|4|10|"
                // through "%|4|%".
                var profile = dc.ADSyncProfiles.FirstOrDefault(p => p.Enabled && p.Step >= 5
                                                                && p.UserRoleId != null && p.ScheduleTime != null
                                                                && (EF.Functions.ILike(company.Path, p.CompanyId.ToString() + "|%")
                                                                || EF.Functions.ILike(company.Path, "%|" + p.CompanyId.ToString() + "|%")));

                // "syncfield" is true only when such a profile exists and blocks manual input for
                // departments.
                ViewData["syncfield"] = profile != null && profile.BlockedManualInputDepartments == true;
            }
            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;


            bool isPopup1 = false;
            // "popup" is read with bool.TryParse, so only "true" or "false" (any case) count. A
            // value such as "1" leaves the flag false.
            bool.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup"), out isPopup1);

            // The non-short-circuit | evaluates both sides. The form is read-only when the role
            // lacks editusers or the form is opened as a popup.
            if (!curentUserRole.HasPermissionCache("editusers") | isPopup1)
            {
                ViewData["Readonlyform"] = true;
            }
            else
            {
                ViewData["Readonlyform"] = false;
            }


            ViewData["CompanyId"] = company.Id;
            ViewData["readonly"] = false;
            ViewData["parent"] = dc.Companies.FirstOrDefault(c => c.Id == entity.ParentId);

            // With BlockTaskCreate set to true the view receives IsBlockTaskCreateSetting.
            // Otherwise the key is not added at all.
            var settingBlockTask = dc.Settings.FirstOrDefault(s => s.Key == "BlockTaskCreate");
            if (settingBlockTask != null && Convert.ToBoolean(settingBlockTask.Value))
            {
                ViewData["IsBlockTaskCreateSetting"] = true;
            }
            // A new company gets no export templates and no custom fields.
            if (entity.Id == 0)
            {
                return;
            }
            ExportTemplate.GetListTemplates(this.ViewData, this.Name);

            // The same permission rule as in CreateFilterConditions decides which custom fields
            // the form shows.
            var permissions = dc.CompanyFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();
            var cfv = entity.CompanyFieldValues.ToList();


            /** Отображение кастомных полей **/
            var listCompanyFields = dc.CompanyFields.OrderBy(tf => tf.SortOrder).ToList().Where(x =>
                permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny)).ToList();
            // Only client companies see every permitted field. Other types see just the fields
            // that have a CustomFieldId.
            if (company.TypeId != (int)Domain.CompanyType.Clients)
                listCompanyFields = listCompanyFields.Where(cf => cf.CustomFieldId != null).ToList();

            if (listCompanyFields.Any())
            {
                var maxFildOrder = listCompanyFields.Select(tf => Convert.ToInt32(tf.SortOrder.Split('|').First())).Max();
            }

            // The grouped structure is used for the form layout, and the flat list is passed
            // separately as allCompanyFields.
            var sortField = EntityFormAttributeGroupHelpers.ToEntityFormAttributeGroup(listCompanyFields);

            ViewData["companyFields"] = sortField;
            ViewData["allCompanyFields"] = listCompanyFields;
            ViewData["CurrentTimeZoneId"] = Identity.TimeZoneId;
        }

        /// <summary>
        /// Runs before a company is saved: domain uniqueness, name cleaning, contact-person
        /// normalization, parent services for new children, URL formatting, managers, audit fields
        /// and posted attributes.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, Company entity)
        {
            var domain = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "domain");
            if (!string.IsNullOrEmpty(domain))
            {
                // "domain" is a comma-separated list. Each entry is compared, trimmed and
                // upper-cased, with every domain of every other company. Example: submitting
                // "a.com,b.com" while another company stores "x.org, B.com" throws for "b.com".
                // The check runs only when the first entry is non-empty.
                var domains = domain.Trim().Split(',');
                if (domains.Length != 0 && !string.IsNullOrEmpty(domains[0]))
                {
                    var companiesWithDomain = dc.Companies.Where(c => c.Domain != null && c.Id != entity.Id).ToList();
                    foreach (var item in domains)
                    {
                        var domainModify = item;
                        if (companiesWithDomain.Any(c => dc.SDF_SplitString(c.Domain, ',').Any(d => d.part.Trim().ToUpper() == domainModify.Trim().ToUpper())))
                        {
                            // The exception stops the save and carries the entry that collided.
                            throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Company.DomainNameAlreadyExist"), item));
                        }
                    }
                }
            }

            entity.Name = XSSHelper.ClearXXS(entity.Name);

            // A contact person id of 0 from the form means none and is stored as null.
            if (entity.ContactPersonId == 0)
            {
                entity.ContactPersonId = null;
            }

            // Only a new company with a parent gets AssignChildDepartmentsToParentServices.
            if (entity.Id == 0 && entity.ParentId.HasValue)
            {
                entity.AssignChildDepartmentsToParentServices(dc);
            }

            if (!string.IsNullOrWhiteSpace(entity.WEB))
            {
                entity.WEB = HtmlHelper.FormatUrl(entity.WEB);
            }

            // Manager rows are synced from the posted form before the audit fields are set.
            SaveManagers(dc, entity);
            entity.Changed = DateTime.Now;
            entity.EditorId = Identity.Id;
            // Posted attributes are saved only when a request exists, using the editor's time
            // zone.
            if (Request != null)
            {
                entity.SaveAttribute(Request, Identity.TimeZoneId, dc);
            }
        }

        protected override NameValueCollection FormatRow(object _entity)
        {
            var company = (Company)_entity;
            var row = new NameValueCollection();

            foreach (var column in VisibleColumns)
            {
                switch (column.Id.ToUpperInvariant())
                {
                    case "NAME":
                        // For Excel in tree mode, four spaces are added per Level before the Excel
                        // format. Example: Level 2 gives eight spaces. In flat mode FullName
                        // replaces Name.
                        if (ViewData.ContainsKey("excel"))
                        {
                            var indent = string.Empty;
                            for (var level = 1; level <= company.Level; level++)
                            {
                                indent += "    ";
                            }

                            if (Tree)
                            {
                                row[column.Id] = indent + column.ExcelFormat;
                            }
                            else
                            {
                                row[column.Id] = column.ExcelFormat.Replace("{@Name}", "{@FullName}");
                            }
                        }
                        else if (Tree)
                        {
                            // In HTML tree mode a spacer image of Level*15 pixels and a child icon
                            // come before the name. Example: Level 3 gives a 45-pixel spacer.
                            // Level 0 gets no prefix.
                            var padding = company.Level == 0 ? "" : string.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", company.Level * 15);
                            // The span carries the archive state and "id<Id>" as classes. The
                            // client script can read these.
                            row[column.Id] = padding + string.Format("<span class=\"divisarchive{0} id{2}\">{1}</span>", company.IsArchiveCompany(), column.Format, company.Id);
                        }
                        else
                        {
                            row[column.Id] = string.Format("<span class=\"divisarchive{0} id{2}\">{1}</span>", company.IsArchiveCompany(), column.Format.Replace("{@Name}", "{@FullName}"), company.Id);
                        }
                        break;
                    case "ID":
                        bool disabled;
                        // In select mode a checkbox is disabled for archived companies and for
                        // companies already in the folder or service sets loaded by CustomInit. In
                        // other modes only companies of type MyCompany are disabled.
                        if (ActionKey == "select")
                        {
                            disabled = company.IsArchiveCompany()
                                       || (_folderCompaniesIds != null && _folderCompaniesIds.Contains(company.Id))
                                       || (_folderCompaniesServiceIds != null && _folderCompaniesServiceIds.Contains(company.Id));
                        }
                        else
                        {
                            disabled = company.TypeId == (int)Domain.CompanyType.MyCompany;
                        }

                        if (disabled)
                        {
                            // Every "<input" in the column format gets a disabled attribute,
                            // matched case-insensitively.
                            row[column.Id] = Regex.Replace(column.Format, "<input", "<input disabled=\"disabled\"", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            row[column.Id] = column.Format;
                        }
                        break;
                    case "DOMAIN":
                        if (ViewData.ContainsKey("excel"))
                        {
                            // column.Format is overwritten on every row, so each row's template
                            // depends on that company's own values.
                            column.Format = "{@" + column.Id + "}";
                        }
                        else
                        {
                            // An empty domain still gets a link to the company page, marked
                            // level="false".
                            column.Format = string.IsNullOrEmpty(company.Domain)
                                ? "<a href=\"company.ivp/view/{@Id}\" class=\"isarchive{@IsArchive}\" level=\"false\">{@Domain}</a>"
                                : "<a href=\"company.ivp/view/{@Id}\" class=\"isarchive{@IsArchive}\">{@Domain}</a>";
                        }
                        row[column.Id] = column.Format;
                        break;
                    case "WEB":
                        // An empty WEB links to the company page. Otherwise the stored address
                        // itself is the link target.
                        column.Format = string.IsNullOrEmpty(company.WEB)
                            ? "<a href=\"company.ivp/view/{@Id}\" class=\"openlink isarchive{@IsArchive}\" level=\"false\">{@WEB}</a>"
                            : "<a href=\"{@WEB}\" class=\"isarchive{@IsArchive}\" link=\"true\">{@WEB}</a>";
                        // Excel always gets the bare placeholder, whichever HTML format was chosen
                        // above.
                        row[column.Id] = ViewData.ContainsKey("excel") ? "{@" + column.Id + "}" : column.Format;
                        break;
                    case "COMPANYID":
                        if (ViewData.ContainsKey("excel"))
                        {
                            column.Format = "{@" + column.Id + "}";
                        }
                        else
                        {
                            column.Format = "<a href=\"company.ivp/view/{@Id}\" class=\"isarchive{@IsArchive}\">{@Id}</a>";
                        }
                        row[column.Id] = column.Format;
                        break;
                    default:
                        // Other columns use their Excel or HTML format, falling back to the bare
                        // "{@Id}"-style placeholder when none is defined.
                        row[column.Id] = ViewData.ContainsKey("excel")
                            ? column.ExcelFormat ?? "{@" + column.Id + "}"
                            : column.Format ?? "{@" + column.Id + "}";
                        break;
                }
            }

            // The primary-key placeholder is always present, even when that column is hidden, so
            // the row can still be identified.
            if (!string.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
            {
                row[PrimaryKey] = "{@" + PrimaryKey + "}";
            }

            if (HasRowClass)
            {
                row["RowClass"] = "{@RowClass}";
            }

            // Cell links are added to every row except archived companies in the select action.
            // WEB is left out because it already holds its own link.
            if (ViewData["Action"].ToString() != "select" || !company.IsArchiveCompany())
            {
                ViewHelpers.TableRowFormatHelper.AddLinksToCell(row, VisibleColumns.Where(c => c.Id != "WEB").ToArray(), ViewData, "", "onclick=\"return addSelectedCompanies({0})\"");
            }

            return row;
        }

        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            // Fills the Documents column: plain text for Excel, and for HTML, links that open the
            // company page.
            if (dt.Columns.Contains("Documents"))
            {
                foreach (DataRow row in dt.Rows)
                {
                    int id;
                    int.TryParse(row[PrimaryKey].ToString(), out id);
                    if (ViewData.ContainsKey("excel"))
                    {
                        row["Documents"] = Company.GetDocumentsString(dc, id);
                    }
                    else
                    {
                        row["Documents"] = Company.GetTableDocuments(dc, id, "<a class=\"openlink\" href=\"" + ViewData["Controller"]?.ToString() + ".ivp/view/" + id + "\">", "</a>");
                    }
                }
            }

            // For Excel, Name becomes the user's service desk path without a trailing slash, then
            // "/redirect.htm?page=company.ivp/view/<id>", a space and the name.
            if (dt.Columns.Contains("Name") && ViewData.ContainsKey("excel"))
            {
                foreach (DataRow row in dt.Rows)
                {
                    var id = Convert.ToInt32(row["Id"]);
                    var user = dc.Users.First(u => u.Id == Identity.Id);
                    row["Name"] = string.Format("{0}/redirect.htm?page=company.ivp/view/{1} {2}", user.GetServiceDeskPath().TrimEnd('/'), id, row["Name"]);
                }
            }

            // Custom-field cells are filled only under the same gate that added the "field<id>"
            // columns.
            if (CompanyTypeId != Convert.ToString(3) && !ActionKey.Contains("select")) return;

            var excel = ViewData.ContainsKey("excel");
            foreach (var field in dc.CompanyFields.ToList())
            {
                // Only fields that have a column in this table are filled.
                if (!dt.Columns.Contains("field" + field.Id))
                {
                    continue;
                }

                foreach (DataRow row in dt.Rows)
                {
                    int id;
                    // The Id cell may hold rendered HTML instead of a number. The regex then takes
                    // the digits of its value="..." attribute. Example: value="42" yields 42. If
                    // neither parse works, id stays 0 and the Single lookup below throws.
                    if (!int.TryParse(row["Id"].ToString(), out id))
                    {
                        var regex = new Regex("value\\s?=\\s?\"(\\d+)\"");
                        var match = regex.Match(row["Id"].ToString());
                        if (match.Success)
                        {
                            int.TryParse(match.Groups[1].Value, out id);
                        }
                    }

                    // Each cell loads its company and reads the attribute, one query per row and
                    // field.
                    var value = dc.Companies.Single(u => u.Id == id).GetAttribute(field.Id);
                    // HTML output goes through ReplaceBr. Excel gets the raw value.
                    row["field" + field.Id] = excel ? value : EntityFormAttributeGroupHelpers.ReplaceBr(value);
                }
            }
        }

        /// <summary>
        /// Narrows the table query by action key, company type, the user's company subtree and the
        /// custom mode in state.
        /// </summary>
        protected override IQueryable<Company> CustomFilter(AlraNixDataContext dc, IQueryable<Company> query)
        {
            // The Id column is handed to the view as the fixed column.
            if (Columns.Any(c => c.Id == "Id"))
            {
                ViewData["FixedColumns"] = Columns.Where(c => c.Id == "Id").ToList();
            }

            // Actions other than the select and list ones are not narrowed here.
            if (ActionKey != "select" && ActionKey != "selectlist" && ActionKey != "list" && ActionKey != "clientscompany" && ActionKey != "externalcompany")
            {
                return query;
            }

            if (ActionKey == "selectlist")
            {
                // selectlist is limited to the user's available companies and then goes on to the
                // setting and mode rules below.
                query = query.Where(CompanySpecifications.AvailableUserCompanies(dc, Principal).Predicate);
            }

            // List pages: type 0 means no narrowing. showusersall sees every company of the type.
            // A user whose own company has this type sees the whole own subtree, whatever its
            // types. Anyone else sees companies of the type inside the own subtree. Example: own
            // Path "1|7|" and type 3 gives TypeId 3 with Path starting "1|7|".
            if (ActionKey == "list" || ActionKey == "clientscompany" || ActionKey == "externalcompany")
            {
                var companyTypeId = Convert.ToInt32(CompanyTypeId);
                if (companyTypeId == 0)
                {
                    return query;
                }

                // First throws when the user's CompanyId matches no company.
                var userCompany = dc.Companies.First(x => x.Id == Identity.CompanyId);
                if (Principal.IsInRole("showusersall"))
                {
                    return query.Where(c => c.TypeId == companyTypeId);
                }

                if (userCompany.TypeId == companyTypeId)
                {
                    return query.Where(c => c.Path.StartsWith(userCompany.Path));
                }

                return query.Where(q => q.TypeId == companyTypeId && q.Path.StartsWith(userCompany.Path));
            }

            // Reached only by the select actions. Client companies are hidden unless the setting
            // is "TRUE" in any case, and companies with no type stay.
            if (AlraNix.Common.Settings.GetFromDatabase("SupportForExternalClients").ToUpperInvariant() != "TRUE")
            {
                query = query.Where(q => q.TypeId != (int)Domain.CompanyType.Clients || q.TypeId == null);
            }

            // The custom mode comes from state in upper case, "NONE" when absent, and is also
            // passed to the view.
            var mode = State["tb_custom_mode"] != null ? State["tb_custom_mode"].ToUpperInvariant() : "NONE";
            ViewData["mode"] = mode;

            switch (mode)
            {
                case "KBFOLDER":
                    // With a numeric folder id the view receives all KB permissions and a
                    // view-only default permission. The rows themselves are not narrowed.
                    if (State["tb_kbfolderid"] != null && int.TryParse(State["tb_kbfolderid"], out _))
                    {
                        query = query.Select(q => q);
                        ViewData["kbpermissiondictionary"] = dc.KBPermissions.ToList();
                        ViewData["defaultkbpermission"] = dc.KBPermissions.FirstOrDefault(kbp => kbp.CanView && !kbp.CanCreate && !kbp.CanEdit && !kbp.CanPublicate && !kbp.IsAdmin);
                    }
                    break;
                case "EXTERNALCONTRACTORS":
                    var sid = AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "sid");
                    // Without "sid" the result is empty. A non-numeric sid makes Convert.ToInt32
                    // throw.
                    if (string.IsNullOrEmpty(sid))
                    {
                        return query.Where(q => false);
                    }

                    var serviceId = Convert.ToInt32(sid);
                    // The service id and mode are serialized for the view as DefaulTableParams.
                    ViewData["DefaulTableParams"] = JsonConvert.SerializeObject(new { sid = serviceId, mode });
                    query = query.Where(q => q.TypeId == (int)Domain.CompanyType.ExternalContractors && q.ServiceCompanies.Any(sc => sc.ServiceId == serviceId));
                    break;
                case "NOTARCHIVE":
                    query = query.Where(x => true);
                    break;
                case "CLIENTS":
                    // Follows the list-page rules, except that showusersall sees only non-archived
                    // client companies.
                    if (Principal.IsInRole("showusersall"))
                    {
                        return query.Where(q => q.TypeId == (int)Domain.CompanyType.Clients && !q.IsArchive);
                    }

                    var clientTypeId = Convert.ToInt32(CompanyTypeId);
                    if (clientTypeId == 0)
                    {
                        return query;
                    }

                    var currentCompany = dc.Companies.First(x => x.Id == Identity.CompanyId);
                    if (currentCompany.TypeId == clientTypeId)
                    {
                        return query.Where(c => c.Path.StartsWith(currentCompany.Path));
                    }

                    return query.Where(q => q.TypeId == clientTypeId && q.Path.StartsWith(currentCompany.Path));
            }

            return query;
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            int fid;
            // Loads the folder and service sets that FormatRow uses to disable checkboxes in
            // select mode.
            if (State["tb_kbfolderid"] != null && int.TryParse(State["tb_kbfolderid"], out fid))
            {
                _folderCompaniesIds = dc.KBFolderPermissions.Where(f => f.FolderId == fid && f.CompanyId != null).Select(f => f.CompanyId).ToArray();
            }

            int serviceid;
            if (State["tb_serviceid"] != null && int.TryParse(State["tb_serviceid"], out serviceid))
            {
                _folderCompaniesServiceIds = dc.ServiceCompanies.Where(sc => sc.ServiceId == serviceid).Select(x => x.CompanyId).ToArray();
            }

            bool filterApplied;
            // An explicit FilterApplied flag wins. Otherwise a non-empty Search value counts as
            // applied. Example: searching "abc" switches to table mode, so FormatRow shows flat
            // FullName values.
            if (!ViewData.Contains("FilterApplied"))
            {
                filterApplied = ViewData.Contains("Search") && ViewData["Search"] != null && !string.IsNullOrEmpty(ViewData["Search"].ToString());
            }
            else
            {
                filterApplied = Convert.ToBoolean(ViewData["FilterApplied"]);
            }

            if (filterApplied)
            {
                State["tb_mode"] = "table";
            }
            else
            {
                State["tb_mode"] = "tree";
            }

            ViewData["companyTypeId"] = Convert.ToInt32(CompanyTypeId);
            // The "tb_taskfiltersetting" cookie, if present, is passed on as the current filter
            // setting.
            var setting = Request.Cookies["tb_taskfiltersetting"];
            AlraNix.Domain.Models.Filter.SetCurrentSetting(dc, ViewData, setting != null, setting != null ? setting : string.Empty, Identity.Id, false);
            // The base initialization runs after the mode and company sets are in place.
            base.CustomInit(dc);
        }

        /// <summary>
        /// Sorting is fixed to FullName here.
        /// </summary>
        protected override IQueryable<Company> Order(AlraNixDataContext dc, IQueryable<Company> query)
        {
            query = query.OrderBy(q => q.FullName);
            return query;
        }

        /// <summary>
        /// Plain-text user lookup, one line per user: "Name|CompanyName|Id". Archived users are
        /// left out. Without showusersall only users in the caller's company subtree are returned.
        /// </summary>
        public void FindUsers(string companyid)
        {
            if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "q")))
                return;

            // Spaces become wildcards for the case-insensitive ILike below. Example: "ivan pet"
            // becomes "%ivan%pet%".
            string search = string.Format("%{0}%", AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            using (var dc = new AlraNixDataContext())
            {
                StringBuilder response = new StringBuilder();

                IQueryable<User> uq = dc.Users;
                if (!Principal.IsInRole("showusersall"))
                {
                    var path = dc.Users.Single(u => u.Id == Identity.Id).Company.Path;
                    uq = uq.Where(u => u.Company.Path.StartsWith(path));
                }

                foreach (var u in uq.Where(u => !u.IsArchive && EF.Functions.ILike(u.Name, search)).OrderBy(u => u.Name).Select(u => new { u.Id, CompanyName = u.Company.Name, u.Name }))
                {
                    response.AppendLine(string.Format("{0}|{1}|{2}", u.Name, u.CompanyName, u.Id));
                }

                Response.WriteAsync(response.ToString()).Wait();
            }
        }

        /// <summary>
        /// Сохранение менеджеров организации
        /// </summary>
        private void SaveManagers(AlraNixDataContext dc, Company company)
        {
            int managerid;
            // A missing or non-numeric "managerid" becomes 0, which removes the current main
            // manager.
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "managerid") ?? "0", out managerid);
            // The company is handled as having at most one non-substitute manager. FirstOrDefault
            // picks it.
            var manager = company.CompanyManagers.FirstOrDefault(m => !m.IsSubstitute);

            // Four cases: 0 with a manager removes it, a different id replaces it, a positive id
            // with no manager adds one, and the same id changes nothing.
            if (managerid == 0 && manager != null)
            {
                dc.CompanyManagers.Remove(manager);
            }
            else if (manager != null && manager.UserId != managerid)
            {
                // UserId is part of the key: the old manager's row goes and the new manager's row is added.
                dc.CompanyManagers.Remove(manager);
                company.CompanyManagers.Add(new CompanyManager { UserId = managerid, IsSubstitute = false });
            }
            else if (managerid > 0 && manager == null)
            {
                company.CompanyManagers.Add(new CompanyManager { UserId = managerid, IsSubstitute = false });
            }

            // The posted substitute list replaces the stored one. Example: stored {3,5} and posted
            // "5,8" removes 3, keeps 5 and adds 8.
            int[] substitutesIds = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "substitutesids"));

            var existingSubstitutes = company.CompanyManagers.Where(m => m.IsSubstitute);
            var substitutesToRemove = existingSubstitutes.Where(m => !substitutesIds.Contains(m.UserId));

            dc.CompanyManagers.RemoveRange(substitutesToRemove);

            // existingSubstitutes is re-evaluated on each check and so sees rows added in this
            // loop. A posted "8,8" therefore adds user 8 only once.
            foreach (var s in substitutesIds.Where(s => !existingSubstitutes.Any(e => e.UserId == s)))
            {
                company.CompanyManagers.Add(new CompanyManager { UserId = s, IsSubstitute = true });
            }
        }

        /// <summary>
        /// Company list page. "companytype" in the request replaces the session type, and otherwise
        /// the session type is used.
        /// </summary>
        public override void List()
        {
            RegisterScript("company/list.js", "hiddenfilter.js");
            RegisterStylesheet("company/list.css", "hiddenfilter.css");
            int excelType;
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "exceltype"), out excelType);
            // Excel export of this page forces the "list" action key so CustomFilter uses the list
            // rules.
            if (excelType == 1)
            {
                ActionKey = "list";
            }
            int companyType;
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"), out companyType);
            if (companyType == 0)
            {
                int.TryParse(CompanyTypeId, out companyType);
            }
            else
            {
                CompanyTypeId = companyType.ToString();
            }

            using (var dc = new AlraNixDataContext())
            {
                var id = Identity.Id;
                var curentUserRole = dc.Users.First(x => x.Id == id).Role;
                // This reduces to: the form is editable only when the role has both editusers and
                // showusersall.
                if (!curentUserRole.HasPermissionCache("editusers") || curentUserRole.HasPermissionCache("editusers") && !curentUserRole.HasPermission(dc, "showusersall"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }
                // The first MyCompany-type company by Path, or 0 when none exists.
                ViewData["myCompanyId"] = dc.Companies.Where(c => c.TypeId == (int)Domain.CompanyType.MyCompany).OrderBy(s => s.Path).Select(c => c.Id).FirstOrDefault();
            }

            // A nolayout reload that is not an Excel export renders only the resizable table.
            if (!ViewData.Contains("excel") && !string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
            {
                TemplatePath = "~/views/_table/resizetable.haml";
            }



            base.List();
        }

        /// <summary>
        /// Client companies list. It shares list.haml and CustomFilter's list rules, with the
        /// "clientscompany" key.
        /// </summary>
        public void ClientsCompany()
        {
            RegisterScript("company/clientcompanylist.js", "hiddenfilter.js");
            RegisterStylesheet("company/list.css", "hiddenfilter.css");
            ViewData["action"] = "clients";
            ViewData["serviceDeskInsideCompany"] = AlraNix.Common.Settings.GetFromDatabase("ServiceDeskInsideCompany").ToUpperInvariant() == "TRUE";
            int excelType;
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "exceltype"), out excelType);
            // During Excel export the key is set from "exceltype". The block below, which uses the
            // request action, is skipped while ViewData holds "excel".
            if (excelType == 1)
            {
                ActionKey = "clientscompany";
            }
            if (!ViewData.Contains("excel"))
            {
                ActionKey = Action;
                int companyType;
                int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"), out companyType);
                if (companyType == 0)
                {
                    int.TryParse(CompanyTypeId, out companyType);
                }
                else
                {
                    CompanyTypeId = companyType.ToString();
                }

                TemplatePath = !string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")) ? "~/views/_table/resizetable.haml" : "~/views/company/list.haml";
                // The page layout is applied only when no layout is set yet and the request is not
                // a nolayout reload.
                if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "~/views/layouts/page.haml";
                }
            }

            using (var dc = new AlraNixDataContext())
            {
                var id = Identity.Id;
                var curentUserRole = dc.Users.First(x => x.Id == id).Role;
                // Same edit rule as List: editable only with editusers and showusersall.
                if (!curentUserRole.HasPermissionCache("editusers") || curentUserRole.HasPermissionCache("editusers") && !curentUserRole.HasPermission(dc, "showusersall"))
                {
                    ViewData["Readonlyform"] = true;

                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }
            }

            RegisterTableScripts();
            RegisterTableStylesheet();
            ProcessTable();
        }

        /// <summary>
        /// External companies list, the counterpart of ClientsCompany with the "externalcompany"
        /// key and its own script.
        /// </summary>
        public void ExternalCompany()
        {
            RegisterScript("company/externalcompanylist.js", "hiddenfilter.js");
            RegisterStylesheet("company/list.css", "hiddenfilter.css");
            ViewData["action"] = "external";
            ViewData["serviceDeskInsideCompany"] = AlraNix.Common.Settings.GetFromDatabase("ServiceDeskInsideCompany").ToUpperInvariant() == "TRUE";
            int excelType;
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "exceltype"), out excelType);
            if (excelType == 1)
            {
                ActionKey = "externalcompany";
            }
            if (!ViewData.Contains("excel"))
            {
                ActionKey = Action;
                int companyType;
                int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"), out companyType);
                if (companyType == 0)
                {
                    int.TryParse(CompanyTypeId, out companyType);
                }
                else
                {
                    CompanyTypeId = companyType.ToString();
                }

                if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
                {
                    TemplatePath = "~/views/_table/resizetable.haml";
                }
                else
                {
                    TemplatePath = "~/views/company/list.haml";
                }

                if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "~/views/layouts/page.haml";
                }
            }

            using (var dc = new AlraNixDataContext())
            {
                var id = Identity.Id;
                var curentUserRole = dc.Users.First(x => x.Id == id).Role;
                // Same edit rule as List: editable only with editusers and showusersall.
                if (!curentUserRole.HasPermissionCache("editusers") || curentUserRole.HasPermissionCache("editusers") && !curentUserRole.HasPermission(dc, "showusersall"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }
            }

            RegisterTableScripts();
            RegisterTableStylesheet();
            ProcessTable();
        }

        /// <summary>
        /// Excel download. It sets the Excel templates and headers, flags ViewData["excel"], and
        /// dispatches to the list action for the company type. ProcessTable sees the flag and
        /// exports instead of rendering.
        /// </summary>
        public override void Excel()
        {
            TemplatePath = "~/views/_table/excel.haml";
            LayoutPath = "~/views/layouts/excelpage.haml";

            Response.ContentType = "application/vnd.ms-excel";
            Response.Headers.Add("Content-Disposition", "attachment;filename=export.xls");

            ViewData["excel"] = true;
            int companyType;
            int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"), out companyType);
            // Without "companytype" the session type decides: "2" goes to external, "3" to
            // clients, anything else to List. A numeric type is stored in the session first and
            // then dispatched by the enum.
            if (companyType == 0)
            {
                if (CompanyTypeId == "2")
                {
                    ExternalCompany();
                    return;
                }
                else if (CompanyTypeId == "3")
                {
                    ClientsCompany();
                    return;
                }
                else
                {
                    List();
                    return;
                }

            }
            else
            {
                CompanyTypeId = companyType.ToString();
                if (companyType == (int)Domain.CompanyType.ExternalContractors)
                {
                    ExternalCompany();
                    return;
                }
                else if (companyType == (int)Domain.CompanyType.Clients)
                {
                    ClientsCompany();
                    return;
                }
                else
                {
                    List();
                    return;
                }

            }
        }
        #endregion
        #region Сохраненные фильтры

        /// <summary>
        /// Loads the saved filters shown for this page and company type. On a database error the
        /// exception is added to ViewData and the list keeps whatever was read before the failure,
        /// empty if the failure came first.
        /// </summary>
        protected override void InitSavedStates()
        {
            try
            {
                SavedStates.Clear();

                using (var dc = new AlraNixDataContext())
                {
                    // Raw ADO.NET needs an open connection, so it is opened here when it is not
                    // open yet.
                    if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                        dc.Database.GetDbConnection().Open();

                    var cmd = dc.Database.GetDbConnection().CreateCommand();

                    // Selects filters for this page whose Action holds the company type, and that
                    // are either the user's own, or common (no owner) and public or granted
                    // through FilterPermission to the user or the user's role.
                    cmd.CommandText = "SELECT f.\"Id\",f.\"Name\",f.\"UserId\",f.\"IsDefault\",f.\"NameXml\" FROM \"Filter\" as f WHERE f.\"Page\" = @Page" +
                    " AND f.\"Action\" LIKE @Action " +
                    " AND ((f.\"UserId\" IS NULL " +
                    " AND (f.\"IsPublic\"=true OR EXISTS(" +
                       "SELECT fp.\"Id\" FROM \"FilterPermission\" as fp WHERE fp.\"FilterId\"=f.\"Id\" " +
                       "AND (fp.\"UserId\" = @UserId " +
                       "OR fp.\"RoleId\" = @RoleId) " +
                    ")))"+
                    "OR f.\"UserId\" = @UserId)" +
                    "ORDER BY f.\"UserId\" DESC, f.\"Name\"";

                    cmd.Parameters.AddWithValue("@Page", Name);
                    // Example: type "3" gives the pattern "%companytype=3%", which matches Actions
                    // written by SaveState.
                    cmd.Parameters.AddWithValue("@Action", "%companytype=" + CompanyTypeId + "%");
                    // Without an identity, 0 is used for user and role ids.
                    cmd.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                    cmd.Parameters.AddWithValue("@RoleId", Identity == null ? 0 : Identity.RoleId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Own filters show their Name column. Common ones show the localized
                            // text from NameXml, or a fixed fallback text when NameXml is null.
                            // Public here means the filter has no owner.
                            SavedStates.Add(new SavedState
                            {
                                Id = dr.GetInt32(0),
                                Name = dr[2] != DBNull.Value
                                                    ? dr.GetString(1)
                                                    : (dr[4] == DBNull.Value ? "name doesn't exist" : LINQHelper.GetCurrentLanguageText(XElement.Parse(dr.GetString(4)))),
                                UserId = dr[2] == DBNull.Value ? (int?)null : dr.GetInt32(2),
                                Public = dr[2] == DBNull.Value,
                                Default = dr.GetBoolean(3)
                            });
                        }
                    }

                    ViewData["CompanyTypeId"] = CompanyTypeId;
                    ViewData["SavedStates"] = SavedStates;
                }
            }
            catch (SqlException ex)
            {
                ViewData.Exceptions.Add(ex);

                return;
            }
        }
        #endregion

        /// <summary>
        /// Runs the whole table pipeline on one context, with an explicit connection and a
        /// read-committed transaction. Nothing is committed, because the transaction only wraps
        /// reads.
        /// </summary>
        protected override void ProcessTable()
        {
            using (var dc = new AlraNixDataContext())
            {
                dc.Database.GetDbConnection().Open();

                using (dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    InitState(null);

                    // CustomInit must run first: it sets tb_mode and the select sets that the
                    // later steps and FormatRow read.
                    CustomInit(dc);
                    CreateColumns(dc);
                    // Conditions have to exist before InitFilter binds the saved filter values to
                    // them.
                    CreateFilterConditions(dc, false);
                    InitColumns();
                    ViewData["Columns"] = Columns;
                    ViewData["VisibleColumns"] = VisibleColumns;

                    InitFilter(false);
                    InitPaging();
                    var query = GenerateQuery(dc);

                    IQueryable result;
                    DataTable dataTable;

                    try
                    {
                        // Parse errors from the dynamic LINQ filter or search leave the table
                        // empty and are recorded for the view. Errors raised when the query
                        // actually runs are not caught here.
                        query = CustomFilter(dc, query);
                        query = FilterRows(dc, query);
                        query = Search(query, dc);
                        query = Order(dc, query);
                        query = Paginate(dc, query);
                    }
                    catch (ParseException ex)
                    {
                        ViewData.Exceptions.Add(ex);
                        query = query.Where(q => false);
                    }

                    // Running the query happens here, inside ConvertQueryToResult.
                    result = ConvertQueryToResult(dc, query);
                    dataTable = CreateDataTable(dc, result);

                    // Excel export stops here, before view data, popup saving and rendering.
                    if (ViewData.ContainsKey("excel"))
                    {
                        ExportTable(dataTable);
                        return;
                    }

                    ViewData["Entities"] = query;
                    ViewData["DataTable"] = dataTable;
                    // A popup save request is handled during the table request. SaveState then
                    // records any error in ViewData instead of writing JSON.
                    if (TableState.SaveFromPopup)
                    {
                        SaveState(true, TableState.SaveFromPopup);
                    }

                    ViewData["StateId"] = TableState.StateId;

                    // Whether the popup save option is shown comes from the table state service,
                    // per page and action.
                    var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
                    ViewData["AllowPopupSave"] = allowPopupSave;

                    RenderTable(result);
                    return;
                }
            }
        }

        #endregion

        #region Dataprovider methods
        #region страницы просмотра / редактирования

        /// <summary>
        /// Opens a company by its encoded id from GetCompanyHash. A "popup" key in the request,
        /// with any value, or a true "popup" value gives the read-only popup form.
        /// </summary>
        public void ViewHash(string hashid)
        {
            string id = FormatHelper.DecodeRsa(hashid);

            bool isPopup = false;
            bool.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup"), out isPopup);

            if (AlraNix.Common.Helpers.RequestHelper.AllKeys(Request).Contains("popup") | isPopup)
            {

                ViewData["Readonlyform"] = 1;
                ViewData["Readonlytest"] = 1;
                ViewData["popup"] = true;
                LayoutPath = "none";
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/company/formviewhash.haml";
                ViewData["CanEdit"] = Principal.IsInRole("editusers");

            }
            // The subtree check runs before the entity is loaded, for popup and normal views
            // alike.
            CheckCompanyInOwnTree(id);
            base.View(id);

        }

        /// <summary>
        /// Без права showusersall открывается только компания из дерева своей компании
        /// </summary>
        private void CheckCompanyInOwnTree(string entityid)
        {
            // Without showusersall the company must lie in the caller's company subtree. An
            // unparseable or unknown id gives 0 and matches nothing, so it also ends in 403.
            if (!Principal.IsInRole("showusersall"))
            {
                using (var dc = new AlraNixDataContext())
                {
                    int entid;
                    int.TryParse(entityid, out entid);
                    var path = dc.Companies.Single(c => c.Id == Identity.CompanyId).Path;
                    if (!dc.Companies.Any(c => c.Id == entid && c.Path.StartsWith(path)))
                    {
                        throw new AlraNixWebException(403);
                    }
                }
            }
        }

        public void GetCompanyHash()
        {
            // Returns the encoded form of the trimmed "companyid" as JSON. ViewHash decodes this
            // value.
            RenderJson(FormatHelper.EncodeRsa(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid").Trim()));
        }

        [AllowedRole("editusers", "viewusers")]
        public override void View(string entityid)
        {

            // View registers its scripts and styles before the access check. A 403 from the check
            // stops the action before base.View.
            RegisterScript("kendo.web/kendo.web.min.js");
            RegisterScript("jquery.cookie.new.js");
            RegisterScript("resizablegrid/resizable-grid.js");
            RegisterScript("jquery.elastic.js");

            RegisterTableStylesheet();

            RegisterScript("company/companyusers.js", "jquery.color.js", "jquery.alerts.js");
            RegisterStylesheet("alerts/jquery.alerts.css");

            CheckCompanyInOwnTree(entityid);

            if (!string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/company/form.haml";
                ViewData["popup"] = true;
            }
            // The form and the edit permission both depend only on editusers.
            ViewData["Readonlyform"] = !Principal.IsInRole("editusers");

            ViewData["permission_edit"] = Principal.IsInRole("editusers");
            base.View(entityid);
        }

        /// <summary>
        /// Предоставляет имена компаний с указанными (во входящих данных) идентификаторами
        /// </summary>
        public void GetCompaniesName()
        {
            // Empty or missing ids end the request with no response body.
            int[] ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "ids"));

            if (ids.Count() == 0)
            {
                return;
            }

            using (var dc = new AlraNixDataContext())
            {
                // One lookup per id. Unknown ids are dropped, and each remaining one yields {Id,
                // Name = FullName}.
                var result = (from id in ids
                              select new
                              {
                                  id,
                                  company = dc.Companies.FirstOrDefault(x => x.Id == id)
                              }).Where(a => a.company != null).Select(a => new IdName
                              {
                                  Id = a.id,
                                  Name = a.company.FullName
                              }).ToList();

                RenderJson(result);
            }

        }

        /// <summary>
        /// Предоставляет имя менеджера компании с указанным в запросе идентификатором
        /// </summary>
        public void GetManagerName(string companyId)
        {
            int id;
            var company = ResourceHelper.GeneralResource("Common.NotSet");
            // Writes plain text: the name of the company's first non-substitute manager. An
            // invalid id, a missing company or a missing manager all give the localized "not set"
            // text.
            if (int.TryParse(companyId, out id) && id > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    company = dc.Companies.Where(c => c.Id == id)
                                            .Select(c => c.CompanyManagers.Where(cm => !cm.IsSubstitute).Select(cm => cm.User.Name).FirstOrDefault()).FirstOrDefault() ??
                                ResourceHelper.GeneralResource("Common.NotSet");
                }
            }

            else
            {
                company = ResourceHelper.GeneralResource("Common.NotSet");
            }
            Response.WriteAsync(company).Wait();
        }

        public void GetManagerId()
        {
            int id;
            int? managerId = 0;
            // Returns JSON {Result}. It stays 0 when companyId is missing, non-numeric or not
            // positive.
            if (int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyId"), out id) && id > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    managerId = dc.CompanyManagers.Where(p => p.CompanyId == id && p.IsSubstitute == false).Select(p => p.UserId).FirstOrDefault();
                }
            }

            RenderJson(new { Result = managerId });
        }

        public void DeleteLinks()
        {
            // int.Parse throws when "companyid" is missing or non-numeric. The id list is read
            // from "ids", then from "ids[]".
            var companyid = int.Parse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid"));
            var ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "ids") ?? AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "ids[]"));

            if (companyid == 0 || ids.Count() == 0)
            {
                return;
            }

            using (var dc = new AlraNixDataContext())
            {
                // Only links whose second department is this company are removed, so ids that
                // belong to other companies are ignored. Nothing is written to the response.
                dc.AssetLinks.RemoveRange(dc.AssetLinks.Where(x => x.SecondDepartmentId == companyid && ids.Contains(x.Id)));
                dc.SubmitChanges();
            }
        }
        #endregion

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Company> query)
        {
            // ToList runs the query, then each company is mapped in memory to CompanyDetails, so
            // HtmlHelper.FormatUrl runs in .NET and not in SQL.
            return query.ToList().Select(c => new CompanyDetails
            {
                Id = c.Id,
                WEB = HtmlHelper.FormatUrl(c.WEB),
                Phone = c.Phone,
                ContactPerson = c.ContactPerson,
                CompanyDocuments = c.CompanyDocuments,
                Domain = c.Domain,
                ServiceDeskPath = c.ServiceDeskPath,
                Path = c.Path,
                Name = c.Name,
                FullName = c.FullName
            }).AsQueryable();
        }

        public override void Delete()
        {
            using (var dc = new AlraNixDataContext())
            {
                int[] ids;
                // A comma after the first character means a list. A value that starts with a comma
                // goes to the single-id parse, which fails and throws.
                if (AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                {
                    ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "id"));
                }
                else
                {
                    ids = new int[1];
                    if (!int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "id"), out ids[0]))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
                    }
                }

                // Dependent rows are removed and saved before base.Delete runs: asset links to the
                // companies, service-level rule links, document histories and knowledge-base
                // folder permissions.
                dc.AssetLinks.RemoveRange(dc.AssetLinks.Where(al => al.SecondCompany != null && ids.Contains(al.SecondCompany.Id)));

                foreach (var id in ids)
                {
                    foreach (var sl in dc.ServiceLevelRuleCompanies.Where(wrtt => wrtt.CompanyId == id).Select(wrtt => wrtt.ServiceLevelRule).ToList())
                    {
                        // DeleteRule receives the rule's link count before this company's links
                        // are removed from it.
                        sl.DeleteRule(dc, sl.ServiceLevelRuleCompanies.Count);
                        dc.ServiceLevelRuleCompanies.RemoveRange(sl.ServiceLevelRuleCompanies.Where(wrtt => wrtt.CompanyId == id));
                    }
                }

                dc.CompanyDocumentHistories.RemoveRange(dc.CompanyDocumentHistories.Where(s => ids.Contains(s.CompanyId)));
                dc.KBFolderPermissions.RemoveRange(dc.KBFolderPermissions.Where(kp => kp.CompanyId != null && ids.Contains((int)kp.CompanyId)));

                dc.SubmitChanges();
                base.Delete();
            }
        }

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            // Custom-field columns are added only for company type "3" or select action keys, the
            // same gate as PrepareDataTable and CreateFilterConditions.
            if (CompanyTypeId == Convert.ToString(3) || ActionKey.Contains("select"))
                AddCustomColumns(dc, Columns, false);
        }

        void AddCustomColumns(AlraNixDataContext dc, IList<Column> columns, bool excel)
        {
            // Every added column goes into a single group keyed by the localized Additional fields
            // title. The view reads it as CustomColumnsList.
            Dictionary<string, List<Column>> sgroupTable = new Dictionary<string, List<Column>>();
            // The columns from before this call are kept as DefaultColumns.
            var mCol = new List<Column>(Columns);
            ViewData["DefaultColumns"] = mCol;
            var resDopPolya = ResourceHelper.GeneralResource("Common.AdditionalFields");

            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;
            var permissions = dc.CompanyFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();

            // Uses the same role permission rule as the filter conditions, and also leaves out
            // CustomHtml fields.
            foreach (var f in dc.CompanyFields.ToList().Where(x =>
                (permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny)) && x.FieldTypeId != (int)FieldType.CustomHtml))
            {
                int width;
                switch (f.CustomFieldId)
                {
                    case (int)CompanyCustomField.Address:
                        width = 20;
                        break;
                    case (int)CompanyCustomField.Email:
                        width = 9;
                        break;
                    case (int)CompanyCustomField.Comments:
                        width = 15;
                        break;
                    default:
                        width = 12;
                        break;
                }

                // Columns are named "field<id>", which PrepareDataTable fills with attribute
                // values. Numeric fields get the "numeric" CSS class.
                Column result = new Column
                {
                    Id = "field" + f.Id,
                    Title = f.Name,
                    ShortTitle = f.Name,
                    Width = width,
                    CountTotal = false,
                    Format = "",
                    CssClass = f.FieldType == FieldType.Numeric ? "numeric" : "",
                    ExcelDataType = "",
                    ExcelWidth = 50
                };

                Columns.Add(result);

                if (sgroupTable.ContainsKey(resDopPolya))
                {
                    sgroupTable[resDopPolya].Add(result);
                }
                else
                {
                    sgroupTable.Add(resDopPolya, new List<Column> { result });
                }

            }

            ViewData["CustomColumnsList"] = sgroupTable;
        }

        /// <summary>
        /// Renders the company's assets partial. It ends without output when "companyid" is
        /// missing, non-numeric or 0.
        /// </summary>
        public void LoadAssets()
        {
            int companyId;

            if (!int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companyid"), out companyId) || companyId == 0)
            {
                return;
            }

            bool isPopup;
            bool.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "popup"), out isPopup);
            bool readOnly;
            bool.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "readonly"), out readOnly);

            using (var dc = new AlraNixDataContext())
            {
                var showAll = dc.Users.First(u => u.Id == Identity.Id);

                if (!showAll.Role.HasPermissionCache("editusers"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }

                // Asset owners are the users directly in this company, joined as a comma list for
                // SDF_SplitString.
                var possibleOwners = string.Join(",", dc.Users.Where(u => u.CompanyId == companyId).Select(u => u.Id).ToArray());

                // The visibility filter applies after the ten most recent assets are taken, so
                // fewer than ten can be shown.
                var ownerCompany = dc.Assets.Where(x => dc.SDF_SplitString(possibleOwners, ',').Any(s => s.part == x.OwnerId.ToString())).OrderByDescending(x => x.Changed).Take(10)
                    .Where(AssetSpecification.AssetByUser(dc, showAll).Predicate);

                // The ten most recent links to this department, narrowed by what the current user
                // may view.
                var links = dc.AssetLinks.Where(x => x.SecondDepartmentId == companyId).OrderByDescending(x => x.Changed).Take(10);
                links = AssetLink.CanView(links, dc, showAll);

                // The queries are deferred. They run while RenderView executes, inside this using
                // block.
                TemplatePath = "~/views/company/_assetview.haml";
                LayoutPath = "none";

                ViewData["popup"] = isPopup;
                ViewData["readOnly"] = readOnly;

                ViewData["ownerCompany"] = ownerCompany;
                ViewData["links"] = links;

                RenderView();
            }
        }

        /// <summary>
        /// Sets the company's task-creation block flag. A missing id, unknown company or empty
        /// value ends without output. Non-numeric or non-boolean input throws, and the catch
        /// returns it as a JSON error.
        /// </summary>
        public void ChangeCurrentBlockCreateTask()
        {
            try
            {
                if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "id")))
                {
                    return;
                }
                int companyId = Convert.ToInt32(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "id"));
                using (var dc = new AlraNixDataContext())
                {
                    var company = dc.Companies.FirstOrDefault(c => c.Id == companyId);
                    if (company == null)
                    {
                        return;
                    }
                    if (string.IsNullOrEmpty(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "value")))
                    {
                        return;
                    }
                    // Convert.ToBoolean accepts only "true" or "false" in any case.
                    bool value = Convert.ToBoolean(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "value"));

                    company.ChangeCurrentBlockCreateTask(dc, value);
                    dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
            }
        }

        /// <summary>
        /// The create form needs the same textarea script as the edit form.
        /// </summary>
        public override void Create()
        {
            RegisterScript("jquery.elastic.js");

            base.Create();
        }

        /// <summary>
        /// A positive numeric "companytype" is saved in the session before base binding, so
        /// CompanyTypeId returns it for the rest of this request.
        /// </summary>
        public sealed override TableState BindModel()
        {
            int val;
            if (int.TryParse(AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"), out val) && val > 0)
            {
                Session.SetString("tb_companytype", AlraNix.Common.Helpers.RequestHelper.QueryForm(Request, "companytype"));
            }

            return base.BindModel();
        }

        protected override IQueryable<Company> Search(IQueryable<Company> query, DbContext dc)
        {

            // With IsBetaCfv, a search term matches SearchStringMainFields or any custom field
            // value without DeleteDate, case-insensitively. Example: " Acme " becomes "%acme%".
            // Without IsBetaCfv or a term, the base search runs.
            if (Company.IsBetaCfv && !string.IsNullOrEmpty(State["tb_search"]))
            {
                var tbSearch = "%" + State["tb_search"].Trim().ToLower() + "%";
                return query.Where(new Specification<Company>(p => EF.Functions.ILike(p.SearchStringMainFields, tbSearch))
                .Or(new Specification<Company>(p => p.CompanyFieldValues.Any(pp => pp.DeleteDate == null && EF.Functions.ILike(pp.Value, tbSearch)))).Predicate);
            }
            return base.Search(query, dc);
        }
        #endregion
    }
}
