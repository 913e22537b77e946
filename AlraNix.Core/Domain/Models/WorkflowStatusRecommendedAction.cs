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
    /// Рекомендуемое действие в статусе маршрута для ролей в заявке
    /// </summary>
    [Table("WorkflowStatusRecommendedAction")]
    public class WorkflowStatusRecommendedAction : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowStatusId { get; set; }

        /// <summary>
        /// Роли в заявке через запятую: 0 - автор, 1 - исполнитель, 2 - согласующий, 3 - наблюдатель
        /// </summary>
        public string TaskRoleTypes { get; set; }

        public int? SortOrder { get; set; }

        [NotMapped]
        public XElement RecommendedActionXml { get => RecommendedActionXmlMapped.ToXml(); set => RecommendedActionXmlMapped = value?.ToString(); }

        [Column("RecommendedActionXml", TypeName = "xml")]
        public string RecommendedActionXmlMapped { get; set; }

        /// <summary>
        /// Filled by OnLoaded from RecommendedActionXml.
        /// </summary>
        [NotMapped]
        public string RecommendedAction { get; set; }

        public override void OnLoaded() { RecommendedAction = RecommendedActionXml.GetCurrentLanguageText(); }

        [ForeignKey("WorkflowStatusId")]
        [InverseProperty("WorkflowStatusRecommendedActions")]
        public virtual WorkflowStatus WorkflowStatus { get; set; }
    }
}
