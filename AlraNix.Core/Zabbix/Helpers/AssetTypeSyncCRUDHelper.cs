/*
 * Keeps asset types in step with the templates listed in a monitoring profile, linking each type
 * to its template through ExternalId. Create adds a type for each template that has none, and
 * Update renames linked types after the template host and makes sure each has a Name field. Delete
 * removes or archives types whose template has left the profile or the server. Create and Update
 * commit per template, while Delete commits the whole set together.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq;
using System.Collections.Generic;

namespace AlraNix.Zabbix.Helpers
{
	public class AssetTypeSyncCRUDHelper
	{
		#region Private Properties

		private string ConnectionString { get; set; }

		private AssetZabbixProfile Profile { get; set; }

		#endregion

		#region Constructors

		public AssetTypeSyncCRUDHelper(AssetZabbixProfile profile, string connectionString)
		{
			this.Profile = profile;
			this.ConnectionString = connectionString;
		}

		#endregion

		#region Public Methods

		public void Create()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				foreach (var elvetixTemplate in Profile.AssetZabbixProfileTemplates)
				{
					if (db.AssetTypes.Any(at => at.ExternalId == elvetixTemplate.TemplateId))
					{
						continue;
					}

					var template = ZabbixModelHelper.GetTemplateById(Profile, elvetixTemplate.TemplateId);
					if (template == null)
					{
						continue;
					}

					// Any type already using the host name is renamed with an " old" suffix and
					// saved before the new type is added.
					if (db.AssetTypes.Any(at => at.Name == template.host))
					{
						foreach (var assetType in db.AssetTypes.Where(at => at.Name == template.host).ToList())
						{
							assetType.Name += " old";
							db.SubmitChanges();
						}
					}

					var newType = new AssetType()
					{
						ExternalId = elvetixTemplate.TemplateId,
						Name = template.host
					};

					// GetSortOrder runs before the field is added, so on the still empty new type
					// it yields 0|0.
					newType.AssetTypeFields.Add(new AssetTypeField
					{
						ShowInList = true,
						FieldTypeId = 1,
						Name = "Name", NameXml = "Name".SetCurrentLanguageText(null),
						SortOrder = AssetTypeFieldsCRUDHelper.GetSortOrder(newType)
					});

					db.AssetTypes.InsertOnSubmit(newType);
					if (db.GetChangeSet().Inserts.Count > 0)
					{
						db.SubmitChanges();
					}
				}
			}
		}

		public void Update()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				foreach (var elvetixTemplate in Profile.AssetZabbixProfileTemplates)
				{
					if (!db.AssetTypes.Any(at => at.ExternalId == elvetixTemplate.TemplateId))
					{
						continue;
					}

					var template = ZabbixModelHelper.GetTemplateById(Profile, elvetixTemplate.TemplateId);
					if (template == null)
					{
						continue;
					}

					var elvetixType = db.AssetTypes.FirstOrDefault(at => at.ExternalId == elvetixTemplate.TemplateId);
					if (elvetixType == null)
					{
						continue;
					}

					// A name clash with another type throws and stops the loop; templates handled
					// earlier in the loop have already been saved.
					if (db.AssetTypes.Any(at => at.Name == template.host && at.ExternalId != elvetixTemplate.TemplateId))
					{
						throw new System.ArgumentException("тип с таким именем уже существует");
					}

					elvetixType.Name = template.host;

					// A Name field is added only when none exists; its sort order comes after the
					// highest existing major part.
					if (elvetixType.AssetTypeFields.ToList().All(tf => tf.Name != "Name"))
					{
						elvetixType.AssetTypeFields.Add(new AssetTypeField
						{
							ShowInList = true,
							FieldTypeId = 1,
							Name = "Name", NameXml = "Name".SetCurrentLanguageText(null),
							SortOrder = AssetTypeFieldsCRUDHelper.GetSortOrder(elvetixType)
						});
					}

					if (db.GetChangeSet().Updates.Count > 0 || db.GetChangeSet().Inserts.Count > 0)
					{
						db.SubmitChanges();
					}
				}
			}
		}

		public void Delete()
		{
			using (AlraNixDataContext db = new AlraNixDataContext(this.ConnectionString))
			{
				List<int> deleteIds = new List<int>();
				List<int> existIds = new List<int>();

				foreach (var elvetixTemplate in Profile.AssetZabbixProfileTemplates)
				{
					if (db.AssetTypes.Any(at => at.ExternalId == elvetixTemplate.TemplateId))
					{
						existIds.Add(elvetixTemplate.TemplateId);
					}

					if (ZabbixModelHelper.GetTemplateById(Profile, elvetixTemplate.TemplateId) != null)
						continue;

					deleteIds.Add(elvetixTemplate.TemplateId);
				}

				// Profile templates that have no asset type also go into the deletion ids.
				deleteIds.AddRange(Profile.AssetZabbixProfileTemplates.Where(pt => !existIds.Contains(pt.TemplateId)).Select(pt => pt.TemplateId));

				// Adding 0 to existIds keeps types with ExternalId 0 from being picked as lacking
				// a template.
				existIds.Add(0);
				deleteIds.Remove(0);

				// Example: profile templates 5 and 7, with 7 no longer on the server, and types 5,
				// 7 and 9 give existIds 5, 7, 0 and deleteIds 7, so types 7 and 9 are chosen.
				var types = db.AssetTypes.Where(at => at.ExternalId != null && (deleteIds.Contains((int)at.ExternalId) || !existIds.Contains((int)at.ExternalId))).ToList();
				// With an empty profile, every linked type with a nonzero ExternalId is chosen.
				if (Profile.AssetZabbixProfileTemplates.Count == 0)
				{
					types = db.AssetTypes.Where(at => at.ExternalId != null && at.ExternalId != 0).ToList();
				}
				types = types.Distinct().ToList();

				try
				{
					db.AssetTypes.DeleteAllOnSubmit(types);
					db.SubmitChanges();
				}
				catch
				{
					// If deleting fails for any reason, the deletes are discarded and the same
					// types are archived instead.
					db.DiscardDeletes();
					types.ForEach(t => t.IsArchive = true);
					db.SubmitChanges();
				}

				// Types whose template is still in the profile and on the server are taken out of the archive.
				db.AssetTypes.Where(a => a.ExternalId != null && existIds.Contains((int)a.ExternalId) && !deleteIds.Contains((int)a.ExternalId) && a.IsArchive).ToList().ForEach(a => a.IsArchive = false);
				db.SubmitChanges();
			}
		}

		#endregion
	}
}
