/*
 * Maps one row of the TaskTypeMainField table, which ties a task type to a main field by number
 * and carries localized name, hint and default value text. Each text is stored as a string in an
 * xml-typed column. A NotMapped XElement property converts that string with ToXml on read and
 * serializes on write. OnLoaded then turns each element into a plain string for the current
 * language. The permissions collection starts empty in the constructor, and the TaskType
 * navigation is resolved through TaskTypeId.
 */
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("TaskTypeMainField")]
    public class TaskTypeMainField : EntityBase, IEntity
    {
        /// <summary>
        /// Name, Hint and DefaultValue are not persisted and stay null until OnLoaded fills them
        /// from the XML columns.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Hint { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Each wrapper property re-reads its mapped string, so calling this again after a
        /// *XmlMapped column changes refreshes the three strings.
        /// </summary>
        public override void OnLoaded()
        {
            Name = NameXml.GetOnlyCurrentLanguageText();
            Hint = HintXml.GetOnlyCurrentLanguageText();
            // IsCommentHiddenForClient uses GetCurrentLanguageText for its default, while every other field
            // uses GetOnlyCurrentLanguageText.
            DefaultValue = MainField == (int)TaskMainFieldsEnum.IsCommentHiddenForClient ? DefaultValueXml.GetCurrentLanguageText() : DefaultValueXml.GetOnlyCurrentLanguageText();
        }

        /// <summary>
        /// An empty HashSet lets callers add permissions to a new entity straight away instead of
        /// finding a null collection.
        /// </summary>
        public TaskTypeMainField()
        {
            this.TaskTypeMainFieldPermissions = new HashSet<TaskTypeMainFieldPermission>();
        }
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        public int TaskTypeId { get; set; }
        /// <summary>
        /// Holds a TaskMainFieldsEnum value as an int, compared in OnLoaded against
        /// IsCommentHiddenForClient to pick how DefaultValue is read.
        /// </summary>
        public int MainField { get; set; }
        /// <summary>
        /// The getter builds its result from NameXmlMapped on every call, so editing the returned
        /// element changes nothing stored until it is assigned back. Assigning null stores null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Xml.Linq.XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }

        /// <summary>
        /// Only this string reaches the database, because the XElement property above is NotMapped.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Xml.Linq.XElement HintXml { get => HintXmlMapped.ToXml(); set => HintXmlMapped = value?.ToString(); }

        [System.ComponentModel.DataAnnotations.Schema.Column("HintXml", TypeName = "xml")]
        public string HintXmlMapped { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Xml.Linq.XElement DefaultValueXml { get => DefaultValueXmlMapped.ToXml(); set => DefaultValueXmlMapped = value?.ToString(); }

        [System.ComponentModel.DataAnnotations.Schema.Column("DefaultValueXml", TypeName = "xml")]
        public string DefaultValueXmlMapped { get; set; }
        public Nullable<System.DateTime> Changed { get; set; }
        public Nullable<int> EditorId { get; set; }

        /// <summary>
        /// Pairs with the TaskTypeMainField navigation on TaskTypeMainFieldPermission, so the model
        /// has one relationship and not two.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("TaskTypeMainField")]
        public virtual ICollection<TaskTypeMainFieldPermission> TaskTypeMainFieldPermissions { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("TaskTypeId")]
        public virtual TaskType TaskType { get; set; }
    }

}
