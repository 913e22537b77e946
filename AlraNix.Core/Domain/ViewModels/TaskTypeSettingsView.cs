/*
 * Describes one task type setting, with its value held as text, as an integer and as a boolean. It
 * builds select-list options for the setting on demand. ValuesOfListType picks the options by
 * FieldTypeId: a checkbox setting gets localized true/false options, and a combo box setting gets
 * the options that SettingsHelper returns for Key with IntValue as the current value.
 */
using AlraNix.Domain.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeSettingsView : ITypeSettingsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public int IntValue { get; set; }
        public bool BitValue { get; set; }
        public string Key { get; set; }
        public string BackGroundColor { get; set; }
        public int? SortOrder { get; set; }
        public int FieldTypeId { get; set; }
        public int? GroupId { get; set; }
        public string CustomName { get; set; }
        public List<SelectListItem> ValuesOfListType
        {
            get
            {
                // A new list is built on every read. Field types other than CheckBox and ComboBox
                // yield an empty list.
                var values = new List<SelectListItem>();
                switch (FieldTypeId)
                {
                    case (int)Models.TypeSettings.FieldType.CheckBox:
                        // Exactly one of the two items is selected, following BitValue; for
                        // example, BitValue false selects the "False" item. The values are the
                        // fixed strings "True" and "False", and only the texts are localized.
                        values.Add(new SelectListItem() { Text = ResourceHelper.GeneralResource("Common.True"), Value = "True", Selected = BitValue });
                        values.Add(new SelectListItem() { Text = ResourceHelper.GeneralResource("Common.False"), Value = "False", Selected = !BitValue });
                        break;
                    case (int)Models.TypeSettings.FieldType.ComboBox:
                        values = SettingsHelper.GetListOfValuesForSetting(values, Key, IntValue);
                        break;
                }

                return values;
            }
        }
    }
}
