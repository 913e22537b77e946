using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Collections.Specialized;

namespace AlraNix.Domain.Models
{
    [Table("CompanyField")]
    public class CompanyField : FieldBase<CompanyFieldComboBox>, IField<CompanyFieldComboBox>
    {
        [Key] public int Id { get; set; }
        public int? CustomFieldId { get; set; }
        [InverseProperty("Field")] public virtual ICollection<CompanyFieldComboBox> CompanyFieldComboBox { get; set; } = new HashSet<CompanyFieldComboBox>();
        protected override string ControllerName => "companydesignerfield";
        [NotMapped] public override ICollection<CompanyFieldComboBox> FieldCombBoxs => CompanyFieldComboBox;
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
    }
}
