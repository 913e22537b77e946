/*
 * Runs a step-by-step wizard for editing Active Directory sync profiles, limited to the listed
 * role and tariffs. EntityLoaded picks a step template from the profile's Enabled flag and Step,
 * and fills ViewData with directory trees, excluded groups, roles and extra user-field values.
 * BeforeSubmit keeps one profile per company, reconciles the form-posted excluded groups (type 1)
 * and stores extra user-field templates. Separate actions return JSON or layout-free partial views
 * that add, delete and list excluded groups and read users and group membership over LDAP. Create
 * goes to view with id "0", and View then falls back to base.Create when no profile has that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ADsync;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("editsettings")]
	[AllowedTariff("SaaS", "SaaSPlus", "Professional")]
	public class ActiveDirectorySyncController : EntityListController<ADSyncProfile, AlraNixDataContext>
	{
		/// <summary>
		/// Sends a new profile through the view action with id "0" so that View decides whether to
		/// call base.Create.
		/// </summary>
		public override void Create()
		{
			RedirectToAction("view", new[] { "0" });
		}

		protected override void EntityLoaded(AlraNixDataContext dc, ADSyncProfile entity)
		{
			RegisterScript("jquery.autocomplete.js", "jquery.multipleselect.js", "jquery-ui.min.js");
			RegisterStylesheet("autocomplete/autocomplete.css");
			// Only non-system extensions are offered; steps 3, 4 and 6 overwrite the company entry
			// below using SingleOrDefault.
			ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
			ViewData["company"] = dc.Companies.FirstOrDefault(c => c.Id == entity.CompanyId);

			// Only the view and save actions pick a step template; any other action keeps the
			// template the base controller chose.
			switch (Action)
			{
				case "view":
				case "save":
				    ViewData["UserAdditionalFieldValues"] = GetUserAdditionalFieldValues(dc, entity.Id);

					// Opening an enabled profile at step 2, 3 or 4 with a non-empty "wizard"
					// parameter sends it back to step 1. Steps 5 and 6 are left as they are.
					if (Action == "view" && entity.Enabled && entity.Step > 1 && entity.Step < 5 &&
					    !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "wizard")))
					{
						entity.Step = 1;
					}

					if (!(entity.Enabled))
					{
						TemplatePath = "~/views/" + Name + "/step0.haml";
					}
					else if (entity.Step == 1)
					{
						TemplatePath = "~/views/" + Name + "/step1.haml";
					}
					else if (entity.Step == 2)
					{
						RegisterScript("activedirectorysync/syncfields.js");

						TemplatePath = "~/views/" + Name + "/step2.haml";
						RegisterStylesheet("activedirectorysync/tree.css");
						// A null UserLogin means the field mapping has not been set yet, so every
						// mapping gets a template of directory attribute names in braces, the same
						// form ParseFieldTemplate reads.
						if (entity.UserLogin == null)
						{
							entity.UserLogin = "{sAMAccountName}";
							entity.UserName = "{sn} {givenName}";
							entity.UserPhone = "{telephoneNumber}";
							entity.UserEmail = "{mail}";
							entity.UserDescription = "{description}";
							entity.UserPosition = "{title}";
							entity.UserMobile = "{mobile}";
						}

						try
						{
							ViewData["departments"] = ADUser.FillOrganizationStructure(entity, false, new List<Guid>());
						}
						catch (Novell.Directory.Ldap.LdapException expn)
						{
							// LDAP result code 49 is invalidCredentials, so a failed bind shows
							// the access-denied message. Other LDAP errors show the general
							// message with the server's text added.
							if (expn.ResultCode == 49)
								ViewData["exceptions"] = new List<Exception> {new Exception(ResourceHelper.GeneralResource("Ad.AccessDenied"))};
							else
								ViewData["exceptions"] = new List<Exception> {new Exception(ResourceHelper.GeneralResource("Ad.FillOrganizationStructureExceptionMessage") + " Extended error: " + expn.Message)};
							ViewData["departments"] = new List<ADDepartment>();
						}
						catch (Exception e)
						{
							ViewData["exceptions"] = new List<Exception> {new Exception(ResourceHelper.GeneralResource("Ad.FillOrganizationStructureExceptionMessage")), e};
							ViewData["departments"] = new List<ADDepartment>();
						}
						// Step 2 shows only excluded groups of type 1, the ones posted from the
						// form; step 3 loads all types and passes their GUIDs to the tree builder.
						ViewData["excludedgroups"] = dc.ADSyncExcludedGroups.Where(g => g.ProfileId == entity.Id && g.TypeId == 1).ToList();

					}
					else if (entity.Step == 3)
					{
						TemplatePath = "~/views/" + Name + "/step3.haml";
						RegisterStylesheet("activedirectorysync/tree.css");

						var filters = new List<ADSyncExcludedGroup>();
						try
						{
							// If the query itself throws, filters stays an empty list, so the view
							// still gets a list of excluded groups.
							filters = dc.ADSyncExcludedGroups.Where(g => g.ProfileId == entity.Id).ToList();
							ViewData["departments"] = ADUser.FillOrganizationStructure(entity, false, filters.Select(g => g.Guid).ToList());
						}
						catch
						{
							ViewData["exceptions"] = new List<Exception> {new Exception(ResourceHelper.GeneralResource("Ad.FillOrganizationStructureExceptionMessage"))};
							ViewData["departments"] = new List<ADDepartment>();
						}

						ViewData["company"] = dc.Companies.SingleOrDefault(c => c.Id == entity.CompanyId);
						ViewData["excludedgroups"] = filters;
					}
					else if (entity.Step == 4)
					{
						TemplatePath = "~/views/" + Name + "/step4.haml";
						ViewData["company"] = dc.Companies.SingleOrDefault(c => c.Id == entity.CompanyId);
						ViewData["roles"] = SecurityHelper.GetRolesForAdSynch(dc).ToList();
					}
					else if (entity.Step == 5)
					{
						TemplatePath = "~/views/" + Name + "/step5.haml";
					}
					else if (entity.Step == 6)
					{
						RegisterScript("activedirectorysync/syncfields.js");

						TemplatePath = "~/views/" + Name + "/view.haml";
						ViewData["company"] = dc.Companies.SingleOrDefault(c => c.Id == entity.CompanyId);
						ViewData["roles"] = SecurityHelper.GetRolesForAdSynch(dc).ToList();
					}

					break;
			}
		}

		private List<UserAdditionalFieldValueView> GetUserAdditionalFieldValues(AlraNixDataContext dc, int profileId)
		{
			var userAdditionalFieldValues = new List<UserAdditionalFieldValueView>();
			foreach (var field in dc.UserFields.Where(f => f.FieldTypeId == (int)Domain.FieldType.String || f.FieldTypeId == (int)Domain.FieldType.Numeric || f.FieldTypeId == (int)Domain.FieldType.Date || f.FieldTypeId == (int)Domain.FieldType.Bool || f.FieldTypeId == (int)Domain.FieldType.Text).OrderBy(f => f.SortOrder))
			{
				// A field with no stored value for this profile is shown with an empty string
				// rather than null.
				var fieldValue = dc.ADSyncUserFields.Where(f => f.ADSyncProfileId == profileId && f.UserFieldId == field.Id).Select(f => f.Value).FirstOrDefault() ?? "";
				userAdditionalFieldValues.Add(new UserAdditionalFieldValueView {Id = field.Id, Name = field.Name, Value = fieldValue});
			}
			return userAdditionalFieldValues;
		}

		public override void View(string entityid)
		{
			using (var dc = new AlraNixDataContext())
			{
				int profileId;
				// A non-numeric id parses to 0 and is then looked up like any other id.
				int.TryParse(entityid, out profileId);
				var profile = dc.ADSyncProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null)
				{
					base.Create();
					return;
				}
				else
					base.View(profile.Id.ToString());
			}
		}

		public override void Save()
		{
			base.Save();

			// The tab value is cleaned with ClearXXS and compared with the raw value; if cleaning
			// changed it, ViewData["tab"] is set to an empty string.
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
			{
				var oldtabvalue = RequestHelper.QueryForm(Request, "tab");
				var tabvalue = XSSHelper.ClearXXS(RequestHelper.QueryForm(Request, "tab"));

				if (oldtabvalue != tabvalue)
				{
					ViewData["tab"] = "";
				}
			}
		}

		protected override void BeforeSubmit(AlraNixDataContext dc, ADSyncProfile entity)
		{
			if (entity.CompanyId != null)
			{
				// Another profile for the same company blocks the save. Step is set back to 1
				// before the exception is thrown.
				if (dc.ADSyncProfiles.Any(x => x.CompanyId == entity.CompanyId && x.Id != entity.Id))
				{
					entity.Step = 1;
					throw new Exception(ResourceHelper.GeneralResource("Ad.UniqueCompany"));
				}
			}

			entity.Name = XSSHelper.ClearXXS(entity.Name);

			if (RequestHelper.QueryForm(Request, "excludedgroupsguids") != null)
			{
				// The GUID, name and type lists are matched by position, so entry i in each list
				// describes the same group.
				var guids = RequestHelper.QueryForm(Request, "excludedgroupsguids").Split(',');
				var names = RequestHelper.QueryForm(Request, "excludedgroupsnames").Split(',');
				var types = RequestHelper.QueryForm(Request, "excludedgroupstypes").Split(',');
				for (var i = 0; i < guids.Length; i++)
				{
					Guid guid;

					try
					{
						guid = new Guid(guids[i]);
					}
					catch
					{
						// Entries that are not valid GUIDs are skipped, and their name and type at
						// the same position are ignored.
						continue;
					}

					var n = names[i];
					int t;
					// A missing or non-numeric type parses to 0, which is stored as a null
					// groupType.
					int.TryParse(types[i], out t);
					// An existing type 1 group for this profile with the same GUID is updated in
					// place, and only when its name changed; otherwise a new row is added.
					var group = dc.ADSyncExcludedGroups.SingleOrDefault(g => g.ProfileId == entity.Id && g.TypeId == 1 && g.Guid == guid);
					if (group == null)
					{
						dc.ADSyncExcludedGroups.Add(new ADSyncExcludedGroup
						{
							ProfileId = entity.Id,
							Guid = guid,
							Name = n,
							TypeId = 1,
							groupType = t > 0 ? t : null
						});
					}
					else if (group.Name != n)
					{
						group.Name = n;
					}
				}
				
				// Deletes type 1 excluded groups whose GUID is not among the posted GUIDs. The
				// posted GUIDs are checked in batches of 2000 to keep each list sent to the
				// database bounded, and a group goes only when no batch holds it. For example,
				// 4500 posted GUIDs give Math.Ceiling(2.25) = 3 batches, over positions 0–1999,
				// 2000–3999 and 4000–4499.
				IQueryable<ADSyncExcludedGroup> excluded = dc.ADSyncExcludedGroups.Where(g => g.ProfileId == entity.Id && g.TypeId == 1);
				for (var i = 0 ; i < Math.Ceiling(guids.Length / 2000d); i++)
				{
					var batch = guids.Skip(i * 2000).Take(2000).ToArray();
					// batch is declared inside the loop, so each Where keeps its own array. The
					// filters add up, and a group stays only if it appears in some batch.
					excluded = excluded.Where(g => !batch.Contains(g.Guid.ToString()));
				}
				dc.ADSyncExcludedGroups.RemoveRange(excluded);
			}

			// User fields are rewritten only when the form posts at least one userfield_ key; then
			// every user field is read, and any field whose posted value is null or empty loses
			// its stored row.
			if (RequestHelper.AllKeys(Request).Any(k => k.StartsWith("userfield_")))
			{
				var fieldValues = new Dictionary<int, string>();
				foreach (var fieldId in dc.UserFields.Select(f => f.Id))
				{
					var fieldValue = RequestHelper.QueryForm(Request, $"userfield_{fieldId}");
					fieldValues.Add(fieldId, fieldValue);
				}
				CreateOrUpdateUserAdditionalFieldValues(dc, entity.Id, fieldValues);
			}
		}

		/// <summary>
		/// Keeps at most one row per profile and field. An empty value deletes that row, and a
		/// non-empty value updates it or adds a new one.
		/// </summary>
		protected void CreateOrUpdateUserAdditionalFieldValues(AlraNixDataContext dc, int profileId, Dictionary<int, string> fieldValues)
		{
			foreach (var fieldId in fieldValues.Keys)
			{
				var adSyncUserField = dc.ADSyncUserFields.FirstOrDefault(f => f.ADSyncProfileId == profileId && f.UserFieldId == fieldId);
				if (string.IsNullOrEmpty(fieldValues[fieldId]))
				{
					if (adSyncUserField != null)
					{
						dc.ADSyncUserFields.Remove(adSyncUserField);
					}
					continue;
				}

				if (adSyncUserField == null)
				{
					adSyncUserField = new ADSyncUserField { ADSyncProfileId = profileId, UserFieldId = fieldId };
					dc.ADSyncUserFields.Add(adSyncUserField);
				}
				
				adSyncUserField.Value = fieldValues[fieldId];
			}
		}
		
		/// <summary>
		/// A non-numeric id parses to 0; nothing is removed, changes are still submitted, and the
		/// JSON carries Id "0". Errors come back as an AJAXResult built from the exception.
		/// </summary>
		public void DeleteExcludedGroup(string id)
		{
			using (var dc = new AlraNixDataContext())
			{
				int groupid;
				int.TryParse(id, out groupid);
				try
				{
					var excludedgroup = dc.ADSyncExcludedGroups.SingleOrDefault(g => g.Id == groupid);
					if (excludedgroup != null)
						dc.ADSyncExcludedGroups.Remove(excludedgroup);

					dc.SubmitChanges();
					RenderJson(new Common.ActionResult.AJAXResult() { Id = groupid.ToString() });
				}
				catch (Exception ex)
				{
					RenderJson(new Common.ActionResult.AJAXResult(ex));
				}
			}
		}

		/// <summary>
		/// Finds the user by objectGuid in the global catalog, then opens each memberOf entry to
		/// read its GUID, name and groupType. Slashes in each group's distinguished name are
		/// escaped so the name still works inside an LDAP path.
		/// </summary>
		public void GetADUserInfo(string guid)
		{
			int profileId;
			var groups = new Dictionary<Guid, string[]>();

			try
			{
				// A missing or non-numeric profileid ends the request without rendering anything.
				if (!int.TryParse(RequestHelper.QueryForm(Request, "profileid"), out profileId)) return;
				
				using (var dc = new AlraNixDataContext())
				{
					var profile = dc.ADSyncProfiles.SingleOrDefault(p => p.Id == profileId);
					if (profile != null)
					{
						var userEntry = ActiveDirectoryHelper.GetDirectoryEntry("GC://" + profile.LDAPPathBeginNoPort, profile)
							.Searcher(string.Format("(objectGuid={0})", ADUser.ConvertGuidToOctectString(guid))).FirstOrDefault();
						if (userEntry != null)
						{
							foreach (var value in userEntry.Properties["memberOf"].StringValueArray)
							{
								var g = ActiveDirectoryHelper.GetDirectoryEntry("LDAP://" + profile.LDAPPathBegin + "/" + value.ToString().Replace("/", @"\/"), profile);

								groups.Add(
									new Guid(g.Properties["objectguid"].ByteValueArray[0]),
									new[]
									{
										ADUser.ParseFieldTemplate("{name}", g),
										g.Properties["groupType"].StringValueArray[0].ToString()
									}
								);
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// Any failure ends the request with no output, including a repeated group GUID,
				// since Dictionary.Add throws on duplicate keys.
				return;
			}

			ViewData["groups"] = groups;
			ViewData["profileid"] = profileId;
			LayoutPath = "none";
			TemplatePath = "~/views/activedirectorysync/aduser.haml";
			RenderView();
		}

		/// <summary>
		/// Adds a group picked by hand, stored as type 2, unlike the form-posted groups of type 1.
		/// </summary>
		public void AddExcludedGroup(string guid)
		{
			int profileId;
			Guid groupGuid;

			try
			{
				groupGuid = new Guid(guid);
				// Missing profileid, name or type returns with no response. Only a malformed GUID
				// reaches the catch and comes back as a JSON error.
				if (!int.TryParse(RequestHelper.QueryForm(Request, "profileid"), out profileId)) return;
				if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "name"))) return;
				if (RequestHelper.QueryForm(Request, "type") == null) return;
			}
			catch (Exception ex)
			{
				RenderJson(new Common.ActionResult.AJAXResult(ex));
				return;
			}

			int type;
			int.TryParse(RequestHelper.QueryForm(Request, "type"), out type);

			using (var dc = new AlraNixDataContext())
			{
				// The duplicate check covers every type for the profile, so a GUID already
				// excluded as type 1 is not added again.
				if (!dc.ADSyncExcludedGroups.Where(g => g.ProfileId == profileId).Any(g => g.Guid == groupGuid))
				{
					dc.ADSyncExcludedGroups.Add(new ADSyncExcludedGroup
					{
						ProfileId = profileId,
						Guid = groupGuid,
						Name = RequestHelper.QueryForm(Request, "name"),
						TypeId = 2,
						groupType = type > 0 ? type : null
					});
				}

				try
				{
					// Changes are submitted only when a row was actually added; either way the
					// JSON echoes the group GUID.
					if (dc.GetChangeSet().Inserts.Count > 0) {
						dc.SubmitChanges();
					}
					
					RenderJson(new Common.ActionResult.AJAXResult() { Id = groupGuid.ToString() });
				}
				catch (Exception ex)
				{
					RenderJson(new Common.ActionResult.AJAXResult(ex));
				}
			}
		}

		public void GetExcludedGroups(string profileid)
		{
			int profileId;
			if (!int.TryParse(profileid, out profileId)) return;

			using (var dc = new AlraNixDataContext())
			{
				// Lists excluded groups of every type for the profile into a layout-free partial
				// view.
				ViewData["excludedgroups"] = dc.ADSyncExcludedGroups.Where(g => g.ProfileId == profileId).ToList();
			}
			LayoutPath = "none";
			TemplatePath = "~/views/activedirectorysync/excludedgroups.haml";
			RenderView();
		}

		public void LoadADUsers(string departmentguid)
		{
			Guid g;
			int profileId;

			try
			{
				g = new Guid(departmentguid);
				if (!int.TryParse(RequestHelper.QueryForm(Request, "profileid"), out profileId)) return;
				using (var dc = new AlraNixDataContext())
				{
					var profile = dc.ADSyncProfiles.SingleOrDefault(p => p.Id == profileId);
					if (profile != null)
					{
						// Users are fetched for the department while skipping every excluded group
						// of the profile, whatever its type, and disabled accounts are then
						// removed.
						var employees = new ActiveDirectoryService(profile).GetDepartmentUsers(g, profile.ADSyncExcludedGroups.Select(s => s.Guid).ToList()).Where(s => s.Disabled == false).ToList();
						ViewData["employees"] = employees;
						ViewData["profileid"] = profile.Id;
					}
					else
						return;
				}

				LayoutPath = "none";
				TemplatePath = "~/views/activedirectorysync/adusers.haml";
				RenderView();
			}
			catch
			{
				throw;
			}
		}

		private static bool UserMemberOfExcludedGroup(DirectoryEntry userEntry, ADSyncProfile profile, AlraNixDataContext dc)
		{
			var excluded = false;
			var filterGroupIds = profile.ADSyncExcludedGroups.Select(s => s.Guid).ToList();
			// An empty exclusion list returns false without any LDAP lookups.
			if (filterGroupIds.Count > 0)
			{
				foreach (var g in userEntry.Properties["memberOf"].StringValueArray.Select(value => ActiveDirectoryHelper.GetDirectoryEntry("LDAP://" + profile.LDAPPathBegin + "/" + value.ToString().Replace("/", @"\/"), profile)))
				{
					try
					{
						var guid = new Guid(g.Properties["objectguid"].ByteValueArray[0]);
						// Once any group matches, excluded stays true; a group whose objectguid
						// cannot be read is ignored.
						excluded = excluded || filterGroupIds.Any(id => id == guid);
					}
					catch
					{
					}
				}
			}
			return excluded;
		}

		/// <summary>
		/// After saving, the same view is rendered again instead of redirecting, so the wizard page
		/// is rebuilt in that response.
		/// </summary>
		public override void RedirectAfterSave(int entityId)
		{
			RenderView();
		}

		public override void List()
		{
			using (var dc = new AlraNixDataContext())
			{
				// The list page gets the same non-system extensions that EntityLoaded gives the
				// edit page.
				ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
			}
			
			base.List();
		}
	}


}
