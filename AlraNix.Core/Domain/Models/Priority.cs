using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Приоритет заявки
    /// </summary>
    [Table("Priority")]
    public class Priority : LocalizedEntityBase, INamedEntity
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Путь к картинке 16
        /// </summary>
        public string Image16 { get; set; }

        public int? SortOrder { get; set; }
    }
}
