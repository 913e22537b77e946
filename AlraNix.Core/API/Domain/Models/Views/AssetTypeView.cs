/*
 * An asset type: name, icon URL, archive flag, optional external id, an InventoryNumberInName flag
 * and an optional list of its custom fields as AssetTypeFieldView items.
 */
using System.Collections.Generic;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class AssetTypeView
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Image16Url { get; set; }
        public bool IsArchive { get; set; }
        public int? ExternalId { get; set; }
        public bool InventoryNumberInName { get; set; }
        public List<AssetTypeFieldView>? AssetTypeFields { get; set; }
    }
}
