using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Настройка системы (ключ - значение)
    /// </summary>
    [Table("Settings")]
    public class Settings : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Тип поля редактирования (4 - список флажков RuleOption)
        /// </summary>
        public int FieldTypeId { get; set; }

        /// <summary>
        /// Настройка только для чтения
        /// </summary>
        public bool IsDisable { get; set; }

        public int? SortOrder { get; set; }
        public string DescriptionRU { get; set; }
        public string DescriptionEN { get; set; }
        public string SettingDescriptionRU { get; set; }
        public string SettingDescriptionEN { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }
    }
}
