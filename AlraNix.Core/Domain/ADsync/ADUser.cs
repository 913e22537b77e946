/*
 * Reads an Active Directory tree into department and user models for synchronisation. Departments
 * are gathered recursively from a directory entry, both from groups named in its member attribute
 * and from objects found by a search under it. Each one is appended, with its depth and parent, to
 * a shared flat list that BuildTree can fold into Children lists. A department's users come either
 * from the group's member attribute or from a user search under the entry, depending on
 * profile.UseOU. They are mapped through profile field templates that ParseFieldTemplate expands,
 * and GUIDs in excludedGroups prune matching departments and any user whose memberOf contains
 * them.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlraNix.Common.Enums;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.ADsync;

public static class ADUser
{
    /// <summary>
    /// Compared as text with the groupType value that ParseFieldTemplate reads, so only an exact
    /// match such as "4" counts; a missing groupType expands to an empty string and never matches.
    /// </summary>
    private static readonly string[] DistributionGroupTypeIds = { "2", "4", "8" };

    private const string BlockParam = "userAccountControl:1.2.840.113556.1.4.803:=2";

    /// <summary>
    /// Поиск по Департаментам
    /// </summary>
    private const string DepartmentsSearchFilter = "(|(objectClass=domain)(objectClass=organizationalUnit)(&(objectClass=group)(|(groupType=2)(groupType=4)(groupType=8))))";

    /// <summary>
    /// Поиск по Пользователям
    /// </summary>
    private const string UsersSearchFilter = "(&(objectClass=user)(objectClass=person)(!(objectClass=computer)))";

    /// <summary>
    /// Runs ActiveDirectoryService's async load synchronously: GetAwaiter().GetResult() blocks the
    /// calling thread and rethrows the original exception rather than an AggregateException.
    /// </summary>
    public static IEnumerable<ADDepartment> FillOrganizationStructure(ADSyncProfile profile, bool withUsers, List<Guid> excludedGroups)
    {
        var service = new ActiveDirectoryService(profile);
        return service.GetActiveDirectoryStructureAsync(withUsers, excludedGroups).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Attaches to scope every leaf one level deeper whose Parent has scope's Guid, building each
    /// child's own subtree first. For example, a level-0 leaf with Guid A receives every level-1
    /// leaf whose parent is A. The &amp;&amp; short-circuits, so Parent is read only for leaves one
    /// level below scope.
    /// </summary>
    private static void BuildTree(List<ADDepartmentLeaf> cuttedGraph, ADDepartmentLeaf scope)
    {
        foreach (var child in cuttedGraph.Where(d => d.Level == scope.Level + 1 && d.Parent.Guid == scope.Entity.Guid))
        {
            BuildTree(cuttedGraph, child);
            scope.Entity.Children.Add(child.Entity);
        }
    }

    /// <summary>
    /// Records every department found beneath entry into _departmentsGraph, the one list shared by
    /// the whole recursion, as a leaf with its level and parent. Each new department is then walked
    /// with level + 1 and itself as parent. Employees load only when withUsers is set, and a GUID
    /// in excludedGroups skips that department and its entire subtree.
    /// </summary>
    private static IEnumerable<ADDepartmentLeaf> GetChildrenDepartments(ADSyncProfile profile, DirectoryEntry entry, string pathBegin, bool withUsers, List<Guid> excludedGroups, List<ADDepartmentLeaf> _departmentsGraph, Int32 level = 0, ADDepartment parent = null)
    {
        var list = new List<ADDepartmentLeaf>();
        var entryGuid = new Guid(entry.Properties["objectguid"].ByteValueArray[0]);
        #region childrenGroups
        // First source: this entry's member DNs, each bound on its own; members whose groupType is
        // not one of DistributionGroupTypeIds, such as users, are skipped.
        if (entry.Properties["member"] != null)
        {
            foreach (var item in entry.Properties["member"].StringValueArray)
            {
                try
                {
                    // A forward slash inside a DN must be escaped in an LDAP ADsPath, so
                    // "CN=A/B,OU=X" becomes "CN=A\/B,OU=X".
                    var childEntry = ActiveDirectoryHelper.GetDirectoryEntry(
                        $"LDAP://{profile.LDAPPathBegin}/{item.ToString().Replace("/", "\\/")}", profile);

                    if (DistributionGroupTypeIds.Contains(ParseFieldTemplate("{groupType}", childEntry)))
                    {
                        var childGuid = new Guid(childEntry.Properties["objectguid"].ByteValueArray[0]);
                        if (excludedGroups.Contains(childGuid))
                            continue;
                        var department = new ADDepartment()
                        {
                            Name = ParseFieldTemplate("{name}",
                                childEntry).DeleteIdFromName(),
                            Guid = childGuid,
                        };
                        department.Employees = (withUsers ? GetDepartmentUsers(childEntry, pathBegin, profile, excludedGroups) : null);
                        department.IsArchive = IsDepartmentBlocked(childEntry);
                        department.Children = new List<ADDepartment>();
                        // ForExclude and GroupType come from childEntry, as in the search branch below.
                        department.ForExclude = DistributionGroupTypeIds.Contains(ParseFieldTemplate("{groupType}", childEntry)) && profile.UseOU;
                        // Null when the groupType text is not an integer, for example empty; "8"
                        // gives 8.
                        department.GroupType = !int.TryParse(ParseFieldTemplate("{groupType}", childEntry), out _) ? null : (int?) Convert.ToInt32(ParseFieldTemplate("{groupType}", childEntry));
                        var departmentModel = department;
                        // The leaf is added before recursing, so a parent always precedes its
                        // descendants in _departmentsGraph.
                        _departmentsGraph.Add(new ADDepartmentLeaf(level, parent, departmentModel));
                        var childViewObject = GetChildrenDepartments(profile, childEntry, pathBegin, withUsers,
                            excludedGroups, _departmentsGraph, level + 1, departmentModel);
                        _departmentsGraph.AddRange(childViewObject);
                    }

                    // Disposed only after the recursion, which still reads from childEntry.
                    childEntry.Dispose();
                }
                catch
                {
                    throw;
                }
            }
        }
        #endregion
        #region allUsers

        // Second source: a search under entry for domains, organizational units and groups of the
        // listed types.
        var subDepartments = entry.Searcher(DepartmentsSearchFilter);
        foreach (var subDepartment in subDepartments)
        {
            try
            {
                var subDepGuid = new Guid(subDepartment.Properties["objectguid"].ByteValueArray[0]);
                if (excludedGroups.Contains(subDepGuid))
                    continue;

                var selectedDepartment = subDepartment;
                // Domains and OUs are kept only when profile.UseOU is on, while groups of the
                // listed types are kept in both modes. With UseOU off, an OU result is skipped but
                // a group with groupType "2" is kept.
                if (!DistributionGroupTypeIds.Contains(ParseFieldTemplate("{groupType}", selectedDepartment)) && !profile.UseOU)
                    continue;

                var department = new ADDepartment()
                {
                    Name = subDepartment.Properties["name"].StringValueArray[0].ToString().DeleteIdFromName(),
                    Guid = subDepGuid,
                };
                department.Employees = (withUsers ? GetDepartmentUsers(selectedDepartment, pathBegin, profile, excludedGroups) : null);
                department.IsArchive = IsDepartmentBlocked(selectedDepartment);
                department.Children = new List<ADDepartment>();
                // True only for a listed group type with UseOU on; OUs, domains and every
                // department in group mode get false.
                department.ForExclude = DistributionGroupTypeIds.Contains(ParseFieldTemplate("{groupType}", selectedDepartment)) && profile.UseOU;
                department.GroupType = !int.TryParse(ParseFieldTemplate("{groupType}", selectedDepartment), out _) ? null : (int?) Convert.ToInt32(ParseFieldTemplate("{groupType}", selectedDepartment));
                var departmentModel2 = department;
                _departmentsGraph.Add(new ADDepartmentLeaf(level, parent, departmentModel2));
                var childDepartment = GetChildrenDepartments(profile, selectedDepartment, pathBegin, withUsers, excludedGroups, _departmentsGraph, level + 1, departmentModel2);
                _departmentsGraph.AddRange(childDepartment);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        return list;
    }

    /// <summary>
    /// Collects the enabled users of one department. Without UseOU the entry is treated as a group
    /// and its member DNs are bound one by one; with UseOU a user search runs under the entry. In
    /// both modes a user whose memberOf contains a group from excludedGroups is left out.
    /// </summary>
    public static IEnumerable<ADDepartmentUser> GetDepartmentUsers(DirectoryEntry entry, string pathBegin, ADSyncProfile profile, List<Guid> excludedGroups)
    {
        var list = new List<ADDepartmentUser>();
		 if (!profile.UseOU)
		 {
			 var childrenGuids = new List<string>();
			 var filter = "member";
			 // Only the first result is read, and its member values are gathered without
			 // duplicates, so a DN listed twice yields one user.
			 foreach (DirectoryEntry result in entry.SearcherDG("(objectClass=*)", 1, filter.Split(';')).Take(1))
			 {
				 if (result.Properties != null)
				 {
				 if (result.Properties[filter] != null)
				 {
				 foreach (var objectId in result.Properties[filter].StringValueArray)
				 {
					if (!childrenGuids.Contains(objectId.ToString()))
						childrenGuids.Add(objectId.ToString());
				 }
				 }
				 }
			 }

			 foreach (var child in childrenGuids)
			 {
				try
				{
					if(child != null)
					{
						var newPath = $"LDAP://{pathBegin}/{child.ToString().Replace("/", "\\/")}";
						var childEntry = ActiveDirectoryHelper.GetDirectoryEntry(
							newPath, profile);
						// The same test as UsersSearchFilter applied to the bound object: user and
						// person classes without computer. Nested groups and computer accounts
						// among the members are therefore skipped.
						if(childEntry.Properties["objectClass"].Size() > 0 && childEntry.Properties["objectClass"].StringValueArray.Contains("user") && childEntry.Properties["objectClass"].StringValueArray.Contains("person") && !childEntry.Properties["objectClass"].StringValueArray.Contains("computer"))
						{
							bool isChildExcludedGroup = false;
							// Each memberOf group is bound to read its GUID, and groups that fail
							// to bind or lack objectguid are ignored. The check is skipped
							// entirely when excludedGroups is null or empty.
							if(childEntry.Properties["memberOf"] != null && excludedGroups != null && excludedGroups.Count > 0)
							{
								foreach(object obj in childEntry.Properties["memberOf"].StringValueArray)
								{
									var newParentPath = $"LDAP://{profile.LDAPPathBegin}/{obj.ToString().Replace("/", "\\/")}";
									try
									{
										var parentEntry = ActiveDirectoryHelper.GetDirectoryEntry(
											newParentPath, profile);
										if(excludedGroups != null && excludedGroups.Contains(new Guid(parentEntry.Properties["objectguid"].ByteValueArray[0])))
											isChildExcludedGroup = true;
									}
									catch
									{
										
									}
								}
							}
							
							// A user is dropped if any of its groups is excluded or its account is
							// disabled.
							if(!isChildExcludedGroup && !IsUserBlocked(childEntry))
								list.Add(GetAdDepartmentUserByDirectoryEntry(childEntry, profile, newPath));
						}
						childEntry.Dispose();
					}
				}
				catch
				{
					throw;
				}
			 }
		 }
		 else
		 {
			// OU mode: every user object found under the entry is a candidate.
			var subEmployees = entry.Searcher(UsersSearchFilter);
            foreach (var subEmployee in subEmployees)
            {
                try
                {
                    bool isChildExcludedGroup = false;
					// memberOf is null-checked here, as in the non-OU branch.
					if(subEmployee.Properties["memberOf"] != null && excludedGroups != null && excludedGroups.Count > 0)
					{
						foreach(object obj in subEmployee.Properties["memberOf"].StringValueArray)
						{
							var newParentPath = $"LDAP://{profile.LDAPPathBegin}/{obj.ToString().Replace("/", "\\/")}";
							try
							{
								var parentEntry = ActiveDirectoryHelper.GetDirectoryEntry(
									newParentPath, profile);
								if(excludedGroups.Contains(new Guid(parentEntry.Properties["objectguid"].ByteValueArray[0])))
									isChildExcludedGroup = true;
							}
							catch
							{
										
							}
						}
					}

					// Any exception while building one user drops only that user and the loop goes
					// on.
					try
					{
						if(!isChildExcludedGroup && !IsUserBlocked(subEmployee))
                        {
                            var selectedEmployee = subEmployee;
                            var ldapPath =
                                $"LDAP://{profile.LDAPPathBegin}/{ParseFieldTemplate("{distinguishedName}", selectedEmployee).Replace("/", "\\/")}";
                            list.Add(GetAdDepartmentUserByDirectoryEntry(selectedEmployee, profile, ldapPath));
						}
					}
					catch
					{
						
					}
				}
				catch
				{
					throw;
                }
            }
		 }

        return list;
    }

    /// <summary>
    /// Most fields come from profile templates expanded against the entry, so a template such as
    /// "{givenName} {sn}" joins two attributes. When ldapPath is null, the path is built from
    /// distinguishedName with slashes escaped. Only fields with a non-empty template enter
    /// AdditionalUserFieldValues, and two fields with the same UserFieldId make ToDictionary throw.
    /// </summary>
    public static ADDepartmentUser GetAdDepartmentUserByDirectoryEntry(DirectoryEntry userEntry, ADSyncProfile profile, string ldapPath = null)
    {
        return new ADDepartmentUser
        {
            Guid = new Guid(userEntry.Properties["objectguid"].ByteValueArray[0]),
            LDAPPath = ldapPath ?? $"LDAP://{profile.LDAPPathBegin}/{ParseFieldTemplate("{distinguishedName}", userEntry).Replace("/", "\\/")}",
            Login = ParseFieldTemplate(profile.UserLogin, userEntry),
            Name = ParseFieldTemplate(profile.UserName, userEntry),
            Email = ParseFieldTemplate(profile.UserEmail, userEntry),
            Phone = ParseFieldTemplate(profile.UserPhone, userEntry),
            MobilePhone = ParseFieldTemplate(profile.UserMobile, userEntry),
            Description = ParseFieldTemplate(profile.UserDescription, userEntry),
            Position = ParseFieldTemplate(profile.UserPosition, userEntry),
            DepartmentAttachmentType = ParseFieldTemplate("{employeeType}", userEntry),
            Disabled = IsUserBlocked(userEntry),
            ManagerGuid = GetManagerGuid(userEntry, profile),
            Photo = GetUserPhoto(userEntry),
            AdditionalUserFieldValues = profile.ADSyncUserFields.Where(f => !string.IsNullOrEmpty(f.Value))
                .ToDictionary(f => f.UserFieldId, f => ParseFieldTemplate(f.Value, userEntry))
        };
    }

    /// <summary>
    /// Turns a GUID string into the escaped-byte form used in LDAP filters, in Guid.ToByteArray
    /// order, where the first three groups are little-endian. For
    /// "00000001-0000-0000-0000-000000000000" the result starts "\01\00\00\00", giving 16 "\xx"
    /// pairs in all. A malformed string makes the Guid constructor throw.
    /// </summary>
    public static string ConvertGuidToOctectString(string objectGuid)
    {
        var itemGuid = new Guid(objectGuid);
        return itemGuid.ToByteArray().Aggregate("", (current, b) => current + $"\\{b:x2}");
    }

    /// <summary>
    /// Returns null when there is no thumbnailPhoto. Otherwise the photo is re-oriented, scaled to
    /// fit 140×140 and re-encoded as PNG. A photo that can't be decoded gives null too.
    /// </summary>
    public static byte[] GetUserPhoto(DirectoryEntry userEntry)
    {
        byte[] photoBytes = null;
        try
        {
            if (userEntry.Properties["thumbnailPhoto"] != null && userEntry.Properties["thumbnailPhoto"].Size() > 0)
            {
                photoBytes = userEntry.Properties["thumbnailPhoto"].ByteValueArray[0];
            }
            else
            {
                return null;
            }

            // The stream is rewound so that scaling reads the re-oriented image from its start.
            var ms = ImageHelper.ResetImageOrientation(new MemoryStream(photoBytes));
            ms.Position = 0;
            var image = ImageHelper.ScaleImage(ms, 140, 140);
            using (var streamEd = new MemoryStream())
            {
                ImageHelper.Save(image, streamEd, ImageFormat.Png);
                photoBytes = streamEd.ToArray();
            }
        }
        catch
        {
            return null;
        }

        return photoBytes;
    }

    /// <summary>
    /// Replaces each {attribute} placeholder with the first value of that attribute on the entry.
    /// Null input is returned as null, and text without "{" is returned unchanged. An absent
    /// attribute, or any exception while reading it, removes the placeholder, so "{title} x"
    /// becomes " x" when title is missing.
    /// </summary>
    public static string ParseFieldTemplate(string fieldValue, DirectoryEntry userEntry)
    {
        if (fieldValue != null)
        {
            if (fieldValue.IndexOf("{", StringComparison.Ordinal) != -1)
            {
                var regex = new Regex(@"{(?<params>[\w\.\-]+)}");
                foreach (Match match in regex.Matches(fieldValue))
                {
                    try
                    {
                        var param = match.Result("${params}");
                        fieldValue = fieldValue.Replace("{" + param + "}",
                            userEntry.Properties[param]?.StringValueArray[0].ToString());
                    }
                    catch
                    {
                        fieldValue = fieldValue.Replace("{" + match.Result("${params}") + "}", "");
                    }
                }
            }
        }

        return fieldValue;
    }

    public static bool IsUserBlocked(DirectoryEntry userEntry)
    {
        // Bit 0x0002 of userAccountControl is Active Directory's account-disabled flag: 514 (512 +
        // 2) is blocked and 512 is not. A missing or non-numeric value parses as 0, which means
        // not blocked.
        int.TryParse(userEntry.Properties["userAccountControl"]?.StringValue, out var userAccountControl);
        if ((userAccountControl & 0x0002) == 0x0002)
            return true;
        else
            return false;
    }

    public static string ErrorMessageFromException(Exception ex)
    {
        return ErrorMessageFromException(ex, "Error");
    }

    /// <summary>
    /// Produces "message:\r\nexception message", followed by a further line with the first inner
    /// exception's message when one exists; deeper inner exceptions are not included.
    /// </summary>
    public static string ErrorMessageFromException(Exception ex, string errorMessage)
    {
        string innerExceptionString = "";

        if (ex.InnerException != null)
            innerExceptionString = $"\r\n{ex.InnerException.Message}";

        return $"{errorMessage}:\r\n{ex.Message}{innerExceptionString}";
    }

    /// <summary>
    /// Binds the entry named by the manager DN and returns its GUID. It returns null when there is
    /// no manager, when the GUID is empty or when binding fails.
    /// </summary>
    public static Guid? GetManagerGuid(DirectoryEntry userEntry, ADSyncProfile profile)
    {
        var managerPath = !string.IsNullOrEmpty(userEntry.Properties["manager"]?.StringValue)
            ? userEntry.Properties["manager"].StringValueArray[0].ToString()
            : "";

        if (string.IsNullOrEmpty(managerPath))
        {
            return null;
        }

        Guid guid;
        try
        {
            guid = ActiveDirectoryHelper.GetDirectoryEntry($"LDAP://{profile.LDAPPathBegin}/{managerPath}", profile)
                .Properties.ObjectGuid;

            return guid == Guid.Empty ? null : guid;
        }
        catch
        {
            return null;
        }
    }

    #region Private

    private static string DeleteIdFromName(this string name)
    {
        return name;
    }

    /// <summary>
    /// Reads the Sync1CIsArchive attribute as a bool, where bool.TryParse accepts "True" or "false"
    /// in any case. A missing, empty or unparsable value gives false, so null is never returned.
    /// </summary>
    private static bool? IsDepartmentBlocked(DirectoryEntry entry)
    {
        var sync1CIsArchive = false;
        if (entry.Properties.ContainsKey("Sync1CIsArchive") && entry.Properties["Sync1CIsArchive"].Size() > 0 && bool.TryParse(entry.Properties["Sync1CIsArchive"].StringValue, out sync1CIsArchive))
        {
            return sync1CIsArchive;
        }
        return false;
    }

    #endregion
}
