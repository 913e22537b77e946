/*
 * Renders a knowledge-base tree as nested HTML list markup, with one recursive Node call per tree
 * node, and returns it as a string. Node first asks checkChildrens whether anything below the node
 * is visible. Unless admin mode is on, it drops nodes that are neither visible nor above a visible
 * node, and it asks IsExpandedNode whether the child block starts open. All markup goes through
 * the private Write* helpers, which append tags and quoted attributes to a StringBuilder; each
 * recursive call fills its own builder, and the parent appends the resulting string.
 */
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;

using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.ViewHelpers
{
  public static class TreeViewHelper
  {
    /// <summary>
    /// Returns true when some descendant at any depth is in visibleNodeIds, or, in admin mode,
    /// whenever the node has at least one child. The recursive check runs before the child's own
    /// check, so the first qualifying branch ends the search; a leaf yields false.
    /// </summary>
    public static bool checkChildrens(ITreeNode node, bool isAdminMod, int[] visibleNodeIds)
    {
      if (node.Children.Count() > 0)
      {
        foreach (ITreeNode nodeChild in node.Children)
        {
          if (checkChildrens(nodeChild, isAdminMod, visibleNodeIds))
          {
            return true;
          }
          if (visibleNodeIds.Contains(nodeChild.Id) || isAdminMod)
          {
            return true;
          }
        }
      }

      return false;
    }

    public static string Node(ITreeNode node, bool isAdminMod, int[] visibleNodeIds, int selectedNodeId, string selectedNodePath)
    {
      bool hasChildren = checkChildrens(node, isAdminMod, visibleNodeIds);

      // A node is kept if admin mode is on, if it is itself visible, or if it leads to a visible
      // descendant; otherwise it adds an empty string to its parent's child list.
      if (!isAdminMod && !visibleNodeIds.Contains(node.Id) && !hasChildren)
      {
        return "";
      }

      bool isExpanded = IsExpandedNode(node, selectedNodePath);

      var sb = new StringBuilder();

      WriteBeginTag(sb, "li", new[] { new TagAttribute { Name = "id", Value = string.Format("node_{0}", node.Id) }, new TagAttribute { Name = "class", Value = "tn" } });

      WriteBeginTag(sb, "div", new[] { new TagAttribute { Name = "class", Value = "node" } });

      // Build the expand/collapse icon
      if (hasChildren)
      {
        string imageSource = isExpanded ? "img/tree/minus.gif" : "img/tree/plus.gif";

        WriteBeginTag(sb, "a", new[]
        {
                    new TagAttribute {Name = "class", Value = "nodeicon"},
                    new TagAttribute {Name = "href", Value = string.Format("kb.ivp/view/{0}", node.Id)},
                    new TagAttribute {Name = "target", Value = "kb"},
                    new TagAttribute {Name = "onclick", Value = string.Format("return expand({0})", node.Id)}
                });
        WriteTag(sb, "img", "", new[] { new TagAttribute { Name = "class", Value = "icon16" }, new TagAttribute { Name = "src", Value = imageSource } });
        WriteEndTag(sb, "a");
      }
      else
      {
        WriteBeginTag(sb, "a", new[] {
                    new TagAttribute { Name = "class", Value = "nodeicon" },
                    new TagAttribute { Name = "href", Value = "#" },
                    new TagAttribute { Name = "onclick", Value = string.Format("return expand({0})", node.Id) }
                });
        WriteTag(sb, "img", "", new[] { new TagAttribute { Name = "class", Value = "icon16" }, new TagAttribute { Name = "src", Value = "img/_.gif" } });
        WriteEndTag(sb, "a");
      }
      // Build the text string of the node that is a link to the Details
      WriteBeginTag(sb, "a", new[] {
                new TagAttribute { Name = "class", Value = string.Format("link {0}", node.Id == selectedNodeId ? "selected": "") },
                new TagAttribute { Name = "href", Value = string.Format("kb.ivp/view/{0}", node.Id) },
                new TagAttribute { Name = "target", Value = "kb" },
                new TagAttribute {Name = "onclick", Value = "return select(this);"},
                new TagAttribute {Name = "nodeid", Value = node.Id.ToString()},
                new TagAttribute {Name = "path", Value = WebUtility.HtmlEncode(node.Path)},
                new TagAttribute {Name = "breadcrumbs", Value = HtmlHelper.EscapeQuotes(node.Breadcrumbs)},
            });
      WriteTag(sb, "img", "", new[] { new TagAttribute { Name = "class", Value = "icon16" }, new TagAttribute { Name = "src", Value = "img/book.png" } });
      // Bold marks a node whose Path holds exactly one '|'. For example, "3|" gives 1 - 1 = 0 and
      // is bold, while "3|7|" gives 2 - 1 = 1 and is normal.
      WriteTag(sb, "span", WebUtility.HtmlEncode(node.Name), new[] {
          new TagAttribute { Name = "class", Value = string.Format("{0}", node.Path.Count(n => n == '|') - 1 == 0? "bold" : "normal") }
      });

      // The context-menu marker appears in global admin mode or when the node reports the current
      // user as its admin.
      if (isAdminMod || node.IsUserAdmin)
      {
        WriteTag(sb, "span", "", new[] { new TagAttribute { Name = "class", Value = "hover cm" }, new TagAttribute { Name = "href", Value = "#" } });
      }

      WriteEndTag(sb, "a");

      WriteEndTag(sb, "div");

      // Build the child nodes
      if (hasChildren)
      {
        // Children are written into the markup even when collapsed and are only hidden with
        // display: none; children that fail the visibility test render as nothing.
        WriteBeginTag(sb, "div", new[] { new TagAttribute { Name = "class", Value = "children" }, new TagAttribute { Name = "style", Value = string.Format("display: {0}", isExpanded ? "block" : "none") } });
        WriteBeginTag(sb, "ul", new[] { new TagAttribute { Name = "class", Value = "tree" } });

        foreach (ITreeNode child in node.Children)
        {
          sb.Append(Node(child, isAdminMod, visibleNodeIds, selectedNodeId, selectedNodePath));
        }

        WriteEndTag(sb, "ul");
        WriteEndTag(sb, "div");
      }

      WriteEndTag(sb, "li");

      return sb.ToString();
    }

    #region Internal Utility functions

    /// <summary>
    /// Attribute values are written exactly as given, inside double quotes and without encoding, so
    /// callers encode text themselves, as Node does for Path.
    /// </summary>
    private struct TagAttribute
    {
      public string Name { get; set; }
      public string Value { get; set; }

      public override string ToString()
      {
        return string.Format("{0}={1}{2}{1}", Name, '"', Value);
      }
    }

    private static void WriteTag(StringBuilder sb, string tagName, string innerHtml, params TagAttribute[] attributes)
    {
      WriteBeginTag(sb, tagName, attributes);
      sb.Append(innerHtml);
      WriteEndTag(sb, tagName);
    }

    /// <summary>
    /// Writes "&lt;name " and then each attribute's ToString in order, followed by "&gt;"; a null
    /// attributes array gives a tag with no attributes.
    /// </summary>
    private static void WriteBeginTag(StringBuilder sb, string tagName, params TagAttribute[] attributes)
    {
      sb.Append(string.Format("<{0} ", tagName));
      if (attributes != null)
      {
        foreach (TagAttribute attribute in attributes)
        {
          sb.Append(attribute.ToString());
        }
      }
      sb.Append(">");
    }

    private static void WriteEndTag(StringBuilder sb, string tagName)
    {
      sb.Append(string.Format("</{0}>", tagName));
    }

    #endregion

    /// <summary>
    /// Expanded when the node lies on selectedNodePath but is not its last entry, or when the
    /// AutoExpandKBTree setting reads TRUE in any letter case; the setting is fetched on every
    /// call. For the path "3|7|12|", node 3 matches StartsWith("3|") and node 7 contains "|7|",
    /// while node 12 ends with "|12|" and stays collapsed. A selected root path "3|" is still
    /// expanded, since it cannot end with "|3|". selectedNodePath must not be null.
    /// </summary>
    private static bool IsExpandedNode(ITreeNode node, string selectedNodePath)
    {
      bool autoExpand = Settings.GetFromDatabase("AutoExpandKBTree").ToUpperInvariant() == "TRUE" ? true : false;
      var result = (!selectedNodePath.EndsWith(string.Concat('|', node.Id.ToString(), '|')) && (selectedNodePath.IndexOf(string.Concat('|', node.Id.ToString(), '|')) > -1 || selectedNodePath.StartsWith(string.Concat(node.Id.ToString(), '|')))) || autoExpand;

      return result;
    }
  }
}
