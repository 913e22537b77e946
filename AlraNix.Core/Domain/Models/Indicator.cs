using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Целевое значение показателя аналитического отчёта (в часах)
    /// </summary>
    [Table("Indicator")]
    public class Indicator : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string Keyword { get; set; }

        public decimal Target { get; set; }
    }
}
