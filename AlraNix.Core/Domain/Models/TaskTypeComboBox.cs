using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Опция выпадающего списка (дерева) дополнительного поля типа заявки
    /// </summary>
    [Table("TaskTypeComboBox")]
    public class TaskTypeComboBox : EntityBase, IFieldComboBox
    {
        [Key]
        public int Id { get; set; }
        public int TaskTypeFieldId { get; set; }

        [NotMapped]
        public int FieldId { get => TaskTypeFieldId; set => TaskTypeFieldId = value; }

        public int SortOrder { get; set; }
        public int? ParentId { get; set; }

        /// <summary>
        /// Materialized path of ids, kept by the database
        /// </summary>
        public string Path { get; set; }

        public bool IsArchive { get; set; }

        [NotMapped]
        public string Name { get; set; }

        [NotMapped]
        public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        public override void OnLoaded() { Name = NameXml.GetCurrentLanguageText(); }

        /// <summary>
        /// Names from the root option down to this one.
        /// </summary>
        [NotMapped]
        public string BreadCrumbs => Parent != null ? Parent.BreadCrumbs + " / " + NameXml.GetCurrentLanguageText() : NameXml.GetCurrentLanguageText();

        /// <summary>
        /// Options that are not archived.
        /// </summary>
        public static IQueryable<TaskTypeComboBox> GetActuals(AlraNixDataContext dc) => GetActuals(dc.TaskTypeComboBoxes);

        public static IQueryable<TaskTypeComboBox> GetActuals(IQueryable<TaskTypeComboBox> query) => query.Where(c => !c.IsArchive);

        [ForeignKey("TaskTypeFieldId")]
        [InverseProperty("TaskTypeComboBoxes")]
        public virtual TaskTypeField TaskTypeField { get; set; }

        [ForeignKey("ParentId")]
        [InverseProperty("TaskTypeComboBoxes")]
        public virtual TaskTypeComboBox Parent { get; set; }

        [InverseProperty("Parent")]
        public virtual ICollection<TaskTypeComboBox> TaskTypeComboBoxes { get; set; } = new HashSet<TaskTypeComboBox>();
    }
}
