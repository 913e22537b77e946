/*
 * Tracks one asset import run: the options chosen before it, the parsed columns and rows, and the
 * per-outcome counters and error text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlraNix.Domain.ViewModels
{
    public class AssetImportDetails
    {
        public DateTime? ImportAt { get; set; }

        public bool IsUpdate { get; set; }

        public bool IsArchiveWhenNotExists { get; set; }

        public bool IsDeleteWhenNotExists { get; set; }

        public bool IsNotImport { get; set; }

        public int AssetTypeId { get; set; }

        public int Amount { get; set; }

        /// <summary>
        /// Starts as an empty list, as Rows does, so both can be appended to without a null check.
        /// </summary>
        public List<string> Columns { get; set; } = new List<string>();

        /// <summary>
        /// System.Text.Json skips Rows, so a serialized result carries columns and counters but no
        /// row data.
        /// </summary>
        [JsonIgnore]
        public List<Dictionary<string,object>> Rows { get; set; } = new List<Dictionary<string, object>>();

        public int Npp { get; set; }

        public List<IdName> AssetTypes { get; set; }

        public string ErrorMessage { get; set; }

        public DateTime? EndAt { get; set; }

        public int ErrorCnt { get; set; }

        public int UpdatedCnt { get; set; }

        public int InsertedCnt { get; set; }

        public int UnchangedCnt { get; set; }

        public int ArchivedCnt { get; set; }

        public int DeletedCnt { get; set; }
    }
}
