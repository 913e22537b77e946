/*
 * Keeps asset records in the database in step with the hosts that the Zabbix API reports for one
 * profile. Create inserts an asset for each host of a profile template whose mapped asset type
 * exists and which has no asset with that host id yet. Update rebuilds the field data of existing
 * assets and writes only when something changed, and Delete removes or archives assets that no
 * longer match a host or a software entry marked as an asset. Each method opens its own data
 * context from the stored connection string. Field values come from GenerateXml, which on update
 * falls back to the asset's existing data through GetAttribute.
 */
using AlraNix.Domain.Models;
using AlraNix.Zabbix.ZabbixAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AlraNix.Zabbix.Helpers
{
    public class AssetSyncCRUDHelper
    {
        private string ConnectionString { get; set; }

        /// <summary>
        /// Static, so every instance shares the profile passed to the most recent constructor call;
        /// the static GenerateXml reads it when fetching item history.
        /// </summary>
        private static AssetZabbixProfile Profile { get; set; }

        public AssetSyncCRUDHelper(AssetZabbixProfile profile, string connectionString)
        {
            ConnectionString = connectionString;
            Profile = profile;
        }

        /// <summary>
        /// Submits each new asset as soon as it is built, so the Any check for a later host with
        /// the same id in this run already sees it in the database.
        /// </summary>
        public void Create()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext(ConnectionString))
            {
                foreach (AssetZabbixProfileTemplate t in Profile.AssetZabbixProfileTemplates)
                {
                    Template template = ZabbixModelHelper.GetTemplateById(Profile, t.TemplateId);
                    var hosts = template.GetHosts(Profile);
                    // Templates without an asset type whose ExternalId matches the template id are
                    // skipped entirely.
                    AssetType assetType = dc.AssetTypes.FirstOrDefault(at => at.ExternalId == template.Id);
                    if (assetType != null)
                    {
                        foreach (Host host in hosts)
                        {
                            if (!dc.Assets.Any(a => a.ExternalId == host.hostid))
                            {
                                var items = host.GetItems(Profile);
                                // Data gets one field element per non-file field of the asset
                                // type, filled by GenerateXml in create mode, so the name field
                                // takes the host name and fields without a usable item are left
                                // empty.
                                Asset asset = new Asset
                                {
                                    AssetType = assetType,
                                    Created = DateTime.Now,
                                    Changed = DateTime.Now,
                                    LastSyncDate = ZabbixModelHelper.GetLastZabbixSyncDate(items),
                                    ExternalId = Convert.ToInt32(host.hostid),
                                    Data = new XElement("data", assetType.AssetTypeFields
                                                                .Where(atf => atf.FieldTypeId != (int)Domain.FieldType.File).Select(f =>
                                                                        new XElement("field",
                                                                        new XAttribute("id", f.Id),
                                                                        new XText(GenerateXml(f, host, items, null, true))
                                                                    )))
                                };
                                string searchString = asset.GenerateSearchString();
                                // Caps the search string at 2000 characters: a 2500-character
                                // string becomes its first 1993 characters plus "...", which is
                                // 1996 characters.
                                if (searchString.Length > 2000)
                                {
                                    searchString = searchString.Substring(0, 1993);
                                    searchString += "...";
                                }
                                asset.SearchString = searchString;
                                asset.Name = asset.GenerateName();

                                string invNumber = t.InventoryNumber;
                                if (!string.IsNullOrEmpty(invNumber))
                                {
                                    // Takes the newest monitored asset of this type by Id, removes
                                    // the prefix from its inventory number and parses the rest.
                                    // With prefix "PC" and a last number "PC41" the new number is
                                    // "PC42". With no earlier asset, or one without a number,
                                    // lastNumber stays -1 and the result is "PC0". If parsing
                                    // fails, TryParse sets lastNumber to 0, so the result is
                                    // "PC1".
                                    var lastAsset = assetType.Assets.Where(a => a.ExternalId.HasValue).OrderByDescending(a => a.Id).FirstOrDefault();
                                    int lastNumber = -1;
                                    if (lastAsset != null && !string.IsNullOrEmpty(lastAsset.InventoryNumber))
                                    {
                                        int.TryParse(lastAsset.InventoryNumber.Replace(invNumber, ""), out lastNumber);
                                    }
                                    lastNumber++;
                                    asset.InventoryNumber = $"{invNumber}{lastNumber}";
                                }

                                // The owner is looked up only when some AD sync profile is enabled
                                // and the profile names an owner item key; the key is compared
                                // case-insensitively.
                                if (dc.ADSyncProfiles.Any(ad => ad.Enabled) && !string.IsNullOrEmpty(Profile.OwnerKey))
                                {
                                    Item ownerItem = host.GetItems(Profile).FirstOrDefault(i => i.key_.ToLower() == Profile.OwnerKey.ToLower());
                                    if (ownerItem != null)
                                    {
                                        string owner = ownerItem.GetLastHistory(Profile);
                                        if (!string.IsNullOrEmpty(owner))
                                        {
                                            string[] lData = owner.Split('\\');
                                            owner = lData.Count() == 2 ? lData[1] : lData[0];
                                            asset.Owner = dc.Users.FirstOrDefault(u => u.Login.ToLower() == owner.ToLower() && u.ADGuid.HasValue);
                                        }
                                    }
                                }

                                dc.Assets.InsertOnSubmit(asset);
                                if (dc.GetChangeSet().Inserts.Count > 0)
                                {
                                    dc.SubmitChanges();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles only hosts that already have an asset, and uses the first template of each host
        /// that is linked to the profile to choose the asset type.
        /// </summary>
        public void Update()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext(ConnectionString))
            {
                foreach (Host host in ZabbixModelHelper.GetHosts(Profile))
                {
                    if (dc.Assets.Any(a => a.ExternalId == host.hostid))
                    {
                        Template template = host.GetTemplates(Profile).FirstOrDefault(t => Profile.AssetZabbixProfileTemplates.Select(ap => ap.TemplateId).Contains(t.templateid));
                        if (template != null)
                        {
                            AssetType assetType = dc.AssetTypes.FirstOrDefault(at => at.ExternalId == template.Id);
                            if (assetType != null)
                            {
                                var items = host.GetItems(Profile);
                                Asset asset = dc.Assets.FirstOrDefault(a => a.ExternalId == host.hostid);
                                // A null result here ends the whole method, so any remaining hosts
                                // are not processed in this call.
                                if (asset == null) return;
                                {
                                    // Built in update mode, so the name field and any field
                                    // without a usable item keep the value they had in the asset's
                                    // existing data.
                                    XElement data = new XElement("data", assetType.AssetTypeFields
                                                                    .Where(atf => atf.FieldTypeId != (int)Domain.FieldType.File).Select(f =>
                                                                            new XElement("field",
                                                                            new XAttribute("id", f.Id),
                                                                            new XText(GenerateXml(f, host, items, asset.Data, false))
                                                                    )));

                                    DateTime? lastSyncDate = ZabbixModelHelper.GetLastZabbixSyncDate(items);
                                    // The write is skipped only when the data is unchanged, the
                                    // asset is not archived and the monitoring date is not newer. If
                                    // either date is null the comparison is false, so the asset is
                                    // rewritten.
                                    if (asset.Data.Value.Equals(data.Value) && !asset.IsArchive)
                                    {
                                        if (lastSyncDate <= asset.LastSyncDate)
                                        {
                                            continue;
                                        }
                                    }
                                    // Any asset that reaches this point is taken out of the
                                    // archive, and its editor is cleared.
                                    asset.AssetType = assetType;
                                    asset.LastSyncDate = lastSyncDate;
                                    asset.IsArchive = false;
                                    asset.Changed = DateTime.Now;
                                    asset.EditorId = new int?();
                                    asset.Data = data;
                                    string searchString = asset.GenerateSearchString();
                                    if (searchString.Length > 2000)
                                    {
                                        searchString = searchString.Substring(0, 1993);
                                        searchString += "...";
                                    }
                                    asset.SearchString = searchString;
                                    asset.Name = asset.GenerateName();

                                    // Each changed asset is submitted on its own, within the same
                                    // loop pass.
                                    if (dc.GetChangeSet().Updates.Count > 0)
                                    {
                                        dc.SubmitChanges();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The filter selects two kinds of asset, since &amp;&amp; binds tighter than ||. The first
        /// kind has an external id that is not among the current host ids and an asset type that is
        /// not archived. The second kind is linked to software whose profile software entry has
        /// IsAsset false or null.
        /// </summary>
        public void Delete()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext(ConnectionString))
            {
                var existedIds = ZabbixModelHelper.GetHosts(Profile).Select(h => h.hostid).ToList();
                List<Asset> deleted = dc.Assets.Where(a => a.ExternalId != null && !existedIds.Contains((int)a.ExternalId) && !a.AssetType.IsArchive || a.SoftwareId != null && dc.AssetZabbixProfileSoftwares.FirstOrDefault(zs => zs.Id == a.SoftwareId).IsAsset != true).ToList();
                // With ArchiveAsset off, the method tries a hard delete. If that submission
                // throws, the pending deletes are discarded and the same assets are archived
                // instead.
                if (!Profile.ArchiveAsset)
                {
					try
					{
							dc.Assets.DeleteAllOnSubmit(deleted);
							dc.SubmitChanges();
					}
					catch
					{
							dc.DiscardDeletes();
							deleted.ForEach(a => 
							{
									a.IsArchive = true;
									a.EditorId = new int?();
									a.Changed = DateTime.Now;
							});
							dc.SubmitChanges();
					}
				}
				else
				{
					// With ArchiveAsset on, the selected assets are only flagged as archived, and
					// no rows are removed.
					deleted.ForEach(a => 
					{
						a.IsArchive = true;
						a.EditorId = new int?();
						a.Changed = DateTime.Now;
					});
					dc.SubmitChanges();
				}
	}
        }

        /// <summary>
        /// Returns the text for one field. For the field named "name" (case-insensitive), create
        /// mode returns the host name and update mode keeps the old value. Any other field takes
        /// the trimmed last history of the first item whose name equals the field name exactly.
        /// That item must exist, must have a last value other than "0" and must have non-null
        /// history. Otherwise update mode keeps the old value, and create mode returns an empty
        /// string.
        /// </summary>
        private static string GenerateXml(AssetTypeField field, Host host, IEnumerable<Item> inventory, XContainer oldData, bool create)
        {
            if (field.Name.ToLower() == "name" & create)
            {
                return host.host;
            }
            else if (field.Name.ToLower() == "name" && !create)
            {
                return GetAttribute(field.Id, oldData);
            }
            else
            {
                // An item whose last value is "0" counts as having no value, so the field keeps
                // its old value on update and is empty on create.
                if (inventory != null && inventory.FirstOrDefault(i => i.name == field.Name) != null && inventory.FirstOrDefault(i => i.name == field.Name).lastvalue != "0" && inventory.FirstOrDefault(i => i.name == field.Name).GetLastHistory(Profile) != null)
                {
                    return inventory.FirstOrDefault(i => i.name == field.Name).GetLastHistory(Profile).Trim();
                }
                else if (!create)
                {
                    return GetAttribute(field.Id, oldData);
                }
                else return "";

            }
        }

        /// <summary>
        /// Returns the text of the matching field element in the given data, or an empty string
        /// when there is no data or no match.
        /// </summary>
        private static String GetAttribute(int id, XContainer data)
        {
            if (data == null) return "";
            // Finds the first element at any depth whose id attribute equals the field id. An
            // element without an id attribute is skipped.
            XElement el = data.DescendantNodes().Select(n => new { n, xElement = n as XElement }).Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString()).Select(a => a.n).FirstOrDefault() as XElement;
            if (el == null) return "";
            // Value joins all descendant text of the element, which for a field element built
            // above is its single text node.
            return el.Value;
        }
    }
}
