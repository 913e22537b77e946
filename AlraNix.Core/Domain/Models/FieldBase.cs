using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Shared members of the designer fields (IField); the derived entity gives Id, its combo boxes and its controller name.
    /// </summary>
    public abstract class FieldBase<TFieldComboBox> : EntityBase, INotifyPropertyChanged
        where TFieldComboBox : class, IFieldComboBox
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected abstract string ControllerName { get; }

        [NotMapped, JsonIgnore]
        public abstract ICollection<TFieldComboBox> FieldCombBoxs { get; }

        public int FieldTypeId { get; set; }
        public int? ContainerId { get; set; }
        public string SortOrder { get; set; }
        [NotMapped, JsonIgnore]
        public FieldType FieldType => (FieldType)FieldTypeId;
        public string Parameters { get; set; }
        public string BlockStyle { get; set; }
        public string LabelStyle { get; set; }
        public string InputStyle { get; set; }
        public bool IsRequired { get; set; }
        public bool HideLabel { get; set; }

        [NotMapped]
        public string Name { get; set; }
        [NotMapped]
        public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        [NotMapped]
        public string Hint { get; set; }
        [NotMapped]
        public XElement HintXml { get => HintXmlMapped.ToXml(); set => HintXmlMapped = value?.ToString(); }
        [Column("HintXml", TypeName = "xml")]
        public string HintXmlMapped { get; set; }

        [NotMapped]
        public XElement StyleXml { get => StyleXmlMapped.ToXml(); set => StyleXmlMapped = value?.ToString(); }
        [Column("StyleXml", TypeName = "xml")]
        public string StyleXmlMapped { get; set; }

        [NotMapped]
        public bool HasStyle => StyleXml != null && StyleXml.HasElements;
        [NotMapped]
        public string DeleteURL => ControllerName + ".ivp/delete/" + ((AlraNix.Common.Domain.IEntity)this).Id;
        [NotMapped]
        public string AjaxEditURL => ControllerName + ".ivp/ajaxedit/" + ((AlraNix.Common.Domain.IEntity)this).Id;

        public override void OnLoaded()
        {
            Name = NameXml.GetCurrentLanguageText();
            Hint = HintXml.GetCurrentLanguageText();
        }

        public NameValueCollection GetComboboxValues()
        {
            var result = new NameValueCollection();
            foreach (var item in FieldCombBoxs.OrderBy(c => c.SortOrder))
                result.Add(item.Id.ToString(), item.NameXml.GetCurrentLanguageText());
            return result;
        }

        public IEnumerable<SelectListItem> GetComboboxValues(string selectedValue, bool compareByValueOrText = true)
        {
            return FieldCombBoxs.OrderBy(c => c.SortOrder).Select(c => new { Id = c.Id.ToString(), Text = c.NameXml.GetCurrentLanguageText() })
                .Select(c => new SelectListItem(c.Text, c.Id, (compareByValueOrText ? c.Id : c.Text) == selectedValue)).ToList();
        }

        public List<string> GetComboboxValuesToStringList()
        {
            return FieldCombBoxs.OrderBy(c => c.SortOrder).Select(c => c.NameXml.GetCurrentLanguageText()).ToList();
        }
    }
}
