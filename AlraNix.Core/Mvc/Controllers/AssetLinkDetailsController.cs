/*
 * Serves a filterable table of the links that join one asset to other assets, users or
 * departments, rendered as HTML rows or as an Excel export. _assetId is only set in CustomInit
 * from the tb_asset_id state, so GenerateQuery and CustomFilter see the parsed id only if
 * CustomInit has run before them; until then it stays 0, which CustomFilter turns into an empty
 * result. GenerateQuery unions the links where the asset is first or second party. CustomFilter
 * applies view permissions and Search adds free-text conditions. ConvertQueryToResult materialises
 * the rows, and RowAdded decorates them by role and output mode. The actions set layout, templates
 * and scripts before handing over to the table base, and the delete action removes the selected
 * links and renders the list again.
 */
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Several roles are listed for the controller, but editing inside the actions is checked
    /// separately against editassets alone.
    /// </summary>
    [AllowedRole("editassets", "viewassets", "edittaskassets", "createtaskassets")]
    [AllowedTariff("SaaSPlus")]
    public class AssetLinkDetailsController : TableController<AlraNixDataContext, vw_AssetLinkView>
    {
        /// <summary>
        /// Id of the asset whose links are listed, parsed in CustomInit; it stays 0 when
        /// tb_asset_id is missing or not a number, and CustomFilter then returns no rows.
        /// </summary>
        private int _assetId;

        /// <summary>
        /// Table-only action for embedding, with no layout. Unlike List, it calls ProcessTable
        /// directly and also adds tb_link_type to the filter-independent keys.
        /// </summary>
        public void AssetList()
        {
            FilterIndependentKeys.AddRange(new List<string> { "tb_link_type", "tb_asset_id" });
            LayoutPath = "none";
            // The right-filter template chosen by LoadRightMenu, which reaches this code through
            // List, is kept; any other template is replaced by the plain table.
            if (TemplatePath != "~/views/_table/rightfilterajax.haml")
            {
                TemplatePath = "~/views/_table/table.haml";
            }

            RegisterScript("table.js", "jquery.multipleselect.js");
            RegisterStylesheet("user/select.css");

            ProcessTable();
        }

        public override void List()
        {
            // Scripts and styles for tooltips, the list page and the hidden filter are registered
            // before the base List renders.
            FilterIndependentKeys.AddRange(new List<string> { "tb_asset_id" });
            RegisterScript("jquery.cluetip.min.js", "assetlink/list.js", "hiddenfilter.js");
            RegisterStylesheet("cluetip/cluetip.css", "asset/list.css", "hiddenfilter.css");
            LayoutPath = "none";
            if (TemplatePath != "~/views/_table/rightfilterajax.haml")
            {
                TemplatePath = "~/views/_table/table.haml";
            }

            // Serialises an object with a single tb_asset_id property holding the requested asset
            // id, so table requests from the page can carry it.
            ViewData["DefaulTableParams"] = JsonConvert.SerializeObject(new { tb_asset_id = RequestHelper.QueryForm(Request, "tb_asset_id") });

            base.List();
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // Filter is rebuilt from scratch on every call, and each condition is bound by a
            // property path on vw_AssetLinkView. A " 2" suffix or the Object2 resource marks the
            // conditions on the link's second party.
            Filter = new Filter<vw_AssetLinkView>();
            // Link-category choices come from the enum, not the database: each member becomes an
            // id equal to its integer value and a name from the resource Asset.<member>, e.g.
            // AssetUser is looked up as Asset.AssetUser.
            Filter.Conditions.Add(new SelectFilterCondition<vw_AssetLinkView>("AssetLinkType.TypeId",
                ResourceHelper.GeneralResource("Asset.LinkType"), Enum.GetValues(typeof(AssetLinkTypeEnum)).Cast<AssetLinkTypeEnum>().Select(x => new
                {
                    id = (int)x,
                    name = ResourceHelper.GeneralResource($"Asset.{x}")
                }).AsQueryable()));

            Filter.Conditions.Add(new SelectFilterCondition<vw_AssetLinkView>("AssetLinkType.Id",
                ResourceHelper.GeneralResource("Asset.LinkTypeName"),
                dc.AssetLinkTypes.OrderBy(l => l.SortOrder)));
            Filter.Conditions.Add(new SelectFilterCondition<vw_AssetLinkView>("SecondAsset.TypeId",
                ResourceHelper.GeneralResource("Asset.AssetType") + " 2", dc.AssetTypes.OrderBy(l => l.SortOrder)));
            // Tree filter on the second asset's Path, fed with the id, path and name of every
            // asset sorted by name; referenceControl names an asset lookup in path mode.
            Filter.Conditions.Add(new TreeFilterCondition<vw_AssetLinkView>("SecondAsset.Path",
                ResourceHelper.GeneralResource("Asset._Asset") + " " + ResourceHelper.GeneralResource("Asset.Object2"),
                dc.Assets.OrderBy(x => x.Name).Select(x => new PathEntity
                {
                    Id = x.Id,
                    Path = x.Path,
                    FullName = x.Name
                }), referenceControl: "asset.ivp/findassets?isPathMode=true"));

            Filter.Conditions.Add(new CompanyFilterCondition<vw_AssetLinkView>("SecondCompany.Path",
                ResourceHelper.GeneralResource("Asset.Department") + " 2",
                dc.Companies.OrderBy(x => x.FullName).AsQueryable()));
            // The user filters receive the current user's id together with the name-sorted user
            // list.
            Filter.Conditions.Add(new UserSelectFilterCondition<vw_AssetLinkView, User>("SecondUser.Id",
                ResourceHelper.GeneralResource("Asset.User") + " " + ResourceHelper.GeneralResource("Asset.Object2"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id));
            Filter.Conditions.Add(new UserSelectFilterCondition<vw_AssetLinkView, User>("CreatorId",
                ResourceHelper.GeneralResource("Asset.Creator"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id));
            // Date filters use the current user's time zone; the Changed filter passes an extra
            // true flag that Created does not.
            Filter.Conditions.Add(new DateFilterCondition<vw_AssetLinkView>("Created",
                ResourceHelper.GeneralResource("Asset.Created"), Identity.GetTimeZoneInfo()));
            Filter.Conditions.Add(new UserSelectFilterCondition<vw_AssetLinkView, User>("EditorId",
                ResourceHelper.GeneralResource("Asset.Editor"),
                dc.Users.OrderBy(u => u.Name),
                Identity.Id));
            Filter.Conditions.Add(new DateFilterCondition<vw_AssetLinkView>("Changed",
                ResourceHelper.GeneralResource("Asset.Changed"), Identity.GetTimeZoneInfo(), true));
        }

        protected override NameValueCollection FormatRow(object _entity)
        {
            // Users without editassets get the base row unchanged. For editors, the format string
            // carries a {0} placeholder for AddLinksToCell to fill, and the onclick opens the link
            // panel.
            var row = base.FormatRow(_entity);
            if (!Principal.IsInRole("editassets"))
            {
                return row;
            }
            return TableRowFormatHelper.AddLinksToCell(row, VisibleColumns, ViewData, "",
                "onclick=\"return openAssetLinkPanel(this, {0})\"");
        }

        /// <summary>
        /// Post-processes each row in place. The Asset and LinkType cells get HTML for the page or
        /// plain text in Excel mode, and LinkTypeId gets the link type's description in Excel mode.
        /// Every write is guarded by a visible-column check.
        /// </summary>
        protected override void RowAdded(AlraNixDataContext dc, object _entity, ref DataRow dr)
        {
            // The row object is the AssetLinkDetails built by ConvertQueryToResult, so this cast
            // depends on that projection.
            var entity = (AssetLinkDetails)_entity;

            // Editors get a link that opens the link panel around a span that shows the asset
            // description; other users get only the span. The asset name is HTML-encoded in both
            // cases.
            if (Principal.IsInRole("editassets"))
            {
                if (VisibleColumns.Any(c => c.Id == "Asset"))
                {
                    dr["Asset"] =
                        $"<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {entity.Id})\"><span class=\"aslink\" onclick=\"return assetDescription(event, {entity.AssetId})\">{WebUtility.HtmlEncode(entity.Asset)}</span></a>";
                }
            }
            else
            { if (VisibleColumns.Any(c => c.Id == "Asset"))
                {
                    dr["Asset"] = $"<span class=\"aslink\" onclick=\"return assetDescription(event, {entity.AssetId})\">{WebUtility.HtmlEncode(entity.Asset)}</span>";
                }
            }

            // In Excel mode the HTML written above is overwritten with the plain asset name, so
            // this block must stay after the HTML one.
            if (ViewData.ContainsKey("excel"))
            {
                if (VisibleColumns.Any(c => c.Id == "Asset"))
                {
                    dr["Asset"] = entity.Asset;
                }
            }

            bool renderExcel = ViewData.ContainsKey("excel");

            if (renderExcel)
            {
                if (VisibleColumns.Any(c => c.Id == "LinkTypeId"))
                {
                    // Each exported row looks up its link type by id to replace the number with
                    // that type's description.
                    dr["LinkTypeId"] = dc.AssetLinkTypes.SingleOrDefault(x => x.Id == entity.LinkTypeId).Description;
                }
            }

            if (VisibleColumns.Any(c => c.Id == "LinkType"))
            {
                // LinkType holds AssetLinkType.TypeId and is matched against the enum's integer
                // values; any other value leaves the cell as the base wrote it.
                switch (entity.LinkType)
                {
                    case (int)AssetLinkTypeEnum.AssetAsset:
                        dr["LinkType"] = renderExcel ? ResourceHelper.GeneralResource("Asset.TypeAssetShort") : 
                            $"<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {entity.Id})\"><span >{ResourceHelper.GeneralResource("Asset.TypeAssetShort")}</span></a>";
                        break;
                    case (int)AssetLinkTypeEnum.AssetUser:
                        dr["LinkType"] = renderExcel ? ResourceHelper.GeneralResource("Asset.TypeUserShort") : $"<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {entity.Id})\"><span >{ResourceHelper.GeneralResource("Asset.TypeUserShort")}</span></a>";
                        break;
                    case (int)AssetLinkTypeEnum.AssetDepartment:
                        dr["LinkType"] = renderExcel ? ResourceHelper.GeneralResource("Asset.TypeDepartmentShort") : $"<a class=\"openlink\" href=\"#\" onclick=\"return openAssetLinkPanel(this, {entity.Id})\"><span >{ResourceHelper.GeneralResource("Asset.TypeDepartmentShort")}</span></a>";
                        break;
                }
            }
        }

        public void LoadRightMenu()
        {
            LayoutPath = "none";
            // List keeps this template because of its template check, so the right filter panel is
            // rendered instead of the plain table.
            TemplatePath = "~/views/_table/rightfilterajax.haml";

            List();
        }

        public override void LoadSavedStates()
        {
            // The AJAX template is set before the base method loads the saved states.
            TemplatePath = "~/views/_table/_savedstatesajax.haml";
            base.LoadSavedStates();
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<vw_AssetLinkView> query)
        {
            // ToList runs the query here, so the returned IQueryable is an in-memory sequence and
            // later operations on it run in memory. Regex.Replace strips anything between angle
            // brackets and then trims, e.g. "<b>PC-01</b> " becomes "PC-01". SecondObjectId falls
            // back to 0 when it is null, and SecondObjectType casts the 0–3 code set in
            // GenerateQuery.
            return query
                .Select(q => new AssetLinkDetails
                {
                    Id = q.Id,
                    AssetType = q.FirstAsset.AssetType.Name,
                    Asset = Regex.Replace(q.FirstAssetFullName, "<[^>]+>", "").Trim(),
                    AssetId = q.FirstAssetId,
                    LinkTypeId = q.LinkTypeId,
                    LinkIcon = q.AssetLinkType.Image16,
                    LinkType = q.AssetLinkType.TypeId,
                    SecondType = AssetLink.GetSecondAssetType(q),
                    SecondObject = Regex.Replace(q.SecondObjectFullName, "<[^>]+>", "").Trim(),
                    SecondObjectType = (SecondObjectType)q.SecondObjectType,
                    SecondObjectId = q.SecondObjectId ?? 0,
                    LinkTypeName = q.AssetLinkType.Name,
                    LinkDescription = q.LinkDescription,
                    Creator = q.Creator.Name,
                    Created = q.Created,
                    Editor = q.Editor.Name,
                    Changed = q.Changed
                })
                .ToList().AsQueryable();
        }

        protected override IQueryable<vw_AssetLinkView> Search(IQueryable<vw_AssetLinkView> query, DbContext dc)
        {
            // Without a tb_search value the query passes through unchanged.
            if (string.IsNullOrEmpty(State["tb_search"]))
            {
                return query;
            }

            // @0 is the lower-cased, trimmed term. Rows with a second asset match on the fields
            // that LINQHelper generates for Asset under the SecondAsset prefix, or on the owner's
            // company or owner name.
            var parameters = new List<object> { State["tb_search"].ToLower().Trim() };
            string whereClause = "SecondAssetId.HasValue && (";
            whereClause += LINQHelper.GenerateSearchString(typeof(Asset), new string[] { "Convert.ToString(SecondAsset.Data)" }, "SecondAsset");
            whereClause += "||(SecondAsset.Owner.Company!=null&&(SecondAsset.Owner.Company.Name.ToLower().Contains(@0)||SecondAsset.Owner.Name.ToLower().Contains(@0)))";
            // Multi-word terms also match inventory numbers word by word. Quotes are removed, the
            // term is split on spaces, and each word longer than two characters gets its own
            // parameter; for ab "PC 1234" the words are ab, PC and 1234, and only 1234 is added,
            // as @1.
            string[] search = State["tb_search"].Replace("\"", "").Split(' ');
            if (search.Length > 1)
            {
                foreach (string word in search.Where(w => w.Length > 2))
                {
                    // The placeholder index is read before the word is added, so it always points
                    // at that word's slot in parameters.
                    whereClause +=
                        $"||SecondAsset.InventoryNumber.ToLower().Contains(@{parameters.Count})";
                    parameters.Add(word);
                }
            }
            // Closes the group opened after SecondAssetId.HasValue, so the asset alternatives only
            // apply to rows that have a second asset.
            whereClause += ")";

            // && binds tighter than || in the Dynamic LINQ string, so each HasValue guard pairs
            // only with its own name test.
            whereClause += "||SecondDepartmentId.HasValue && SecondCompany.Name.ToLower().Contains(@0)";
            whereClause += "||SecondUserId.HasValue && SecondUser.Name.ToLower().Contains(@0)";

            query = query.Where(whereClause, parameters.ToArray());

            return query;
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // A failed parse leaves _assetId at 0.
            int.TryParse(State["tb_asset_id"], out _assetId);
            var filterCookieSetting = Request.Cookies["tb_taskfiltersetting"];

            // Applies the current filter setting from the tb_taskfiltersetting cookie, passing
            // whether the cookie exists and an empty string in its place when it does not.
            AlraNix.Domain.Models.Filter.SetCurrentSetting(dc, ViewData, filterCookieSetting != null, filterCookieSetting ?? string.Empty, Identity.Id, false);
        }

        protected override IQueryable<vw_AssetLinkView> CustomFilter(AlraNixDataContext dc, IQueryable<vw_AssetLinkView> query)
        {
            // Permissions are applied first through AssetLink.CanView for the current user, who is
            // loaded with First, so a missing user row throws here.
            query = AssetLink.CanView(query, dc, dc.Users.First(u => u.Id == Identity.Id));
            if (_assetId == 0)
            {
                // With no asset id the query matches nothing, so no links are listed until an
                // asset is chosen.
                return query.Where(x => false);
            }

            return query;
        }

        protected override IQueryable<vw_AssetLinkView> GenerateQuery(AlraNixDataContext dc)
        {

            // Links where the asset is first. The second party is taken in the order asset, user,
            // department, and SecondObjectType codes this as 1, 2 or 3, or 0 when none is set. A
            // name gets the inventory number prefixed only when the asset type sets
            // InventoryNumberInName and the number is non-empty, e.g. "1234 Printer".
            var query1 = dc.AssetLinks
                .Where(s => s.FirstAssetId == _assetId)
                .Select(s => new vw_AssetLinkView
                {
                    Id = s.Id,
                    FirstAssetId = s.FirstAssetId,
                    FirstAssetFullName = s.FirstAsset.AssetType.InventoryNumberInName == true && s.FirstAsset.InventoryNumber != null && s.FirstAsset.InventoryNumber != "" ? s.FirstAsset.InventoryNumber + " " + s.FirstAsset.Name : s.FirstAsset.Name,
                    LinkTypeId = s.LinkTypeId,
                    LinkDescription = s.Description,
                    SecondObjectId = s.SecondAssetId != null ? s.SecondAssetId : (s.SecondUserId != null ? s.SecondUserId : (s.SecondDepartmentId != null ? s.SecondDepartmentId : null)),
                    SecondObjectFullName = s.SecondAssetId != null ? (s.SecondAsset.AssetType.InventoryNumberInName == true && s.SecondAsset.InventoryNumber != null && s.SecondAsset.InventoryNumber != "" ? s.SecondAsset.InventoryNumber + " " + s.SecondAsset.Name : s.SecondAsset.Name) : (s.SecondUserId != null ? s.SecondUser.Name : (s.SecondDepartmentId != null ? s.SecondCompany.Name : "")),
                    SecondObjectType = s.SecondAssetId != null ? 1 : (s.SecondUserId != null ? 2 : (s.SecondDepartmentId != null ? 3 : 0)),
                    SecondAssetId = s.SecondAssetId,
                    SecondUserId = s.SecondUserId,
                    SecondDepartmentId = s.SecondDepartmentId,
                    CreatorId = s.CreatorId,
                    Created = s.Created,
                    EditorId = s.EditorId,
                    Changed = s.Changed,
                    FirstAsset = s.FirstAsset,
                    SecondAsset = s.SecondAsset,
                    SecondCompany = s.SecondCompany,
                    SecondUser = s.SecondUser,
                    Creator = s.Creator,
                    AssetLinkType = s.AssetLinkType,
                    Editor = s.Editor
                });
            // Links where the asset is second. The second object here is always SecondAsset, which
            // is the requested asset itself, while FirstAsset holds the other end.
            var query2 = dc.AssetLinks.Where(s => s.SecondAssetId != null && s.SecondAssetId == _assetId)
                .Select(s => new vw_AssetLinkView
                {
                    Id = s.Id,
                    FirstAssetId = s.FirstAssetId,
                    FirstAssetFullName = s.FirstAsset.AssetType.InventoryNumberInName == true && s.FirstAsset.InventoryNumber != null && s.FirstAsset.InventoryNumber != "" ? s.FirstAsset.InventoryNumber + " " + s.FirstAsset.Name : s.FirstAsset.Name,
                    LinkTypeId = s.LinkTypeId,
                    LinkDescription = s.Description,
                    SecondObjectId = s.SecondAssetId,
                    SecondObjectFullName = s.SecondAsset.AssetType.InventoryNumberInName == true && s.SecondAsset.InventoryNumber != null && s.SecondAsset.InventoryNumber != "" ? s.SecondAsset.InventoryNumber + " " + s.SecondAsset.Name : s.SecondAsset.Name,
                    SecondObjectType = 1,
                    SecondAssetId = s.SecondAssetId,
                    SecondUserId = s.SecondUserId,
                    SecondDepartmentId = s.SecondDepartmentId,
                    CreatorId = s.CreatorId,
                    Created = s.Created,
                    EditorId = s.EditorId,
                    Changed = s.Changed,
                    FirstAsset = s.FirstAsset,
                    SecondAsset = s.SecondAsset,
                    SecondCompany = s.SecondCompany,
                    SecondUser = s.SecondUser,
                    Creator = s.Creator,
                    AssetLinkType = s.AssetLinkType,
                    Editor = s.Editor
                });
            // Concat keeps duplicates, so a link whose first and second asset are both _assetId
            // appears once from each half.
            var query3 = query1.Concat(query2);
            return query3;
        }

        public void DeleteLinksFromForm()
        {
            // Without editassets nothing is deleted and the list is simply rendered again.
            if (!Principal.IsInRole("editassets"))
            {
                List();
                return;
            }
            using (var dc = new AlraNixDataContext())
            {
                // Ids come from the "id" form value, each one is fetched with its own query, and
                // ids that match no link are skipped.
                var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                foreach (var assetLink in ids.Select(id => dc.AssetLinks.FirstOrDefault(x => x.Id == id)).Where(link => link != null))
                {
                    // A Delete event is recorded for each link before it is removed, and all
                    // changes are sent in one SubmitChanges before the list is rendered again.
                    assetLink.AddLinkEvents(dc, Identity, AssetLink.LinkEvent.Delete);
                    dc.AssetLinks.Remove(assetLink);
                }

                dc.SubmitChanges();
            }

            List();
        }

        public void test1()
        {
            if (!Principal.IsInRole("editassets"))
            {
                return;
            }
            IAlraNixIdentity iden = Identity;
            AssetLink link = null;
            using (var dc = new AlraNixDataContext())
            {
                link = dc.AssetLinks.FirstOrDefault(p => p.FirstAssetId == 1386);
            }
            if (link == null)
            {
                return;
            }
            for (int i = 0; i < 100000; i++)
            {
                using (var dc = new AlraNixDataContext())
                {
                    dc.AssetLinks.Add(new AssetLink
                    {
                        Changed = DateTime.Now,
                        Created = DateTime.Now,
                        CreatorId = iden.Id,
                        EditorId = iden.Id,
                        FirstAssetId = link.FirstAssetId,
                        LinkTypeId = link.LinkTypeId,
                        SecondAssetId = link.SecondAssetId,
                        SecondDepartmentId = link.SecondDepartmentId,
                        SecondUserId = link.SecondUserId
                    });
                    dc.SubmitChanges();
                }

            }
        }
    }
}
