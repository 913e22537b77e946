/*
 * Renders an HTML multiple-select of functional roles, keyed by each role object's runtime class
 * name rather than by an id. MultipleSelect builds the markup with the private Write* helpers,
 * which append tags and quoted attributes to one StringBuilder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using AlraNix.Domain.Models.FunctonalRoles;

namespace AlraNix.Mvc.ViewHelpers
{
  public static class WorkflowViewHelper
  {
    #region Internal Utility functions

    /// <summary>
    /// Values are written inside double quotes without encoding; MultipleSelect encodes only the
    /// option text.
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

    public static string MultipleSelect(string id, IEnumerable<IFunctionalRole> dataSource, string[] selectedValues, string classes)
    {
      StringBuilder sb = new StringBuilder();

      // <select multiple="true">
      WriteBeginTag(sb, "select", new[] {
        new TagAttribute { Name = "class", Value = " " + classes },
        new TagAttribute { Name = "id", Value = id },
        new TagAttribute { Name = "name", Value = id },
        new TagAttribute { Name = "multiple", Value = "true" }
      });

      // <option>
      foreach (IFunctionalRole item in dataSource)
      {
        // Options are identified by runtime type name, so roles of the same class share one value
        // and are selected or unselected together. Matching against selectedValues is an exact,
        // case-sensitive string comparison.
        var className = item.GetType().Name;

        if (selectedValues.Any(selectedValue => selectedValue == className))
        {
          // <option value="className" selected="true">
          WriteBeginTag(sb, "option", new[]
          {
                        new TagAttribute { Name = "value", Value = className },
                        new TagAttribute { Name = "selected", Value = "true" }
                    });
        }
        else
        {
          // <option value="className">
          WriteBeginTag(sb, "option", new[]
          {
                        new TagAttribute { Name = "value", Value = className }
                    });
        }

        sb.Append(HttpUtility.HtmlEncode(item.Name));

        WriteEndTag(sb, "option");
      }

      WriteEndTag(sb, "select");

      return sb.ToString();
    }
    #endregion
  }
}
