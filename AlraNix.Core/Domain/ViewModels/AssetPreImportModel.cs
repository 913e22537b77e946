/*
 * Staging record for one import row: the asset, its history entry and field values together with
 * the raw row, plus insert and update flags.
 */
using System.Collections.Generic;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class AssetPreImportModel
    {
        public int Id { get; set; }

        public Asset Asset { get; set; }

        public AssetHistory AssetHistory { get; set; }

        public List<AssetFieldValue> AssetFieldValues { get; set; }

		public Dictionary<string, object> Row { get; set; }

        public bool IsInsert { get; set; }

        public bool IsUpdate { get; set; }
    }
}
