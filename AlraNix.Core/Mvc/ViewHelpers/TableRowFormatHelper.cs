/*
 * Wraps the cell templates of a table's columns in "openlink" anchors, writing into the same
 * NameValueCollection keyed by column Id. Every shorter overload forwards to the six-argument
 * method and fills in whatever it lacks with an empty ViewData, a new empty exclude list, or empty
 * href and property strings. The main method picks the columns to link and unwraps any anchor a
 * template already holds. It then builds one link pattern per column from the reused attributes,
 * the href, the property text or the controller name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.Table;

namespace AlraNix.Mvc.ViewHelpers
{
    public static class TableRowFormatHelper
    {
        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            ViewData viewData)
        {
            return AddLinksToCell(format, columns, viewData, new List<string>(), "", "");
        }
        
        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            string href)
        {
            return AddLinksToCell(format, columns, new ViewData(), new List<string>(), href, "");
        }

        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            ViewData viewData, List<string> exclude)
        {
            return AddLinksToCell(format, columns, viewData, exclude, "", "");
        }

        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            List<string> exclude, string href)
        {
            return AddLinksToCell(format, columns, new ViewData(), exclude, href, "");
        }

        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns, 
            string href, string property)
        {
            return AddLinksToCell(format, columns, new ViewData(), new List<string>(), href, property);
        }

        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            ViewData viewData, string href, string property)
        {
            return AddLinksToCell(format, columns, viewData, new List<string>(), href, property);
        }
        
        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            List<string> exclude, string href, string property)
        {
            return AddLinksToCell(format, columns, new ViewData(), exclude, href, property);
        }
        
        
        public static NameValueCollection AddLinksToCell(this NameValueCollection format, Column[] columns,
            ViewData viewData, List<string> exclude, string href, string property)
        {
            // An "excel" key in the view data skips all linking, so the formats come back
            // unchanged.
            if (viewData.ContainsKey("excel")) return format;

            // "Id" is appended to the caller's own list, so the Id column is never linked. The
            // uppercased copy makes the exclusion case-insensitive, so "name" excludes column
            // Name.
            exclude.Add("Id");
            exclude = exclude.Select(e => e.ToUpper()).ToList();
            
            foreach (var c in columns.Where(c =>  c.Type != ColumnType.NoType && !exclude.Contains(c.Id.ToUpper())))
            {
                var attr = string.Empty;
                // An existing anchor is unwrapped: the text between "<a" and the next ">" is kept
                // as attr, and that opening tag plus every "</a>" is removed. For "<a
                // href=\"x\">{@Name}</a>", attr becomes " href=\"x\"" and the cell becomes
                // "{@Name}".
                if (format[c.Id] != null && format[c.Id].Contains("<a"))
                {
                    attr = format[c.Id].Substring(format[c.Id].IndexOf("<a", StringComparison.Ordinal) + 2);
                    attr = attr.Substring(0, attr.IndexOf(">", StringComparison.Ordinal));

                    format[c.Id] = format[c.Id].Replace("<a" + attr + ">", "").Replace("</a>", "");
                }

                var cssclass = "";

                // Only for the "company" controller: Name gets the archive class when its old
                // anchor carried level="false", and Domain gets it when the anchor did not. The
                // {@IsArchive} placeholder is filled in for each row.
                if (viewData.ContainsKey("Controller") && viewData["Controller"].ToString() == "company" && c.Id != "ServiceDeskPath" && c.Id != "IsArchive")
                {
                    if (((c.Id == "Name" && attr.Contains("level=\"false\"")) || (c.Id == "Domain" && !attr.Contains("level=\"false\""))))
                    {
                        cssclass = " spanisarchive{@IsArchive}";
                    }
                }

                string pattern;
                // Reused anchor attributes take precedence, and href and property are then
                // ignored. Without them, href is followed by the row's {@Id}. When only property
                // is given the link is "#", and when neither is given it points to the
                // controller's view path, such as "company.ivp/view/{@Id}".
                if (string.IsNullOrEmpty(attr))
                {
                    if (string.IsNullOrEmpty(href))
                    {
                        if (string.IsNullOrEmpty(property))
                        {
                            // The span shows the column's existing template, or the placeholder
                            // "{@ColumnId}" when the column had none.
                            pattern = string.Format(
                                "<a class=\"openlink\" href=\"{1}.ivp/view/{0}\"><span class=\"{3}\"id=\"{0}\">&nbsp;{2}</span></a>",
                                "{@Id}", viewData["Controller"], format[c.Id] ?? "{@" + c.Id + "}", cssclass);
                        }
                        else
                        {
                            // property is placed as raw text inside the opening anchor tag, for
                            // example as extra attributes.
                            pattern = string.Format(
                                "<a class=\"openlink\" href=\"#\" "+property+"><span class=\"{2}\" id=\"{0}\">&nbsp;{1}</span></a>",
                                "{@Id}", format[c.Id] ?? "{@" + c.Id + "}", cssclass);
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(property))
                        {
                            pattern = string.Format(
                                "<a class=\"openlink\" href=\"{0}{1}\"><span class=\"{3}\" id=\"{1}\">&nbsp;{2}</span></a>",
                                href, "{@Id}", format[c.Id] ?? "{@" + c.Id + "}", cssclass);
                        }
                        else
                        {
                            pattern = string.Format(
                                "<a class=\"openlink\" href=\"{1}{0}\" "+property+"><span class=\"{3}\" id=\"{0}\">&nbsp;{2}</span></a>",
                                "{@Id}", href, format[c.Id] ?? "{@" + c.Id + "}", cssclass);
                        }
                    }
                }
                else
                {
                    pattern = string.Format(
                        "<a class=\"openlink\" {0}><span class=\"{3}\" id=\"{1}\">&nbsp;{2}</span></a>",
                        attr, "{@Id}", format[c.Id] ?? "{@" + c.Id + "}", cssclass);
                }

                // The old template is overwritten in place, so later readers of this collection
                // see the linked version.
                format[c.Id] = pattern;
            }

            // The same collection that was passed in is returned, which lets callers chain these
            // calls.
            return format;
        }
    }
}
