/*
 * Holds the value of one TaskTypeSetting for one TaskType. It uses the same three-shape storage as
 * the setting itself: string Value, BitValue and IntValue. This row does not store a field type,
 * so the caller passes it to ChangeValue and to GetValueOfSetting. The same type id must go to
 * both calls for the read to return the column the write filled.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("TaskTypeSettingsValues")]
    public class TaskTypeSettingsValue : EntityBase, IEntity
    {
        /// <summary>
        /// Заполняем все поля на основе данного значения
        /// </summary>
        public void ChangeValue(int settingTypeId, string value)
        {
            // settingTypeId stands in for the setting's FieldTypeId. For CheckBox, "false" gives
            // BitValue false and IntValue 0. For CheckList or ComboBox, "12" gives IntValue 12. A
            // string that fails to parse leaves every field untouched.
            switch (settingTypeId)
            {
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
                // Any other type id, including one that is not defined in FieldType, stores the
                // raw string and zeroes both typed columns.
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
        /// If fieldType differs from the one used in ChangeValue, a default value comes back. For
        /// example, a value written as ComboBox "12" and read as CheckBox returns false.
        /// </summary>
        public object GetValueOfSetting(int fieldType)
        {
            switch (fieldType)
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
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        /// <summary>
        /// TypeId points at the TaskType and SettingId at the TaskTypeSetting, so each row binds
        /// one setting to one task type.
        /// </summary>
        public int TypeId { get; set; }
        public int SettingId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Value { get; set; }
        public bool BitValue { get; set; }
        public int IntValue { get; set; }
        public Nullable<System.DateTime> Changed { get; set; }
        public Nullable<int> EditorId { get; set; }

        [ForeignKey("SettingId")]
        public virtual TaskTypeSetting TaskTypeSetting { get; set; }
        [ForeignKey("TypeId")]
        public virtual TaskType TaskType { get; set; }
    }
}
