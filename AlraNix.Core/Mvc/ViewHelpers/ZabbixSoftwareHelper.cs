/*
 * Builds the HTML for a two-level software tree with checkbox and toggle markup.
 * RenderSoftwareTree emits a list of top-level items, and for each group item a hidden nested list
 * of its children. GenerateLi renders one item and appends any nested list it is given. Children
 * are always rendered with an empty nested list, so the tree goes only one level below the top,
 * and items with a Parent appear only inside their group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.ViewHelpers
{
    public static class ZabbixSoftwareHelper
    {
        public static string RenderSoftwareTree(List<AssetZabbixProfileSoftware> software, bool first)
        {
            // With no items, a non-first call returns an empty string, while a first call still
            // writes an empty visible list.
            if (software == null || !software.Any()) 
                if (!first)
                    return "";
            StringBuilder sb = new StringBuilder();
            // Only the first tree is visible; the others start hidden.
            sb.AppendFormat("<ul class=\"software {0}\">", first? "" : "hidden");
            if (software != null)
                foreach (var assetZabbixProfileSoftwareItem in software)
                {
                    string childSoftware = "";
                    if (assetZabbixProfileSoftwareItem.IsGroup)
                    {
                        childSoftware += "<ul class=\"software hidden\">";
                        // Aggregate appends each child's li markup to the opening tag, one after
                        // another.
                        childSoftware = assetZabbixProfileSoftwareItem.Software.Aggregate(childSoftware, (current, child) => current + GenerateLi(child, ""));
                        childSoftware += "</ul>";
                    }
                    // Items with a Parent are skipped here because their group already renders
                    // them.
                    if (assetZabbixProfileSoftwareItem.Parent == null)
                        sb.Append(GenerateLi(assetZabbixProfileSoftwareItem,childSoftware));
                }
            sb.Append("</ul>");
            return sb.ToString();
        }

        private static string GenerateLi(AssetZabbixProfileSoftware assetZabbixProfileSoftware, string childSoftware)
        {
            if (assetZabbixProfileSoftware != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<li>");
                // The expand icon appears only for groups that actually have children.
                if (assetZabbixProfileSoftware.IsGroup && assetZabbixProfileSoftware.Software != null &&
                    assetZabbixProfileSoftware.Software.Count > 0)
                    sb.AppendFormat("<img src=\"img/tree/plus.gif\" class=\"icon16 nodeicon\" title=\"{0}\">", ResourceHelper.GeneralResource("Asset.SoftwareGroup"));

                if (!assetZabbixProfileSoftware.IsGroup)
                    sb.AppendFormat("<input type=\"checkbox\" class=\"attacher\" zabbixname=\"{0}\">",
                        HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.ZabbixName));
                // Groups and items without a ParentId get a toggle link whose hidden checkbox
                // carries the IsAsset state.
                if (assetZabbixProfileSoftware.IsGroup || !assetZabbixProfileSoftware.ParentId.HasValue)
                {
                    sb.Append("<a href=\"#\" class=\"p-right5\">");
                    // IsAsset is compared with true, so both false and null give the minus image
                    // and an unchecked box.
                    sb.AppendFormat("<img src=\"img/{0}.png\">", assetZabbixProfileSoftware.IsAsset == true ? "plus" : "minus");
                    sb.AppendFormat("<input type=\"checkbox\" class=\"cb hidden\" {0}>", assetZabbixProfileSoftware.IsAsset == true ? "checked" : "");
                    sb.Append("</a>");
                }
                // Data attributes carry the id, both names, the group flag and the parent id; the
                // visible text falls back to ZabbixName when the escaped Name is empty.
                sb.AppendFormat(
                    "<span class=\"name\" dbid=\"{0}\" zabbixname=\"{1}\" dbname=\"{2}\" isgroup=\"{3}\" parentid=\"{4}\" title=\"{6}\">{5}</span>",
                    assetZabbixProfileSoftware.Id, HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.ZabbixName) ?? string.Empty, HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.Name) ?? string.Empty,
                    assetZabbixProfileSoftware.IsGroup, !assetZabbixProfileSoftware.ParentId.HasValue ? "" : assetZabbixProfileSoftware.ParentId.ToString(),
                    string.IsNullOrEmpty(HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.Name)) ? HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.ZabbixName) :
                    HtmlHelper.EscapeQuotes(assetZabbixProfileSoftware.Name), ResourceHelper.GeneralResource("Asset.RenameTitle"));
                if (!string.IsNullOrEmpty(childSoftware))
                    sb.Append(childSoftware);
                sb.Append("</li>");
                return sb.ToString();
            }

            // A null item renders as an empty string.
            return "";
        }
    }
}
