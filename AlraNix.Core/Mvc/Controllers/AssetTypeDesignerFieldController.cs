/*
 * Edits the fields of one asset type in the designer, with the type taken from the typeid request
 * value.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Globalization;
using System.Linq;

namespace AlraNix.Mvc.Controllers
{
	[AllowedTariff("SaaSPlus")]
	public class AssetTypeDesignerFieldController : DesignerFieldController<AssetTypeField, AssetTypeFieldComboBox>
	{
		protected int AssetTypeId;

        protected override string AjaxFormTemplatePath
        {
            get
            {
                return "~/views/assettypefield/ajaxform.haml";
            }
        }

        public AssetTypeDesignerFieldController()
		{
			Options = AssetTypeField.FileTypesValues;

			// A missing or non-numeric typeid leaves AssetTypeId at 0.
			int.TryParse(Request.QueryForm("typeid"), out AssetTypeId);
		}

		protected override void EntityLoaded(AlraNixDataContext dc, AssetTypeField field)
		{
			if (field.Id == 0)
			{
				field.TypeId = AssetTypeId;
				// A new field goes after the type's stored fields: with 3 already stored, its sort
				// order becomes "4|0".
				field.SortOrder = string.Format("{0}|0",
					(dc.AssetTypeFields.Count(atf => atf.TypeId == AssetTypeId) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			base.EntityLoaded(dc, field);
		}

		protected override IQueryable<AssetTypeField> CustomFilter(AlraNixDataContext dc, IQueryable<AssetTypeField> query)
		{
			// Listings are narrowed to the current type's fields on top of the base filter.
			return base.CustomFilter(dc, query).Where(p => p.TypeId == AssetTypeId);
		}
	}
}
