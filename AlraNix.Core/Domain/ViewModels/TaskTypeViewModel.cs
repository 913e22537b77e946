/*
 * Presents a task type for editing. The display name and description are derived from per-language
 * XML, and the model also carries settings, complex-order templates and selectable complex-order
 * statuses.
 */
using AlraNix.Common.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeViewModel : ITaskTypeViewModel
    {
        public TaskTypeViewModel()
        {
            // Only TypeComplexOrder gets an empty default. TypeSettings stays null until it is
            // assigned.
            TypeComplexOrder = new List<TaskTypeComplexOrderViewModel>();
        }

        public int Id { get; set; }
        public XElement NameXml { get; set; }
        public XElement DescriptionXml { get; set; }
        public string Name 
        { 
            // Read from NameXml in the current language on each access. The empty setter discards
            // assignments, so NameXml must be changed to change the name. Description works the
            // same way with DescriptionXml.
            get => LINQHelper.GetCurrentLanguageText(NameXml);
            set {}
        }
        public string Description
        {
            get => LINQHelper.GetCurrentLanguageText(DescriptionXml);
            set {}
        }
        public string Image16 { get; set; }
        public bool IsArchive { get; set; }
        public bool NotDeleted { get; set; }
        public string ControllerName { get; set; }
        public bool IsStandart { get; set; }
        public List<TaskTypeSettingsView> TypeSettings { get; set; }
        public List<TaskTypeComplexOrderViewModel> TypeComplexOrder { get; set; }
        public bool UseComplexOrder { get; set; }
        public int? ComplexOrderStatusId { get; set; }
        public SelectList ComplexOrderStatuses { get; set; }
        public bool ComplexOrderCanEditExecutors { get; set; }
    }
}
