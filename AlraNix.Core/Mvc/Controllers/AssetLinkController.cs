/*
 * Serves the table, form and lookup endpoints for links between an asset and a second object,
 * which is another asset, a user or a department (company). Table requests enter through List,
 * AssetList, UserLink or CompanyLink. Each sets ActionKey and the templates, then hands off to the
 * inherited table processing, whose overridden hooks do the rest: they narrow rows to what the
 * user may view and to the asset, user or company in State, project links into AssetLinkDetails,
 * and write cells as HTML or, for Excel, plain text. On the form path, EntityLoaded checks access
 * and picks link types, and BeforeSubmit decodes the second object into one foreign key.
 * AfterSubmit and EntityDeleted record link events. CustomInit fills _assetId and _linkTypeId from
 * State, and CreateFilterConditions and CustomFilter read them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;

using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;

using AlraNix.Mvc.ViewHelpers;

using AlraNix.Security;

using AlraNix.Web.Infrastructure.Controller;
using Settings = AlraNix.Common.Settings;


namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Viewer roles are admitted at class level. DeleteLinksFromForm, BeforeSubmit and Create carry
    /// an extra AllowedRole("editassets").
    /// </summary>
    [AllowedRole("editassets", "viewassets", "edittaskassets", "createtaskassets")]
    [AllowedTariff("SaaSPlus")]
    public class AssetLinkController : TableController<AlraNixDataContext, AssetLink>
    {
        /// <summary>
        /// Link kind taken from State "tb_link_type" and compared with AssetLinkType.TypeId (the
        /// AssetLinkTypeEnum value). It stays 0 until CustomInit parses it, and int.TryParse also
        /// writes 0 for a missing or non-numeric value.
        /// </summary>
        private int _linkTypeId;
        /// <summary>
        /// Asset id from State "tb_asset_id". As with _linkTypeId, 0 means absent or unparsable,
        /// and CustomFilter then skips the per-asset narrowing.
        /// </summary>
        private int _assetId;

        /// <summary>
        /// Replaces Filter with a fresh one on every call. When a link kind is fixed (_linkTypeId
        /// != 0, as in the asset-list panel), no conditions are added, so that view offers no user
        /// filters.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            Filter = new Filter<AssetLink>();

            if (_linkTypeId == 0)
            {
                // Offers each AssetLinkTypeEnum member, labelled by the resource key "Asset." plus
                // the member name. For example, AssetAsset is looked up as "Asset.AssetAsset".
                // AsQueryable turns the in-memory list into the queryable source the condition
                // takes.
                Filter.Conditions.Add(new SelectFilterCondition<AssetLink>("AssetLinkType.TypeId", ResourceHelper.GeneralResource("Asset.LinkType"),
                    Enum.GetValues(typeof(AssetLinkTypeEnum))
                        .Cast<AssetLinkTypeEnum>()
                        .Select(x => new { Id = (int)x, Name = ResourceHelper.GeneralResource($"Asset.{x}") })
                        .AsQueryable()));

                // Lists named link types without an IsArchive check, so links whose type was
                // archived can still be filtered.
                Filter.Conditions.Add(new SelectFilterCondition<AssetLink>("AssetLinkType.Id", ResourceHelper.GeneralResource("Asset.LinkTypeName"),
                    dc.AssetLinkTypes.OrderBy(l => l.SortOrder)));

                // Matches only on the type of the link's first asset, not the second.
                Filter.Conditions.Add(new AssetLinkAssetTypeFilterCondition("FirstAsset.TypeId", ResourceHelper.GeneralResource("Asset.AssetType"), dc.AssetTypes.OrderBy(t => t.SortOrder)));
                // The asset picker's autocomplete is served by FindAssets in this controller. The
                // second URL opens a selection table that calls back assetSelected.
                Filter.Conditions.Add(new AssetLinkFilterCondition<AssetLink>("Asset", ResourceHelper.GeneralResource("Asset._Asset"), dc.Assets.OrderBy(a => a.Breadcrumbs), "assetlink.ivp/findassets", "assettable.ivp/select?reset=true&callback=assetSelected&tb_select_mode=none"));

                // The " 2" labels refer to the link's second object. The department condition
                // compares Path, with FullName shown as text.
                Filter.Conditions.Add(new CompanyFilterCondition<AssetLink>("SecondCompany.Path", ResourceHelper.GeneralResource("Asset.Department") + " 2", dc.Companies.OrderBy(x => x.FullName).AsQueryable(), "Path", "FullName"));
                Filter.Conditions.Add(new UserSelectFilterCondition<AssetLink, User>("SecondUser.Id", ResourceHelper.GeneralResource("Asset.User") + " 2",
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
                Filter.Conditions.Add(new UserSelectFilterCondition<AssetLink, User>("CreatorId", ResourceHelper.GeneralResource("Asset.Creator"),
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
                // Date conditions receive the user's time zone from Identity.
                Filter.Conditions.Add(new DateFilterCondition<AssetLink>("Created", ResourceHelper.GeneralResource("Asset.Created"), Identity.GetTimeZoneInfo()));
                Filter.Conditions.Add(new UserSelectFilterCondition<AssetLink, User>("EditorId", ResourceHelper.GeneralResource("Asset.Editor"),
                    dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
                Filter.Conditions.Add(new DateFilterCondition<AssetLink>("Changed", ResourceHelper.GeneralResource("Asset.Changed"), Identity.GetTimeZoneInfo(), true));
            }
        }

        /// <summary>
        /// Users without "editassets" get the base row unchanged. Editors get cell links: in the
        /// embedded lists (assetlist, userlink, companylink) the extra onclick opens the side panel
        /// through openAssetLinkPanel rather than following the link.
        /// </summary>
        protected override NameValueCollection FormatRow(object _entity)
        {
            var assetLink = base.FormatRow(_entity);

            if (!Principal.IsInRole("editassets")) return assetLink;

            // Action is lowercased on each comparison, so the match ignores case.
            return Action.ToLower() != "assetlist" && Action.ToLower() != "userlink" && Action.ToLower() != "companylink"
                ? TableRowFormatHelper.AddLinksToCell(assetLink, VisibleColumns, ViewData)
                : TableRowFormatHelper.AddLinksToCell(assetLink, VisibleColumns, ViewData, "", "onclick=\"return openAssetLinkPanel(this, {0})\"");
        }

        protected override IQueryable<AssetLink> Search(IQueryable<AssetLink> query, Microsoft.EntityFrameworkCore.DbContext dc)
        {
            if (String.IsNullOrEmpty(State["tb_search"])) return query;

            string searchExpression = LINQHelper.GenerateSearchString(typeof(AssetLink));
            searchExpression += "||";
            searchExpression += LINQHelper.GenerateSearchString(typeof(Asset), "FirstAsset");
            // The owner's name is tested only inside the Company != null guard, so an owner
            // without a company never matches by name.
            searchExpression += "||(FirstAsset.Owner.Company!=null&&(FirstAsset.Owner.Company.Name.ToLower().Contains(@0)||FirstAsset.Owner.Name.ToLower().Contains(@0)))";
            // Words are trimmed and stripped of double quotes, while @0 keeps the raw lowercased
            // text, including quotes and surrounding spaces.
            string[] search = State["tb_search"].ToLower().Trim().Replace("\"", "").Split(' ');
            var parameters = new List<object> { State["tb_search"].ToLower() };
            // Single-word searches add no extra parameters, since @0 already covers that word.
            if (search.Length > 1)
            {
                foreach (string word in search.Where(w => w.Length > 2))
                {
                    parameters.Add(word);
                    // parameters.Count - 1 is the index of the word just added, so each clause
                    // points at its own @n.
                    searchExpression += String.Format("||FirstAsset.InventoryNumber.ToLower().Contains(@{0})", parameters.Count - 1);
                }
            }

            // && binds tighter than ||, so this reads as "…|| (SecondAssetId.HasValue && (…))".
            // SecondAsset members are therefore tested only on asset-to-asset links. The
            // parenthesis opened here closes at the ")" appended after the loop.
            searchExpression += "||SecondAssetId.HasValue && (";
            searchExpression += LINQHelper.GenerateSearchString(typeof(Asset), "SecondAsset");
            searchExpression += "||(SecondAsset.Owner.Company!=null&&(SecondAsset.Owner.Company.Name.ToLower().Contains(@0)||SecondAsset.Owner.Name.ToLower().Contains(@0)))";

            if (search.Length > 1)
            {
                foreach (string word in search.Where(w => w.Length > 2))
                {
                    parameters.Add(word);
                    searchExpression += String.Format("||SecondAsset.InventoryNumber.ToLower().Contains(@{0})", parameters.Count - 1);
                }
            }

            searchExpression += ")";

            // Department and user second objects are matched by name against @0 only, not by
            // single words.
            searchExpression += "||SecondDepartmentId.HasValue && SecondCompany.Name.ToLower().Contains(@0)";
            searchExpression += "||SecondUserId.HasValue && SecondUser.Name.ToLower().Contains(@0)";

            // Dynamic LINQ binds @0..@n positionally to the parameters array, so the order of Add
            // calls must match the indices written above.
            query = query.Where(searchExpression, parameters.ToArray());

            return query;
        }

        /// <summary>
        /// With partial=true, only the list template renders, without layout. With nolayout set,
        /// the template is swapped but the layout is kept. Boolean.TryParse leaves partial false
        /// for a missing or non-boolean value.
        /// </summary>
        public override void List()
        {
            RegisterScript("jquery.cluetip.min.js", "assetlink/list.js", "hiddenfilter.js");
            RegisterStylesheet("cluetip/cluetip.css", "asset/list.css", "hiddenfilter.css");

            Boolean.TryParse(RequestHelper.QueryForm(Request, "partial"), out bool partial);
            if (partial)
            {
                LayoutPath = "none";
                TemplatePath = "~/views/assetlink/_assetlinklist.haml";
            }

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout"))) TemplatePath = "~/views/assetlink/_assetlinklist.haml";

            base.List();
        }

        /// <summary>
        /// Sets the right-filter template before calling AssetList, and AssetList keeps it because
        /// it only replaces other templates. Action is forced to "assetlist" so ActionKey selects
        /// the asset-list filtering.
        /// </summary>
        public void LoadRightMenu()
        {
            Action = "assetlist";
            LayoutPath = "none";
            TemplatePath = "~/views/_table/rightfilter.haml";
            AssetList();
        }

        /// <summary>
        /// Takes ids from the "id" form field and looks each one up among the links the current
        /// user may view. Ids that are unknown or not viewable are skipped without error. All
        /// removals are saved in one SubmitChanges, then the asset list is rendered again.
        /// </summary>
        [AllowedRole("editassets")]
        public void DeleteLinksFromForm()
        {
            Action = "assetlist";

            using (var dc = new AlraNixDataContext())
            {
                // First throws if the current identity has no user row.
                var user = dc.Users.First(u => u.Id == Identity.Id);
                // CanView is queried once per id, so n ids cost n lookups.
                foreach (var link in RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id")).Select(id => AssetLink.CanView(dc.AssetLinks, dc, user).FirstOrDefault(x => x.Id == id)).Where(link => link != null))
                    dc.AssetLinks.Remove(link);

                dc.SubmitChanges();
            }

            AssetList();
        }

        /// <summary>
        /// Copying Action into ActionKey is what steers CustomFilter, RowAdded and the listurl in
        /// CustomInit to the asset-list behaviour.
        /// </summary>
        public void AssetList()
        {
            ActionKey = Action;

            FilterIndependentKeys.AddRange(new List<string> { "tb_link_type", "tb_asset_id" });

            LayoutPath = "none";

            // Keeps the right-filter template chosen by LoadRightMenu; any other template becomes
            // the asset-list view.
            if (TemplatePath != "~/views/_table/rightfilter.haml")
                TemplatePath = "~/views/assetlink/assetlist.haml";

            RegisterScript("table.js", "jquery.multipleselect.js");
            RegisterStylesheet("user/select.css");

            ProcessTable();
        }

        /// <summary>
        /// Id 0 is a new link and skips the view check. An existing link the user may not view
        /// yields a 403.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, AssetLink entity)
        {
            var user = dc.Users.First(u => u.Id == Identity.Id);

            if (entity.Id > 0 && !AssetLink.CanView(dc.AssetLinks, dc, user).Any(l => l.Id == entity.Id))
                throw new AlraNixWebException(403);

            RegisterScript("assetlink/assetlink.js", "jquery.autocomplete.js");
            RegisterStylesheet("autocomplete/autocomplete.css");

            // New links are offered only non-archived asset-to-asset types. Existing links get
            // types of their own kind, plus their current type even if archived, so the dropdown
            // still holds the saved value.
            ViewData["linkTypes"] = entity.Id == 0 ? dc.AssetLinkTypes.Where(x => x.TypeId == (int)AssetLinkTypeEnum.AssetAsset && !x.IsArchive).ToList() : dc.AssetLinkTypes.Where(x => x.TypeId == entity.AssetLinkType.TypeId && (!x.IsArchive || x.Id == entity.LinkTypeId)).ToList();

            // oldlinkid comes from AfterSubmit's redirect when "resumeaftersave" was posted. The
            // new form is then prefilled from the link just saved, and its description gets " new"
            // appended.
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "oldlinkid")))
            {
                // Int32.Parse throws on a non-numeric value, and First throws when no link has
                // that id; both happen before the CanView check.
                AssetLink oldLink = dc.AssetLinks.First(a => a.Id == Int32.Parse(RequestHelper.QueryForm(Request, "oldlinkid")));
                if (!AssetLink.CanView(dc.AssetLinks, dc, user).Any(l => l.Id == oldLink.Id))
                    throw new AlraNixWebException(403);
                entity.LinkTypeId = oldLink.LinkTypeId;
                entity.AssetLinkType = oldLink.AssetLinkType;
                entity.Creator = oldLink.Creator;
                entity.Description = oldLink.Description + " new";
                entity.FirstAsset = oldLink.FirstAsset;
                entity.SecondAsset = oldLink.SecondAsset;
                entity.SecondCompany = oldLink.SecondCompany;
                entity.SecondUser = oldLink.SecondUser;
                // Link types are recomputed because AssetLinkType was just copied from the old
                // link, and the list shown must match its kind.
                ViewData["linkTypes"] = dc.AssetLinkTypes.Where(x => x.TypeId == entity.AssetLinkType.TypeId && (!x.IsArchive || x.Id == entity.LinkTypeId)).ToList();
                ViewData["LinkSaved"] = ResourceHelper.GeneralResource("Asset.LinkSaved");
            }

            var secondObjectType = AssetLink.GetAssetLinkTypeEnumAsDictionary(Settings.DBSettings);

            ViewData["secondObjectType"] = secondObjectType;

            // Strips anything shaped like an HTML tag before display; for example, "<b>PC</b> 1 "
            // becomes "PC 1".
            if (entity.FirstAsset != null)
                entity.FirstAsset.Name = Regex.Replace(entity.FirstAsset.Name, "<[^>]+>", "").Trim();

            if (entity.SecondAsset != null)
            {
                entity.SecondAsset.Name = Regex.Replace(entity.SecondAsset.Name, "<[^>]+>", "").Trim();
            }

            // A new link shows the current server time as its creation time.
            if (entity.Id == 0)
                entity.Created = DateTime.Now;

            // Created and Changed are converted with the user's TimeZoneId for display. Changed is
            // converted only for saved links, since a new one has none.
            entity.Created = entity.Created.ConvertToTimeZone(Identity.TimeZoneId);

            if (entity.Id > 0)
                entity.Changed = entity.Changed.ConvertToTimeZone(Identity.TimeZoneId);
        }

        /// <summary>
        /// Expects the form field "secondobject" as "id|type". For example, "42|2" sets
        /// SecondUserId to 42. A missing field fails on Split, a value without "|" fails at
        /// objectIds[1], and non-numeric parts throw FormatException. Codes 1, 2 and 3 match the
        /// typeid values used by FindSecondObject.
        /// </summary>
        [AllowedRole("editassets")]
        protected override void BeforeSubmit(AlraNixDataContext dc, AssetLink entity)
        {
            var objectIds = RequestHelper.QueryForm(Request, "secondobject").Split('|');
            var secondObjectId = Convert.ToInt32(objectIds[0]);
            var secondObjectType = Convert.ToInt32(objectIds[1]);

            // All three keys are cleared first, so only the chosen one is set. An unrecognised
            // type code leaves the link with no second object.
            entity.SecondAssetId = null;
            entity.SecondDepartmentId = null;
            entity.SecondUserId = null;

            switch (secondObjectType)
            {
                case 1:
                    entity.SecondAssetId = secondObjectId;
                    break;

                case 2:
                    entity.SecondUserId = secondObjectId;
                    break;

                case 3:
                    entity.SecondDepartmentId = secondObjectId;
                    break;
            }

            var user = dc.Users.First(x => x.Id == Identity.Id);

            // New links get Created and Creator; edits get Changed and Editor and leave Created
            // untouched.
            if (entity.Id == 0)
            {
                entity.Created = DateTime.Now;
                entity.Creator = user;
            }
            else
            {
                entity.Changed = DateTime.Now;
                entity.Editor = user;
            }
        }

        /// <summary>
        /// The projection calls Regex.Replace and entity methods that the database cannot run.
        /// ToList materialises every filtered row, and AsQueryable hands the caller an in-memory
        /// queryable over that list. GetSecondObject is called three times per row, once for each
        /// of Name, Type and Id.
        /// </summary>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<AssetLink> query)
        {
            return query.Select(q => new AssetLinkDetails
            {
                Id = q.Id,
                AssetType = q.FirstAsset.AssetType.Name,
                Asset = Regex.Replace(q.FirstAsset.GenerateFullName(), "<[^>]+>", "").Trim(),
                AssetId = q.FirstAssetId,
                LinkTypeId = q.LinkTypeId,
                LinkIcon = q.AssetLinkType.Image16,
                LinkType = q.AssetLinkType.TypeId,
                SecondType = q.GetSecondAssetType(),
                SecondObject = q.GetSecondObject().Name,
                SecondObjectType = q.GetSecondObject().Type,
                SecondObjectId = q.GetSecondObject().Id,
                LinkTypeName = q.AssetLinkType.Name,
                LinkDescription = q.Description,
                Creator = q.Creator.Name,
                Created = q.Created,
                Editor = q.Editor.Name,
                Changed = q.Changed
            }).ToList().AsQueryable();
        }

        /// <summary>
        /// Autocomplete for the asset picker. Spaces in "q" become SQL wildcards, so "hp 840"
        /// becomes "%hp%840%", which ILike matches case-insensitively against SearchString or
        /// InventoryNumber. Archived assets are excluded, and AssetSpecification.AssetByUser limits
        /// results to the user's assets. Each match is written as "name|id" on its own line, and an
        /// empty q writes nothing.
        /// </summary>
        public void FindAssets()
        {
            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q"))) return;

            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            using (var dc = new AlraNixDataContext())
            {
                var sb = new StringBuilder();
                foreach (var asset in dc.Assets.Where(a => (EF.Functions.ILike(a.SearchString, search) || EF.Functions.ILike(a.InventoryNumber, search)) && a.IsArchive == false).OrderBy(a => a.Path)
                    .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate))
                {
                    sb.AppendLine($"{asset.NameWithInventoryNumber}|{asset.Id}");
                }
                // Wait blocks until the body is written, so the response is complete when the
                // action returns.
                Response.WriteAsync(sb.ToString()).Wait();
            }
        }

        /// <summary>
        /// Second-object autocomplete for the form. typeid 1, 2 or 3 picks assets, users or
        /// departments, and any other value writes an empty body. Each line is
        /// "label/name|type|id|name", where the middle fields form the "id|type" pair BeforeSubmit
        /// later decodes. The asset branch has no IsArchive check; users must be unarchived, and
        /// departments count as active when IsArchive is null or false.
        /// </summary>
        public void FindSecondObject()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out int typeId);

            if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q"))) return;

            var search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            using (var dc = new AlraNixDataContext())
            {
                var sb = new StringBuilder();

                switch (typeId)
                {
                    case 1:
                        foreach (var asset in dc.Assets.Where(a => EF.Functions.ILike(a.SearchString, search) || EF.Functions.ILike(a.InventoryNumber, search)).OrderBy(a => a.Path)
                            .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate)
                            .OrderBy(a => a.Path))
                        {
                            // {1} interpolates the constant 1, so the type column is always "1"
                            // here.
                            sb.AppendLine($"{ResourceHelper.GeneralResource("Asset._Asset")}/{asset.NameWithInventoryNumber}|{1}|{asset.Id}|{asset.NameWithInventoryNumber}");
                        }
                        break;

                    case 2:
                        foreach (var user in dc.Users.Where(u => EF.Functions.ILike(u.Name, search) && u.IsArchive == false).OrderBy(u => u.Name))
                        {
                            sb.AppendLine($"{ResourceHelper.GeneralResource("Asset.User")}/{user.Name}|{2}|{user.Id}|{user.Name}");
                        }
                        break;

                    case 3:
                        foreach (var company in dc.Companies.Where(d => EF.Functions.ILike(d.Name, search) && (d.IsArchive == null || d.IsArchive == false)).OrderBy(d => d.Path))
                        {
                            sb.AppendLine($"{ResourceHelper.GeneralResource("Asset.Department")}/{company.FullName}|{3}|{company.Id}|{company.FullName}");
                        }
                        break;
                }
                Response.WriteAsync(sb.ToString()).Wait();
            }
        }

        /// <summary>
        /// Returns all link types of the given kind as Id/Name JSON, archived ones included and
        /// unsorted. A typeid of 0 or a non-numeric one writes nothing. ToList runs the query
        /// first, so the IdName projection happens in memory.
        /// </summary>
        public void GetLinkTypes(string typeid)
        {
            int.TryParse(typeid, out int id);

            if (id == 0) return;

            using (var dc = new AlraNixDataContext())
            {
                var types = dc.AssetLinkTypes.Where(x => x.TypeId == id).ToList()
                    .Select(s => new IdName { Id = s.Id, Name = s.Name })
                    .ToList();

                RenderJson(types);
            }
        }

        /// <summary>
        /// Feeds the form's link-type icon and description. A missing, zero or unknown id writes
        /// nothing.
        /// </summary>
        public void GetLinkImage()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "id"), out int id);

            if (id == 0) return;

            using (var dc = new AlraNixDataContext())
            {
                var link = dc.AssetLinkTypes.FirstOrDefault(x => x.Id == id);

                if (link == null) return;

                RenderJson(new AJAXResult
                {
                    Description = link.Description,
                    Result = link.Image16
                });
            }
        }

        /// <summary>
        /// Renders the link type's description partial. SingleOrDefault throws if two rows share
        /// the id, and a missing or unknown id renders nothing.
        /// </summary>
        public void GetDescription()
        {
            using (var dc = new AlraNixDataContext())
            {
                int.TryParse(RequestHelper.QueryForm(Request, "id"), out int id);
                if (id == 0) return;

                var link = dc.AssetLinkTypes.SingleOrDefault(x => x.Id == id);

                if (link == null) return;

                ViewData["link"] = link;
                LayoutPath = "";
                TemplatePath = "~/views/assetlinktype/_linktypedescription.haml";
                RenderView();
            }
        }

        /// <summary>
        /// CanView is applied before any mode-specific narrowing, so every list only shows links
        /// the user may view. A missing or non-numeric user or company id falls back to all
        /// viewable links.
        /// </summary>
        protected override IQueryable<AssetLink> CustomFilter(AlraNixDataContext dc, IQueryable<AssetLink> query)
        {
            query = AssetLink.CanView(query, dc, dc.Users.First(u => u.Id == Identity.Id));

            if (ActionKey == "userlink")
            {
                int userId;
                if (!int.TryParse(State["tb_userid"], out userId)) return query;

                return query.Where(x => x.SecondUserId == userId);
            }

            if (ActionKey == "companylink")
            {
                int companyId;
                if (!int.TryParse(State["tb_companyid"], out companyId)) return query;

                return query.Where(x => x.SecondDepartmentId == companyId);
            }

            if (ActionKey != "assetlist")
                return query;

            // Both values are needed. For example, _assetId=7 and _linkTypeId=1 keep
            // asset-to-asset links with asset 7 on either side, while 0 in either leaves all
            // viewable links.
            if (_assetId == 0 || _linkTypeId == 0)
                return query;

            query = query.Where(q => q.AssetLinkType.TypeId == _linkTypeId && (q.FirstAssetId == _assetId || (q.SecondAssetId == _assetId)));

            return query;
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // TryParse writes 0 into the field on failure, which the filter methods treat as "not
            // set". listurl keeps only keys present in State and does not URL-encode them. For
            // example, ActionKey "assetlist" with tb_asset_id=7 and tb_link_type=1 gives
            // "assetlink.ivp/assetlist?tb_asset_id=7&tb_link_type=1".
            int.TryParse(State["tb_asset_id"], out _assetId);
            int.TryParse(State["tb_link_type"], out _linkTypeId);
            // The Columns and Filter pages end on the list they were opened from, with its asset, user or company.
            ViewData["listurl"] = "assetlink.ivp/" + ActionKey + "?" + string.Join("&", new[] { "tb_asset_id", "tb_link_type", "tb_userid", "tb_companyid" }.Where(k => State[k] != null).Select(k => k + "=" + State[k]));

            // Passes whether the filter-setting cookie exists, plus its value, or an empty string
            // when absent.
            var cookie = Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, (cookie != null), cookie ?? string.Empty, Identity.Id);
        }

        /// <summary>
        /// Renders the link form panel opened from an asset, user or company page. Numeric
        /// "linkassetid" and "linkid" and a non-empty "from" are required, otherwise nothing is
        /// written. linkid 0 means a new link; a positive id is looked up among viewable links, and
        /// an unknown one renders nothing.
        /// </summary>
        public void CreateFromForm()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out var typeId);

            if (!int.TryParse(RequestHelper.QueryForm(Request, "linkassetid"), out var linkAssetId)
                || !int.TryParse(RequestHelper.QueryForm(Request, "linkid"), out var linkId)
                || String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "from"))) return;

            using (var dc = new AlraNixDataContext())
            {
                var link = linkId > 0 ? AssetLink.CanView(dc.AssetLinks, dc, dc.Users.First(u => u.Id == Identity.Id)).FirstOrDefault(x => x.Id == linkId) : new AssetLink();

                if (link == null) return;

                if (link.Id == 0)
                {
                    link.Created = DateTime.Now;
                }
                else if (typeId == 0)
                {
                    typeId = link.AssetLinkType.TypeId;
                }

                // "from" decides which side of a new link is prefilled. An asset becomes
                // FirstAsset, while a user or company becomes the second object. For an existing
                // link, the object must still exist, but nothing is changed. An unknown "from"
                // value renders the form without prefill.
                switch (RequestHelper.QueryForm(Request, "from").ToLower())
                {
                    case "asset":
                        var asset = dc.Assets.FirstOrDefault(x => x.Id == linkAssetId);
                        if (asset == null) return;
                        if (link.Id == 0)
                        {
                            link.FirstAsset = asset;
                            link.FirstAssetId = linkAssetId;
                        }

                        break;

                    case "user":
                        var user = dc.Users.FirstOrDefault(x => x.Id == linkAssetId);
                        if (user == null) return;
                        if (link.Id == 0)
                        {
                            link.SecondUser = user;
                            link.SecondUserId = user.Id;
                        }
                        break;

                    case "company":
                        var company = dc.Companies.FirstOrDefault(x => x.Id == linkAssetId);
                        if (company == null) return;
                        if (link.Id == 0)
                        {
                            link.SecondCompany = company;
                            link.SecondDepartmentId = company.Id;
                        }

                        break;
                }

                if (link.FirstAsset != null)
                    link.FirstAsset.Name = Regex.Replace(link.FirstAsset.Name, "<[^>]+>", "").Trim();

                if (link.SecondAsset != null)
                {
                    link.SecondAsset.Name = Regex.Replace(link.SecondAsset.Name, "<[^>]+>", "").Trim();
                }

                ViewData["from"] = RequestHelper.QueryForm(Request, "from").ToLower();
                ViewData["typeid"] = typeId;
                ViewData["entity"] = link;
                // Opening from an asset, or with typeid 0, lists all kinds; otherwise only the
                // given kind is listed. For example, from=user, typeid=2 and a new link give the
                // non-archived kind-2 types by SortOrder. Existing links also keep their current,
                // possibly archived, type.
                ViewData["linkTypes"] = (typeId == 0 || RequestHelper.QueryForm(Request, "from").ToLower() == "asset") ? dc.AssetLinkTypes.Where(x => (link.Id > 0 && (x.Id == link.LinkTypeId || !x.IsArchive) || (link.Id == 0 && !x.IsArchive))).OrderBy(x => x.SortOrder).ToList() : dc.AssetLinkTypes.Where(x => x.TypeId == typeId && (link.Id > 0 && (x.Id == link.LinkTypeId || !x.IsArchive) || (link.Id == 0 && !x.IsArchive))).OrderBy(x => x.SortOrder).ToList();
                ViewData["secondObjectType"] = AssetLink.GetAssetLinkTypeEnumAsDictionary(Settings.DBSettings);

                LayoutPath = "";
                TemplatePath = "~/views/assetlink/assetform.haml";
                RenderView();
            }
        }

        /// <summary>
        /// Rewrites cells of one row, using the AssetLinkDetails built in ConvertQueryToResult. In
        /// the embedded lists with a visible Asset column, both role branches set the Asset cell
        /// and return early, so SecondObject and LinkType keep their formatting from the base row.
        /// </summary>
        protected override void RowAdded(AlraNixDataContext dc, object _entity, ref DataRow dr)
        {
            var entity = (AssetLinkDetails)_entity;

            if (Principal.IsInRole("editassets"))
            {
                if (VisibleColumns.Any(c => c.Id == "Asset") && (ActionKey == "userlink" || ActionKey == "companylink" || ActionKey == "assetlist"))
                {
                    dr["Asset"] = string.Format("<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {2})\"><span class=\"aslink\" onclick=\"return assetDescription(event, {0})\">{1}</span></a>", entity.AssetId, entity.Asset, entity.Id);
                    return;
                }
            }
            else
            {
                if (VisibleColumns.Any(c => c.Id == "Asset"))
                {
                    if (ActionKey == "userlink" || ActionKey == "companylink" || ActionKey == "assetlist")
                    {
                        dr["Asset"] = string.Format("<span class=\"aslink\" onclick=\"return assetDescription(event, {0})\">{1}</span>", entity.AssetId, entity.Asset);
                        return;
                    }
                }
            }

            // Reached on the "list" page or when the Asset column is hidden. The cell links to the
            // link's view page and is overwritten with plain text for Excel right after.
            if (VisibleColumns.Any(c => c.Id == "Asset"))
            {
                dr["Asset"] = string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{2}\"><span class=\"aslink\" onclick=\"return assetDetails(event, {0})\">{1}</span></a>", entity.AssetId, entity.Asset, entity.Id);
            }

            if (ViewData.ContainsKey("excel"))
            {
                if (VisibleColumns.Any(c => c.Id == "Asset"))
                {
                    dr["Asset"] = entity.Asset;
                }
            }

            var excel = ViewData.ContainsKey("excel");

            // On the "list" page, Excel gets plain names, and the LinkTypeId cell is replaced by
            // the type's Description, which costs one query per row. The screen gets links: user
            // and department ids pass through FormatHelper.EncodeRsa, and their names are
            // HTML-encoded.
            if (ActionKey == "list")
            {
                if (excel)
                {
                    if (VisibleColumns.Any(c => c.Id == "SecondObject"))
                    {
                        switch (entity.SecondObjectType)
                        {
                            case SecondObjectType.Asset:
                                dr["SecondObject"] = entity.SecondObject;
                                break;

                            case SecondObjectType.User:
                                dr["SecondObject"] = entity.SecondObject;
                                break;

                            case SecondObjectType.Department:
                                dr["SecondObject"] = entity.SecondObject;
                                break;
                        }
                    }

                    if (VisibleColumns.Any(c => c.Id == "LinkTypeId"))
                    {
                        dr["LinkTypeId"] = dc.AssetLinkTypes.SingleOrDefault(x => x.Id == entity.LinkTypeId).Description;
                    }
                }
                else
                {
                    if (VisibleColumns.Any(c => c.Id == "SecondObject"))
                    {
                        switch (entity.SecondObjectType)
                        {
                            case SecondObjectType.Asset:
                                dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{2}\"><span class=\"aslink\" onclick=\"return assetDetails(event, {0})\">{1}</span></a>", entity.SecondObjectId, entity.SecondObject, entity.Id);
                                break;

                            case SecondObjectType.User:
                                dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{2}\"><span class=\"aslink\" onclick=\"return userDetails('{0}');\">{1}</span></a>", FormatHelper.EncodeRsa(entity.SecondObjectId.ToString()), System.Net.WebUtility.HtmlEncode(entity.SecondObject), entity.Id);
                                break;

                            case SecondObjectType.Department:
                                dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"#\"><span class=\"aslink\" onclick=\"return companyDetails('{0}');\">{1}</span></a>", FormatHelper.EncodeRsa(entity.SecondObjectId.ToString()), System.Net.WebUtility.HtmlEncode(entity.SecondObject), entity.Id);
                                break;
                        }
                    }
                }

                // Kinds 1, 2 and 3 get short asset, user and department labels. Excel gets the
                // label alone; the screen gets it wrapped in a link to the view page.
                if (VisibleColumns.Any(c => c.Id == "LinkType"))
                {
                    switch (entity.LinkType)
                    {
                        case 1:
                            dr["LinkType"] = excel ? ResourceHelper.GeneralResource("Asset.TypeAssetShort") : string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{1}\"><span class=\"aslink\">{0}</span></a>", ResourceHelper.GeneralResource("Asset.TypeAssetShort"), entity.Id);
                            break;

                        case 3:
                            dr["LinkType"] = excel ? ResourceHelper.GeneralResource("Asset.TypeDepartmentShort") : string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{1}\"><span class=\"aslink\">{0}</span></a>", ResourceHelper.GeneralResource("Asset.TypeDepartmentShort"), entity.Id);
                            break;

                        case 2:
                            dr["LinkType"] = excel ? ResourceHelper.GeneralResource("Asset.TypeUserShort") : string.Format("<a class=\"openlink\" href=\"assetlink.ivp/view/{1}\"><span class=\"aslink\">{0}</span></a>", ResourceHelper.GeneralResource("Asset.TypeUserShort"), entity.Id);
                            break;
                    }
                }
            }
            else
            {
                // On other actions, second-object cells open the side panel; department cells call
                // companyDetailsHash rather than companyDetails.
                if (VisibleColumns.Any(c => c.Id == "SecondObject"))
                {
                    switch (entity.SecondObjectType)
                    {
                        case SecondObjectType.Asset:
                            dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {2})\"><span class=\"aslink\" onclick=\"return assetDetails(event, {0})\">{1}</span></a>", entity.SecondObjectId, entity.SecondObject, entity.Id);
                            break;

                        case SecondObjectType.User:
                            dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {2})\"><span class=\"aslink\" onclick=\"return userDetails('{0}');\">{1}</span></a>", FormatHelper.EncodeRsa(entity.SecondObjectId.ToString()), System.Net.WebUtility.HtmlEncode(entity.SecondObject), entity.Id);
                            break;

                        case SecondObjectType.Department:
                            dr["SecondObject"] = string.Format("<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {2})\"><span class=\"aslink\" onclick=\"return companyDetailsHash('{0}');\">{1}</span></a>", FormatHelper.EncodeRsa(entity.SecondObjectId.ToString()), System.Net.WebUtility.HtmlEncode(entity.SecondObject), entity.Id);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds only the editor role to the inherited Create.
        /// </summary>
        [AllowedRole("editassets")]
        public override void Create()
        {
            base.Create();
        }

        /// <summary>
        /// Mirrors LoadRightMenu for the user list: UserLink keeps the right-filter template set
        /// here.
        /// </summary>
        public void LoadUserRightMenu()
        {
            Action = "userlink";
            LayoutPath = "none";
            TemplatePath = "~/views/_table/rightfilter.haml";
            UserLink();
        }

        /// <summary>
        /// popup and readOnly default to false when missing or non-boolean. Without nolayout, the
        /// user view renders without layout; with it, the generic table template is used.
        /// </summary>
        public void UserLink()
        {
            Boolean.TryParse(RequestHelper.QueryForm(Request, "popup"), out bool popup);
            Boolean.TryParse(RequestHelper.QueryForm(Request, "readOnly"), out bool readOnly);

            ViewData["popup"] = popup;
            ViewData["readOnly"] = readOnly;

            ActionKey = Action;

            FilterIndependentKeys.AddRange(new List<string> { "tb_userid" });

            if (TemplatePath != "~/views/_table/rightfilter.haml")
            {
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "none";
                    TemplatePath = "~/views/assetlink/user.haml";
                }
                else
                {
                    TemplatePath = "~/views/_table/table.haml";
                }
            }

            ProcessTable();
        }

        public void LoadCompanyRightMenu()
        {
            Action = "companylink";
            LayoutPath = "none";
            TemplatePath = "~/views/_table/rightfilter.haml";
            CompanyLink();
        }

        /// <summary>
        /// Mirrors UserLink for companies. The read-only flag is read from and stored under
        /// "Readonlyform", and nolayout selects the resizable table template.
        /// </summary>
        public void CompanyLink()
        {
            Boolean.TryParse(RequestHelper.QueryForm(Request, "popup"), out bool popup);
            Boolean.TryParse(RequestHelper.QueryForm(Request, "Readonlyform"), out bool Readonlyform);

            ViewData["popup"] = popup;
            ViewData["Readonlyform"] = Readonlyform;

            ActionKey = Action;

            FilterIndependentKeys.AddRange(new List<string> { "tb_companyid" });

            if (TemplatePath != "~/views/_table/rightfilter.haml")
            {
                if (String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                {
                    LayoutPath = "none";
                    TemplatePath = "~/views/assetlink/company.haml";
                }
                else
                {
                    TemplatePath = "~/views/_table/resizetable.haml";
                }
            }

            ProcessTable();
        }

        /// <summary>
        /// Redirects only when "isfromform" is posted; other saves stay on the current response.
        /// </summary>
        public override void RedirectAfterSave(Int32 entityId)
        {
            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "isfromform")))
            {
                base.RedirectAfterSave(entityId);
            }
        }

        /// <summary>
        /// For Excel, prefixes the Asset and SecondObject cells with the service-desk path
        /// (trailing "/" trimmed), "/redirect.htm?page=assetlink.ivp/view/", the link id, a space
        /// and the old text. The current user is queried once per row in each loop.
        /// </summary>
        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            base.PrepareDataTable(dc, ref dt);

            if (dt.Columns.Contains("Asset"))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var linkId = Convert.ToInt32(dr["Id"]);
                    var user = dc.Users.First(u => u.Id == Identity.Id);
                    if (ViewData.ContainsKey("excel"))
                    {
                        dr["Asset"] = $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page=assetlink.ivp/view/{linkId} {dr["Asset"]}";
                    }
                }
            }

            if (dt.Columns.Contains("SecondObject"))
            {

                foreach (DataRow dr in dt.Rows)
                {
                    var linkId = Convert.ToInt32(dr["Id"]);
                    var user = dc.Users.First(u => u.Id == Identity.Id);
                    if (ViewData.ContainsKey("excel"))
                    {
                        dr["SecondObject"] = $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page=assetlink.ivp/view/{linkId} {dr["SecondObject"]}";
                    }
                }
            }

        }
        /// <summary>
        /// Records an add or change event depending on NewEntity and saves it in a further
        /// SubmitChanges. "resumeaftersave" redirects to Create with oldlinkid, which EntityLoaded
        /// uses to prefill the next form.
        /// </summary>
        protected override void AfterSubmit(AlraNixDataContext dc, AssetLink entity)
        {
            base.AfterSubmit(dc, entity);
            entity.AddLinkEvents(dc, Identity, !NewEntity ? AssetLink.LinkEvent.ChangedAssetLink : AssetLink.LinkEvent.AddedAssetLink);
            dc.SubmitChanges();

            if (!String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "resumeaftersave")))
            {
                RedirectToAction("Create", new[] { $"?oldlinkid={entity.Id}" });
            }
        }

        /// <summary>
        /// Records a DeletedAssetLink event for each deleted link and saves them together; an empty
        /// list still calls SubmitChanges.
        /// </summary>
        protected override void EntityDeleted(AlraNixDataContext dc, List<AssetLink> deleted)
        {
            base.EntityDeleted(dc, deleted);

            foreach (var assetlink in deleted)
            {
                assetlink.AddLinkEvents(dc, Identity, AssetLink.LinkEvent.DeletedAssetLink);
            }

            dc.SubmitChanges();
        }
    }
}
