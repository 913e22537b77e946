/*
 * Serves a company's document list: a filterable, saveable table of documents with an Excel
 * export, plus upload, delete and download of the stored files. List parses the company id into
 * the CompanyId field, and CustomFilter and ConvertQueryToResult use that field when the table is
 * built, so List must run first. SaveState persists the current table filter as a named Filter
 * row. EntityLoaded and BeforeSubmit prepare a document for the edit form and for saving.
 * DeleteDocuments and Excel both end by calling List, so the table is rendered again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using LZMA;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер для работы с документами компании
    /// </summary>
    [AllowedRole("editusers", "viewusers")]
    public class CompanyDocumentController : TableController<AlraNixDataContext, CompanyDocument>
    {
        /// <summary>
        /// Company whose documents are shown; only List assigns it. A value of 0 leaves the query
        /// unrestricted and makes SaveState fall back to it when building the filter Action.
        /// </summary>
        protected int CompanyId;

        /// <summary>
        /// Rebuilds the filter from scratch on each call, with one condition per filterable column;
        /// the Created condition is read in the signed-in user's time zone.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            Filter = new Filter<CompanyDocument>();

            Filter.Conditions.Add(new StringFilterCondition<CompanyDocument>("Name", ResourceHelper.GeneralResource("Company.Name")));
            Filter.Conditions.Add(new SelectFilterCondition<CompanyDocument>("CompanyDocumentTypeId", ResourceHelper.GeneralResource("Company.DocumentType"), CompanyDocument.GetDocTypesValue()));
            Filter.Conditions.Add(new DateSimpleFilterCondition<CompanyDocument>("DateBegin", ResourceHelper.GeneralResource("Company.ContractBegin"), true));
            Filter.Conditions.Add(new DateSimpleFilterCondition<CompanyDocument>("DateEnd", ResourceHelper.GeneralResource("Company.ContractEnd"), true));
            Filter.Conditions.Add(new BoolFilterCondition<CompanyDocument>("IsActive", ResourceHelper.GeneralResource("Company.Active")));
            Filter.Conditions.Add(new DateFilterCondition<CompanyDocument>("Created", ResourceHelper.GeneralResource("Company.Date"), Identity.GetTimeZoneInfo()));

        }

        public override void LoadSavedStates()
        {
            // The template is set before the base call so that the base method renders the
            // document-specific saved-states view.
            TemplatePath = "~/views/_table/_savedstatesdoc.haml";
            base.LoadSavedStates();
        }

        public override void SaveState(bool loadSavedState = true, bool saveFromPopup = false)
        {
            // State is initialised first because SerializeState and TableState below depend on it.
            InitState(null);

            // When filter saving is disabled, a failure result is returned and nothing is written.
            if (!SaveFilter)
            {
                RenderJson(new AJAXResult { IsOK = false });
                return;
            }

            try
            {
                // This exception and every later one are caught below; only their message reaches
                // the view through ViewData.
                if (Identity == null)
                {
                    throw new ArgumentNullException("Авторизуйтесь, чтобы иметь возможность сохранять фильтры.");
                }

                using (AlraNixDataContext dc = new AlraNixDataContext())
                {

                    int oldFilterId = 0;
                    // The popup form posts the name under its own key, while the normal table
                    // request posts it as "filtername".
                    string filterName = saveFromPopup ? Request.Form["sfpfiltername"] : RequestHelper.QueryForm(Request, "filtername");
                    string serializedFilter = SerializeState();

                    if (string.IsNullOrEmpty(filterName))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));
                    }

                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "oldfilterid")))
                    {
                        // An unparsable "oldfilterid" leaves oldFilterId at 0, which is treated as
                        // a new filter.
                        int.TryParse(RequestHelper.QueryForm(Request, "oldfilterid"), out oldFilterId);
                    }

                    if (string.IsNullOrEmpty(serializedFilter))
                        throw new ArgumentException("Невозможно сохранить пустой фильтр");

                    int exludeUserTaskId;
                    int.TryParse(RequestHelper.QueryForm(Request, "companydocumentid"), out exludeUserTaskId);
                    // A "commonfilter" flag stores the filter with no owner. The Action points
                    // back to the list, using "companydocumentid" when it parses to a non-zero
                    // value and CompanyId otherwise; for example, no such key and CompanyId 7 give
                    // "list?id=7".
                    Filter filter = new Filter
                    {
                        Name = filterName,
                        Page = Name,
                        UserId = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "commonfilter")) ? null : (int?)Identity.Id,
                        SerializeFilter = serializedFilter,
                        IsDefault = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isdefault")),
                        Action = string.Format("list?id={0}",
                            exludeUserTaskId == 0 ? CompanyId.ToString(CultureInfo.InvariantCulture) : exludeUserTaskId.ToString(CultureInfo.InvariantCulture)),
                        NameXml = filterName.SetCurrentLanguageText(null)
                    };

                    if (!saveFromPopup)
                    {
                        if (oldFilterId == 0)
                        {
                            dc.Filter.Add(filter);
                        }
                        else
                        {
                            // An existing filter is overwritten only if the current user owns it,
                            // or if both it and the new filter are common. If no match is found,
                            // nothing is saved, yet StateId still becomes oldFilterId.
                            Filter oldFilter = dc.Filter.SingleOrDefault(f => f.Id == oldFilterId && (f.UserId == Identity.Id || f.UserId == null && filter.UserId == null));
                            if (oldFilter != null)
                            {
                                oldFilter.Name = filter.Name;
                                oldFilter.Page = filter.Page;
                                oldFilter.UserId = filter.UserId;
                                oldFilter.SerializeFilter = filter.SerializeFilter;
                                oldFilter.IsDefault = filter.IsDefault;
                                oldFilter.Action = filter.Action;
                                oldFilter.NameXml = filter.Name.SetCurrentLanguageText(oldFilter.NameXml);
                                oldFilter.IsPublic = filter.IsPublic && !oldFilter.FilterPermissions.Any();
                            }
                        }
                    }
                    else
                    {
                        // The popup gives no id, so an existing filter is looked up by name: by
                        // plain Name when NameXml is null, or by a case-insensitive match of
                        // ">name<" inside the NameXml text. The Page and Action must also match.
                        var oldFil = dc.Filter.Where(f => ((f.NameXml == null && f.Name.Equals(filterName)) ||
                            (
                                f.NameXml != null &&
                                EF.Functions.Like(
                                    Convert.ToString(f.NameXmlMapped).ToLower(),
                                    string.Concat("%>", filterName.ToLower(), "<%")
                                )
                            )) &&
                            f.Page.Equals(filter.Page) &&
                            ((filter.Action == null && f.Action == null) || (filter.Action != null && f.Action.Equals(filter.Action))));

                        // The popup match is further narrowed to filters owned by the same user,
                        // or to common filters.
                        if (!filter.IsPublic)
                        {
                            oldFil = oldFil.Where(f => f.UserId == filter.UserId);
                        }
                        else
                        {
                            oldFil = oldFil.Where(f => f.UserId == null);
                        }

                        Filter oldFilter = oldFil.FirstOrDefault();
                        if (oldFilter != null)
                        {
                            oldFilterId = oldFilter.Id;
                            oldFilter.Name = filter.Name;
                            oldFilter.Page = filter.Page;
                            oldFilter.UserId = filter.UserId;
                            oldFilter.SerializeFilter = filter.SerializeFilter;
                            oldFilter.IsDefault = filter.IsDefault;
                            oldFilter.Action = filter.Action;
                            oldFilter.NameXml = filter.Name.SetCurrentLanguageText(oldFilter.NameXml);
                            oldFilter.IsPublic = filter.IsPublic && !oldFilter.FilterPermissions.Any();
                        }
                        else
                        {
                            dc.Filter.Add(filter);
                        }
                    }
                    // The new filter gets its Id when changes are submitted, so StateId is read
                    // after this call.
                    dc.SubmitChanges();

                    TableState.StateId = oldFilterId > 0 ? oldFilterId : filter.Id;
                }
            }
            catch (Exception ex)
            {
                // The message is kept for the view; the popup shows its own screen and receives no
                // JSON response.
                ViewData["SaveStateException"] = ex.Message;

                // Если ошибка при сохранении, то не отображать стандартный экран во всплывашке
                if (!saveFromPopup)
                {
                    RenderJson(new AJAXResult { IsOK = false });
                }

                return;
            }

            // A successful non-popup save returns the saved filter id to the client.
            if (!saveFromPopup)
                RenderJson(new AJAXResult { IsOK = true, Result = TableState.StateId.ToString() });
        }
        public void List(string companyid)
        {
            // The filter key is tied to the action, so saved table state is kept per action.
            ActionKey = Action;

            // This key is excluded from filtering, so the company id is not treated as a filter
            // value.
            FilterIndependentKeys.AddRange(new List<string> { "tb_company_id" });

            int parsedId;
            // A non-numeric id ends the action without rendering anything.
            if (!int.TryParse(companyid, out parsedId))
            {
                return;
            }

            CompanyId = parsedId;

            if (parsedId != 0)
            {
                ViewData["CompanyId"] = companyid;
            }

            using (var dc = new AlraNixDataContext())
            {
                // A user without the "editusers" permission gets a read-only form. First throws if
                // the signed-in user's row is missing.
                Role role = dc.Users.First(u => u.Id == Identity.Id).Role;

                ViewData["Readonlyform"] = !role.HasPermissionCache("editusers");
            }


            // Excel sets this key, so the export keeps its own template and layout.
            if (!ViewData.Contains("excel"))
            {
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")))
                {
                    ViewData["popup"] = true;
                }

                // Convert.ToBoolean accepts only "true" or "false" in any case; any other
                // non-empty popup value throws a FormatException.
                ViewData["isfilter"] = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "popup"));

                LayoutPath = "none";

                // LoadRightMenu sets this template before it calls List, so it is not replaced
                // here.
                if (TemplatePath != "~/views/_table/rightfilterdoc.haml")
                {
                    TemplatePath = "~/views/companydocument/list.haml";
                }
            }


            RegisterScript("table.js", "jquery.multipleselect.js");
            RegisterStylesheet("user/select.css");

            // Table processing runs last because it reads CompanyId and all the view settings made
            // above.
            ProcessTable();

        }
        public void LoadRightMenu()
        {
            // Action, layout and template are set before the call so that List() renders the
            // right-hand filter panel instead of the full list.
            Action = "list";
            LayoutPath = "none";
            TemplatePath = "~/views/_table/rightfilterdoc.haml";
            List();
        }

        public override void Excel()
        {
            TemplatePath = "~/views/_table/excel.haml";
            LayoutPath = "~/views/layouts/excelpage.haml";
            Response.ContentType = "application/vnd.ms-excel";

            // The download name is always export.xls.
            Response.Headers.Add("Content-Disposition", "attachment;filename=export.xls");

            // This must be set before List runs, or List would swap in the HTML list template.
            ViewData["excel"] = true;

            // Формируем таблицу
            List(RequestHelper.QueryForm(Request, "id"));

        }

        protected override IQueryable<CompanyDocument> CustomFilter(AlraNixDataContext dc, IQueryable<CompanyDocument> query)
        {
            // Менять только, когда мы формируем таблицу
            if (CompanyId != 0)
            {
                // For example, list?id=5 limits the table to rows with CompanyId 5.
                return query.Where(x => x.CompanyId == CompanyId);
            }

            return query;
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<CompanyDocument> query)
        {
            // The user's own time zone is used when set; otherwise the one from the database
            // settings.
            string timeZoneId = AlraNix.Common.Settings.DBSettings["TimeZone"];
            string userTimeZoneId = Identity.TimeZoneId ?? timeZoneId;

            // ToList runs the query right away, so the resource lookups and time zone conversion
            // are applied in memory. The type name is looked up under the key "Company." followed
            // by the document type's Name.
            return query.Select(q => new CompanyDocumentsDetails
            {
                Created = q.Created.ConvertToTimeZone(userTimeZoneId),
                Id = q.Id,
                Name = q.NameFromUser,
                CompanyId = CompanyId,
                UserName = q.User.Name,
                DateBegin = q.DateBegin,
                DateEnd = q.DateEnd,
                IsActive = q.IsActive,
                DocumentTypeId = q.CompanyDocumentTypeId,
                Download = ResourceHelper.GeneralResource("Company.Download"),
                TypeName = ResourceHelper.GeneralResource($"Company.{q.CompanyDocumentType.Name}")
            }).ToList().AsQueryable();
         }

        protected override void EntityLoaded(AlraNixDataContext dc, CompanyDocument entity)
        {
            int companyId = entity.CompanyId;
            // A new document takes its company from the "companyId" form value and must have one;
            // its document type id starts at 1.
            if (entity.Id == 0)
            {
                int.TryParse(RequestHelper.QueryForm(Request, "companyId"), out companyId);

                if (companyId == 0)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Company.CompanyIdUndefined"));
                }

                entity.CompanyId = companyId;
                entity.CompanyDocumentTypeId = 1;
            }
            // New documents always start active; for existing ones a null IsActive is shown as
            // active.
            entity.IsActive = entity.Id != 0 ? (entity.IsActive ?? true) : true;
            // Uses the loaded Company when there is one, otherwise looks up the company by id.
            int? typeId = entity.Company != null ? entity.Company.TypeId : dc.Companies.FirstOrDefault(c => c.Id == companyId).TypeId;

            // For any company type id other than 1, the "BlockTaskCreate" setting row id is passed
            // to the view, and the block flag is set when the setting's value parses as true.
            if (typeId != 1)
            {
                var settingRow = dc.Settings.FirstOrDefault(s => s.Key == "BlockTaskCreate");

                if (settingRow != null)
                {
                    ViewData["BlockTaskCreateSettingId"] = settingRow.Id;
                    if (Convert.ToBoolean(settingRow.Value))
                    {
                        ViewData["IsBlockTaskCreate"] = true;
                    }
                }
            }

            Role role = dc.Users.First(u => u.Id == Identity.Id).Role;

            ViewData["Readonlyform"] = !role.HasPermissionCache("editusers");

            // The form is rendered without a layout.
            LayoutPath = "none";
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, CompanyDocument entity)
        {
            // если есть файл, то получаем его тело
            if (Request.Form.Files.Count > 0)
            {
                // Only the first uploaded file is used; without a file the stored file and Name
                // are left as they are.
                var file = Request.Form.Files[0];

                Settings settingFileSize = dc.Settings.FirstOrDefault(s => s.Key == "maxfilesize");

                if (settingFileSize == null)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Settings.InvalidId"));
                }

                // The size limit comes from the "maxfilesize" setting, which must exist and be an
                // integer.
                byte[] fileData = RequestHelper.GetPostedFileContent(file, Convert.ToInt32(settingFileSize.Value));

                if (fileData.Length != 0)
                {
                    entity.CompanyDocumentFile = new CompanyDocumentFile { File = fileData };
                    // The document name is replaced by the uploaded file name, without any client
                    // path.
                    entity.Name = Path.GetFileName(file.FileName);
                }
                else
                {
                    // A zero-length upload is rejected with the file name in the message.
                    throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.EmptyFile"), Path.GetFileName(file.FileName)));
                }
            }

            // Owner and flags are applied on every save, with or without a file.
            entity.SetParams(Identity.Id, RequestHelper.QueryForm(Request, "isactive"), RequestHelper.QueryForm(Request, "isRelatedToServices"));
        }

        /// <summary>
        /// Удаляем документы компании.
        /// </summary>
        public void DeleteDocuments()
        {
            int[] ids;

            // Accepts either a plain "id" field or the array-style "id[]" field.
            string idFromFormValue = Request.Form.Keys.Contains("id") ? RequestHelper.QueryForm(Request, "id") : RequestHelper.QueryForm(Request, "id[]");

            if (string.IsNullOrEmpty(idFromFormValue)) return;

            // удаляется несколько записей за раз?
            if (idFromFormValue.IndexOf(',') > 0)
                ids = RequestHelper.GetIdsFromString(idFromFormValue);
            else
            {
                ids = new[] { 0 };
                if (!int.TryParse(idFromFormValue, out ids[0]))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Settings.InvalidId"));
                }
            }

            string companyId;

            try
            {
                companyId = RequestHelper.QueryForm(Request, "companyId");

                using (var dc = new AlraNixDataContext())
                {
                    // Ids are deleted only when they belong to the posted company; for example,
                    // ids 3,4 with companyId 9 remove only rows with CompanyId 9.
                    IQueryable<CompanyDocument> oldIds = dc.CompanyDocuments.Where(cd => cd.CompanyId.ToString() == companyId && ids.Contains(cd.Id));
                    dc.CompanyDocuments.RemoveRange(oldIds);

                    // Changes are submitted only if something was marked for deletion.
                    if (dc.GetChangeSet().Deletes.Count > 0)
                        dc.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                RenderJson(new AJAXResult(ex));
                return;
            }

            // After deleting, the list is rendered again for the same company.
            List(companyId);
        }

        /// <summary>
        /// Выдает пользователю загруженный файл
        /// </summary>
        public void ViewFile(string fileid)
        {
            using (var dataContext = new AlraNixDataContext())
            {
                int fid;
                // An unparsable id becomes 0, and Single then throws unless exactly one document
                // has that id.
                int.TryParse(fileid, out fid);

                CompanyDocument document = dataContext.CompanyDocuments.Single(f => f.Id == fid);
                Response.ContentType = "application/octet-stream";
                // The filename* form with URL encoding lets non-ASCII document names reach the
                // browser.
                Response.Headers.Add("Content-Disposition", "attachment;filename*=UTF-8''" + UrlEncoder.Default.Encode(document.Name));
                byte[] documentDecompressed;
                try
                {
                    // The stored bytes are first unpacked with the LZMA extractor; if that fails,
                    // they are sent as they are.
                    documentDecompressed = Extractor.ExtractBytes(document.CompanyDocumentFile.File.ToArray());
                }
                catch
                {
                    documentDecompressed = document.CompanyDocumentFile.File.ToArray();
                }

                // The asynchronous write is awaited synchronously, so the action returns only
                // after the whole file has been written.
                Response.Body.WriteAsync(documentDecompressed, default).GetAwaiter().GetResult();
            }
        }

    }
}
