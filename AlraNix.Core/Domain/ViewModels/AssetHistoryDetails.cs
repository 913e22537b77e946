/*
 * Holds one asset history snapshot for display, with its custom field values stored in an XML
 * element. GetAttribute reads a single field value out of that XML by field id, while Fields and
 * FieldsComputed carry the field definitions and precomputed strings beside it. EventLinks holds
 * the related events as one string.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels
{
    public class AssetHistoryDetails
    {
        public int Id { get; set; }

        public int AssetId { get; set; }

        public string TypeName { get; set; }

        public int AssetTypeId { get; set; }

        public string Name { get; set; }

        public string InventoryNumber { get; set; }

        public string IsArchive { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? Changed { get; set; }
        
        public DateTime? LastSyncDate { get; set; }

        public string CreatorName { get; set; }

        public string EditorName { get; set; }

        public string OwnerName { get; set; }

        public string OwnerCompany { get; set; }

        public string PositionName { get; set; }

        public string Comment { get; set; }

        public string FullName { get; set; }

        public XElement Data { get; set; }

        public IEnumerable<AssetTypeField> Fields { get; set; }

        public Dictionary<int, string> FieldsComputed { get; set; }

        /// <summary>
        /// Never returns null: a null Data or no matching element both give an empty string. The id
        /// is compared in invariant form, so id 12 matches an element with id="12"; for an element
        /// like &lt;f id="12"&gt;abc&lt;/f&gt; the result is "abc", and text of nested children is
        /// joined into it.
        /// </summary>
        public string GetAttribute(int id)
        {
            if (Data == null)
            {
                return "";
            }
            // Scans all descendant elements for the first one whose "id" attribute equals the
            // field id in invariant form. An element without an "id" attribute is skipped.
            XElement el = Data.DescendantNodes()
                .Select(n => new { n, xElement = n as XElement })
                .Where(a => a.xElement != null && a.xElement.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Select(a => a.n)
                .FirstOrDefault() as XElement;
            if (el == null)
            {
                return string.Empty;
            }

            return el.Value;
        }

        /// <summary>
        /// Строковое представление списка связанных событний
        /// </summary>
        public string EventLinks { get; set; }
    }
}
