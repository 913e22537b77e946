/*
 * Builds a nested form layout from a flat field list. Top-level fields (those without a container)
 * are bucketed by the number before the first '|' in their sort order. Each element-group field
 * gets a child group holding the fields whose container is that group, built the same way
 * recursively, and every node records a '|'-joined path of field ids from the root. Also maps
 * field type ids to localized names and swaps newlines with <br/> tags.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlraNix.Domain.Helpers
{
    public static class EntityFormAttributeGroupHelpers
    {
        public static EntityFormAttributeGroup ToEntityFormAttributeGroup<TField>(this IEnumerable<TField> data)
            where TField : IField
        {
            // Adds a node for the field; paths grow like "12" at the top and "12|34" for field 34
            // inside group 12.
            Func<List<EntityFormAttributeGroup.Details>, TField, string, int?, EntityFormAttributeGroup.Details> append = (details, field, path, parentId) =>
            {
                var currentPath = path + (parentId.HasValue ? $"|{field.Id}" : field.Id.ToString());
                var newDetails = new EntityFormAttributeGroup.Details();
                newDetails.childs = new EntityFormAttributeGroup();
                newDetails.field = field;
                newDetails.Path = currentPath;
                details.Add(newDetails);

                return newDetails;
            };

            Action<IEnumerable<TField>, EntityFormAttributeGroup, string, int?> rec = null;
            rec = (fields, group, path, parentId) =>
            {
                foreach (var field in fields)
                {
                    // A sort order such as "3|1" files the field under key 3, next to any other
                    // field with that prefix, in input order; a non-numeric prefix drops the field
                    // and its whole subtree.
                    if (Int32.TryParse(field.SortOrder.Split('|')[0], out int sortOrder))
                    {
                        if (!group.details.TryGetValue(sortOrder, out List<EntityFormAttributeGroup.Details> details))
                        {
                            details = new List<EntityFormAttributeGroup.Details>();
                            group.details[sortOrder] = details;
                        }

                        if (field.FieldType == FieldType.ElementGroup)
                        {
                            // Children are looked up in the full input, not just the current
                            // level, so groups may nest to any depth.
                            var fieldChilds = data.Where(p => p.ContainerId == field.Id);
                            var newDetails = append(details, field, path, parentId);
                            rec(fieldChilds, newDetails.childs, newDetails.Path, newDetails.field.Id);
                        }
                        else
                        {
                            append(details, field, path, parentId);
                        }
                    }
                }
            };

            var result = new EntityFormAttributeGroup();
            var fields = data.Where(p => !p.ContainerId.HasValue);
            rec(fields, result, "", null);

            return result;
        }

        public static string GetFieldTypeName(int fieldTypeId)
        {
            switch ((FieldType)fieldTypeId)
            {
                case FieldType.Date:
                    return ResourceHelper.GeneralResource("Asset.Date");
                case FieldType.Bool:
                    return ResourceHelper.GeneralResource("Asset.Checkbox");
                case FieldType.Numeric:
                    return ResourceHelper.GeneralResource("Asset.Number");
                case FieldType.Select:
                    return ResourceHelper.GeneralResource("Asset.Dropdown");
                case FieldType.String:
                    return ResourceHelper.GeneralResource("Asset.String");
                case FieldType.Text:
                    return ResourceHelper.GeneralResource("Asset.Text");
                case FieldType.File:
                    return ResourceHelper.GeneralResource("Asset.File");
                case FieldType.CustomHtml:
                    return ResourceHelper.GeneralResource("Asset.CustomHtml");
                case FieldType.ElementGroup:
                    return ResourceHelper.GeneralResource("Asset.ElementGroup");
                // Unknown ids give an empty string rather than an error.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only the newline character is replaced, so a CRLF pair keeps its carriage return before
        /// the &lt;br/&gt;.
        /// </summary>
        public static string ReplaceBr(this string data)
        {
            var sb = new StringBuilder(data);
            return sb.Replace("\n", "<br/>").ToString();
        }

        /// <summary>
        /// Matches only the exact lowercase "&lt;br/&gt;", so &lt;br&gt; or &lt;br /&gt; are left
        /// as they are; this reverses ReplaceBr.
        /// </summary>
        public static string ReplaceN(this string data)
        {
            var sb = new StringBuilder(data);
            return sb.Replace("<br/>", "\n").ToString();
        }
    }
}
