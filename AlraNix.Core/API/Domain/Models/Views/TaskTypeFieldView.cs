/*
 * Describes one custom field of a task type: its field type, whether it is required, default
 * value, unit, hint, combo box entries, an integer Rights value, an optional container id and a
 * sort order held as a string.
 */
using AlraNix.Domain.ViewModels;
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskTypeFieldView
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int FieldTypeId { get; set; }

        public bool IsRequired { get; set; }

        public string DefaultValue { get; set; }

        public string Unit { get; set; }

        public string Hint { get; set; }

        public List<TaskTypeComboBoxView> TaskTypeComboBoxes { get; set; }

        public int Rights { get; set; }

        public int? ContainerId { get; set; }

        public string SortOrder { get; set; }
    }
}
