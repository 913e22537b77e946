/*
 * Builds HTML for task-type combo box values. RenderListBox nests sortable lists of a type tree,
 * recursing through each node's child collection. RenderTaskListBox produces a chain of select
 * elements for one field, one per level of a selected path, by matching ParentId across a flat
 * list and handing each level to CreateSelectList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using AlraNix.Domain.Models;

namespace AlraNix.Mvc.ViewHelpers
{
  public static class TypeListBoxHelper
  {
    public static string RenderListBox(IEnumerable<TaskTypeComboBox> list, string defaultValue)
    {
      // A null list leaves treeList null, and the list == null test short-circuits before Any, so
      // null and empty input both return an empty string; this also ends the recursion at leaves.
      IList<TaskTypeComboBox> treeList = list as IList<TaskTypeComboBox> ?? list?.ToList<TaskTypeComboBox>();
      if (list == null || !treeList.Any())
      {
        return "";
      }
      var sb = new StringBuilder();
      // HACK wrap in ul beause recursion
      sb.Append("<ul class=\"combobox sortable\">");
      foreach (TaskTypeComboBox node in treeList)
      {
        int itemId;
        // An unparseable defaultValue leaves itemId at 0.
        int.TryParse(defaultValue, out itemId);

        // Archived children are left out and the rest are ordered by SortOrder; their nested ul
        // ends up inside this item's li.
        var childrenHtml = RenderListBox(node.TaskTypeComboBoxes.Where(p => !p.IsArchive).OrderBy((TaskTypeComboBox s) => s.SortOrder), defaultValue);

        sb.AppendFormat("<li id=\"{0}\" data-id=\"{0}\">", node.Id)
            .Append("<div class=\"handlewrapper\">")
            .Append("<img src=\"img/sort.gif\" class=\"handle\"/>")
            .Append("</div>");
        sb.Append("<span id=\"text\">");
        if (itemId == node.Id)
        {
          sb.Append("<b>");
        }
        sb.Append(WebUtility.HtmlEncode(node.Name));
        if (itemId == node.Id)
        {
          sb.Append("</b>");
        }
        sb.Append("</span>");
        sb.Append("<a class=\"context\" href=\"#\"><img src=\"img/contextmenu.gif\"/></a>");
        sb.Append(childrenHtml);
        sb.Append("</li>");

      }
      sb.Append("</ul>");
      return sb.ToString();
    }

    public static string RenderTaskListBox(IEnumerable<int> ids, IEnumerable<TaskTypeComboBox> values, int fid, bool @readonly, bool forbidden, bool @required, string classes, int? value = null)
    {
      // ids is the selected chain from top to bottom. For example, with ids [4, 9] where 9 has
      // children 15 and 16, the output is a select of 4's siblings with 4 chosen, a select of 9's
      // siblings with 9 chosen, and then a select of 15 and 16 with the blank option chosen. Empty
      // ids give a single select of the field's root values.
      bool islast = true;
      StringBuilder sb = new StringBuilder();
      var enumids = ids as int[] ?? ids.ToArray();
      if (!enumids.Any())
      {
        var options = values.Where(x => x.ParentId == null && x.TaskTypeFieldId == fid).OrderBy(x => x.SortOrder);
        CreateSelectList(sb, options, values, 0, fid, 0, @readonly, forbidden, @required, classes, value);
      }
      var fr = true;
      foreach (var id in enumids)
      {
        var entry = values.FirstOrDefault(x => x.Id == id && x.TaskTypeFieldId == fid);
        if (entry == null)
        {
          continue;
        }
        var options = values.Where(x => x.ParentId == entry.ParentId && x.TaskTypeFieldId == fid).OrderBy(x => x.SortOrder);
        // islast ends up describing the last id that was found: it is true when that id has no
        // children.
        islast = options.Any(x => x.Id == id && !values.Any(c => c.ParentId == x.Id));
        // The level is the count of '|' in Path minus one; only the first select carries required.
        CreateSelectList(sb, options, values, id, fid, entry.Path.Count(c => c == '|') - 1, @readonly, forbidden, fr && @required, classes, value);
        fr = false;
      }
      if (!islast)
      {
        var last = enumids.Last();
        var entry = values.FirstOrDefault(x => x.ParentId == last && x.TaskTypeFieldId == fid);
        if (entry == null)
        {
          return sb.ToString();
        }
        var options = values.Where(x => x.ParentId == entry.ParentId && x.TaskTypeFieldId == fid).OrderBy(x => x.SortOrder);
        CreateSelectList(sb, options, values, 0, fid, entry.Path.Count(c => c == '|') - 1, @readonly, forbidden, false, classes, value);
      }
      return sb.ToString();
    }

    private static void CreateSelectList(StringBuilder sb, IEnumerable<TaskTypeComboBox> options, IEnumerable<TaskTypeComboBox> allValues, int sid, int fid, int level, bool @readonly, bool forbidden, bool @required, string classes, int? value)
    {
      // Every select in a chain gets the same id and name, mfield{fid}; only data-level tells them
      // apart.
      sb.AppendFormat("<select class=\"px300 treetypecombo {2} {3} {4}\" data-fieldid=\"{0}\" data-level=\"{1}\" id=\"mfield{0}\" name=\"mfield{0}\"", fid, level, forbidden ? "hidden" : "", @required ? "required" : "", classes);

      if (@readonly)
      {
        sb.Append(" disabled=\"true\"");
      }
      sb.Append(">");
      sb.Append("<option value=\"\"");
      var arr_opt = options as TaskTypeComboBox[] ?? options.ToArray();

      // The blank option is preselected only when no explicit value is given and sid is either 0
      // or not among these options.
      if (!value.HasValue && (!arr_opt.Select(x => x.Id).Contains(sid) || sid == 0))
      {
        sb.Append(" selected=\"true\"");
      }
      sb.Append("></option>");

      foreach (TaskTypeComboBox option in arr_opt)
      {
        sb.AppendFormat("<option value=\"{0}\"", option.Id);
        if (value.HasValue && option.Id == value.Value || (option.Id == sid && sid != 0))
        {
          sb.Append(" selected=\"true\"");
        }
        // data-islast is "true" when no value in allValues has this option as its parent.
        var islast = allValues.Any(x => x.ParentId == option.Id);
        sb.Append(!islast ? " data-islast=\"true\"" : " data-islast=\"false\"");
        sb.Append("/>");
        sb.Append(WebUtility.HtmlEncode(option.Name));
        sb.Append("</option>");
      }
      sb.Append("</select>");
    }
  }
}
