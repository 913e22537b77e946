/*
 * Extension methods that turn XML documents into view-model arrays and lists. They also parse
 * strings into XElement and read or write single child elements. The readers treat a null source
 * as empty and return empty collections. They expect every element they visit to carry the
 * required attributes.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Helpers
{
    public static class XElementExtensions
    {
        public static UserView[] GetUsers(this XElement source)
        {
            if (source == null) return Array.Empty<UserView>();

            // Visits descendants at every depth. Any of them lacking Id or Name throws, as does a
            // non-numeric Id.
            return source.Descendants().Select(x => new UserView()
            {
                Id = Convert.ToInt32(x.Attribute("Id")!.Value),
                Name = x.Attribute("Name")!.Value.ToString(CultureInfo.InvariantCulture)
            }).ToArray();
        }

        public static XElement ToXElement(this string source)
        {
            XElement xml = null;
            try
            {
                if (source != null)
                {
                    // Invalid XML is swallowed below, so null means either null input or
                    // unparsable text.
                    xml = XElement.Parse(source);
                }
            }
            catch
            {
            }

            return xml;
        }
        public static XElement ToXml(this string source)
        {
            return source.ToXElement();
        }

        public static List<TaskTreeView> GetTaskTreeFromXml(this XElement source)
        {
            if (source == null) return new List<TaskTreeView>();

            return source.Descendants().Select(x => new TaskTreeView()
            {
                Id = Convert.ToInt32(x.Attribute("Id")!.Value),
                Path = x.Attribute("Path")!.Value
            }).ToList();
        }

        public static IdName[] GetTaskCategories(this XElement source)
        {
            if (source == null) return Array.Empty<IdName>();

            // Only elements named "c" become categories, each named from its first Language
            // descendant.
            return source.Descendants("c").Select(x =>
            {
                var id = Convert.ToInt32(x.Attribute("Id")!.Value);
                var name = x.Descendants("Language").FirstOrDefault().GetCurrentLanguageText();

                return new IdName() { Id = id, Name = name };
            }).ToArray();
        }

        public static string GetElementValue(this XElement source, string elementName)
        {
            // Returns the first direct child's text, or an empty string when the source is null or
            // has no such child.
            var element = source?.Element(elementName);
            if (element != null)
            {
                if (!source.Elements(elementName).Any())
                {
                    return string.Empty;
                }

                return element.Value;
            }

            return string.Empty;
        }

        public static XElement SetElementValue(this XElement source, string rootName, string elementName, string value)
        {
            var val = value ?? "";
            // A null source is replaced by a new root named rootName, so a null source with
            // element "name" and a null value yields <data><name></name></data> for rootName
            // "data".
            var data = source ?? new XElement(rootName);
            if (data.Elements(elementName).Any())
            {
                // Only the first matching child is updated; any further duplicates keep their old
                // values.
                data.Element(elementName)?.SetValue(val);
            }
            else
            {
                data.Add(new XElement(elementName, val));
            }

            // Returns a copy, while a non-null source has still been modified in place above.
            return new XElement(data);
        }
    }
}
