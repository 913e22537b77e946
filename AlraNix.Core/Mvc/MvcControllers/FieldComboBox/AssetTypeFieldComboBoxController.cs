/*
 * Overrides removal so a matching combo value is not deleted: it and every row whose Path begins
 * with its Path are flagged archived and saved together.
 */
using AlraNix.Domain.Models;
using System.Linq;

namespace AlraNix.Mvc.MvcControllers.FieldComboBox;

public class AssetTypeFieldComboBoxController : FieldComboboxBaseController<AssetTypeFieldComboBox>
{
    public override void RemoveComboValue(int id, int fieldId)
    {
        using var dc = new AlraNixDataContext();
        var table = dc.Set<AssetTypeFieldComboBox>();
        var entry = table.FirstOrDefault(x => x.Id == id && x.FieldId == fieldId);
        if (entry == null) return;
        // The entry's own Path matches this prefix test, so it is archived as well.
        foreach (var child in table.Where(x => x.Path.StartsWith(entry.Path)))
        {
            child.IsArchive = true;
        }
        dc.SubmitChanges();
    }
}
