using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// A task type field as read for forms and reports (a detached copy of TaskTypeField).
    /// </summary>
    public class TaskTypeFieldView : IField
    {
        private string _name;
        private string _hint;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public int FieldTypeId { get; set; }
        [JsonIgnore]
        public FieldType FieldType { get => (FieldType)FieldTypeId; set => FieldTypeId = (int)value; }
        public int? ContainerId { get; set; }
        public string SortOrder { get; set; }
        public string Parameters { get; set; }
        public string BlockStyle { get; set; }
        public string LabelStyle { get; set; }
        public string InputStyle { get; set; }
        public bool IsRequired { get; set; }
        public bool HideLabel { get; set; }
        public bool ShowAdditionalFields { get; set; }
        public bool IsSelectTree { get; set; }
        public string DefaultValue { get; set; }
        public string Unit { get; set; }
        public XElement NameXml { get; set; }
        public XElement HintXml { get; set; }
        public XElement StyleXml { get; set; }
        public string Name { get => _name ?? NameXml.GetCurrentLanguageText(); set => _name = value; }
        public string Hint { get => _hint ?? HintXml.GetCurrentLanguageText(); set => _hint = value; }
        public bool HasStyle { get; set; }
        public string DeleteURL { get; set; }
        public string AjaxEditURL { get; set; }

        /// <summary>
        /// The combo box values of the field, when they were loaded with it.
        /// </summary>
        public List<IdName> ComboBoxes { get; set; } = new List<IdName>();

        public NameValueCollection GetComboboxValues()
        {
            var result = new NameValueCollection();
            foreach (var item in ComboBoxes)
                result.Add(item.Id.ToString(), item.Name);
            return result;
        }

        /// <summary>
        /// Option id (as stored in the field value) to its full name, for the options of the field.
        /// </summary>
        public static Dictionary<string, string> GetDictionaryComboboxValues(int fieldId, IEnumerable<TaskTypeComboboxViewModel> comboBoxes) =>
            comboBoxes.Where(c => c.TaskTypeFieldId == fieldId).ToDictionary(c => c.Id.ToString(), c => c.FullName(comboBoxes));

        public IEnumerable<SelectListItem> GetComboboxValues(string selectedValue, bool compareByValueOrText = true)
        {
            return ComboBoxes.Select(c => new SelectListItem(c.Name, c.Id.ToString(), (compareByValueOrText ? c.Id.ToString() : c.Name) == selectedValue)).ToList();
        }
    }
}
