/*
 * Maps a TaskTypeSettings row, which is a keyed setting whose value is kept in three shapes at
 * once: the raw string Value, BitValue and IntValue. FieldTypeId decides which shape is
 * meaningful. ChangeValue parses one string into all three. GetValueOfSetting returns the one
 * shape that matches the type. Both methods therefore have to agree on which field types use which
 * column. Name and description come from xml-typed string columns. Per-task-type values of the
 * setting hang off TaskTypeSettingsValues.
 */
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("TaskTypeSettings")]
    public class TaskTypeSetting : EntityBase, ITypeSettingsView, IEntity
    {
        /// <summary>
        /// Computed from NameXml on every read. The setter body is empty, so assigning Name has no
        /// effect and the text changes only through NameXmlMapped.
        /// </summary>
        [NotMapped]
        public string Name
        {
            get
            {
                return NameXml.GetCurrentLanguageText();
            }

            set
            {
            }
        }
        /// <summary>
        /// Like Name, it is read from DescriptionXml on each access, and assignments are ignored.
        /// </summary>
        [NotMapped]
        public string Description
        {
            get
            {
                return DescriptionXml.GetCurrentLanguageText();
            }

            set
            {
            }
        }
        /// <summary>
        /// Заполняем все поля на основе данного значения
        /// </summary>
        public void ChangeValue(string value)
        {
            // The setting's own FieldTypeId chooses how the string is parsed. A value that fails
            // to parse leaves all three fields as they were.
            switch (this.FieldTypeId)
            {
                // bool.TryParse ignores case, so "TRUE" gives BitValue true and IntValue 0, while
                // Value keeps "TRUE" exactly as given. "yes" or "1" fails and changes nothing.
                case (int)TypeSettings.FieldType.CheckBox:
                    {
                        if (bool.TryParse(value, out bool data))
                        {
                            this.Value = value;
                            this.BitValue = data;
                            this.IntValue = 0;
                        }
                        break;
                    }
                // For example, "5" sets Value "5", IntValue 5 and BitValue false. "abc", or a
                // number beyond the int range such as "99999999999", fails and changes nothing.
                case (int)TypeSettings.FieldType.CheckList:
                    {
                        if (int.TryParse(value, out int data))
                        {
                            this.Value = value;
                            this.BitValue = false;
                            this.IntValue = data;
                        }
                        break;
                    }
                case (int)TypeSettings.FieldType.ComboBox:
                    {
                        if (int.TryParse(value, out int data))
                        {
                            this.Value = value;
                            this.BitValue = false;
                            this.IntValue = data;
                        }
                        break;
                    }
                // Other field types store the string unparsed and reset both typed columns to
                // their defaults.
                default:
                    {
                        this.Value = value;
                        this.BitValue = false;
                        this.IntValue = 0;
                        break;
                    }
            }
        }
        /// <summary>
        /// Returns a boxed bool for CheckBox, a boxed int for CheckList and ComboBox, and the
        /// string otherwise, so callers must cast according to FieldTypeId.
        /// </summary>
        public object GetValueOfSetting()
        {
            switch (FieldTypeId)
            {
                case (int)TypeSettings.FieldType.CheckBox:
                    {
                        return BitValue;
                    }
                case (int)TypeSettings.FieldType.CheckList:
                    {
                        return IntValue;
                    }
                case (int)TypeSettings.FieldType.ComboBox:
                    {
                        return IntValue;
                    }
                default:
                    {
                        return Value;
                    }
            }
        }
        public TaskTypeSetting()
        {
            this.TaskTypeSettingsValues = new HashSet<TaskTypeSettingsValue>();
        }
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        /// <summary>
        /// Changing this after ChangeValue makes GetValueOfSetting read a column that was never
        /// filled. For example, a CheckBox set to "true" and then switched to ComboBox returns
        /// IntValue 0.
        /// </summary>
        public int FieldTypeId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Key { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Value { get; set; }
        [NotMapped]
        public XElement NameXml { get => StringExtensions.ToXml(NameXmlMapped); set => NameXmlMapped = value?.ToString(); }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }
        [NotMapped]
        public XElement DescriptionXml { get => StringExtensions.ToXml(DescriptionXmlMapped); set => DescriptionXmlMapped = value?.ToString(); }

        [Column("DescriptionXml", TypeName = "xml")]
        public string DescriptionXmlMapped { get; set; }
        public Nullable<int> SortOrder { get; set; }
        public string? BackGroundColor { get; set; }
        /// <summary>
        /// BitValue and IntValue are kept in step with Value only by ChangeValue. Setting them
        /// directly leaves Value unchanged.
        /// </summary>
        public bool BitValue { get; set; }
        public int IntValue { get; set; }
        public int? GroupId { get; set; }
        public Nullable<System.DateTime> Changed { get; set; }

        public Nullable<int> EditorId { get; set; }
        public string CustomName { get; set; }
        [InverseProperty("TaskTypeSetting")]
        public virtual ICollection<TaskTypeSettingsValue> TaskTypeSettingsValues { get; set; }
    }


}
