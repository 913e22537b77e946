using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Объект (актив) заявки</summary>
    [Table("TaskAsset")]
    [PrimaryKey(nameof(TaskId), nameof(AssetId))]
    public class TaskAsset : EntityBase
    {
        public int TaskId { get; set; }
        public int AssetId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskAssets")] public virtual Task Task { get; set; }
        [ForeignKey("AssetId"), InverseProperty("TaskAssets")] public virtual Asset Asset { get; set; }
    }
}
