/*
 * Asset row for a task: its name, inventory number, and its type's icon, name and number-in-name
 * flag.
 */
using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    public class TaskAssetView : IEntity
    {
        public int Id { get; set; }

        public string Name  { get; set; }

        public string AssetTypeImage16 { get; set; }

        public string AssetTypeName { get; set; }

        public bool AssetTypeInventoryNumberInName { get; set; }

        public string InventoryNumber { get; set; }
    }
}
