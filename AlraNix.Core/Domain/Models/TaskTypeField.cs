using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Дополнительное поле типа заявки
    /// </summary>
    [Table("TaskTypeField")]
    public class TaskTypeField : FieldBase<TaskTypeComboBox>, IField<TaskTypeComboBox>
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Тип заявки
        /// </summary>
        public int TypeId { get; set; }

        /// <summary>
        /// Номер поля для нестандартных типов (переговорные, водители ...)
        /// </summary>
        public int? CustomFieldId { get; set; }

        public string DefaultValue { get; set; }

        [NotMapped]
        public XElement DefaultValueXml { get => DefaultValueXmlMapped.ToXml(); set => DefaultValueXmlMapped = value?.ToString(); }

        [Column("DefaultValueXml", TypeName = "xml")]
        public string DefaultValueXmlMapped { get; set; }

        [NotMapped]
        public string Unit { get; set; }

        [NotMapped]
        public XElement UnitXml { get => UnitXmlMapped.ToXml(); set => UnitXmlMapped = value?.ToString(); }

        [Column("UnitXml", TypeName = "xml")]
        public string UnitXmlMapped { get; set; }

        public bool ShowAdditionalFields { get; set; }
        public bool TypeLocked { get; set; }
        public bool NotDeleted { get; set; }
        public bool IsSelectTree { get; set; }

        public override void OnLoaded()
        {
            base.OnLoaded();
            Unit = UnitXml.GetCurrentLanguageText();
            // Text fields keep their default per language; other types store it as plain value.
            if ((FieldType == FieldType.String || FieldType == FieldType.Text) && DefaultValueXml != null)
                DefaultValue = DefaultValueXml.GetCurrentLanguageText();
        }

        /// <summary>
        /// Parts of SortOrder "container|group|field" as numbers (0 when absent).
        /// </summary>
        private int OrderNum(int i)
        {
            var parts = (SortOrder ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > i && int.TryParse(parts[i], out var n) ? n : 0;
        }

        [NotMapped]
        public int OrderNumContainer => OrderNum(0);

        [NotMapped]
        public int OrderNumGroup => OrderNum(1);

        [NotMapped]
        public int OrderNumField => OrderNum(2);

        protected override string ControllerName => "tasktypedesignerfield";

        [NotMapped]
        public override ICollection<TaskTypeComboBox> FieldCombBoxs => TaskTypeComboBoxes;

        public static NameValueCollection Options => new NameValueCollection
        {
            { ((int)FieldType.String).ToString(), ResourceHelper.GeneralResource("Asset.String") },
            { ((int)FieldType.Text).ToString(), ResourceHelper.GeneralResource("Asset.Text") },
            { ((int)FieldType.Numeric).ToString(), ResourceHelper.GeneralResource("Asset.Number") },
            { ((int)FieldType.Date).ToString(), ResourceHelper.GeneralResource("Asset.Date") },
            { ((int)FieldType.Bool).ToString(), ResourceHelper.GeneralResource("Asset.Checkbox") },
            { ((int)FieldType.Select).ToString(), ResourceHelper.GeneralResource("Asset.Dropdown") },
            { ((int)FieldType.File).ToString(), ResourceHelper.GeneralResource("Asset.File") },
        };

        /// <summary>
        /// Options of a list field: key is the option id (byId) or its name, value is the name.
        /// comboBoxes replaces the field's own options (e.g. only not archived ones).
        /// </summary>
        public NameValueCollection GetComboboxValues(bool byId, IEnumerable<TaskTypeComboBox> comboBoxes = null)
        {
            var result = new NameValueCollection();
            foreach (var item in (comboBoxes ?? TaskTypeComboBoxes).Where(c => c.TaskTypeFieldId == Id).OrderBy(c => c.SortOrder))
            {
                var name = item.NameXml.GetCurrentLanguageText();
                result.Add(byId ? item.Id.ToString() : name, name);
            }
            return result;
        }

        /// <summary>
        /// Option id (as stored in the field value) to its full name.
        /// </summary>
        public Dictionary<string, string> GetDictionaryComboboxValues(IEnumerable<TaskTypeComboBox> comboBoxes = null) =>
            (comboBoxes ?? TaskTypeComboBoxes).Where(c => c.TaskTypeFieldId == Id)
                .ToDictionary(c => c.Id.ToString(), c => c.BreadCrumbs);

        [ForeignKey("TypeId")]
        [InverseProperty("TaskTypeFields")]
        public virtual TaskType TaskType { get; set; }

        [InverseProperty("TaskTypeField")]
        public virtual ICollection<TaskTypeComboBox> TaskTypeComboBoxes { get; set; } = new HashSet<TaskTypeComboBox>();

        [InverseProperty("TaskTypeField")]
        public virtual ICollection<TaskTypeFieldPermission> TaskTypeFieldPermissions { get; set; } = new HashSet<TaskTypeFieldPermission>();
    }
}
