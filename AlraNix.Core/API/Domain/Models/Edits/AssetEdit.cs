/*
 * Editable asset record with its id, inventory number and type, an optional parent and owner, a
 * path, display names and an untyped Data payload.
 */
namespace AlraNix.API.Domain.Models.Edits
{
    public class AssetEdit
    {
        public int Id { get; set; }

        public string InventoryNumber { get; set; }

        public string Name { get; set; }

        public int TypeId { get; set; }

        public int? ParentId { get; set; }

        public string Path { get; set; }

        public string TypeName { get; set; }

        public string FullParentName { get; set; }

        public int? OwnerId { get; set; }

        public object Data { get; set; }
    }
}
