/*
 * Reads an LDAP directory described by an ADSyncProfile and turns its domains, organizational
 * units, groups and users into an ADDepartment tree. The constructor normalizes the profile's LDAP
 * path into an LdapUrl, which supplies the host, port, base DN and requested attributes. Each
 * public method opens its own connection, binds with the sync credentials and runs paged subtree
 * searches through SearchAsync. Those searches map entries to OUEntry and UserEntry, filling user
 * fields from profile templates expanded by ParseFieldTemplate. GetActiveDirectoryStructureAsync
 * gathers departments and optionally users, pulls in extra group members and managers, resolves
 * manager GUIDs and hands everything to BuildHierarchy; GetDepartmentUsers returns the users of
 * one department.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;
using SixLabors.ImageSharp;
using System.Text.RegularExpressions;
using ImageFormat = AlraNix.Common.Enums.ImageFormat;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public class ActiveDirectoryService
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// When true, departments are read with the URL's attribute list and the six listed group
        /// types are flagged ForExclude; when false, groups act as departments that collect their
        /// members in BuildHierarchy.
        /// </summary>
        private readonly bool _useOU;
        private readonly string _LDAPPathBegin;
        private readonly bool _useSL;

        private ADSyncProfile _profile;
        /// <summary>
        /// Parsed once in the constructor; its DN is the search base for every call, and its
        /// attribute array decides which attributes user searches return.
        /// </summary>
        private LdapUrl _ldapUrl;

        /// <summary>
        /// Matches domains, organizational units and only those groups whose groupType equals one
        /// of the six values also listed in DistributionGroupTypeIds.
        /// </summary>
        private const string Const_DepartmentsSearchFilter = "(|(objectClass=domain)(objectClass=organizationalUnit)" +
                                                                  "(&(objectClass=group)" +
                                                                      "(|" +
                                                                        "(groupType=2)" +
                                                                        "(groupType=4)" +
                                                                        "(groupType=8)" +
                                                                        "(groupType=-2147483646)" +
                                                                        "(groupType=-2147483644)" +
                                                                        "(groupType=-2147483640)" +
                                                                      ")" +
                                                                  ")" +
                                                               ")";

        private const string Const_UsersSearchFilter = "(&(objectClass=user)(objectClass=person)(!(objectClass=computer)))";

        public ActiveDirectoryService(ADSyncProfile profile)
        {
            _username = profile.SyncUserName;
            _password = profile.SyncPassword;
            _useOU = profile.UseOU;

            var ldapPath = $"LDAP://{profile.LDAPPath.ToUpper().Replace("LDAP://", "")}";
            if (profile.UseSSL)
            {
                _useSL = true;
                // The scheme is switched before parsing so the LdapUrl is built from the secure
                // form.
                ldapPath = ldapPath.Replace("LDAP:", "LDAPS:");
            }
			
            _ldapUrl = new LdapUrl(ldapPath);
            // Only the pair SSL plus port 3268 is remapped, to 3269; every other port is kept as
            // parsed.
            _port = profile.UseSSL && _ldapUrl.Port == 3268 ? 3269 : _ldapUrl.Port; //used in Global Catalog
            _host = _ldapUrl.Host;
            _LDAPPathBegin = profile.LDAPPathBegin;
            _profile = profile;
        }

        /// <summary>
        /// Returns a one-element list holding the root built by BuildHierarchy; all searches share
        /// one connection opened here and disposed when the method ends.
        /// </summary>
        public async Task<List<ADDepartment>> GetActiveDirectoryStructureAsync(bool withUsers, List<Guid> excludedGroups)
        {
            var baseDn = _ldapUrl.GetDn();
            using var connection = new LdapConnection();
            
            // Must complete before any search, since it sets SSL, connects and binds the same
            // connection object.
            await ConnectAsync(connection);
            
            var allOUs = await GetAllDepartmentAsync(connection, baseDn);
            var allUsers = withUsers ? await GetAllUsersAsync(connection, baseDn) : new List<UserEntry>();
            // Tracks DNs already loaded so that members and managers found later are fetched at
            // most once.
            var allDn = new HashSet<string>();
            allDn.AddRange(allOUs.Select(o => o.DistinguishedName));
            allDn.AddRange(allUsers.Select(o => o.DistinguishedName));
            //Собираем сотрудников которые находятся в группе
            if (withUsers)
            {
                // Collects member DNs of groups that are neither departments nor users already
                // loaded; each is then searched as its own base, so only entries matching the user
                // filter are returned and anything else is skipped.
                var parts = allOUs
                    .Where(s => s.GroupType.HasValue && s.Members.Count() > 0)
                    .SelectMany(s => s.Members)
                    .Distinct()
                    .Where(s => !allDn.Contains(s))
                    .ToList();
                foreach (var userDn in parts)
                {
                    var i = (await GetAllUsersAsync(connection, userDn))?.FirstOrDefault();
                    if (i != null)
                    {
                        allUsers.Add(i);
                        allDn.Add(userDn);
                    }
                }
                // Managers referenced by loaded users but not resolved within their own search
                // result, and not yet loaded, are fetched one by one in the same way.
                parts = allUsers
                    .Where(s => s.ManagerDn != null && !s.ManagerGuid.HasValue)
                    .Select(s => s.ManagerDn)
                    .Distinct()
                    .Where(s => !allDn.Contains(s))
                    .ToList();
                foreach (var managerDn in parts)
                {
                    var i = (await GetAllUsersAsync(connection, managerDn))?.FirstOrDefault();
                    if (i != null)
                    {
                        allUsers.Add(i);
                    }
                }
                // Runs over the merged list because GetAllUsersAsync only links managers found in
                // the same search result; a manager fetched above is linked here.
                foreach (var user in allUsers.Where(s => !string.IsNullOrWhiteSpace(s.ManagerDn)))
                {
                    var manager = allUsers.FirstOrDefault(s => s.DistinguishedName == user.ManagerDn);
                    if (manager != null)
                        user.ManagerGuid = manager.Guid;
                }
            }
            var structure = BuildHierarchy(baseDn, allOUs, allUsers, excludedGroups);
            return new List<ADDepartment>
            {
                structure
            };
        }

        /// <summary>
        /// Synchronous counterpart that connects inline and blocks on the async searches; returns
        /// an empty list when no department has the given GUID.
        /// </summary>
        public List<ADDepartmentUser> GetDepartmentUsers(Guid guid, List<Guid> guids)
        {
            var baseDn = _ldapUrl.GetDn();
            using var connection = new LdapConnection
            {
                SecureSocketLayer = _useSL
            };
            connection.Connect(_host, _port);
            connection.Bind(_username, _password);
            
            // All departments under the base are loaded only to find the one with the requested
            // GUID and its DN.
            var allOUs = GetAllDepartmentAsync(connection, baseDn).GetAwaiter().GetResult();   
            var department = allOUs.FirstOrDefault(s => s.Guid == guid);
            var departmentUsers = department != null ? GetAllUsersAsync(connection, department.DistinguishedName).GetAwaiter().GetResult() : null;
            
            //если выбрано отображение OU-групп в АД и пользователи не найдены
            //то находим пользователей в группах OU
            if (_profile.UseOU == false && departmentUsers != null && departmentUsers.Count == 0 
                && department.Members != null && department.Members.Any())
            {
                // Reached when groups act as departments and the subtree search below the
                // department found no users, so each member DN is searched individually and any
                // user found is appended.
                foreach (var item in department.Members)
                {
                    var u = (GetAllUsersAsync(connection, item).GetAwaiter().GetResult())?.FirstOrDefault();
                    if (u != null)
                    {
                        departmentUsers.Add(u);
                    }
                }
            }

            // Converts each UserEntry to its base type; a missing department leaves
            // departmentUsers null and falls through to an empty list.
            return departmentUsers?.Select(s => (ADDepartmentUser)s).ToList() ?? new List<ADDepartmentUser>();
        }

        /// <summary>
        /// Runs the blocking connect and bind on the thread pool; SecureSocketLayer is set before
        /// Connect so the socket is opened with the chosen mode.
        /// </summary>
        private async Task ConnectAsync(LdapConnection connection)
        {
            await Task.Run(() =>
            {
                connection.SecureSocketLayer = _useSL;
                connection.Connect(_host, _port);
                connection.Bind(_username, _password);
            });
        }

        private async Task<List<OUEntry>> GetAllDepartmentAsync(LdapConnection connection, string baseDn)
        {
            // In non-OU mode a fixed list is requested so that ToOUEntry always gets member and
            // groupType for groups.
            var attributes = _useOU
                ? _ldapUrl.AttributeArray
                : new[] { "distinguishedName", "name", "objectguid", "member", "groupType" };
            return await SearchAsync(connection, baseDn, Const_DepartmentsSearchFilter, attributes, ToOUEntry);
        }

        private async Task<List<UserEntry>> GetAllUsersAsync(LdapConnection connection, string baseDn)
        {
            // Users always use the URL's attribute list, so it decides which attributes the
            // profile templates can draw on.
            var attributes = _ldapUrl.AttributeArray;
            // The GUID comes from the first value of objectguid, LDAPPath joins _LDAPPathBegin
            // with the entry's DN, and each extra profile field with a non-empty template is
            // expanded; two fields sharing a UserFieldId would make ToDictionary throw.
            var users = await SearchAsync(connection, baseDn, Const_UsersSearchFilter, attributes, userEntry => new UserEntry
                {
                    DistinguishedName = GetAttribute(userEntry, "distinguishedName")?.StringValue,
                    //массив сбайтов первый элемент и есть нужный guid
                    Guid = new Guid(GetAttribute(userEntry, "objectguid").ByteValueArray[0]),
                        LDAPPath = $"LDAP://{_LDAPPathBegin}/{ParseFieldTemplate("{distinguishedName}", userEntry)}",
                        Login = ParseFieldTemplate(_profile.UserLogin, userEntry),
                        Name = ParseFieldTemplate(_profile.UserName, userEntry),
                        Email = ParseFieldTemplate(_profile.UserEmail, userEntry),
                        Phone = ParseFieldTemplate(_profile.UserPhone, userEntry),
                        MobilePhone = ParseFieldTemplate(_profile.UserMobile, userEntry),
                        Description = ParseFieldTemplate(_profile.UserDescription, userEntry),
                        Position = ParseFieldTemplate(_profile.UserPosition, userEntry),
                        DepartmentAttachmentType = ParseFieldTemplate("{employeeType}", userEntry),
                        Disabled = IsUserBlocked(userEntry),
                        ManagerDn = GetAttribute(userEntry, "manager")?.StringValueArray[0].ToString(),
                        Photo = GetUserPhoto(userEntry),
                        AdditionalUserFieldValues = _profile.ADSyncUserFields
                            .Where(f => !string.IsNullOrEmpty(f.Value))
                            .ToDictionary(f => f.UserFieldId, f => ParseFieldTemplate(f.Value, userEntry))
                    });
            // Links a manager only when it appears in this same search result;
            // GetActiveDirectoryStructureAsync repeats the pass over its merged list.
            foreach (var user in users.Where(s => !string.IsNullOrWhiteSpace(s.ManagerDn)))
            {
                var manager = users.FirstOrDefault(s => s.DistinguishedName == user.ManagerDn);
                if (manager != null)
                    user.ManagerGuid = manager.Guid;
            }
            return users;
        }

        public static LdapAttribute GetAttribute(LdapEntry entry, string attrName)
        {
            // Case-insensitive lookup by attribute name; returns null when the entry lacks the
            // attribute.
            return entry.GetAttributeSet().Where(s => s.Key.ToLower() == attrName.ToLower()).Select(s => s.Value).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when thumbnailPhoto is missing or empty or when reading or converting it
        /// throws; otherwise the first value is reoriented, passed to ScaleImage with 140 by 140
        /// and re-encoded as PNG.
        /// </summary>
        public static byte[] GetUserPhoto(LdapEntry userEntry)
        {
            byte[] photoBytes = null;
            try
            {
                //если файл не найден то попадем в catch
                var attrib = GetAttribute(userEntry, "thumbnailPhoto");
                if (attrib == null || attrib.Size() <= 0)
                    return null;
                photoBytes = attrib.ByteValueArray[0];
            }
            catch
            {
                return null;
            }
            try
            {
                using var stream = ImageHelper.ResetImageOrientation(new MemoryStream(photoBytes));
                // Rewinds the stream returned by ResetImageOrientation so ScaleImage reads from
                // its start.
                stream.Position = 0;
                var img = ImageHelper.ScaleImage(stream, 140, 140);
                using var ms = new MemoryStream();
                ImageHelper.Save(img, ms, ImageFormat.Png);
                photoBytes = ms.ToArray();
                return photoBytes;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsUserBlocked(LdapEntry userEntry)
        {
            // A missing or non-numeric userAccountControl leaves flags at 0, so the user counts as
            // not blocked; for example a value of 514 has bit 0x2 set and returns true, while 512
            // does not.
            int.TryParse(GetAttribute(userEntry, "userAccountControl")?.StringValue, out var flags);
            if ((flags & 0x00000002) == 0x00000002)
                return true;
            return false;
        }

        /// <summary>
        /// Runs a subtree search page by page on the thread pool, converting each entry as it
        /// arrives, and returns all converted entries from all pages.
        /// </summary>
        private async Task<List<T>> SearchAsync<T>(LdapConnection connection, string baseDn, string filter, string[] attributes, Func<LdapEntry, T> converter)
        {
            return await Task.Run(() =>
            {
                var result = new List<T>();
                // The same 500 is used for the batch size and the paged-results page size.
                var batchSize = 500;
                byte[] cookie = null;
                do
                {
                    //Ограничений на количество записей получаемых за раз - нет! 
                    //даже если выставить BatchSize = 5000 
                    //all entries per connection restriction cannot be removed by setting the BatchSize equal to 5000 or higher
                    //соответственно результат надо получать постранично через контроль
                    var constraints = new LdapSearchConstraints
                    {
                        BatchSize = batchSize,
                        ReferralFollowing = true,
                        MaxResults = 0,
                        TimeLimit = 123000,
                        ServerTimeLimit = 0
                    };
                    // The first request sends a null cookie; each later one sends the cookie the
                    // server returned so it continues where the previous page ended.
                    constraints.SetControls(new SimplePagedResultsControl(batchSize, cookie));
                    var queue = connection.Search(baseDn, LdapConnection.ScopeSub, filter, attributes, false, constraints);
                    while (queue.HasMore())
                    {
                        try
                        {
                            var entry = queue.Next();
                            // A referral raised while reading an entry skips only that entry; any
                            // other exception, including one from the converter, ends the whole
                            // search.
                            result.Add(converter.Invoke(entry));
                        }
                        catch (LdapReferralException) { }
                    }
                    // The loop stops when the response carries no paged-results control or its
                    // cookie is empty.
                    cookie = queue.ResponseControls?.OfType<SimplePagedResultsControl>().FirstOrDefault()?.Cookie;
                } while (cookie != null && cookie.Length != 0);

                return result;
            });
        }

        /// <summary>
        /// Builds the tree from the flat lists: users are assigned to groups or to the entry at
        /// their parent DN, nested groups are moved under the groups that list them, remaining
        /// entries are attached to their parent DN, and a root is chosen.
        /// </summary>
        private ADDepartment BuildHierarchy(string baseDn, List<OUEntry> ous, List<UserEntry> users, List<Guid> excludedGroups)
        {
            // Sorting by name, then GUID, fixes the order of children, employees and the first
            // matching group chosen below.
            ous = ous.OrderBy(s => s.Name).ThenBy(s => s.Guid).ToList();
            users = users.OrderBy(s => s.Name).ThenBy(s => s.Guid).ToList();
            // Both dictionaries are keyed by DN, so two entries with the same DN would make these
            // constructors throw.
            var result = new Dictionary<string, OUEntry>(ous.Select(ou => new KeyValuePair<string, OUEntry>(ou.DistinguishedName, ou)));
            var csUsers = new Dictionary<string, UserEntry>(users.Select(u => new KeyValuePair<string, UserEntry>(u.DistinguishedName, u)));
            var groupsWithUsers = result.Where(s => s.Value.GroupType.HasValue && s.Value.Members.Count() > 0).ToList(); //группы где есть сотрудники
            if (excludedGroups != null && excludedGroups.Any()) //убираем сотрудников из группы только если исключенные группы админа существуют и в них есть DN.
            {
                // Members of excluded groups are taken out of the user pool, so they are not
                // placed anywhere in the tree.
                foreach (var group in groupsWithUsers.Where(s => excludedGroups.Contains(s.Value.Guid)).ToList())
                    foreach (var member in group.Value.Members)
                        if (csUsers.ContainsKey(member))
                            csUsers.Remove(member);
            }
            if (_useOU == false)
            {
                // A group whose parent DN is a loaded entry receives as Employees every member
                // still in the pool, and each taken user leaves the pool, so a user lands in the
                // first such group only; a group with an unloaded parent keeps its empty list.
                foreach (var group in groupsWithUsers)
                {
                    var parentDistinguishedName = GetParentDn(group.Key);
                    if (result.TryGetValue(parentDistinguishedName, out var parent)) //если группа входит в OU
                    {
                        var stemp = new List<ADDepartmentUser>();
                        for (var i = 0; i < group.Value.Members.Count(); i++) //выбираем из общего перечня пользователей номера, которые есть в группе
                            if (csUsers.ContainsKey(group.Value.Members[i]))
                            {
                                stemp.Add(csUsers[group.Value.Members[i]]);
                                csUsers.Remove(group.Value.Members[i]);
                            }
                        group.Value.Employees = stemp;
                    }
                }
            }
            foreach (var user in csUsers)
            {
                // Remaining users go to the entry at their parent DN unless it is flagged
                // ForExclude; otherwise to the first non-excluded entry listing their DN as a
                // member, compared case-insensitively; users matching neither are dropped.
                var parentDistinguishedName = GetParentDn(user.Key);
                if (result.TryGetValue(parentDistinguishedName, out var parentOu) && parentOu.ForExclude == false)
                    ((List<ADDepartmentUser>)parentOu.Employees).Add(user.Value);
                else //поиск флат (без OU) группы с заданным участником
                {
                    var r = ous.FirstOrDefault(s => s.Members != null && !s.ForExclude && s.Members.Any(ss => ss.ToLower() == user.Key.ToLower()));
                    if (r != null)
                        ((List<ADDepartmentUser>)r.Employees).Add(user.Value);
                }
            }
            if (_useOU == false) //убираем из общего списка flat-группы(определяют только если поле GroupType не пустое)
            {
                // Entries whose DN is a member of a group become that group's children and are
                // removed from the dictionary, so the parent-DN pass below never attaches them
                // elsewhere; the ToList copy allows removal while iterating.
                foreach (var group in groupsWithUsers)
                {
                    foreach (var item in result.Where(s => group.Value.Members.Contains(s.Key)).ToList())
                    {
                        if (group.Key == item.Key)
                            continue;
                        group.Value.Children.Add(item.Value);
                        result.Remove(item.Key);
                    }
                }
            }
            //построение иерархической структуры OU (каждый каждого в свой холдер)
            foreach (var ou in result.Values)
            {
                // An excluded entry is not attached under its parent, though it stays in the
                // dictionary.
                if (excludedGroups != null && excludedGroups.Contains(ou.Guid)) //исключаки пропускаем
                    continue;
                var parentDistinguishedName = GetParentDn(ou.DistinguishedName);
                // Entries whose parent DN was not loaded, such as the base entry itself, stay
                // unattached at this level.
                if (result.TryGetValue(parentDistinguishedName, out var parent))
                    parent.Children.Add(ou);
            }
            // A single remaining entry is the root; otherwise the entry whose DN equals the base
            // DN, ignoring case, is chosen.
            ADDepartment destination = result.Count == 1 ? result.Select(s => s.Value).First() : result.Where(s => s.Key.ToLower() == baseDn.ToLower()).Select(s => s.Value).FirstOrDefault();
            // одна группа - нужная (удаляем OU-root и переносим избранную в корень)
            if (destination == null) //нет главной группы - делаем инфо-холдер (данную отдем для синхронизации)
            {
                // Without a matching root, a nameless holder is made whose direct children are
                // every entry still in the dictionary.
                destination = new ADDepartment
                {
                    Children = result.Select(s => s.Value).ToList<ADDepartment>()
                };
            }
            return destination;
        }

        private string GetParentDn(string distinguishedName)
        {
            // Escaped commas are masked before splitting on the first comma, so "CN=A\,
            // B,OU=C,DC=D" gives "OU=C,DC=D"; a DN with a single component gives null.
            var parentDistinguishedName = distinguishedName.Replace(@"\,", "@@!!@@").Split(new[] { ',' }, 2);
            return parentDistinguishedName.Length <= 1 ? null : parentDistinguishedName[1].Replace("@@!!@@", @"\,");
        }

        /// <summary>
        /// Department as read from the directory; DistinguishedName and Members are used only while
        /// building the hierarchy.
        /// </summary>
        public class OUEntry : ADDepartment
        {
            public string DistinguishedName { get; internal set; }

            public List<string> Members { get; internal set; }
        }

        /// <summary>
        /// User as read from the directory; ManagerDn is matched against DistinguishedName to fill
        /// ManagerGuid.
        /// </summary>
        public class UserEntry : ADDepartmentUser //Сотрудник AD
        {
            public string DistinguishedName { get; internal set; }

            public string ManagerDn { get; internal set; }
        }

        /// <summary>
        /// Compared as strings with the expanded groupType text, so only these exact decimal forms
        /// match.
        /// </summary>
        private static readonly string[] DistributionGroupTypeIds =
        {
            "2",
            "4",
            "8",
            "-2147483646",
            "-2147483644",
            "-2147483640"
        };

        /// <summary>
        /// distinguishedName, name and objectguid are read without a null check; GroupType stays
        /// null for entries without a numeric groupType, such as units and domains, and ForExclude
        /// can be true only when _useOU is set.
        /// </summary>
        private OUEntry ToOUEntry(LdapEntry entry)
        {
            var ou = new OUEntry
            {
                DistinguishedName = GetAttribute(entry, "distinguishedName").StringValue,
                Name = GetAttribute(entry, "name").StringValueArray[0].ToString(),
                Guid = new Guid(GetAttribute(entry, "objectguid").ByteValueArray[0]),
                Children = new List<ADDepartment>(),
                Employees = new List<ADDepartmentUser>(),
                ForExclude = DistributionGroupTypeIds.Contains(ParseFieldTemplate("{groupType}", entry)) && _useOU,
                IsArchive = false,
                GroupType = int.TryParse(ParseFieldTemplate("{groupType}", entry), out var groupType) ? groupType : null,
                Members = GetAttribute(entry, "member")?.StringValueArray?.ToList() ?? new List<string>()
            };
            return ou;
        }
        /// <summary>
        /// Replaces each placeholder of letters, digits, underscores, dots or hyphens with the
        /// first value of that attribute; text without a brace is returned unchanged and null stays
        /// null.
        /// </summary>
        private string ParseFieldTemplate(string fieldValue, LdapEntry userEntry)
        {
            if (fieldValue == null)
                return null;
            if (fieldValue.IndexOf("{", StringComparison.Ordinal) != -1)
            {
                var regex = new Regex(@"{(?<params>[\w\.\-]+)}");
                foreach (Match m in regex.Matches(fieldValue))
                {
                    try
                    {
                        var attribute = m.Result("${params}");
                        // A missing attribute passes null as the replacement, which removes the
                        // placeholder, so "{mail}" on an entry without mail yields an empty
                        // string.
                        fieldValue = fieldValue.Replace("{" + attribute + "}", GetAttribute(userEntry, attribute)?.StringValueArray[0].ToString());
                    }
                    catch
                    {
                        // Any error while reading the attribute likewise removes the placeholder
                        // instead of failing the whole entry.
                        fieldValue = fieldValue.Replace("{" + m.Result("${params}") + "}", "");
                    }
                }
            }
            return fieldValue;
        }
    }
}
