/*
 * Serves the knowledge-base documents of a folder tree over HTTP: listing a folder, viewing,
 * creating and editing a document, full-text and tag search, file attachments and tag lookup. The
 * base table controller drives the entity lifecycle and calls back into EntityLoaded,
 * BeforeEntityInitialized, BeforeSubmit, CustomFilter, Order and ConvertQueryToResult. Most
 * actions open their own data context, check the folder's or document's per-user permissions, and
 * pass results to the HAML views through ViewData. Two instance fields carry state between
 * callbacks of one request: Rating from BeforeEntityInitialized to BeforeSubmit, and ParentId from
 * PrepareFolderData to CustomFilter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Linq.Dynamic.Core;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common.Filter;
using AlraNix.Security;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using System.Linq.Expressions;
using System.Text;
using System.Collections;
using AlraNix.Common.Exceptions;
using System.Net;
using AlraNix.Common.Enums;
using AlraNix.Domain.ViewModels;
using AlraNix.Specifications;
using Ganss.Xss;
using Microsoft.AspNetCore.Http;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
	[Security, AllowedTariff("SaaS", "SaaSPlus", "Professional")]
    public class KBDocumentController : TableController<AlraNixDataContext, KBDocument>
	{
        /// <summary>
        /// Holds the rating copied in BeforeEntityInitialized so BeforeSubmit can write it back. If
        /// BeforeEntityInitialized did not run earlier on this same instance, the value is the
        /// default 0 and that is what gets saved.
        /// </summary>
        private int Rating;
        /// <summary>
        /// Folder whose documents CustomFilter returns. PrepareFolderData sets it, so List must
        /// call PrepareFolderData before base.List for the filter to see the requested folder.
        /// </summary>
        protected int ParentId { get; set; }

        public KBDocumentController()
        {
            // With ParentId left at 0, CustomFilter matches only documents whose ParentId is 0.
            ParentId = 0;
            RegisterStylesheet("kbdocument/kb.css");
        }

        protected override void EntityLoaded(AlraNixDataContext dc, KBDocument entity)
        {
            // Every loaded document form renders in the popup layout on a white background.
            LayoutPath = "~/views/layouts/popup.haml";
            ViewData["whitebg"] = true;
            // Only a new document (Id 0) takes its folder from the request; an existing document
            // keeps its stored ParentId. A non-numeric value makes Convert.ToInt32 throw.
            if (entity.Id == 0 && !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "parentid")))
            {
                entity.ParentId = Convert.ToInt32(RequestHelper.QueryForm(Request, "parentid"));
            }

            // Prefill from a task is also limited to new documents. A taskid that fails to parse
            // leaves 0 in taskid, and the lookup then finds no task, so nothing is copied.
            if (entity.Id == 0 && !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "taskid")))
            {
                int taskid;
                int.TryParse(RequestHelper.QueryForm(Request, "taskid"), out taskid);
                var task = dc.Tasks.SingleOrDefault(t => t.Id == taskid);
                // Task fields are copied only when the current identity may view the task;
                // otherwise the form stays empty and no "task" entry is set.
                if (task != null && task.CanView(dc, Identity))
                {
                    ViewData["task"] = task;
                    entity.Name = task.Name;
                    entity.Description = task.Description;

                    // Non-empty comments from the task's lifetime entries are appended to the
                    // description in the order TaskLifetimes yields them, each separated by "<br
                    // />". For example, the description "D" with comments "a" and "b" becomes
                    // "D<br />a<br />b".
                    var comments = task.TaskLifetimes.Where(tl => !String.IsNullOrEmpty(tl.Comments))
                        .Select(tl => tl.Comments).ToList();

                    if (comments.Any())
                    {
                        entity.Description = entity.Description + "<br />";
                        entity.Description += String.Join("<br />", comments);
                    }
                }
            }


            entity.Description = entity.Description;

            // The search box text and the two folder ids are carried back into ViewData, so the
            // form can return to the search state it was opened from. Missing or unparsable ids
            // become 0.
            var searchstring = "";
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "searchstring")))
            {
                searchstring = RequestHelper.QueryForm(Request, "searchstring").Trim();
            }
            ViewData["searchstring"] = searchstring;

            var selectedFolderId = 0;
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "selectedfolderid")))
            {
                int.TryParse(RequestHelper.QueryForm(Request, "selectedfolderid"), out selectedFolderId);
            }
            ViewData["selectedfolderid"] = selectedFolderId;

            var searchselectedfolderid = 0;
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "searchselectedfolderid")))
            {
                int.TryParse(RequestHelper.QueryForm(Request, "searchselectedfolderid"), out searchselectedfolderid);
            }
            ViewData["searchselectedfolderid"] = searchselectedfolderid;

            // Permissions come from the document's parent folder and may be null when there is no
            // parent folder or it is not found. The view receives that null as it is.
            var userPermissions = GetUserPermissions(dc, entity);
            ViewData["userpermissions"] = userPermissions;
            // A new document always counts as created by the current user, because no creator has
            // been assigned yet.
            ViewData["iscreator"] = entity.Id == 0 || (entity.CreatorId == this.Identity.Id);
            ViewData["timezoneid"] = this.Identity.TimeZoneId;
            // New documents start as published when the user may publish in the target folder.
            // Without permissions, or without CanPublicate, IsPublished keeps its default.
            if (entity.Id == 0 && userPermissions != null && userPermissions.CanPublicate)
                entity.IsPublished = true;
        }

        /// <summary>
        /// Prepares the entity just before it is saved. The steps run in this order: restore the
        /// rating, attach uploaded and task files, fix the dates and the creator/editor, sanitize
        /// the HTML description, then sync the tags.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, KBDocument entity)
        {
            // Writes back the rating captured in BeforeEntityInitialized, so the rating the
            // document had before this request is what gets saved.
            entity.Rating = Rating;
            UploadFiles(dc, entity);
            TaskFilesIntoKBDocumentFiles(dc, entity);
            // A CreateDate that was never set falls back to ChangeDate. For a new document the
            // next block overwrites it with the current local time anyway.
            if (entity.CreateDate == DateTime.MinValue)
                entity.CreateDate = entity.ChangeDate;
            if (entity.Id == 0)
            {
                entity.CreatorId = Identity.Id;
                entity.CreateDate = DateTime.Now;
            }
            entity.EditorId = this.Identity.Id;
            // The sanitizer keeps its default allow-list and additionally permits data:, ftp: and
            // mailto: URLs. This lets inline images and those links survive.
            HtmlSanitizer sanitizer = new HtmlSanitizer();
            sanitizer.AllowedSchemes.Add("data");
            sanitizer.AllowedSchemes.Add("ftp");
            sanitizer.AllowedSchemes.Add("mailto");
            sanitizer.RemovingAttribute += (s, e) => {
                // Cancels the removal of name or id attributes on <a> tags when the value starts
                // with "_". Such anchors keep attributes the sanitizer would otherwise drop.
                if ((e.Attribute.Name == "name" || e.Attribute.Name == "id") && e.Tag.TagName.Equals("a", StringComparison.OrdinalIgnoreCase) && e.Attribute.Value != null && e.Attribute.Value.StartsWith("_"))
                {
                    e.Cancel = true;
                }

                // Keeps a data:image attribute that was rejected only because of its value, once
                // that value is at least 64*1024-16 = 65520 characters long. Shorter rejected
                // data:image values are still removed.
                if (e.Reason == RemoveReason.NotAllowedValue && e.Attribute.Value.Length >= 64 * 1024 - 16 && e.Attribute.Value.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                }
            };

            // The raw posted Description is preferred over the bound entity value. Only when the
            // post has no usable text is the entity's description converted with ReproduceTags,
            // using every HtmlSymbol flag except Amp.
            string description = RequestHelper.QueryForm(Request, "Description");

            if (string.IsNullOrWhiteSpace(description))
            {
                description = entity.Description.ReproduceTags(EnumCommonHelper.AllHtmlSymbol & ~HtmlSymbol.Amp);
            }

            // Both sources pass through the sanitizer, so the stored description is always the
            // sanitized result.
            description = sanitizer.Sanitize(description);
            entity.Description = description;
            // Tags are synced last, after the entity's file collections have been updated.
            UpdateTags(dc, entity);
        }

        /// <summary>
        /// The parameterless list has no folder id, so List("") answers 404.
        /// </summary>
        public override void List()
        {
            List("");
        }

        /// <summary>
        /// Lists the documents of one folder. An id that is non-numeric or below 1 gives 404, and
        /// so does a folder that is not found. Users without the "editkb" role also need CanView on
        /// the folder, or they get 403.
        /// </summary>
        public void List(string folderid)
        {
            int entityId;
            if (!Int32.TryParse(folderid, out entityId) || entityId < 1)
                throw new AlraNixWebException((int)HttpStatusCode.NotFound);

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                var folder = dc.KBFolders.SingleOrDefault(f => f.Id == entityId);
                if (folder == null)
                    throw new AlraNixWebException((int)HttpStatusCode.NotFound);

                if (!this.Principal.IsInRole("editkb"))
                {
                    var myPermissions = folder.GetUserPermissions(dc, this.Identity.Id);
                    if (myPermissions == null || !myPermissions.CanView)
                        throw new AlraNixWebException((int)HttpStatusCode.Forbidden);
                }

                // Permissions are read again for every user, including "editkb" users who skipped
                // the check above. The view therefore always receives the folder's permission
                // object, which may be null.
                var permission = folder.GetUserPermissions(dc, this.Identity.Id);
                bool userAdmin = folder.IsUserAdminInTree(dc, this.Identity.Id);
                // The permission-editing panel appears for "editkb" users and for users who are
                // admin anywhere in the folder's tree.
                if ((this.Principal.IsInRole("editkb") || userAdmin) && folder.Id > 0)
                {
                    ViewData["caneditpermissions"] = true;
                    PrepareFolderPermissionsData(folder.Id);
                }

                ViewData["entity"] = folder;
                ViewData["userpermissions"] = permission;
                ViewData["useradmin"] = userAdmin;

                // Must run before base.List, because it sets ParentId, which CustomFilter reads
                // during the base listing.
                PrepareFolderData(dc, folderid);
            }
            
            TemplatePath = RequestHelper.AllKeys(Request).Contains("tb_page")
                            ? "~/views/kbdocument/list.haml"
                            : "~/views/kbdocument/list.haml";
            ViewData["timezoneid"] = this.Identity.TimeZoneId;
            ViewData["whitebg"] = true;
            base.List();
        }

        public override void RegisterTableScripts()
        {
                        
        }

        public override void RegisterFormScripts()
        {
            base.RegisterFormScripts();
            RegisterScript("markitup/jquery.markitup.pack.js", "markitup/sets/html/set.js");
            RegisterStylesheet("kbdocument/kb.css", "../js/markitup/skins/simple/style.css", "../js/markitup/sets/html/style.css");
        }


       

        /// <summary>
        /// Renders the current view after a save, where the base would otherwise redirect.
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            RenderView();
        }

        /// <summary>
        /// Registers the fcbkcomplete autocomplete plugin and its stylesheet before the base builds
        /// the create form. Save does the same for the form it may render again.
        /// </summary>
        public override void Create()
        {
            RegisterScript("fcbkcomplete/jquery.fcbkcomplete.js");
            RegisterStylesheet("../js/fcbkcomplete/style.css");
            base.Create();
        }

        /// <summary>
        /// Checks view rights before the base renders. A missing document and a forbidden document
        /// both give 404, so the response does not reveal which case applies. An id that fails to
        /// parse or is not positive skips this check and goes straight to base.View.
        /// </summary>
        public override void View(string entityid)
        {
            int entityId = 0;
            if (Int32.TryParse(entityid, out entityId) && entityId > 0)
            {
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    var doc = dc.KBDocuments.SingleOrDefault(d => d.Id == entityId);
                    if (doc == null || !doc.CanUserView(dc, this.Identity.Id))
                        throw new AlraNixWebException((int)HttpStatusCode.NotFound);

                    // Tells the view whether to offer editing, using the document's own edit rule.
                    ViewData["canedit"] = doc.CanUserEdit(dc, this.Identity.Id);
                }
            }

            TemplatePath = "~/views/kbdocument/view.haml";
            RegisterStylesheet("kbtag/kbtag.css");
            base.View(entityid);
        }

        /// <summary>
        /// Edit renders through base.View after requiring edit rights; a missing or non-editable
        /// document gives 404. An invalid or non-positive id returns without rendering anything.
        /// </summary>
        public void Edit(string entityid)
        {
            int entityId = 0;
            if (Int32.TryParse(entityid, out entityId) && entityId > 0)
            {
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    var doc = dc.KBDocuments.FirstOrDefault(d => d.Id == entityId);
                    if (doc == null || !doc.CanUserEdit(dc, this.Identity.Id))
                        throw new AlraNixWebException((int)HttpStatusCode.NotFound);
                }
            }
            else
                return;
            base.View(entityid);
        }

        public override void Save()
        {
            RegisterScript("fcbkcomplete/jquery.fcbkcomplete.js");
            RegisterStylesheet("../js/fcbkcomplete/style.css");
            base.Save();
        }

        /// <summary>
        /// Captures the rating as loaded, before the base initializes the entity, for BeforeSubmit
        /// to restore.
        /// </summary>
        protected override void BeforeEntityInitialized(AlraNixDataContext dc, KBDocument entity)
        {
            Rating = entity.Rating;
            base.BeforeEntityInitialized(dc, entity);
        }

        public override void Delete()
        {
            base.Delete();
        }

        /// <summary>
        /// Builds the breadcrumb title, sets ParentId and loads the top-level folders. An empty or
        /// unparsable id counts as 0, which gives just the root label.
        /// </summary>
        private void PrepareFolderData(AlraNixDataContext dc, string folderid)
        {
            int fid = 0;
            if (!String.IsNullOrEmpty(folderid))
            {
                int.TryParse(folderid, out fid);
            }
            if (fid > 0)
            {
                // Single throws if the folder is not found. List has already confirmed the folder
                // exists before calling this.
                var folder = dc.KBFolders.Single(f => f.Id == fid);
                var paths = new List<string>();
                // Walks up the Parent chain, collecting names from the folder up to the top. The
                // root label is added and the list is reversed. For folder C inside B inside A,
                // the list [C, B, A, root] becomes "root → A → B → C".
                while (folder != null)
                {
                    paths.Add(folder.Name);
                    folder = folder.Parent;
                }
                paths.Add(ResourceHelper.GeneralResource("Kb.KnowledgeBase"));
                paths.Reverse();

                ViewData["foldertitle"] = string.Join(" &rarr; ", paths.ToArray());
            }
            else
            {
                ViewData["foldertitle"] = ResourceHelper.GeneralResource("Kb.KnowledgeBase");
            }
            ParentId = fid;
            ViewData["folderid"] = fid;
            // Only folders without a parent are listed here, ordered by SortOrder.
            ViewData["folders"] = dc.KBFolders
                .OrderBy(f => f.SortOrder)
                .Where(f => f.ParentId == null)
                .ToList();
        }

        /// <summary>
        /// Returns the current user's permissions on the document's parent folder. The result is
        /// null when ParentId is not positive or the folder is not found, so callers must check for
        /// null.
        /// </summary>
        protected KBPermission GetUserPermissions(AlraNixDataContext dc, KBDocument entity)
        {
            KBPermission permission = null;
            if (entity.ParentId > 0)
            {
                var folder = dc.KBFolders.SingleOrDefault(f => f.Id == entity.ParentId);
                if (folder != null)
                {
                    permission = folder.GetUserPermissions(dc, this.Identity.Id);
                }
                
            }
            return permission;
        }

       
        /// <summary>
        /// Filters the documents in memory by CanUserView and builds result rows. Names come from
        /// the Creator and Editor navigation properties, with an empty string when there is none.
        /// </summary>
        private List<KBDocumentResult> FilterByRole(AlraNixDataContext dc, List<KBDocument> query)
        {
            return
              (from q in query
               where q.CanUserView(dc, this.Identity.Id)
               select new KBDocumentResult
               {
                   KBDocument = q,
                   CreatorName = q.Creator != null ? q.Creator.Name : "",
                   CanBeEdited = q.CanUserEdit(dc, this.Identity.Id),
                   EditorName = q.Editor != null ? q.Editor.Name : "",
                   ActionInfo = GetActionInfoString(q),
                   KBTags = q.KBDocumentTags.Select(dt => dt.KBTag).ToList()
               }).ToList();
        }

        /// <summary>
        /// Returns the user's permission on the folder as JSON. A folderid that is not numeric gets
        /// a failed AJAX result. When the permission is null, no response body is written.
        /// </summary>
        public void GetFolderPermissions()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                int folderid;
                if (!int.TryParse(RequestHelper.QueryForm(Request, "folderid"), out folderid))
                {
                    RenderJson(new Common.ActionResult.AJAXResult(false));
                    return;
                }
                var folder = dc.KBFolders.First(f => f.Id == folderid);
                var permission = folder.GetUserPermissions(dc, this.Identity.Id);
                if (permission != null)
                {
                    var result = new KBPermissionViewModel
                    {
                        Alias = permission.Alias,
                        CanCreate = permission.CanCreate,
                        CanEdit = permission.CanEdit,
                        CanEditRights = permission.CanEditRights,
                        CanPublicate = permission.CanPublicate,
                        CanView = permission.CanView,
                        DescriptionEN = permission.DescriptionEN,
                        DescriptionRU = permission.DescriptionRU,
                        Id = permission.Id,
                        IsAdmin = permission.IsAdmin,
                        NameEN = permission.NameEN,
                        NameRU = permission.NameRU
                    };
                    RenderJson(result);
                }
            }
        }

        /// <summary>
        /// Builds the created/edited/published lines shown for a document. Names come first from
        /// the optional users list by id and fall back to the navigation property. Dates are
        /// converted to the user's time zone.
        /// </summary>
        private string GetActionInfoString(KBDocument doc, List<IdName> users = null)
        {
            StringBuilder sb = new StringBuilder();
            if (doc.Creator != null)
            {
                sb.Append(String.Format("{0}: {1} {2} ", ResourceHelper.GeneralResource("Kb.Created"), (users?.FirstOrDefault(s => s.Id == doc.CreatorId))?.Name ?? doc.Creator.Name, doc.CreateDate.ConvertToTimeZone(Identity.TimeZoneId).ToDateString()));
            }

            // The edited line, and the published line under it, appear only when an Editor exists,
            // each on a new line. The published line's name slot is filled with an empty string.
            // The result looks like "Created: Ann 01.02 \nEdited: Bob 03.04 \nPublished:  05.06 ".
            if (doc.Editor != null)
            {
                sb.AppendLine();
                sb.Append(String.Format("{0}: {1} {2} ", ResourceHelper.GeneralResource("Kb.Edited"), (users?.FirstOrDefault(s => s.Id == doc.EditorId))?.Name ?? doc.Editor.Name, doc.ChangeDate.ConvertToTimeZone(Identity.TimeZoneId).ToDateString()));
                if (doc.IsPublished)
                {
                    sb.AppendLine();
                    sb.Append(String.Format("{0}: {1} {2} ", ResourceHelper.GeneralResource("Kb.Published"), "", doc.PublishDate.ConvertToTimeZone(Identity.TimeZoneId).ToDateString()));

                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the filter from scratch on every call. The conditions cover published state,
        /// creator, editor and three dates, and the date conditions interpret input in the user's
        /// time zone.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            Filter = new Filter<KBDocument>();

            TimeZoneInfo tz = this.Identity.GetTimeZoneInfo();
            Filter.Conditions.Add(new BoolFilterCondition<KBDocument>("IsPublished", ResourceHelper.GeneralResource("KB.IsPublished")));
            Filter.Conditions.Add(new UserSelectFilterCondition<KBDocument, User>("CreatorId", ResourceHelper.GeneralResource("KB.Creator"), dc.Users.OrderBy(u => u.Name), this.Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=" + 0));
            Filter.Conditions.Add(new UserSelectFilterCondition<KBDocument, User>("EditorId", ResourceHelper.GeneralResource("KB.Editor"), dc.Users.OrderBy(u => u.Name), this.Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=" + 0));
            Filter.Conditions.Add(new DateFilterCondition<KBDocument>("CreateDate", ResourceHelper.GeneralResource("KB.CreateDate"), tz, false));
            Filter.Conditions.Add(new DateFilterCondition<KBDocument>("ChangeDate", ResourceHelper.GeneralResource("KB.ChangeDate"), tz, false));
            Filter.Conditions.Add(new DateFilterCondition<KBDocument>("PublishDate", ResourceHelper.GeneralResource("KB.PublishDate"), tz, true));
        }

        /// <summary>
        /// Builds display rows for the page and stores them in ViewData["entities"]. It returns the
        /// query unchanged, so the base continues with the raw documents.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<KBDocument> query)
        {
            var result = new List<KBDocumentResult>();

            // Collects the distinct creator and editor ids in one list. One Users query then
            // supplies every name, instead of one lookup per document.
            var usersIds = query.Select(s => s.CreatorId).Distinct().ToList();
            usersIds = usersIds.Union(query.Select(s => s.EditorId).Distinct().ToList()).Distinct().ToList();

            var users = dc.Users.Where(s => usersIds.Contains(s.Id)).Select(s => new IdName { Id = s.Id, Name = s.Name }).ToList();
            var permissionDic = new Dictionary<int, KBPermission>();
            foreach (var q in query)
            {
                var entity = new KBDocumentResult
                {
                    KBDocument = q,
                    CreatorName = users.Where(s => s.Id == q.CreatorId).Select(s => s.Name).FirstOrDefault() ?? "",
                    EditorName = users.Where(s => s.Id == q.EditorId).Select(s => s.Name).FirstOrDefault() ?? "",
                    ActionInfo = GetActionInfoString(q, users),
                    KBTags = q.KBDocumentTags.Select(dt => dt.KBTag).ToList()
                };
                // Caches permissions per parent folder, so GetUserPermissions runs once for each
                // folder rather than once for each document.
                if (!permissionDic.ContainsKey(q.ParentId))
                    permissionDic[q.ParentId] = q.Parent.GetUserPermissions(dc, this.Identity.Id);
                var per = permissionDic[q.ParentId];
                // A document is editable by folder admins. Its creator can also edit it with
                // CanEdit, or with CanCreate while the document is still unpublished.
                entity.CanBeEdited = per.IsAdmin || (q.CreatorId == Identity.Id && (per.CanEdit || (!q.IsPublished && per.CanCreate)));

                result.Add(entity);
            }
            ViewData["entities"] = result;
            return query;
        }

        /// <summary>
        /// Lists the most recently changed documents first.
        /// </summary>
        protected override IQueryable<KBDocument> Order(AlraNixDataContext dc, IQueryable<KBDocument> query)
        {
            return query.OrderByDescending(q => q.ChangeDate);
        }
        /// <summary>
        /// Restricts the list to the folder in ParentId. The rows are materialized with ToList and
        /// then checked one by one with CanUserView in memory.
        /// </summary>
        protected override IQueryable<KBDocument> CustomFilter(AlraNixDataContext dc, IQueryable<KBDocument> query)
        {
            return query.Where(q => q.ParentId == ParentId).ToList().Where(q => q.CanUserView(dc, Identity.Id)).AsQueryable();
        }

        /// <summary>
        /// Runs a search over documents and renders the results in pages of 50. The text goes to
        /// the document-text and tag search queries; without text, the whole folder subtree or all
        /// documents are listed. Tag ids in "tid", the filter and per-user view rights narrow the
        /// result.
        /// </summary>
        public void Search()
        {
            const int pageSize = 50;
            var searchstring = RequestHelper.QueryForm(Request, "searchstring") != null
                                   ? RequestHelper.QueryForm(Request, "searchstring").Trim()
                                   : "";
            int selectedFolderId = 0;
            int[] tid = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "tid"));
            // The folder scope applies only when "searchwhere" is "folder". If both folder ids are
            // posted, "searchselectedfolderid" wins because it is parsed second.
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "selectedfolderid")) &&
                !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "searchwhere")) &&
                RequestHelper.QueryForm(Request, "searchwhere") == "folder")
            {
                int.TryParse(RequestHelper.QueryForm(Request, "selectedfolderid"), out selectedFolderId);
            }

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "searchselectedfolderid")) &&
                !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "searchwhere")) &&
                RequestHelper.QueryForm(Request, "searchwhere") == "folder")
            {
                int.TryParse(RequestHelper.QueryForm(Request, "searchselectedfolderid"), out selectedFolderId);
            }

            int pages = 1;
            int page;
            // A missing or non-numeric page becomes 1. Out-of-range pages are reset after the
            // count is known.
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "page")) ||
                !Int32.TryParse(RequestHelper.QueryForm(Request, "page"), out page))
            {
                page = 1;
            }

            using (var dc = new AlraNixDataContext())
            {
                IQueryable<KBDocument> query;
                if (String.IsNullOrEmpty(searchstring))
                {
                    // Collects subfolders by their Path field. For id 5 this matches paths such as
                    // "5|12|" or "3|5|9|", but not "15|" or "|15|", because the id must be a whole
                    // pipe-delimited element.
                    int[] childFolders = selectedFolderId > 0
                        ? dc.KBFolders.Where(df => df.Path.Contains("|" + selectedFolderId + "|") || df.Path.StartsWith(selectedFolderId + "|")).Select(di => di.Id).ToArray()
                        : null;
                    query = childFolders != null
                        ? dc.KBDocuments.Where(d => selectedFolderId == 0 || d.ParentId == selectedFolderId || childFolders.Contains(d.ParentId))
                        : dc.KBDocuments.Where(d => selectedFolderId == 0 || d.ParentId == selectedFolderId);
                }
                else
                {
                    // Text search combines document-text matches and tag matches. Distinct removes
                    // documents found by both.
                    query =
                        KBDocument.GetDocumentTextSearchQuery(dc, searchstring,
                                                              selectedFolderId, this.Identity.Id)
                            .Concat(KBDocument.GetTagSearchQuery(dc, searchstring, selectedFolderId)).Distinct();
                }


                if (tid.Length > 0)
                {
                    // Starts from an always-true specification and ANDs one condition per tag id.
                    // A document must therefore carry every requested tag to match.
                    ISpecification<KBDocument> spc = new Specification<KBDocument>(p => true);
                    foreach (int kbId in tid)
                    {
                        spc = spc.And(new Specification<KBDocument>(p => p.KBDocumentTags.Any(t => t.TagId == kbId)));
                    }
                    query = query.Where(spc.Predicate).OrderByDescending(s => s.KBDocumentTags.Count(d => tid.Contains(d.TagId)));
                    ViewData["searchTagsIds"] = tid;
                }


                CreateFilterConditions(dc, true);
                InitState();
                InitFilter();
                // The base filter state is built and applied here, as in a list request. The
                // filtered rows are then ordered by Rating descending.
                query = FilterRows(dc, query).OrderByDescending(q => q.Rating);
                // AllCount is taken before the per-user view check, so it can be larger than
                // Count, which only counts documents the user may see.
                ViewData["AllCount"] = query.Count();
                // Materializes every matching row to apply CanUserView in memory. Paging then
                // happens on the in-memory list.
                query = query.ToList().Where(q => q.CanUserView(dc, Identity.Id)).AsQueryable();
                var count = query.Count();
                // Pages are rounded up. For example, 120 visible documents give ceil(120/50) = 3
                // pages, while 50 or fewer stay at 1. A page beyond that, or zero or negative,
                // falls back to 1.
                if (count > pageSize)
                    pages = (int)Math.Ceiling(count / (double)pageSize);
                if (page > pages || page <= 0)
                {
                    page = 1;
                }

                var entites =
                    (from q in query.Skip((page - 1) * pageSize).Take(pageSize)
                     select
                         new KBDocumentResult
                         {
                             KBDocument = q,
                             CreatorName = q.Creator != null ? q.Creator.Name : "",
                             CanBeEdited = q.CanUserEdit(dc, this.Identity.Id),
                             EditorName = q.Editor != null ? q.Editor.Name : "",
                             ActionInfo = GetActionInfoString(q, null),
                             KBTags = q.KBDocumentTags.Select(dt => dt.KBTag).ToList()
                         }).ToList();

                ViewData["Count"] = count;
                ViewData["Page"] = page;
                ViewData["PageCount"] = pages;
                ViewData["PageSize"] = pageSize;
                ViewData["entities"] = entites;
                ViewData["CountOnPage"] = entites.Count();
            }
            ViewData["search"] = true;
            ViewData["searchstring"] = searchstring;
            // Both folder ids are set to the same effective scope, so the next search keeps it
            // whichever field the view posts.
            ViewData["selectedfolderid"] = selectedFolderId;
            ViewData["searchselectedfolderid"] = selectedFolderId;
            ViewData["whitebg"] = true;
            ViewData["timezoneid"] = this.Identity.TimeZoneId;
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/kbdocument/searchresults.haml";
            RegisterStylesheet("kb/kb.css", "kbtag/kbtag.css");
            RegisterTableScripts();
            RegisterScript("kb/kb.js");

            RenderView();
        }

        /// <summary>
        /// Increments the stored rating by one and saves. A missing document makes First throw.
        /// </summary>
        public void IncrimentDocumentRating(string id)
        {
            using (var dc = new AlraNixDataContext())
            {
                dc.KBDocuments.First(e => e.Id == Convert.ToInt32(id)).Rating++;
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Returns a task's name, description and comments as JSON to fill the document form. A
        /// non-numeric id parses to 0, which passes the check below; only negative numbers take the
        /// error branch.
        /// </summary>
        public void ImportTask(string taskid)
        {
            int id;
            int.TryParse(taskid, out id);
            if (id > -1)
            {
                using (var dc = new AlraNixDataContext())
                {
                    Task task = dc.Tasks.FirstOrDefault(t => t.Id == id);
                    if (task != null && task.CanView(dc, Identity))
                    {
                        StringBuilder comments = new StringBuilder();
                        // Comments are taken in date order, each followed by "<br />".
                        foreach (TaskLifetime lifetime in task.TaskLifetimes.OrderBy(t => t.Date))
                        {
                            if (!String.IsNullOrEmpty(lifetime.Comments))
                            {
                                comments.Append(lifetime.Comments);
                                comments.Append("<br />");
                            }
                        }
                        Common.ActionResult.AJAXResult result = new Common.ActionResult.AJAXResult
                        {
                            Description = comments.ToString().Replace("[SYSTEM]", "").Replace("[/SYSTEM]", "\n"),
                            Result = task.Name + "|<d>|" + (task.Description != null ? task.Description.Replace("\n", "<br />") : ""),
                            IsOK = true
                        };

                        RenderJson(result);
                        return;
                    }
                    // Sent both when the task is not found and when the user may not view it.
                    RenderJson(new Common.ActionResult.AJAXResult(new Exception(ResourceHelper.GeneralResource("Kb.TenderAlready"))));
                }
            }
            else
            {
                RenderJson(new Common.ActionResult.AJAXResult(new Exception(ResourceHelper.GeneralResource("Kb.TenderNumberError"))));
            }
        }

        /// <summary>
        /// Copies task attachments listed in "tfid" into new files on the document. An attachment
        /// is copied only when it exists, belongs to a task and the user may view that task; other
        /// ids are skipped.
        /// </summary>
        private void TaskFilesIntoKBDocumentFiles(AlraNixDataContext dc, KBDocument doc)
        {
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tfid")))
            {
                int[] tfid = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "tfid"));
                for (int i = 0; i < tfid.Length; i++)
                {
                    int fileId = tfid[i];
                    TaskFile file = dc.TaskFiles.SingleOrDefault(f => f.Id == fileId);
                    if (file != null && file.Task != null && file.Task.CanView(dc, Identity))
                    {
                        KBDocumentFile cf = new KBDocumentFile {Data = file.Data, CreatorId = Identity.Id, Name = file.Name};
                        doc.KBDocumentFiles.Add(cf);
                    }
                }
            }
        }

        /// <summary>
        /// Streams a document attachment. The owning document must be viewable by the user, or the
        /// request gets 404.
        /// </summary>
        public void ViewFile(string fileid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int fid;
                int.TryParse(fileid, out fid);
                bool save = false;
                bool.TryParse(RequestHelper.QueryForm(Request, "save"), out save);
                var doc = dc.KBDocuments.FirstOrDefault(d => d.KBDocumentFiles.Any(f => f.Id == fid));
                if (doc == null || !doc.CanUserView(dc, this.Identity.Id))
                    throw new AlraNixWebException((int)HttpStatusCode.NotFound);
                var file = dc.KBDocumentFiles.Single(f => f.Id == fid);

                var enc = System.Text.Encoding.UTF8;

                
                // PDFs open inline unless "save" parses as true; every other file is sent as an
                // attachment with a URL-encoded UTF-8 filename.
                if (file.Name.ToLower().EndsWith(".pdf") && !save)
                {
                    Response.ContentType = "application/pdf";
                }
                else
                {
                    Response.Headers.Add("Content-Disposition", "attachment;filename=\"" + System.Web.HttpUtility.UrlEncode(file.Name, enc) + "\"");
                }

                byte[] buf;

                // Stored data is tried as LZMA-compressed first. Any extraction failure sends the
                // bytes exactly as stored, so both compressed and uncompressed files are served.
                try
                {
                    buf = LZMA.Extractor.ExtractBytes(file.Data.ToArray());
                }
                catch
                {
                    buf = file.Data.ToArray();
                }
                Response.Body.WriteAsync(buf, 0, buf.Length).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Adds every posted file with non-empty content to the document as a new attachment. The
        /// size limit comes from the "maxfilesize" database setting and is 0 when that setting does
        /// not parse.
        /// </summary>
        private void UploadFiles(AlraNixDataContext dc, KBDocument doc)
        {
            if (Request.Form.Files.Count > 0)
            {
                int maxfileSize;
                int.TryParse(Settings.GetFromDatabase("maxfilesize"), out maxfileSize);
                for (int i = 0; i < Request.Form.Files.Count; i++)
                {
                    IFormFile file = Request.Form.Files[i];
                    // Get the file's contents
                    byte[] content = RequestHelper.GetPostedFileContent(file, maxfileSize);
                    if (content.Length > 0)
                    {
                        var watermark = dc.Watermarks.SingleOrDefault(w => w.Id == 1);
                        KBDocumentFile df = new KBDocumentFile
                        {
                            Data = content,
                            CreatorId = Identity.Id,
                            Name = Path.GetFileName(file.FileName),
                            Created = DateTime.Now,
                        };

                        doc.KBDocumentFiles.Add(df);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes an attachment when the user may edit the owning document, and returns 404
        /// otherwise. A failed save returns the exception as an AJAX error; success returns the
        /// file id.
        /// </summary>
        public void RemoveFile(string fileid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int fid;
                int.TryParse(fileid, out fid);
                var doc = dc.KBDocuments.FirstOrDefault(d => d.KBDocumentFiles.Any(f => f.Id == fid));
                if (doc == null || !doc.CanUserEdit(dc, this.Identity.Id))
                    throw new AlraNixWebException((int)HttpStatusCode.NotFound);
                var file = dc.KBDocumentFiles.Single(f => f.Id == fid);
                try
                {
                    dc.KBDocumentFiles.Remove(file);
                    dc.SubmitChanges();
                }
                catch(Exception ex)
                {
                    RenderJson(new Common.ActionResult.AJAXResult(ex));
                    return;
                }
                Common.ActionResult.AJAXResult result = new Common.ActionResult.AJAXResult
                    {
                        Id = fileid
                    };
                RenderJson(result);
            }
        }

        /// <summary>
        /// Syncs the document's tags with the comma-separated "tid[]" value. Entries are trimmed,
        /// lowercased and deduplicated; unknown values create new tags. Persisted links whose tag
        /// is not kept are removed.
        /// </summary>
        private void UpdateTags(AlraNixDataContext dc, KBDocument entity)
        {
            List<int> tagIds = new List<int>();
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tid[]")))
            {
                string[] tags = RequestHelper.QueryForm(Request, "tid[]").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                if (tags.Length > 0)
                {
                    KBTag tag = null;
                    foreach (var value in tags.Select(v => v.Trim().ToLower()).Where(v => !String.IsNullOrEmpty(v)).Distinct())
                    {
                        // Loads all tags and compares in memory. Values are already lowercased
                        // here, so matching relies on stored values being lowercase too.
                        tag = dc.KBTags.ToList().FirstOrDefault(t => t.Value == value);
                        if (tag == null)
                        {
                            tag = new KBTag();
                            tag.Value = value;
                            tag.ValueXml = value.SetCurrentLanguageText(tag.ValueXml);
                            dc.KBTags.Add(tag);
                        }

                        // A link is added when the document or tag is new or the link does not
                        // exist yet. Only tags already linked go into tagIds as kept. For example,
                        // a document linked to tags 3 and 7 that posts "foo, bar", where bar is
                        // tag 7 and foo is new, gains a link to foo, keeps 7 and loses 3.
                        if (entity.Id == 0 || tag.Id == 0 || !entity.KBDocumentTags.Any(dt => dt.KBTag.Id == tag.Id && dt.KBDocument.Id == entity.Id))
                        {
                            entity.KBDocumentTags.Add(new KBDocumentTag { KBDocument = entity, KBTag = tag });
                        }
                        else
                        {
                            tagIds.Add(tag.Id);
                        }
                    }
                }
            }
            // Only persisted links (Id > 0) can be removed, so links added just above stay. An
            // empty "tid[]" removes every persisted link.
            dc.KBDocumentTags.RemoveRange(entity.KBDocumentTags.Where(s => s.Id > 0 && !tagIds.Contains(s.TagId)));
        }

        protected override DataTable CreateDataTable(AlraNixDataContext dc, IQueryable query)
        {
            return null;
        }

        protected override IQueryable<KBDocument> Search(IQueryable<KBDocument> query, Microsoft.EntityFrameworkCore.DbContext dc)
        {
            return query;
        }

        /// <summary>
        /// Autocomplete endpoint: searches need at least two characters after trimming, and shorter
        /// input returns an empty result.
        /// </summary>
        public void FindTags()
        {
            Common.ActionResult.AJAXResult<KbTagAJAXResult> result = new Common.ActionResult.AJAXResult<KbTagAJAXResult>();
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tag")))
            {
                var search = RequestHelper.QueryForm(Request, "tag").Trim();
                if (search.Length > 1)
                {
                    var tags = FindTags(search);
                    result.Entities = tags.Select(t => new KbTagAJAXResult { key = t.Value, value = t.Value }).ToList();
                }
            }
            RenderJson(result);
        }

        /// <summary>
        /// Writes up to five matches as plain-text lines of "value|id". A missing "q" ends the
        /// request with no body.
        /// </summary>
        public void FindTagsForSearch()
        {
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;
            using (var dc = new AlraNixDataContext())
            {
                StringBuilder sb = new StringBuilder();
                foreach (var tag in FindTags(RequestHelper.QueryForm(Request, "q")))
                {
                    sb.AppendLine(string.Format("{0}|{1}", tag.Value, tag.Id));
                }
                Response.WriteAsync(sb.ToString()).Wait();
            }
        }

        public void FindTagsForSearchJson()
        {
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
                return;
            using (var dc = new AlraNixDataContext())
            {
                var list = new System.Collections.Generic.List<object>();

                foreach (var tag in FindTags(RequestHelper.QueryForm(Request, "q")))
                {
                    list.Add(new { name = tag.Value, data = new { id = tag.Id } });

                }
                RenderJson(new { list });
            }
        }

        /// <summary>
        /// Matches tag values case-insensitively by substring. Synonyms are searched only for terms
        /// longer than one character. The five most-used tags are returned, ranked by how many
        /// documents use them.
        /// </summary>
        private IList<KBTag> FindTags(string search)
        {
            using (var dc = new AlraNixDataContext())
            {
                return dc.KBTags.ToList().Where(t => t.Value.ToLower().Contains(search.ToLower()) || (search.Length > 1 && t.KBTagSynonyms.Any(s => s.Value.ToLower().Contains(search.ToLower()))))
                    .Distinct().OrderByDescending(t => t.KBDocumentTags.Count()).Take(5).ToList();
            }
        }

        /// <summary>
        /// Prepares the folder's permission editor. It loads the entries that name a user, company
        /// or service and splits them into those three groups, each sorted by member name, with the
        /// script call that adds a member of that kind.
        /// </summary>
        private void PrepareFolderPermissionsData(int entityId)
        {
            using (var dc = new AlraNixDataContext())
            {
                var members = dc.KBFolderPermissions.Where(kbfp => kbfp.FolderId == entityId && (kbfp.CompanyId != null || kbfp.ServiceId != null || kbfp.UserId != null))
                    .OrderByDescending(kbfp => kbfp.UserId).ThenByDescending(kbfp => kbfp.CompanyId).ThenByDescending(kbfp => kbfp.ServiceId)
                    .Select(kbfp => new KBFolderMember{ MemberName=kbfp.GetMemberName(false), MemberType=kbfp.GetMemberType(), PermissionId=kbfp.Id, PermissionName=kbfp.KBPermission.NameRU }).ToList();
                var membersGroups = new List<KBFolderMemberGroup>
                                        {
                                            new KBFolderMemberGroup
                                                {
                                                    Members = members.Where(m => m.MemberType.Equals(typeof(User))).OrderBy(m=>m.MemberName),
                                                    Name = "User.Users",
                                                    ImagePath = "img/sutype_user.png",
                                                    AddPermissionAction = string.Format("return chooseUser({0});", entityId)
                                                },
                                            new KBFolderMemberGroup
                                                {
                                                    Members = members.Where(m => m.MemberType.Equals(typeof(Company))).OrderBy(m => m.MemberName),
                                                    Name = "Company.Departments",
                                                    ImagePath = "img/sutype_company.png",
                                                    AddPermissionAction = string.Format("return chooseCompany({0});", entityId)
                                                },
                                            new KBFolderMemberGroup
                                                {
                                                    Members = members.Where(m => m.MemberType.Equals(typeof(Service))).OrderBy(m=>m.MemberName),
                                                    Name = "Service._Services",
                                                    ImagePath = "img/sutype_service.png",
                                                    AddPermissionAction = string.Format("return chooseService({0});", entityId)
                                                }
                                        };

                var folder = dc.KBFolders.SingleOrDefault(f => f.Id == entityId);
                // Renaming is offered only for non-root folders where the user's permission
                // includes CanEditRights.
                if (folder != null && folder.ParentId != null)
                {
                    var perm = folder.GetUserPermissions(dc, this.Identity.Id, true);
                    if (perm != null)
                    {
                        if (perm.CanEditRights)
                            ViewData["editname"] = true;
                    }
                }
                ViewData["membersgroups"] = membersGroups;
                ViewData["kbpermissiondictionary"] = dc.KBPermissions.ToList();
            }
        }
        
	}
}
