/*
 * Serves the web pages and lookup endpoints for assets: the tree browser and its lazily loaded
 * nodes, the create, view and edit forms, file downloads, Excel export, and plain-text or JSON
 * search used by autocomplete fields. Form saves pass through the base entity controller, which
 * calls the overridden hooks here: BeforeEntityInitialized records the current owner, EntityLoaded
 * checks view and edit rights and fills ViewData, BeforeSubmit resolves the asset type, and
 * AfterSubmit fixes the inventory number and may send an owner-change notification. Every listing
 * is narrowed with AssetSpecification.AssetByUser, so results only include assets the current user
 * may see. Each action opens its own AlraNixDataContext and writes its result straight to the
 * response.
 */
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.ViewModels;
using Microsoft.AspNetCore.Http;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Zabbix.Helpers;
using AlraNix.Zabbix.ZabbixAPI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Any one of these roles opens the controller; Edit, Create, Save and Delete narrow this to
    /// editassets through their own attributes.
    /// </summary>
    [AllowedRole("editassets", "viewassets", "edittaskassets", "createtaskassets")]
    [AllowedTariff("SaaSPlus")]
    public class AssetController : EntityListController<Asset, AlraNixDataContext>
    {
        /// <summary>
        /// Built in the constructor and handed to TaskService as one of its dependencies.
        /// </summary>
        protected ISettingsService SettingsService { get; set; }

        protected ITaskService TaskService { get; set; }

        protected ITaskFileService TaskFileService { get; set; }

        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }
        public List<Column> VisibleColumns { get; set; }
        /// <summary>
        /// Builds the settings, task file and auto-assign services first, because TaskService takes
        /// all three plus the IMapper from the application service provider.
        /// </summary>
        public AssetController() : base()
        {
            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<IMapper>());
        }

        /// <summary>
        /// Full-page asset tree; the mode query value is upper-cased, so "selectfrom" and
        /// "SELECTFROM" behave the same, and an empty value becomes NORMAL.
        /// </summary>
        public void Tree()
        {
            if (!Principal.IsInRole("browseallassets"))
                RedirectToAction("assettable", "list", null);

            LayoutPath = "~/views/layouts/page.haml";
            TemplatePath = "~/views/asset/tree.haml";
            RegisterScript("asset/treepage.js");
            RegisterScript("jquery.cookies.min.js");
            ViewData["mode"] = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mode")) ? RequestHelper.QueryForm(Request, "mode").ToUpperInvariant() : "NORMAL";
            using (var dc = new AlraNixDataContext())
                ViewData["assetTypes"] = dc.AssetTypes.Where(at => !at.IsArchive).OrderBy(at => at.SortOrder).ToList();
            RenderView();
        }

        /// <summary>
        /// After a save the current view is rendered again instead of redirecting to another page.
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            RenderView();
        }

        /// <summary>
        /// Autocomplete source that writes one "full name|value" line per matching asset; spaces in
        /// the query become SQL wildcards, so "hp laser" becomes "%hp%laser%" and matches "HP Color
        /// Laser" case-insensitively through ILike.
        /// </summary>
        public void FindAssets()
        {
            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));
            using (var dc = new AlraNixDataContext())
            {
                var sb = new StringBuilder();
                var qry = dc.Assets.Where(a => !a.IsArchive && (EF.Functions.ILike(a.Name, search) || EF.Functions.ILike(a.InventoryNumber, search)))
                    .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate)
                    .OrderBy(a => a.Name);
                // Any non-empty isPathMode value makes each line carry the asset's Path in place
                // of its id.
                var withpath = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isPathMode"));
                foreach (var asset in qry)
                {
                    sb.AppendLine(string.Format("{0}|{1}", asset.GenerateFullName(), withpath ? asset.Path : asset.Id.ToString()));
                }
                Response.WriteAsync(sb.ToString()).Wait();
            }
        }

        /// <summary>
        /// Same matching as FindAssets, but renders {results: [{text, value: {id}}]} for JSON-based
        /// pickers.
        /// </summary>
        public void FindAssetsJson()
        {
            var ret = new List<object>();
            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            if (!string.IsNullOrEmpty(search))
            {
                using (var dc = new AlraNixDataContext())
                {
                    var qry = dc.Assets.Where(a => !a.IsArchive && (EF.Functions.ILike(a.Name, search) || EF.Functions.ILike(a.InventoryNumber, search)))
                        .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate)
                        .OrderBy(a => a.Name);

                    RequestHelper.QueryForm(Request, "q").Trim();

                    foreach (var asset in qry)
                    {
                        ret.Add(new { text = asset.GenerateFullName(), value = new { id = asset.Id } });
                    }
                }
            }

            RenderJson(new { results = ret });
        }

        /// <summary>
        /// Popup version of the tree; the incoming request parameters are passed on to the template
        /// through GetParams.
        /// </summary>
        public void Choose()
        {
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/asset/tree.haml";
            RegisterScript("asset/treepage.js");

            ViewData["mode"] = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mode")) ? RequestHelper.QueryForm(Request, "mode").ToUpperInvariant() : "NORMAL";
            ViewData["params"] = GetParams();
            RenderView();
        }

        /// <summary>
        /// Rebuilds the request parameters as one "key=value&amp;key=value" string, reading each
        /// key's value through QueryForm.
        /// </summary>
        protected string GetParams()
        {
            return string.Join("&", RequestHelper.AllKeys(Request).Select(k => k + "=" + RequestHelper.QueryForm(Request, k)).ToArray());
        }

        /// <summary>
        /// Bare tree frame with no layout, also given the request parameters so the frame can pass
        /// them on.
        /// </summary>
        public void TreeFrame()
        {
            ViewData["params"] = GetParams();

            LayoutPath = "none";
            TemplatePath = "~/views/asset/treeframe.haml";
            RenderView();
        }

        /// <summary>
        /// Renders one level of the asset tree; with nolayout it returns only the node markup for
        /// an expanding branch, otherwise the full popup page holding the root level.
        /// </summary>
        public void Node()
        {
            var mode = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mode")) ? RequestHelper.QueryForm(Request, "mode").ToUpperInvariant() : "NORMAL";

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "none";
                TemplatePath = "~/views/asset/_node.haml";
            }
            else
            {
                if (Principal.IsInRole("editassets"))
                    ViewData["canedit"] = true;

                ViewData["treemode"] = mode;

                ViewData["exclude"] = RequestHelper.QueryForm(Request, "exclude");

                ViewData["root"] = true;
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/asset/_node.haml";
                RegisterScript("asset/tree.js", "jquery.cookies.min.js");
                RegisterStylesheet("tree/tree.css");
            }
            RegisterScript("jquery.multipleselect.js", "jquery.autocomplete.js", "jquery.devbridgeAutocomplete.js");

            ViewData["mode"] = mode;

            // Both lists come from comma-style id strings in the request; exclude drops those
            // assets from any level shown.
            var parentIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "parentid"));
            var excludeIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "exclude"));
            using (var dc = new AlraNixDataContext())
            {
                var qry = dc.Assets.Select(a => a);
                // No parent ids gives the top-level assets. In SELECTFROM mode with root set, the
                // given ids themselves are shown as roots. A single parent id gives its children.
                // Any other case keeps the unfiltered query over all assets. Each branch orders by
                // type id and then by name.
                if (parentIds == null || parentIds.Length == 0) // root
                    qry = dc.Assets.Where(a => a.ParentId == null && !excludeIds.Contains(a.Id)).OrderBy(a => a.TypeId).ThenBy(a => a.Name);
                else if (parentIds.Length > 0 && mode == "SELECTFROM" && !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "root")))
                    qry = dc.Assets.Where(a => parentIds.Contains(a.Id) && !excludeIds.Contains(a.Id)).OrderBy(a => a.TypeId).ThenBy(a => a.Name);
                else if (parentIds.Length == 1) // specific
                    qry = dc.Assets.Where(a => a.ParentId == parentIds[0] && !excludeIds.Contains(a.Id)).OrderBy(a => a.TypeId).ThenBy(a => a.Name);

                // First throws if the current identity has no user row; the user is needed to
                // build the visibility filter.
                var user = dc.Users.First(u => u.Id == Identity.Id);
                qry = qry.Where(AssetSpecification.AssetByUser(dc, user).Predicate);

                // Only NORMAL mode shows archived assets; selection modes hide them.
                if (mode != "NORMAL")
                    qry = qry.Where(a => !a.IsArchive);
                ViewData["assets"] = qry;

                // Only the full-page branch sets "root", so the asset type list is loaded just for
                // that page.
                if (ViewData.ContainsKey("root"))
                    ViewData["assettypes"] = dc.AssetTypes.OrderBy(at => at.SortOrder).ToList();

                RenderView();
            }
        }

        /// <summary>
        /// The readonly query flag only adds a view hint here; actual edit rights are still checked
        /// in EntityLoaded.
        /// </summary>
        public override void View(string entityid)
        {
            ViewData["whitebg"] = true;
            TemplatePath = "~/views/asset/view.haml";

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "readonly")))
                ViewData["readonly"] = true;

            base.View(entityid);
        }

        /// <summary>
        /// Sets isUniqueIdentifier to the setting's own text when it reads TRUE in any letter case,
        /// otherwise to false, and then renders through the base View.
        /// </summary>
        [AllowedRole("editassets")]
        public void Edit(string entityid)
        {
            ViewData["whitebg"] = true;
            using (var dc = new AlraNixDataContext())
            {
                var uniqidSettings = dc.Settings.FirstOrDefault(a => a.Key.Equals("UniqueIdentificator"));
                if (uniqidSettings != null && uniqidSettings.Value.ToUpperInvariant() == "TRUE")
                    ViewData["isUniqueIdentifier"] = uniqidSettings.Value;
                else
                    ViewData["isUniqueIdentifier"] = false;
            }
                base.View(entityid);
        }

        /// <summary>
        /// Builds an unsaved Asset and runs EntityLoaded on it, so parentid and typeid from the
        /// request are applied and the form's lookup data is filled before rendering.
        /// </summary>
        [AllowedRole("editassets")]
        public override void Create()
        {
            ViewData["whitebg"] = true;
            if (string.IsNullOrEmpty(TemplatePath))
                TemplatePath = "~/views/" + Name + "/form.haml";
            LayoutPath = "~/views/layouts/popup.haml";
            using (var dc = new AlraNixDataContext())
            {
                var entity = new Asset();
                EntityLoaded(dc, entity);
                ViewData["entity"] = entity;
                this.RegisterFormScripts();
                RenderView();
            }
        }

        [AllowedRole("editassets")]
        public override void Save()
        {
            base.Save();
        }

        [AllowedRole("editassets")]
        public override void Delete()
        {
            base.Delete();
        }

        /// <summary>
        /// Shown when a save arrives without a valid asset type; it lists the non-archived types
        /// and the parent found from the parentid parameter.
        /// </summary>
        protected void ChooseAssetType()
        {
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/asset/choosetype.haml";
            RegisterFormScripts();
            using (var dc = new AlraNixDataContext())
            {
                ViewData["types"] = dc.AssetTypes.Where(at => !at.IsArchive).OrderBy(at => at.SortOrder).ToList();
                ViewData["parent"] = GetEntity(dc, RequestHelper.QueryForm(Request, "parentid"));
                RenderView();
            }
        }

        /// <summary>
        /// Runs before the entity is saved. Without a resolvable asset type it renders the type
        /// chooser and returns before Submit, so the request values are not applied.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, Asset entity)
        {
            if (entity.AssetType == null)
                entity.AssetType = dc.AssetTypes.SingleOrDefault(at => at.Id == entity.TypeId);

            if (entity.AssetType == null)
            {
                ChooseAssetType();
                return;
            }
            else if (entity.Id == 0 && entity.Owner == null)
            {
                if(entity.OwnerId.HasValue)
                    entity.Owner = dc.Users.FirstOrDefault(u => u.Id == entity.OwnerId);
            }

            // Copies the form values onto the entity using the current user's id and time zone.
            entity.Submit(Request, Identity.Id, Identity.TimeZoneId);

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "oldparentid")))
                ViewData["oldparentid"] = RequestHelper.QueryForm(Request, "oldparentid");
        }

        /// <summary>
        /// Runs once the entity has its database id. Types that hide the inventory number get the
        /// id as text instead (id 42 gives "42"), which needs a second SubmitChanges.
        /// </summary>
        protected override void AfterSubmit(AlraNixDataContext dc, Asset entity)
        {
            var isChanged = false;
            if (entity.AssetType != null && !entity.AssetType.DisplayInventoryNumber)
            {
                entity.InventoryNumber = entity.Id.ToString();
                isChanged = true;
            }
            if (isChanged)
                dc.SubmitChanges();

            // Compares the owner captured in BeforeEntityInitialized with the saved owner and
            // notifies only when the NotifyAssetOwnerChange setting reads TRUE.
            if (oldOwnerId != entity.OwnerId &&
                Common.Settings.GetFromDatabase("NotifyAssetOwnerChange").ToUpperInvariant() == "TRUE")
            {
                new AssetService().ProcessNotification(dc, entity, oldOwnerId);
            }
            base.AfterSubmit(dc, entity);
        }

        /// <summary>
        /// Owner id held by the asset before this request's changes; it stays null for new assets,
        /// so giving a new asset an owner also counts as a change.
        /// </summary>
        private int? oldOwnerId;

        /// <summary>
        /// Records the owner only for assets that already exist, that is with a positive id.
        /// </summary>
        protected override void BeforeEntityInitialized(AlraNixDataContext dc, Asset entity)
        {
            if (entity != null && entity.Id > 0)
            {
                oldOwnerId = entity.OwnerId;
            }

            base.BeforeEntityInitialized(dc, entity);
        }

        /// <summary>
        /// Shared setup for create, view and edit forms. An existing asset the user cannot view
        /// raises 403; one the user cannot edit is marked readonly.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, Asset entity)
        {
            var user = dc.Users.First(u => u.Id == Identity.Id);

            if (entity.Id > 0 && !entity.CanView(dc, user))
                throw new AlraNixWebException(403);

            if (!(entity.CanEdit(dc, user)))
                ViewData["readonly"] = true;

            RegisterStylesheet("autocomplete/autocomplete.css", "cluetip/cluetip.css");
            RegisterScript("jquery.autocomplete.js", "table.js", "jquery.cluetip.min.js", "assetlink/assetlink.js", "assetlink/list.js", "jquery.devbridgeAutocomplete.js");
            LayoutPath = "~/views/layouts/popup.haml";
            // A new asset takes its parent only from a positive integer parentid. A missing or
            // non-numeric typeid parses to 0, and the type lookup then finds whatever type has id
            // 0, normally none.
            if (entity.Id == 0)
            {
                int parentid;
                if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "parentid")) && 
                    int.TryParse(RequestHelper.QueryForm(Request, "parentid"), out parentid) 
                    && parentid > 0)
                        entity.ParentId = parentid;

                int tid;
                int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out tid);
                entity.AssetType = dc.AssetTypes.SingleOrDefault(t => t.Id == tid);
                entity.TypeId = tid;
            }
            else
            {
                // An existing asset shows its linked tasks, filtered to those the current identity
                // may see and sorted newest first.
                ViewData["tasks"] = TaskService.FilterTasksByUser(dc, dc.TaskAssets.Where(ta => ta.AssetId == entity.Id).Select(ta => ta.Task), Identity, 0, false, null, 100).OrderByDescending(t => t.Created).Select(t => new AssetTask
                {
                    Id = t.Id,
                    Name = t.Name,
                    PriorityName = t.Priority.Name,
                    PriorityId = t.PriorityId,
                    StatusImg = t.Status.Image16,
                    StatusName = t.Status.Name,
                    CreatorName = t.Creator.Name,
                    Created = t.Created,
                    PriorityImg = t.Priority.Image16
                }).ToList();
            }

            ViewData["assetTypes"] = dc.AssetTypes.Where(at => !at.IsArchive).OrderBy(at => at.SortOrder).ToList();
            ViewData["timezoneid"] = Identity.TimeZoneId;
            ViewData["isUniqueIdentifier"] = Common.Settings.GetFromDatabase("UniqueIdentificator").ToUpperInvariant() == "TRUE";
            ViewData["AssetLinkTypes"] = AssetLink.GetAssetLinkTypeEnumAsDictionary(Common.Settings.DBSettings);

            // A monitoring link is built only for non-archived assets with an external id whose
            // type matches a profile template; it points at that profile server's host inventory
            // page for the asset's external id.
            if (entity.ExternalId != null && entity.AssetType != null && !entity.IsArchive)
            {
                var azpt = dc.AssetZabbixProfileTemplates.FirstOrDefault(e => e.TemplateId == entity.AssetType.ExternalId);
                if (azpt != null)
                {
                    ViewData["ZabbixLink"] = azpt.AssetZabbixProfile.ServerWithProtocol + "/hostinventories.php?hostid=" + entity.ExternalId.ToString();
                }
            }

            // Type fields are grouped in their sort order for the form; an asset with no type gets
            // an empty group.
            ViewData["assetGroupFields"] = entity.AssetType != null ? entity.AssetType.AssetTypeFields.OrderBy(p => p.SortOrder).ToList().ToEntityFormAttributeGroup() : new EntityFormAttributeGroup();
        }

        /// <summary>
        /// Streams one stored file attached to an asset field; it returns 404 for an unknown asset
        /// or field and 403 when the user may not view the asset.
        /// </summary>
        public void ViewFile(string assetid, string fieldid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int fid;
                int.TryParse(fieldid, out fid);

                var asset = GetEntity(dc, assetid);
                if (asset == null)
                    throw new AlraNixWebException(404);

                var user = dc.Users.First(u => u.Id == Identity.Id);
                if (!asset.CanView(dc, user))
                    throw new AlraNixWebException(403);

                var file = asset.AssetFiles.SingleOrDefault(af => af.FieldId == fid);
                if (file == null)
                    throw new AlraNixWebException(404);

                Response.ContentType = "application/octet-stream";
                Response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = Uri.EscapeDataString(file.Name) }.ToString();
                byte[] data;
                // Stored data is first treated as LZMA-compressed; if extraction throws, the raw
                // bytes are sent as they are.
                try
                {
                    data = LZMA.Extractor.ExtractBytes(file.Data.ToArray());
                }
                catch
                {
                    data = file.Data.ToArray();
                }
                Response.Body.WriteAsync(data).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Exports either all visible assets or, when rootid names an asset, that asset and every
        /// asset whose Path starts with its Path.
        /// </summary>
        public void Excel()
        {
            int rootid;
            int.TryParse(RequestHelper.QueryForm(Request, "rootid"), out rootid);

            using (var dc = new AlraNixDataContext())
            {
                var root = dc.Assets.SingleOrDefault(a => a.Id == rootid);

                var qry = dc.Assets.Select(a => a);

                if (root != null)
                    qry = dc.Assets.Where(a => a.Path.StartsWith(root.Path));

                qry = qry.Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate);

                // excelformat=LIST gives one header and value block per asset, optionally limited
                // to the typeids given; any other value gives an indented tree ordered by Path.
                var islist = (RequestHelper.QueryForm(Request, "excelformat") ?? "").ToUpperInvariant() == "LIST";

                if (islist)
                {
                    var typeids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "typeids"));
                    if (typeids.Length > 0)
                        qry = qry.Where(a => typeids.Contains(a.TypeId));
                }

                qry = islist ? qry.OrderBy(a => a.AssetType.Name) : qry.OrderBy(a => a.Path);
                ExportAssets(qry, islist);
            }
        }

        /// <summary>
        /// Writes the assets to a single sheet of an .xls workbook and sends it through RenderExcel
        /// as export.xls.
        /// </summary>
        protected virtual void ExportAssets(IQueryable<Asset> assets, bool isList)
        {
            try
            {
                var timezoneid = Identity.TimeZoneId;

                var wb = new HSSFWorkbook();
                var styles = new ExcelCellStyles(ref wb);
                var sh = (HSSFSheet)wb.CreateSheet("Assets");

                var i = 0;
                // Each asset gets its own header row followed by a value row, since field columns
                // differ by type. The counter is advanced before the header, so with i starting at
                // 0 the first asset uses rows 1 and 2, the second uses rows 4 and 5, and rows 0
                // and 3 stay blank.
                if (isList)
                {
                    foreach (var asset in assets)
                    {
                        var assetType = asset.AssetType;

                        i++;
                        var headerrow = sh.CreateRow(i);
                        i++;
                        var c = 0;
                        var typehcell = headerrow.CreateCell(c);
                        // NPOI widths are in 1/256 of a character, so 8000 is roughly 31
                        // characters.
                        sh.SetColumnWidth(c, 8000);
                        c++;
                        typehcell.SetCellValue(AlraNix.ResourceHelper.GeneralResource("Asset.Type"));
                        typehcell.CellStyle = styles.Header;
                        var namehcell = headerrow.CreateCell(c);
                        sh.SetColumnWidth(c, 12000);
                        c++;
                        namehcell.SetCellValue(AlraNix.ResourceHelper.GeneralResource("Asset.Name"));
                        namehcell.CellStyle = styles.Header;

                        foreach (var field in assetType.AssetTypeFields)
                        {
                            var fieldhcell = headerrow.CreateCell(c);
                            sh.SetColumnWidth(c, 10000);
                            c++;
                            fieldhcell.SetCellValue(field.Name.Trim());
                            fieldhcell.CellStyle = styles.Header;
                        }

                        var row = sh.CreateRow(i);
                        i++;
                        c = 0;
                        var typecell = row.CreateCell(c);
                        c++;
                        typecell.SetCellValue(asset.AssetType.Name.Trim());
                        typecell.CellStyle = styles.Default;
                        var namecell = row.CreateCell(c);
                        c++;
                        // Removes the span tags that can wrap part of an asset name, so the cell
                        // holds plain text.
                        namecell.SetCellValue(asset.Name.Trim().Replace("<span class=\"normal\">", "").Replace("</span>", ""));
                        namecell.CellStyle = styles.Default;

                        var data = assetType.AssetTypeFields;
                        var af = asset.AssetFiles;

                        foreach (var field in data)
                        {
                            var fieldcell = row.CreateCell(c);
                            c++;
                            // Each field value is formatted through GetAttribute in its EXCEL
                            // mode, using the user's time zone and the asset's files.
                            fieldcell.SetCellValue(asset.GetAttribute(asset.Id, field, "EXCEL", timezoneid, asset.Data, af).Trim());
                            fieldcell.CellStyle = styles.Default;
                        }
                    }
                }
                else
                {
                    foreach (var asset in assets)
                    {
                        var row = sh.CreateRow(i);
                        i++;

                        var cell = row.CreateCell(0);
                        cell.CellStyle = styles.Default;
                        string tabs = "";
                        // Indentation follows the number of '|' characters in Path minus one; a
                        // path with three of them gets two five-space indents.
                        for (int t = 0; t < asset.Path.Count(c => c == '|') - 1; ++t)
                            tabs += "     ";
                        tabs += asset.Name.Trim().Replace("<span class=\"normal\">", "").Replace("</span>", "");
                        cell.SetCellValue(tabs);
                    }
                    sh.SetColumnWidth(0, 50000);
                }
                sh.ForceFormulaRecalculation = true;
                var stream = new MemoryStream();
                wb.Write(stream);
                RenderExcel(stream, "export");
                stream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the stream as an .xls attachment in 4096-byte chunks, starting from position 0 so
        /// a freshly written stream is sent in full; the using block disposes the stream once the
        /// last read returns 0.
        /// </summary>
        public void RenderExcel(MemoryStream ms, string filename)
        {
            if (string.IsNullOrEmpty(filename))
                filename = "tempfile";
            Response.ContentType = "application/vnd.ms-excel";
            Response.Headers.Add("Content-Disposition", string.Format("attachment;filename={0}.xls", filename));
            var oStream = Response.Body;
            using (ms)
            {
                ms.Position = 0;
                byte[] buffer = new byte[4096];
                while (true)
                {
                    int read = ms.Read(buffer, 0, 4096);
                    if (read == 0) return;
                    oStream.WriteAsync(buffer, 0, read).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Owner autocomplete that writes "name|id" lines for non-archived users; an empty query
        /// writes nothing.
        /// </summary>
        public void FindOwners()
        {
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;

            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));
            using (var dc = new AlraNixDataContext())
            {
                var sb = new StringBuilder();
                var users = dc.Users.Where(u => !u.IsArchive && EF.Functions.ILike(u.Name, search)).AsQueryable();
                var user = dc.Users.Single(u => u.Id == Identity.Id);

                var path = user.Company.Path;

                // Without viewusers the list shrinks to the current user alone; without
                // showusersall it keeps only users whose company path starts with the current
                // user's company path.
                if (!Principal.IsInRole("viewusers"))
                    users = users.Where(u => u.Id == user.Id).AsQueryable();

                if (!Principal.IsInRole("showusersall"))
                    users = users.Where(it => it.Company.Path.StartsWith(path)).AsQueryable();

                foreach (var u in users)
                {
                    sb.AppendLine(
                        string.Format("{0}|{1}", u.Name, u.Id));
                }

                Response.WriteAsync(sb.ToString()).Wait();
            }
        }

        /// <summary>
        /// Returns the hosts linked to an asset type's external template as JSON sorted by host
        /// name; it writes nothing when typeid is missing or 0, the type or a profile is missing,
        /// the type has no external id, or no hosts are found.
        /// </summary>
        public void GetZabbixHosts()
        {
            int typeid;
            int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out typeid);

            if (typeid == 0)
                return;

            using (var dc = new AlraNixDataContext())
            {
                var type = dc.AssetTypes.FirstOrDefault(t => t.Id == typeid);

                if (type == null)
                    return;

                // Only the first monitoring profile in the table is used.
                var profile = dc.AssetZabbixProfiles.FirstOrDefault();

                if (profile == null)
                    return;

                if (type.ExternalId != null)
                {
                    var hosts = ZabbixModelHelper.GetTemplateById(profile, type.ExternalId.Value).GetHosts(profile).ToArray();

                    if (!hosts.Any())
                        return;

                    var jsonObj = hosts.OrderBy(h => h.host).Select(h => new JsonZabbixHosts
                                        {
                                            Id = Convert.ToInt32(h.hostid),
                                            Name = h.host
                                        }).ToList();

                    RenderJson(jsonObj);
                }
            }
        }

        /// <summary>
        /// Partial view that refreshes an asset's task list; a non-numeric asset id renders
        /// nothing.
        /// </summary>
        public void LoadTasks(string assetId)
        {
            int id;
            if (!int.TryParse(assetId, out id))
                return;

            using (var dc = new AlraNixDataContext())
            {
                LayoutPath = "none";
                TemplatePath = "~/views/asset/_tasklist.haml";
                var globaltimezone = Common.Settings.DBSettings["TimeZone"];
                // Falls back to the global TimeZone setting when the user has no time zone of
                // their own.
                var timezoneid = Identity.TimeZoneId != null ? Identity.TimeZoneId : globaltimezone;
                ViewData["timezoneid"] = timezoneid;
                ViewData["tasks"] = TaskService.FilterTasksByUser(dc, dc.TaskAssets.Where(ta => ta.AssetId == id).Select(ta => ta.Task), Identity, 0, false, null, 100).OrderByDescending(t => t.Created).Select(t => new AssetTask
                {
                    Id = t.Id,
                    Name = t.Name,
                    PriorityName = t.Priority.Name,
                    PriorityId = t.PriorityId,
                    StatusImg = t.Status.Image16,
                    StatusName = t.Status.Name,
                    CreatorName = t.Creator.Name,
                    Created = t.Created,
                    PriorityImg = t.Priority.Image16
                }).ToList();

                RenderView();
            }
        }

        /// <summary>
        /// Parent picker source that excludes the asset being edited, so it cannot be offered as
        /// its own parent.
        /// </summary>
        public void FindParents(string assetId)
        {
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;

            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            using (var dc = new AlraNixDataContext())
            {
                int id;
                IQueryable<Asset> qry = dc.Assets.AsQueryable();

                if (int.TryParse(assetId, out id) && id > 0)
                    qry = qry.Where(a => a.Id != id);

                var sb = new StringBuilder();
                // Also matches on Breadcrumbs, so an asset can be found by the names of its
                // ancestors.
                qry = qry.Where(a => !a.IsArchive &&
                    (EF.Functions.ILike(a.Name, search)
                    || EF.Functions.ILike(a.Breadcrumbs, search)
                    || EF.Functions.ILike(a.InventoryNumber, search)))
                  .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate);

                foreach (var asset in qry)
                {
                    sb.AppendLine(
                        string.Format("{0} ({2})|{1}", asset.Name, asset.Id, asset.InventoryNumber));
                }
                Response.WriteAsync(sb.ToString()).Wait();
            }
        }
    }
}
