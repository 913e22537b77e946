/*
 * Keeps the fields of asset types in step with the items of the monitoring templates they are
 * linked to. For each profile template flagged UpdateFields, the template is fetched through
 * ZabbixModelHelper, its items are matched to asset types whose ExternalId equals the template id,
 * and they are matched to fields by item id. Create adds fields for unmatched items, Update
 * refreshes matched ones, and Delete removes fields whose item is gone or has status 1. Each
 * public method opens its own data context and commits only when the change set holds its kind of
 * change.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Zabbix.ZabbixAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Zabbix.Helpers
{
	public class AssetTypeFieldsCRUDHelper
	{
		#region Private Properties

		private string ConnectionString { get; set; }

		private AssetZabbixProfile Profile { get; set; }

		/// <summary>
		/// Item keys that Create and Update skip; they are compared with the lowercased item key.
		/// </summary>
		private List<string> ExcludeKeys { get; set; }

		#endregion

		#region Constructors

		public AssetTypeFieldsCRUDHelper(AssetZabbixProfile profile, string connectionString)
		{
			this.Profile = profile;
			this.ConnectionString = connectionString;
			this.ExcludeKeys = new List<string>();

			if (!string.IsNullOrEmpty(this.Profile.OwnerKey))
			{
				this.ExcludeKeys.Add(this.Profile.OwnerKey);
			}
			if (!string.IsNullOrEmpty(this.Profile.SoftwareKey))
			{
				this.ExcludeKeys.Add(this.Profile.SoftwareKey.ToLower());
			}
		}

		#endregion

		#region Public Methods

		public void Create()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				foreach (var item in Profile.AssetZabbixProfileTemplates.Where(e => e.UpdateFields))
				{
					var template = ZabbixModelHelper.GetTemplateById(Profile, item.TemplateId);
					if (template != null)
					{
						var templateItems = template.GetItems(this.Profile).ToList();

						foreach (var assetType in db.AssetTypes.Where(e => e.ExternalId == template.Id))
						{
							foreach (var tempItem in templateItems.Where(i => !this.ExcludeKeys.Contains(i.key_.ToLower())))
							{
								// Item ids that already have a field are skipped, so running
								// Create again adds no duplicates.
								if (!assetType.AssetTypeFields.Any(atf => atf.ExternalId == tempItem.itemid))
								{
									// The sort order is worked out again for each item and counts
									// fields added earlier in this loop, so a type whose top major
									// part is 3 gets 4|0, then 5|0, and so on.
									var elvetixTypeField = GenerateTypeField(tempItem, GetSortOrder(assetType));
									assetType.AssetTypeFields.Add(elvetixTypeField);
								}
							}
						}

						// Commits once per template, and only when fields were added.
						if (db.GetChangeSet().Inserts.Count > 0)
						{
							db.SubmitChanges();
						}
					}
				}
			}
		}

		public void Update()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				foreach (var item in Profile.AssetZabbixProfileTemplates.Where(e => e.UpdateFields))
				{
					var template = ZabbixModelHelper.GetTemplateById(Profile, item.TemplateId);
					if (template != null)
					{
						var templateItems = template.GetItems(this.Profile).ToList();

						foreach (var assetType in db.AssetTypes.Where(e => e.ExternalId == template.Id))
						{
							foreach (var tempItem in templateItems.Where(i => !this.ExcludeKeys.Contains(i.key_.ToLower())))
							{
								// Only items that already have a field are refreshed; new items
								// are left to Create.
								if (assetType.AssetTypeFields.All(atf => atf.ExternalId != tempItem.itemid))
								{
									continue;
								}

								var elvetixTypeField = assetType.AssetTypeFields.FirstOrDefault(f => f.ExternalId == tempItem.itemid);
								if (elvetixTypeField != null)
								{
									elvetixTypeField.FieldTypeId = GetFieldTypeByItemType(tempItem);
									elvetixTypeField.Name = tempItem.name;
									elvetixTypeField.NameXml = tempItem.name.SetCurrentLanguageText(elvetixTypeField.NameXml);
								}
							}
						}

						if (db.GetChangeSet().Updates.Count > 0)
						{
							db.SubmitChanges();
						}
					}
				}
			}
		}

		public void Delete()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				foreach (var profileTemplate in Profile.AssetZabbixProfileTemplates.Where(e => e.UpdateFields))
				{
					var template = ZabbixModelHelper.GetTemplateById(Profile, profileTemplate.TemplateId);
					if (template != null)
					{
						var templateItems = template.GetItems(this.Profile).ToList();
						// A null software key becomes empty so that the ToLower calls below do not
						// throw.
						var softwareKey = string.IsNullOrEmpty(Profile.SoftwareKey) ? "" : Profile.SoftwareKey;

						foreach (var type in db.AssetTypes.Where(e => e.ExternalId == template.Id))
						{
							// Fields whose id is not among the template's item ids are collected.
							// The software-key item is left out of that id list, so its field is
							// collected as well. Example: items 101 and 102 with fields 101 and
							// 103 give 103.
							List<int> deleteIds = type.AssetTypeFields
								.Where(f => f.ExternalId != null)
								.Where(assetTypeField => assetTypeField.ExternalId != null && !templateItems
										.Where(i => i.key_.ToLower() != softwareKey.ToLower())
										.Select(i => Convert.ToInt32(i.itemid))
										.Contains(assetTypeField.ExternalId.Value))
								.Select(assetTypeField => assetTypeField.ExternalId.Value)
								.ToList();

							// Ids of items with status 1 are added too, so their fields are
							// removed even though the item still exists.
							deleteIds.AddRange(templateItems
								.Where(i => i.name.ToLower() != softwareKey.ToLower())
								.Where(item => item.status == 1)
								.Select(item => Convert.ToInt32(item.itemid)));

							var type1 = type;
							db.AssetTypeFields.DeleteAllOnSubmit(db
								.AssetTypeFields
								.Where(f => f.TypeId == type1.Id && deleteIds.Contains((int)f.ExternalId)));
						}
					}
				}

				if (db.GetChangeSet().Deletes.Count > 0)
				{
					db.SubmitChanges();
				}
			}
		}

		#endregion

		#region Static Methods

		public static string GetSortOrder(AssetType assetType)
		{
			string sortOrder = "0|0";
			// Ordering is by the numeric major part, so "10|0" sorts after "9|0".
			var lastItem = assetType.AssetTypeFields.Where(atf => atf.SortOrder != null).OrderBy(atf => Convert.ToInt32(atf.SortOrder.Split('|')[0])).LastOrDefault();
			if (lastItem?.SortOrder != null)
			{
				// Example: fields 2|1 and 10|0 give 11|0; with no sorted fields the result stays
				// 0|0. A major part that is not an integer makes Convert.ToInt32 throw.
				sortOrder = string.Format("{0}|0", Convert.ToInt32(lastItem.SortOrder.Split('|')[0]) + 1);
			}

			return sortOrder;
		}

		private static int GetFieldTypeByItemType(Item item)
		{
			int elvetixFieldTypeId;
			// value_type 4 maps to Text; every other value, including 1, maps to String.
			switch (item.value_type)
			{
				case 1:
					elvetixFieldTypeId = (int)Domain.FieldType.String;
					break;
				case 4:
					elvetixFieldTypeId = (int)Domain.FieldType.Text;
					break;
				default:
					elvetixFieldTypeId = (int)Domain.FieldType.String;
					break;
			}
			return elvetixFieldTypeId;
		}

		private static AssetTypeField GenerateTypeField(Item item, string sortOrder)
		{
			// New fields are hidden from lists, and NameXml is built from the item name with no
			// earlier XML.
			AssetTypeField field = new AssetTypeField
			{
				ExternalId = item.itemid,
				ShowInList = false,
				FieldTypeId = GetFieldTypeByItemType(item),
				Name = item.name, NameXml = item.name.SetCurrentLanguageText(null),
				SortOrder = sortOrder
			};
			return field;
		}

		#endregion
	}
}
