using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Вариант для настроек-правил (*DefinitionRule): Name - измерение, EntityTypes - правила, где оно доступно
    /// </summary>
    [Table("RuleOption")]
    public class RuleOption : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public string EntityTypes { get; set; }
    }
}
