/*
 * Resolves users for sign-in in several ways: password login checked against Active Directory,
 * Windows single sign-on from a claims identity, sorting a typed login into phone, email or plain
 * login, and a second-factor code sent by mail. GetUserByIdentity first looks for existing
 * AD-linked users and confirms each one in the directory, using the sync profile found from the
 * user's company path. When none matches, it falls through to CreateUser, which picks a profile
 * through GetAdSyncProfile and GetAdSyncProfiles, checks excluded groups, resolves a company and
 * saves a new user. All database work in these methods goes through the one injected data context,
 * except in Need2Fa. Every user-supplied name placed into an LDAP filter passes through
 * EscapeLdapFilterValue first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ADsync;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System;
using System.Security.Claims;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlraNix.Domain.Services
{
    public class LoginService : ILoginService
    {
        /// <summary>
        /// Shared context for every method except Need2Fa, which works on the context passed to it;
        /// pending changes are written by SubmitChanges.
        /// </summary>
        private readonly AlraNixDataContext _dc;
        private readonly ISettingsService _settingsService;
        private readonly ILogger<LoginService> _logger;

        /// <summary>
        /// Built once and shared by all instances. GetLoginStringType only consults it after a
        /// plain "@" check, and IgnoreCase lets upper-case domain letters match the lower-case
        /// ranges.
        /// </summary>
        private static readonly Regex _emailValidationRegex
            = new Regex(@"^([\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+\.)*[\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+@((((([a-z0-9]{1}[a-z0-9\-]{0,62}[a-z0-9]{1})|[a-z])\.)+[a-z]{2,})|(\d{1,3}\.){3}\d{1,3}(\:\d{1,5})?)$",
                RegexOptions.IgnoreCase);

        public LoginService(AlraNixDataContext dc, ISettingsService settingsService, ILogger<LoginService> logger)
        {
            _dc = dc;
            _settingsService = settingsService;
            _logger = logger;
        }

        /// <summary>
        ///     Запрос на получение Ldap пользователя из базы.
        /// </summary>
        /// <param name="login">Логин</param>
        /// <param name="password">Пароль</param>
        public User GetLdapUser(string login, string password, System.Linq.Expressions.Expression<Func<User, bool>> whereUser = null)
        {
            // Login is compared case-insensitively, and only users that are linked to a directory
            // object (ADGuid set) and not archived can pass.
            var user = _dc.Users.FirstOrDefault(x => x.Login.ToUpper() == login.ToUpper() && x.ADGuid.HasValue && !x.IsArchive);
            if (user != null)
            {
                // Company.Path holds ancestor ids separated by '|'. Empty pieces from leading or
                // trailing separators are dropped, so "|1|5|" gives [1, 5], and the first enabled
                // profile attached to any of those companies is used.
                var pathIds = user.Company.Path.Split('|').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
                var profile = _dc.ADSyncProfiles.FirstOrDefault(p => p.Enabled && p.CompanyId != null && pathIds.Contains((int) p.CompanyId));
                // DomainNames must be filled, even though the server name below is taken from
                // LDAPPath.
                if (profile != null && !string.IsNullOrEmpty(profile.DomainNames))
                {
                    try
                    {
                        var domainNames = profile.LDAPPath.ToUpper().Replace("LDAP://", string.Empty);
                        domainNames = domainNames.Substring(0, domainNames.IndexOf("/", StringComparison.Ordinal));
                        if (ActiveDirectoryHelper.ValidateCredentials(domainNames, profile, login, password))
                        {
                            // Saving before returning means the stored hash always matches the
                            // password that last passed directory validation.
                            user.Password = RequestHelper.MD5Encode(password); //ОБНОВЛЯЕМ ПАРОЛЬ
                            _dc.SubmitChanges();
                            return user;
                        }
                    }
                    catch (Exception e1)
                    {
                    }
                }
            }

            // Reached for an unknown, archived or non-AD user, a missing profile, a failed
            // credential check or any exception during validation.
            return null;
        }

        public WindowsAuthorizationResult GetUserByIdentity(ClaimsIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException();
            // PrimarySid may be absent; the Kerberos branch below substitutes a marker value for
            // it.
            string sid = identity.Claims.FirstOrDefault(s => s.Type == ClaimTypes.PrimarySid)?.Value;
            string login = identity.Name;
            if (login == null)
                return null;

            _logger.LogDebug("GetUserByIdentity - login - " + login);
            // "CORP\jdoe" splits into domain "CORP" and userName "jdoe". With no backslash,
            // IndexOf returns -1, so domain stays empty and userName is the whole login.
            string domain = login.IndexOf('\\') > 0 ? login.Substring(0, login.IndexOf('\\')) : string.Empty;
            string userName = login.Substring(login.IndexOf('\\') + 1);

            if (login.IndexOf('\\') < 0 && login.IndexOf('@') > 0)
            {
                //AD Sync Admin formats
                domain = login.Substring(login.IndexOf('@') + 1);
                userName = login.Substring(0, login.IndexOf('@'));

                //Kerberos
                if (sid == null && identity.AuthenticationType == "Kerberos")
                {
                    // The authentication type string stands in for the missing SID so the lookup
                    // below still runs. The filter choice later recognises this value and searches
                    // by login alone, without objectSid.
                    sid = identity.AuthenticationType;
                }
            }

            try
            {
                _logger.LogDebug($"GetUserByIdentity - userDomain - {domain}, userName - {userName}, sid - {sid}");
                // Candidates match either the short name or the full login string and must already
                // be linked to AD. Several rows may come back, and each is tried in turn.
                var users = _dc.Users.Where(u => (u.Login == userName || u.Login == login) && u.ADGuid != null).ToArray();
                // Without a SID, or with no candidates, the lookup is skipped and a new user is
                // created instead.
                if (sid != null && users.Any())
                {
                    foreach (var user in users)
                    {
                        var pathIds = user.Company.Path.Split('|').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
                        var profile = _dc.ADSyncProfiles.FirstOrDefault(p => p.Enabled && p.CompanyId != null && pathIds.Contains((int) p.CompanyId));
                        _logger.LogDebug("GetUserByIdentity - user - " + user.Name + ", profile - " + profile?.Name);
                        if (profile != null && !string.IsNullOrEmpty(profile.DomainNames))
                        {
                            // DomainNames is a comma list compared after trimming and
                            // upper-casing, so "corp, CORP2" accepts "corp" or "Corp2" exactly. An
                            // empty domain from a bare login never matches.
                            var domains = profile.DomainNames.Split(',').Select(dn => dn.Trim().ToUpper()).ToArray();
                            if (!string.IsNullOrEmpty(domain) && domains.Contains(domain.ToUpper()))
                            {
                                // The global catalog is searched, using the profile path without
                                // its port.
                                var directoryEntry = ActiveDirectoryHelper.GetDirectoryEntry("GC://" + profile.LDAPPathBeginNoPort, profile);
                                // Braces are stripped from the profile's login attribute template,
                                // so a template such as "{sAMAccountName}" gives
                                // "(sAMAccountName=jdoe)". When a real SID is present, the
                                // objectSid term is added, so the directory object must also carry
                                // that SID.
                                var filter = (sid == identity.AuthenticationType)
                                    ? $"({profile.UserLogin.Replace("{", "").Replace("}", "")}={EscapeLdapFilterValue(userName)})"
                                    : $"(&({profile.UserLogin.Replace("{", "").Replace("}", "")}={EscapeLdapFilterValue(userName)})(objectSid={sid}))";
                                _logger.LogDebug("GetUserByIdentity - filter - " + filter);
                                var filterresult = directoryEntry.Searcher(filter).FirstOrDefault();
                                _logger.LogDebug($"GetUserByIdentity - filterresult!=null - {filterresult != null}");
                                if (filterresult != null)
                                {
                                    var searchResult = filterresult;
                                    //denyGroups
                                    var excludedGroups = _dc.ADSyncExcludedGroups.Where(g => g.ProfileId == profile.Id).Select(g => g.Guid).ToArray();
                                    if (excludedGroups.Any())
                                    {
                                        var groups = new List<Guid>();
                                        var excludedGroupFull = new List<Guid>();
                                        var memberOfAttribute = filterresult.Properties["memberOf"];
                                        if (memberOfAttribute != null)
                                            foreach (string userGroup in memberOfAttribute.StringValueArray)
                                            {
                                                const string protocol = "LDAP://";
                                                // memberOf holds distinguished names, so each one is
                                                // prefixed with the profile's LDAP server part to
                                                // form a bindable path.
                                                var fullLdapPath = protocol + profile.LDAPPathBegin + "/" + userGroup;
                                                try
                                                {
                                                    var searcher = ActiveDirectoryHelper.GetDirectoryEntry(fullLdapPath, profile);

                                                    // A group that cannot be opened or read is logged
                                                    // and skipped, so it does not count toward
                                                    // exclusion.
                                                    var guidGroup = new Guid(searcher.Properties["objectguid"].ByteValueArray[0]);
                                                    groups.Add(guidGroup);
                                                    if (new[] { "2", "4", "8" }.Contains(ADUser.ParseFieldTemplate("{groupType}", searcher)))
                                                        excludedGroupFull.Add(guidGroup);
                                                }
                                                catch (Exception e)
                                                {
                                                    _logger.LogDebug("GetUserByIdentity - excludedGroups - Exception: " + e.Message + ",\n ldappath: " + fullLdapPath);
                                                }
                                            }

                                        // Membership in any one excluded group rejects the login,
                                        // even if the GUID check below would pass.
                                        if (excludedGroups.Any(groups.Contains))
                                        {
                                            var errorMessage = $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {ResourceHelper.GeneralResource("Ad.UserInExcludedGroup")}";
                                            return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, errorMessage);
                                        }
                                    }
                                    //denyGroups

                                    var guid = new Guid(searchResult.Properties["objectguid"].ByteValueArray[0]);
                                    if (user.ADGuid == guid)
                                    {
                                        return new WindowsAuthorizationResult(user);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any directory or database exception during the lookup ends the attempt here;
                // ADUser.ErrorMessageFromException builds the text shown to the user.
                _logger.LogError($"!SSO Error ({login}) - {e.Message} \n stack:{e.StackTrace}");
                var errorMessage = ADUser.ErrorMessageFromException(e, ResourceHelper.GeneralResource("Login", "ErrorWindowsAuthentication"));
                return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, errorMessage);
            }

            // Also reached when existing users were found but none was confirmed; CreateUser then
            // refuses if a user with the found directory GUID already exists.
            return CreateUser(domain, userName);
        }

        /// <summary>
        /// Builds a local user from the directory account when no linked user was confirmed. The
        /// steps run in a fixed order: pick a profile, find the account, read its groups, reject
        /// excluded groups, resolve a company, then fill and save the user. Each stop returns a
        /// failure result with its own message. Errors opening a group entry here are not caught
        /// and reach the caller.
        /// </summary>
        private WindowsAuthorizationResult CreateUser(string userDomain, string userName)
        {
            var profile = GetAdSyncProfile(userDomain, userName);
            if (profile != null)
            {
                var ldapPath = "GC://" + profile.LDAPPathBeginNoPort;
                var userDirectoryEntry = ActiveDirectoryHelper.GetDirectoryEntry(ldapPath, profile);
                // Searches by login alone, with no SID term.
                var filter = $"({profile.UserLogin.Replace("{", "").Replace("}", "")}={EscapeLdapFilterValue(userName)})";
                var filterresult = userDirectoryEntry.Searcher(filter).FirstOrDefault();
                if (filterresult != null)
                {
                    var searchResult = filterresult;
                    //denyGroups
                    var groups = new List<Guid>();
                    var userDistributionGroups = new List<Guid>();
                    // This is the GUID of the user's own directory object; the company lookup
                    // below compares it with a company's ADGuid when the profile uses OUs.
                    var userOuGuid = new Guid(searchResult.Properties["objectguid"].ByteValueArray[0]);
                    var memberOfAttribute = filterresult.Properties["memberOf"];
                    if (memberOfAttribute != null)
                    foreach (string userGroup in memberOfAttribute.StringValueArray)
                    {
                        const string protocol = "LDAP://";
                        var fullLdapPath = protocol + profile.LDAPPathBegin + "/" + userGroup;
                        var searcher = ActiveDirectoryHelper.GetDirectoryEntry(fullLdapPath, profile);

                        var guidGroup = new Guid(searcher.Properties["objectguid"].ByteValueArray[0]);
                        groups.Add(guidGroup);
                        // Groups whose groupType attribute reads 2, 4 or 8 are also collected as
                        // candidates for company matching.
                        if (new[] { "2", "4", "8" }.Contains(ADUser.ParseFieldTemplate("{groupType}", searcher)))
                            userDistributionGroups.Add(guidGroup);
                    }

                    // Unlike in GetUserByIdentity, this check runs even when the list is empty,
                    // where Any simply returns false.
                    var excludedGroups = _dc.ADSyncExcludedGroups.Where(g => g.ProfileId == profile.Id).Select(g => g.Guid).ToArray();
                    if (excludedGroups.Any(groups.Contains))
                    {
                        var errorMessage = $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {ResourceHelper.GeneralResource("Ad.UserInExcludedGroup")}";
                        return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, errorMessage);
                    }
                    //denyGroups

                    var company = _dc.Companies.FirstOrDefault(c => c.ADGuid != null &&
                                                                    (((profile.DepartmentsSyncDisabled == true && c.Id == profile.CompanyId) ||
                                                                      (profile.DepartmentsSyncDisabled.GetValueOrDefault(false) == false && ((profile.UseOU && c.ADGuid == userOuGuid) || userDistributionGroups.Contains((Guid) c.ADGuid))))));

                    if (company != null)
                    {
                        var adDepartmentUser = ADUser.GetAdDepartmentUserByDirectoryEntry(searchResult, profile);
                        // A directory account that is already linked to a user is never created a
                        // second time.
                        if (_dc.Users.Any(u => u.ADGuid == adDepartmentUser.Guid))
                            return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication"));

                        var newUser = new User
                        {
                            RoleId = profile.Role.Id,
                            CompanyId = company.Id,
                            Login = adDepartmentUser.Login,
                            Password = RequestHelper.MD5Encode("DEFAULT_AD_USER_PASSWORD_PLACEHOLDER"),
                            Name = adDepartmentUser.Name,
                            Email = adDepartmentUser.Email,
                            Comments = adDepartmentUser.Description,
                            Position = adDepartmentUser.Position,
                            ADGuid = adDepartmentUser.Guid,
                            ServiceDeskPath = company.ServiceDeskPath,
                            Photo = adDepartmentUser.Photo,
                        };

                        _dc.Users.Add(newUser);

                        if (!string.IsNullOrEmpty(adDepartmentUser.Phone))
                        {
                            // "123, ,456" splits into "123", " " and "456". The blank entry is
                            // filtered out by the Trim check, and only the first kept number gets
                            // true as the second constructor argument.
                            var pphones = adDepartmentUser.Phone.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            bool first = true;
                            foreach (var value in pphones.Where(x => !string.IsNullOrEmpty(x.Trim())))
                            {
                                newUser.UserPhones.Add(new UserPhone(PhoneHelper.NormalizePhone(value), first));
                                first = false;
                            }
                        }
                        if (!string.IsNullOrEmpty(adDepartmentUser.MobilePhone))
                        {
                            // Mobile numbers pass false as the second argument and mark only the
                            // first kept number through the third.
                            var pphones = adDepartmentUser.MobilePhone.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            bool first = true;
                            foreach (var value in pphones.Where(x => !string.IsNullOrEmpty(x.Trim())))
                            {
                                newUser.UserPhones.Add(new UserPhone(PhoneHelper.NormalizePhone(value), false, first));
                                first = false;
                            }
                        }

                        // The manager is only looked up when this database setting equals 2; any
                        // other value leaves Manager untouched.
                        newUser.DetectManagerRule = _settingsService.GetFromDatabase<int>("DefaultDetectManagerRule");
                        if (newUser.DetectManagerRule == 2)
                        {
                            if (!adDepartmentUser.ManagerGuid.HasValue)
                            {
                                newUser.Manager = null;
                            }
                            else
                            {
                                // The manager must already exist locally, matched by directory
                                // GUID. If not, an event log row is added and saved together with
                                // the user.
                                var manager = _dc.Users.FirstOrDefault(u => u.ADGuid == adDepartmentUser.ManagerGuid);
                                if (manager != null)
                                {
                                    newUser.Manager = manager;
                                }
                                else
                                {
                                    _dc.EventLog.Add(new EventLog
                                    {
                                        Date = DateTime.Now,
                                        Description_EN = "Immediate supervisor is not found in the database. He will be appointed at the next synchronization after adding database AlraNix. If this message persists, check whether the department of supervisor is synchronized.",
                                        Description_RU = "Руководитель не найден в базе данных. Он будет назначен при следующей синхронизации после добавления в БД AlraNix. Если это сообщение повторяется, проверьте синхронизируется ли подразделение руководителя.",
                                        Name_EN = "Immediate supervisor is not be found in the database",
                                        Name_RU = "В базе данных не найден руководитель",
                                        TypeId = 4
                                    });
                                }
                            }
                        }

                        // UserData may be null on a new User, so it is created before the
                        // attribute XML is written.
                        if (newUser.UserData == null)
                            newUser.UserData = new UserData();
                        // Additional directory field values are serialised against the configured
                        // user fields.
                        newUser.UserData.Data = User.ConvertAttributesToXml(newUser, adDepartmentUser.AdditionalUserFieldValues, _dc.UserFields);

                        try
                        {
                            // Any setting whose key contains "UniqueLogin" counts, and its value
                            // enables the check only when it reads "true" in any letter case.
                            var uniqueloginSetting = _dc.Settings.FirstOrDefault(s => s.Key.IndexOf("UniqueLogin") > -1);
                            if (uniqueloginSetting != null && uniqueloginSetting.Value.ToUpperInvariant() == "TRUE")
                            {
                                // Another user row with the same login blocks creation, and then
                                // nothing is saved.
                                var loginNotUnique = _dc.Users.Any(x => x.Login == newUser.Login && x.Id != newUser.Id);
                                if (loginNotUnique)
                                    return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, string.Format(ResourceHelper.GeneralResource("User.UniqueLoginLog"), newUser.Login));
                            }

                            // Saves the user, phones, user data and any event log row in one call,
                            // then reloads the user by directory GUID. Single throws if there is
                            // not exactly one match, and the catch turns that into a failure
                            // result.
                            _dc.SubmitChanges();
                            return new WindowsAuthorizationResult(_dc.Users.Single(u => u.ADGuid == adDepartmentUser.Guid));
                        }
                        catch (Exception e)
                        {
                            return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {e.Message}");
                        }
                    }
                    else
                    {
                        // No company matched by profile, OU or group.
                        return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {ResourceHelper.GeneralResource("Ad.NotFoundDepartment")}");
                    }
                }
                else
                {
                    // The account was not found in the global catalog under the profile's login
                    // attribute.
                    return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {string.Format(ResourceHelper.GeneralResource("Ad.ErrorSearchingInAD"), userName, ldapPath)}");
                }
            }

            // Returned when no enabled profile lists the domain, when several do but none finds
            // the account, or when profile selection throws.
            return new WindowsAuthorizationResult(AuthorizationErrorType.WINDOWS_AUTHENTICATION_FAILED, $"{ResourceHelper.GeneralResource("Login.ErrorWindowsAuthentication")}: {ResourceHelper.GeneralResource("Ad.SyncNotDefined")}");
        }

        /// <summary>
        /// Finds enabled profiles whose comma-separated DomainNames contain userDomain as a
        /// case-insensitive substring.
        /// </summary>
        private IEnumerable<ADSyncProfile> GetAdSyncProfiles(string userDomain)
        {
            var result = new List<ADSyncProfile>();
            try
            {
                if (!string.IsNullOrEmpty(userDomain))
                {
                    // All profiles are loaded into memory first, so the split and substring test
                    // run in .NET; "corp" matches "corp.local" and "mycorp.com" alike. An empty
                    // domain yields an empty list.
                    result = _dc.ADSyncProfiles.ToList().Where(p => p.Enabled && !string.IsNullOrEmpty(p.DomainNames) && p.DomainNames.Split(',').Select(x => x.Trim()).Any(n => n.IndexOf(userDomain, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
            }
            catch
            {
                // Any failure yields an empty list, which GetAdSyncProfile treats as no profile.
                result = new List<ADSyncProfile>();
            }

            return result;
        }

        private ADSyncProfile GetAdSyncProfile(string userDomain, string userName)
        {
            try
            {
                var profiles = GetAdSyncProfiles(userDomain).ToList();
                // With zero or one candidate, the profile is returned without checking that the
                // account exists in its directory.
                if (profiles.Count <= 1)
                {
                    return profiles.FirstOrDefault();
                }

                var possibleProfils = new List<ADSyncProfile>();
                var maxDepth = 0;
                ADSyncProfile result = null;
                foreach (var profile in profiles)
                {
                    // Each candidate's directory is searched by sAMAccountName; profiles that do
                    // not contain the account, or whose search fails, are skipped.
                    var directoryEntry = ActiveDirectoryHelper.GetDirectoryEntry($"LDAP://{profile.LDAPPath.ToUpper().Replace("LDAP://", "")}", profile);
                    try
                    {
                        if (directoryEntry.Searcher("(&(objectClass=user)(samaccountName=" + EscapeLdapFilterValue(userName) + "))").Count == 0)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    possibleProfils.Add(profile);
                    var ldapPath = profile.LDAPPath.ToLower();
                    var depth = profile.UseOU ? (ldapPath.Length - ldapPath.Replace("ou=", "").Length) / "ou=".Length : 100;
                    // The strict comparison keeps the first profile with the highest depth when
                    // several tie.
                    if (depth > maxDepth)
                    {
                        result = profile;
                        maxDepth = depth;
                    }
                }

                // Null when no candidate contains the account.
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Escapes characters that carry meaning in LDAP search filters as a backslash plus two hex
        /// digits, so "a*(b" becomes "a\2a\28b" and the name cannot change the filter's structure.
        /// Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = new System.Text.StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Builds a predicate for finding a user by the typed login. An empty login yields a
        /// predicate that never matches, and the login type is detected when not given.
        /// </summary>
        public System.Linq.Expressions.Expression<Func<User, bool>> GetUserWhere(string login, LoginStringType? loginStringType)
        {
            if (string.IsNullOrEmpty(login))
            {
                return u => false;
            }

            if (!loginStringType.HasValue)
            {
                loginStringType = GetLoginStringType(login);
            }

            switch (loginStringType)
            {
                case LoginStringType.Phone:
                    var tmp = login;
                    // The national prefix is dropped so both stored forms can be compared:
                    // "89991234567" (11 chars) and "+79991234567" (12 chars) both become
                    // "9991234567", which is matched as "+79991234567" or "89991234567". Other
                    // lengths keep the whole string.
                    if (login.Length == 11)
                        tmp = tmp.Substring(1);
                    else if (login.Length == 12)
                        tmp = tmp.Substring(2);
                    return u => u.MobilePhone == $"+7{tmp}" || u.MobilePhone == $"8{tmp}";
                case LoginStringType.Email:
                    // Both sides are lower-cased before comparison, and users without an email
                    // never match.
                    return u => u.Email != null && u.Email.ToLower() == login.ToLower();
                default:
                    return u => u.Login.ToLower() == login.ToLower();
            }
        }

        public LoginStringType GetLoginStringType(string login)
        {
            var loginStringType = LoginStringType.Login;
            // The phone form needs an exact length, "+7" or "8" followed by 10 characters. The
            // characters themselves are not checked, so "8abcdefghij" counts as a phone.
            if ((login.StartsWith("+7") && login.Length == 12) || (login.StartsWith("8") && login.Length == 11))
            {
                loginStringType = LoginStringType.Phone;
            }
            else if (login.Contains("@") && _emailValidationRegex.IsMatch(login))
            {
                // Email needs both an "@" and a full regex match; anything else is treated as a
                // plain login.
                loginStringType = LoginStringType.Email;
            }

            return loginStringType;
        }

        /// <summary>
        /// Decides whether a second factor is needed and, when a fresh code is due, mails it. It
        /// uses the passed context rather than the injected one.
        /// </summary>
        public async Task<bool> Need2Fa(int identityId, bool rememberMe, AlraNixDataContext dc)
        {
            var res = false;
            if (AlraNix.Common.Settings.GetFromDatabase("twofactorauth").ToUpperInvariant() == "TRUE")
            {
                // Returns true whenever the twofactorauth setting reads "true", whether or not a
                // new code was sent.
                res = true;
                var user2Fa = dc.GetUser2Fa(identityId);
                // A code is reused for 10 minutes from its Date. After that, or when none exists,
                // SetUser2Fa issues a new one.
                if (user2Fa == null || DateTime.Now > user2Fa.Date.AddMinutes(10))
                {
                    var dbu = await dc.Users.FirstOrDefaultAsync(s => s.Id == identityId);
                    user2Fa = dc.SetUser2Fa(dbu, rememberMe);
                    // Uses the template with TypeId 17. Without a template or an email address,
                    // the code is still created but nothing is sent.
                    var notification_message = dc.NotificationTemplates.FirstOrDefault(p => p.TypeId == 17);
                    notification_message?.InitTextForCurrentLanguage();
                    if (notification_message != null && !string.IsNullOrEmpty(dbu.Email))
                    {
                        // The link base prefers the user's ServiceDeskPath, then the company's,
                        // then the SystemPath setting, then an empty string. A trailing "/" is
                        // removed before "/Login/LogOnAuthenticator" is appended.
                        var path = dc.Settings.Where(s => s.Key == "SystemPath").Select(s => s.Value).FirstOrDefault() ?? "";
                        var comp_path = dbu.Company.ServiceDeskPath;
                        var user_path = dbu.ServiceDeskPath;
                        if (!string.IsNullOrEmpty(user_path))
                        {
                            path = user_path;
                        }
                        else if (!string.IsNullOrEmpty(comp_path))
                        {
                            path = comp_path;
                        }
                        path = path.Trim().TrimEnd('/');
                        // The %user%, %username%, %code% and %url% placeholders are replaced in
                        // the template text loaded for the current language.
                        var message = new System.Text.StringBuilder(notification_message.Message)
                            .Replace("%user%", dbu.Login)
                            .Replace("%username%", dbu.Name)
                            .Replace("%code%", user2Fa.Code)
                            .Replace("%url%", $"{path}/Login/LogOnAuthenticator").ToString();
                        var notification = new Notification() { InsertDate = DateTime.Now, Body = message, Subject = notification_message.Subject, Recipient = dbu.Email };
                        // The mail client is disposed once the single message has been sent.
                        using (var mailClient = new ElvetixSmtpClient())
                        {
                            await mailClient.SendAsync(notification);
                        }
                    }
                }
            }
            return res;
        }
    }
}
