/*
 * Flat description of one asset: id, inventory number, name, type id and name, optional parent
 * with its path and full name, optional owner, last change time and a Data string.
 */
using System;

#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class AssetView
    {
        public int Id { get; set; }
        public string? InventoryNumber { get; set; }
        public string? Name { get; set; }
        public int TypeId { get; set; }
        public int? ParentId { get; set; }
        public string? Path { get; set; }
        public string? TypeName { get; set; }
        public string? FullParentName { get; set; }
        public int? OwnerId { get; set; }
        public DateTime? Changed { get; set; }
        public string? Data { get; set; }
    }
}
