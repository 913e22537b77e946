/*
 * Carries task type edits posted from a form: localized name and description XML with plain-text
 * copies, flags, an image, and complex-order settings.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeSubmitModel : ITaskTypeSubmitModel
    {
        public int Id { get; set; }
        public XElement NameXml { get; set; }
        public XElement DescriptionXml { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image16 { get; set; }
        public bool IsArchive { get; set; }
        public bool NotDeleted { get; set; }
        public string ControllerName { get; set; }
        public bool IsStandart { get; set; }
        public bool UseComplexOrder { get; set; }
        /// <summary>
        /// Has no default, so it stays null unless it is assigned.
        /// </summary>
        public List<TaskTypeComplexOrderSubmitModel> ComplexOrderTemplates { get; set; }
        public int? ComplexOrderStatusId { get; set; }
    }
}
