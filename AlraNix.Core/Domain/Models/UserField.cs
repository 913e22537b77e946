using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Collections.Specialized;

namespace AlraNix.Domain.Models
{
    [Table("UserField")]
    public class UserField : FieldBase<UserFieldComboBox>, IField<UserFieldComboBox>
    {
        [Key] public int Id { get; set; }
        public bool IsStandard { get; set; }
        [InverseProperty("UserField")] public virtual ICollection<UserFieldComboBox> UserFieldComboBox { get; set; } = new HashSet<UserFieldComboBox>();
        protected override string ControllerName => "userdesignerfield";
        [NotMapped] public override ICollection<UserFieldComboBox> FieldCombBoxs => UserFieldComboBox;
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
