using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models;

[Table("AssetTypeField")]
public class AssetTypeField : FieldBase<AssetTypeFieldComboBox>, IField<AssetTypeFieldComboBox>
{
    /// <summary>Field types offered by the asset type designer; a new collection on each read.</summary>
    public static NameValueCollection FileTypesValues => new NameValueCollection
    {
        { ((int)FieldType.String).ToString(), ResourceHelper.GeneralResource("Asset.String") },
        { ((int)FieldType.Text).ToString(), ResourceHelper.GeneralResource("Asset.Text") },
        { ((int)FieldType.Numeric).ToString(), ResourceHelper.GeneralResource("Asset.Number") },
        { ((int)FieldType.Date).ToString(), ResourceHelper.GeneralResource("Asset.Date") },
        { ((int)FieldType.Bool).ToString(), ResourceHelper.GeneralResource("Asset.Checkbox") },
        { ((int)FieldType.Select).ToString(), ResourceHelper.GeneralResource("Asset.Dropdown") },
        { ((int)FieldType.File).ToString(), ResourceHelper.GeneralResource("Asset.File") },
    };

    /// <summary>Raised when ShowInList, ShortName or Units change; asset names are built from them.</summary>
    public new event PropertyChangedEventHandler PropertyChanged;
    private bool _showInList;
    private string _shortName, _units;

    [Key]
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int? ExternalId { get; set; }
    public bool ShowInList { get => _showInList; set { if (_showInList != value) { _showInList = value; OnChanged(nameof(ShowInList)); } } }
    public string ShortName { get => _shortName; set { if (_shortName != value) { _shortName = value; OnChanged(nameof(ShortName)); } } }
    public string Units { get => _units; set { if (_units != value) { _units = value; OnChanged(nameof(Units)); } } }
    [ForeignKey("TypeId")]
    [InverseProperty("AssetTypeFields")]
    public virtual AssetType AssetType { get; set; }
    [InverseProperty("AssetTypeField")]
    public virtual ICollection<AssetTypeFieldComboBox> AssetTypeFieldComboBox { get; set; } = new HashSet<AssetTypeFieldComboBox>();
    protected override string ControllerName => "assettypedesignerfield";
    [NotMapped]
    public override ICollection<AssetTypeFieldComboBox> FieldCombBoxs => AssetTypeFieldComboBox;
    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
