/*
 * Builds a diagnostic report, as HTML table rows stored in Template, of how the current login
 * would be matched to a user record and to Active Directory. Page_Load splits the login into
 * domain and name. It then looks for existing users with that login and an AD GUID, takes the
 * enabled sync profile of each user's company path, and checks the AD account, its groups and the
 * excluded groups. If no existing user matches by AD GUID, it picks a profile by domain, finds the
 * account in the global catalog, resolves a company and builds a User to test the login uniqueness
 * setting.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Web;
using System.Linq.Expressions;
using System.Security.Principal;
using AlraNix.Domain.ADsync;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using AlraNix.Security;
using AlraNix.Helpers;

public partial class ADCheck : System.Web.UI.Page
{
    /// <summary>
    /// Holds the accumulated HTML table rows. Every return path in Page_Load copies the
    /// StringBuilder content here, so the report is kept even when the checks stop early.
    /// </summary>
    protected string Template = "";

    /// <summary>
    /// Escapes a value for use inside an LDAP search filter. Backslash, asterisk, parentheses and
    /// NUL become a backslash plus two hex digits, and every other character is copied, so a*b(c)
    /// becomes a\2ab\28c\29. The work is one pass over the input and output is never re-read, so
    /// the escapes it adds are not escaped again. It is applied to userName in each filter below.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        var sb = new StringBuilder();
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append(@"\5c"); break;
                case '*': sb.Append(@"\2a"); break;
                case '(': sb.Append(@"\28"); break;
                case ')': sb.Append(@"\29"); break;
                case '\0': sb.Append(@"\00"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs the whole check on page load. Rows appear in the order the steps run, and in most
    /// branches a failing step sets Template and returns at once.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        var str = new StringBuilder();

        // Prefers the login from an IAlraNixIdentity and otherwise falls back to the identity
        // name, which for a WindowsIdentity has the DOMAIN\name form that is split below.
        var identity = Context.User.Identity as IAlraNixIdentity;
        var login = identity != null ? identity.Login : Context.User.Identity.Name;

        // sid stays null for non-Windows identities, which skips the directory search in the
        // existing-user branch.
        SecurityIdentifier sid = null;
        if (Context.User.Identity is WindowsIdentity)
        {
            sid = (Context.User.Identity as WindowsIdentity).User;
            str.Append("<tr>")
                .Append("<td>Sid:</td>")
                .AppendFormat("<td>{0}</td>", sid)
                .Append("</tr>");
        }

        // Without a login nothing can be matched, so only the SID row, when present, and this
        // error are reported.
        if (String.IsNullOrEmpty(login))
        {
            str.Append("<tr>")
                .Append("<td>Ошибка:</td>")
                .Append("<td>Логин в Context.User.Identity.Name не задан</td>")
                .Append("</tr>");
            Template = str.ToString();
            return;
        }

        using (var db = new AlraNixDataContext())
        {
            ADSyncProfile profile;
            var user = default(User);
            // Splits on backslash and drops empty pieces. CORP\ivanov gives domain CORP and name
            // ivanov, while ivanov alone gives an empty domain and the whole login as name. With
            // more than one backslash, only the first two pieces are used.
            var split = login.Split(new[] {@"\"}, StringSplitOptions.RemoveEmptyEntries);
            var userDomain = split.Length > 1 ? split[0] : "";
            var userName = split.Length > 1 ? split[1] : login;
            str.Append("<tr>")
                .Append("<td>Домен:</td>")
                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(userDomain))
                .Append("</tr>");
            str.Append("<tr>")
                .Append("<td>Логин:</td>")
                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(userName))
                .Append("</tr>");
            // Any exception in the existing-user checks, whether from the database or the
            // directory, is reported with its full text and ends the page.
            try
            {
                // Matches either the bare name or the full DOMAIN\name login, and only users
                // already linked to AD by a GUID. The query is deferred, so both Count calls and
                // the loop each run it against the database.
                var users = from u in db.Users
                            where (u.Login == userName || u.Login == login) && u.ADGuid != null
                            select u;

                str.Append("<tr>")
                    .Append("<td>Кол-во пользователей с одним логином в базе:</td>")
                    .AppendFormat("<td>{0}</td>", users.Count())
                    .Append("</tr>");

                if (users.Count() > 0)
                {
                    // Each candidate is checked in turn. Problems only add rows, and the loop goes
                    // on until one candidate's stored GUID matches the account found in AD; if
                    // none does, control falls through to the creation branch.
                    foreach (var u in users)
                    {
                        // The company Path is a pipe-separated list of ids, so |1|5|12| yields 1,
                        // 5 and 12 and empty pieces are dropped. A non-numeric piece throws into
                        // the outer catch.
                        var pathIds = u.Company.Path
                            .Split(new[] {'|'})
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Select(x => Convert.ToInt32(x))
                            .ToArray();

                        // Takes the first enabled profile bound to any company in that path, so a
                        // profile on an ancestor company also applies to this user.
                        profile = db.ADSyncProfiles
                            .FirstOrDefault(p => p.Enabled && p.CompanyId != null && pathIds.Contains((Int32) p.CompanyId));

                        if (profile == null)
                        {
                            str.Append("<tr>")
                                .Append("<td>Ошибка:</td>")
                                .Append("<td>Профиль для пользователя не найден (поиск по подразделению)</td>")
                                .Append("</tr>");
                        }

                        if (profile != null && string.IsNullOrEmpty(profile.DomainNames))
                        {
                            str.Append("<tr>")
                                .Append("<td>Ошибка:</td>")
                                .Append("<td>Не указаны доменные имена</td>")
                                .Append("</tr>");
                        }
                        if (profile != null && !string.IsNullOrEmpty(profile.DomainNames))
                        {
                            // DomainNames is comma separated. Entries are trimmed and upper-cased
                            // so the comparison with the upper-cased user domain ignores case and
                            // surrounding spaces.
                            var profileDomains = profile.DomainNames
                                .Split(new[] {','})
                                .Select(dn => dn.Trim().ToUpper())
                                .ToArray();

                            str.Append("<tr>")
                                .Append("<td>Доменные имена:</td>")
                                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(string.Join(", ", profileDomains)))
                                .Append("</tr>");

                            if (!profileDomains.Contains(userDomain.ToUpper()))
                            {
                                str.Append("<tr>")
                                    .Append("<td>Ошибка:</td>")
                                    .Append("<td>Доменные имена не содержат доменное имя пользователя</td>")
                                    .Append("</tr>");
                            }

                            // The directory lookup runs only when the domain matches and a Windows
                            // SID is known.
                            if (profileDomains.Contains(userDomain.ToUpper()) && sid != null)
                            {
                                // Searches the global catalog under the profile root for an
                                // account whose login attribute equals the escaped name and whose
                                // objectSid equals the current SID. The attribute name is the
                                // profile's UserLogin template with braces removed, so
                                // {sAMAccountName} becomes sAMAccountName.
                                var searcher = new DirectorySearcher(ActiveDirectoryHelper.GetDirectoryEntry(@"GC://" + profile.LDAPPathBeginNoPort, profile),
                                    string.Format("(&({1}={0})(objectSid={2}))", EscapeLdapFilterValue(userName), profile.UserLogin.Replace("{","").Replace("}",""), sid) ) { SearchScope = SearchScope.Subtree };
                                var result = searcher.FindOne();

                                // A missing account only adds a row, and the loop moves on to the
                                // next candidate.
                                if (result == null)
                                {
                                    str.Append("<tr>")
                                        .Append("<td>Ошибка:</td>")
                                        .AppendFormat("<td>Пользователь не найден. Search: {0}</td>", searcher)
                                        .Append("</tr>");
                                }

                                if (result != null)
                                {
                                    var de = result.GetDirectoryEntry();

                                    var userGroups = new List<Guid>();
                                    var userDistributionGroups = new List<Guid>();
                                    // For each distinguished name in memberOf, binds to the group
                                    // over LDAP to read its objectGUID. The excluded-group records
                                    // and the distribution list are compared by that GUID.
                                    foreach (var group in result.Properties["memberOf"])
                                    {
                                        str.Append("<tr>")
                                            .Append("<td>Группа в которую входит пользователь:</td>")
                                            .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(group)))
                                            .Append("</tr>");

                                        var mde = ActiveDirectoryHelper.GetDirectoryEntry(@"LDAP://" + profile.LDAPPathBegin + "/" + group, profile);
                                        // objectguid is read as raw bytes and wrapped in a Guid so
                                        // it can be compared with the stored Guid values.
                                        var gu = new Guid((Byte[]) mde.Properties["objectguid"][0]);
                                        str.Append("<tr>")
                                            .Append("<td>GUID этой группы:</td>")
                                            .AppendFormat("<td>{0}</td>", gu)
                                            .Append("</tr>");
                                        userGroups.Add(gu);

                                        // A group whose groupType renders as 2, 4 or 8 is reported
                                        // and also collected as a distribution group.
                                        if (new[] {"2", "4", "8"}.Contains(ADUser.ParseFieldTemplate("{groupType}", mde)))
                                        {
                                            str.Append("<tr>")
                                                .Append("<td>Группа входит в distribution:</td>")
                                                .Append("<td>Да</td>")
                                                .Append("</tr>");
                                            userDistributionGroups.Add(gu);
                                        }
                                    }

                                    // Excluded groups belong to a profile. The list is
                                    // materialized once so the Name and Guid projections below
                                    // reuse the same rows.
                                    var egs = db.ADSyncExcludedGroups.Where(g => g.ProfileId == profile.Id);

                                    var excludedGroups =
                                        egs
                                        .Select(g => new { g.Guid, g.Name })
                                        .ToArray();

                                    str.Append("<tr>")
                                        .Append("<td>Группы исключения:</td>")
                                        .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(string.Join(", ", excludedGroups.Select(x => x.Name).ToArray())))
                                        .Append("</tr>");

                                    // Membership in any excluded group ends the report here,
                                    // before the user is matched.
                                    if (excludedGroups.Select(s => s.Guid).Any(userGroups.Contains))
                                    {
                                        str.Append("<tr>")
                                            .Append("<td>Группа входит в группы исключения:</td>")
                                            .Append("<td>Да</td>")
                                            .Append("</tr>");
                                        Template = str.ToString();
                                        return;
                                    }

                                    // The existing record is accepted only when its stored AD GUID
                                    // equals the objectGUID of the found account. The break stops
                                    // looking at other candidates, and a non-null user skips the
                                    // creation branch below.
                                    var userGuid = new Guid((Byte[]) de.Properties["objectguid"][0]);
                                    if (u.ADGuid == userGuid)
                                    {
                                        user = u;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                str.Append("<tr>")
                    .Append("<td>Ошибка:</td>")
                    .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(ex)))
                    .Append("</tr>");
                Template = str.ToString();
                return;
            }

            // This row is appended whether or not an existing user was matched.
            str.Append("<tr>")
                .Append("<td>Создание пользователя:</td>")
                .Append("<td>Да</td>")
                .Append("</tr>");

            // No existing user matched, so the page follows the path of a first login: choose a
            // profile by domain, find the account, resolve a company and build a User.
            if (user == null)
            {
                List<ADSyncProfile> profiles = new List<ADSyncProfile>();
                try
                {
                    // Loads all profiles and filters them in memory. A profile qualifies when it
                    // is enabled and any trimmed domain entry contains the user domain as a
                    // substring, ignoring case. An empty user domain matches every such profile,
                    // since IndexOf of an empty string returns 0. A failure while loading leaves
                    // an empty list.
                    profiles = db.ADSyncProfiles.ToList()
                        .Where(p => p.Enabled && !string.IsNullOrEmpty(p.DomainNames) &&
                                    p.DomainNames.Split(new[] { ',' }).Select(x => x.Trim()).Any(n => n.IndexOf(userDomain, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
                catch
                {
                    profiles = new List<ADSyncProfile>();
                }
                profile = null;
                if (!profiles.Any())
                {
                    str.Append("<tr>")
                        .Append("<td>Профиль не найден:</td>")
                        .Append("<td>Да</td>")
                        .Append("</tr>");
                } 
                else if (profiles.Count > 1)
                {
                    // With several candidates, only those whose LDAPPath subtree contains the
                    // account are kept. Among them, the one with the most OU levels becomes the
                    // profile.
                    var targetprofiles = new List<ADSyncProfile>();
                    int deep = 0;
                    foreach (ADSyncProfile p in profiles)
                    {
                        try
                        {
                            string path = string.Format(@"LDAP://{0}", p.LDAPPath.ToUpper().Replace("LDAP://", ""));
                            DirectoryEntry de = null;
                            try
                            {
                                de = ActiveDirectoryHelper.GetDirectoryEntry(path, p);
                            }
                            catch
                            {
                                // A binding error is replaced with a generic message, so the row
                                // below shows that text instead of the directory error.
                                throw new Exception("Ошибка при получении данных по пользователю");
                            }            
                            var searcher = new DirectorySearcher(de, String.Format("(&(objectClass=user)(samaccountName={0}))", EscapeLdapFilterValue(userName)));
                            // A profile whose subtree does not contain this sAMAccountName is
                            // skipped without a row.
                            if (searcher.FindOne() == null) continue;
                        }
                        catch (Exception ex)
                        {
                            str.Append("<tr>")
                                .Append(string.Format("<td>При попытке чтения пользователя по профилю \"{0}\" возникла ошибка:</td>", HttpUtility.HtmlEncode(p.Name)))
                                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(ex.Message))
                                .Append("</tr>");
                            continue;
                        }
                        targetprofiles.Add(p);
                        string lp = p.LDAPPath.ToLower();
                        // Depth is the number of ou= occurrences in the lower-cased path. A path
                        // containing ou=sales,ou=staff is 6 characters shorter once they are
                        // removed, and 6 / 3 = 2. A profile without UseOU counts as 100, so it
                        // outranks OU-based profiles with fewer levels. The strict greater-than
                        // keeps the earlier profile on a tie.
                        int count = p.UseOU ? ((lp.Length - lp.Replace("ou=", "").Length) / "ou=".Length) : 100;
                        if (count > deep)
                        {
                            profile = p;
                            deep = count;
                        }
                    }
                    // Lists all domain-matched profiles, each name HTML-encoded and joined with
                    // line breaks.
                    if (profiles.Count > 1)
                    {
                        str.Append("<tr>")
                        .Append("<td>По домену пользователя найдено несколько профилей:</td>")
                        .Append(string.Format("<td>{0}</td>", string.Join("<br/>", profiles.Select(p => HttpUtility.HtmlEncode(p.Name)))))
                        .Append("</tr>");
                    }

                    // Reported when the account was found under more than one profile. The deepest
                    // of them has already been chosen.
                    if (targetprofiles.Count > 1)
                    {

                        str.Append("<tr>")
                       .Append("<td>Пользователь определяется в нескольких профилях:</td>")
                       .Append(string.Format("<td>{0}</td>", string.Join("<br/>", targetprofiles.Select(p => HttpUtility.HtmlEncode(p.Name)))))
                       .Append("</tr>");
                    }
                } else
                {
                    // A single domain match is used directly, without checking that its subtree
                    // contains the account.
                    profile = profiles.First();
                }
                if (profile != null)
                {
                    str.Append("<tr>")
                        .Append("<td>Текущий профиль:</td>")
                        .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(profile.Name))
                        .Append("</tr>");

                    // Searches the global catalog by the login attribute only. This branch has no
                    // SID condition, so the account can be found for a non-Windows identity too.
                    var searcher = new DirectorySearcher(ActiveDirectoryHelper.GetDirectoryEntry(@"GC://" + profile.LDAPPathBeginNoPort, profile),
                        String.Format("({1}={0})", EscapeLdapFilterValue(userName), profile.UserLogin.Replace("{", "").Replace("}", ""))) { SearchScope = SearchScope.Subtree };
                    var result = searcher.FindOne();

                    if (result == null)
                    {
                        // Shows the filter built with the raw user name, HTML-encoded for the
                        // page.
                        str.Append("<tr>")
                            .Append("<td>Пользователь не найден в AD:</td>")
                            .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(String.Format("({1}={0})", userName, profile.UserLogin.Replace("{", "").Replace("}", ""))))
                            .Append("</tr>");
                        str.Append("<tr>")
                            .Append("<td>Пользователь не найден:</td>")
                            .Append("<td>Да</td>")
                            .Append("</tr>");
                        Template = str.ToString();
                        return;
                    }

                    if (result != null)
                    {
                        var de = result.GetDirectoryEntry();

                        var userGroups = new List<Guid>();
                        var userDistributionGroups = new List<Guid>();
                        // The parent of the account entry is its container. Its objectGUID is
                        // matched against company AD GUIDs when the profile uses OUs.
                        Guid userOuGuid = new Guid((Byte[])de.Parent.Properties["objectguid"][0]);
                        // Uses the same group walk as for existing users: each group's GUID is
                        // read and distribution groups are collected.
                        foreach (var group in result.Properties["memberOf"])
                        {
                            str.Append("<tr>")
                                .Append("<td>Группа в которую входит пользователь:</td>")
                                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(group)))
                                .Append("</tr>");

                            var mde = ActiveDirectoryHelper.GetDirectoryEntry(@"LDAP://" + profile.LDAPPathBegin + "/" + group, profile);
                            var gu = new Guid((Byte[]) mde.Properties["objectguid"][0]);
                            str.Append("<tr>")
                                .Append("<td>GUID этой группы:</td>")
                                .AppendFormat("<td>{0}</td>", gu)
                                .Append("</tr>");
                            userGroups.Add(gu);

                            if (new[] { "2", "4", "8" }.Contains(ADUser.ParseFieldTemplate("{groupType}", mde)))
                            {
                                str.Append("<tr>")
                                    .Append("<td>Группа входит в distribution:</td>")
                                    .Append("<td>Да</td>")
                                    .Append("</tr>");
                                userDistributionGroups.Add(gu);
                            }
                        }
                        var egs = db.ADSyncExcludedGroups.Where(g => g.ProfileId == profile.Id);
                        var excludedGroups =
                            egs
                            .Select(g => new { g.Guid, g.Name })
                            .ToArray();

                        str.Append("<tr>")
                            .Append("<td>Группы исключения:</td>")
                            .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(string.Join(", ", excludedGroups.Select(x => x.Name).ToArray())))
                            .Append("</tr>");

                        // Membership in an excluded group stops the check before any company is
                        // looked up.
                        if (excludedGroups.Select(s => s.Guid).Any(userGroups.Contains))
                        {
                            str.Append("<tr>")
                                .Append("<td>Группа входит в группы исключения:</td>")
                                .Append("<td>Да</td>")
                                .Append("</tr>");
                            Template = str.ToString();
                            return;
                        }

                        // Picks the first company with an AD GUID that is either the profile's own
                        // company, the account's container when UseOU is set, or one of the user's
                        // distribution groups. Each clause requires DepartmentsSyncDisabled to be
                        // true, with null counting as false. When it is false or null, no company
                        // matches and the not-found row follows.
                        var company = db.Companies.FirstOrDefault(c => c.ADGuid != null && (
                                                (profile.DepartmentsSyncDisabled == true && c.Id == profile.CompanyId) ||
                                                ((profile.DepartmentsSyncDisabled ?? false) && profile.UseOU && c.ADGuid == userOuGuid) ||
                                                ((profile.DepartmentsSyncDisabled ?? false) && userDistributionGroups.Contains((Guid)c.ADGuid))
                                            ));

                        if (company != null)
                        {
                            str.Append("<tr>")
                                .Append("<td>Компания:</td>")
                                .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(company.FullName))
                                .Append("</tr>");

                            var userGuid = new Guid((Byte[])de.Properties["objectguid"][0]);
                            // Fields come from the profile's attribute templates, rendered against
                            // the account entry by ADUser.ParseFieldTemplate. The role comes from
                            // the profile, the company id and ServiceDeskPath come from the
                            // company found above, and the password is RequestHelper.MD5Encode of
                            // a fixed literal.
                            var newUser = new User
                            {
                                RoleId = profile.Role.Id,
                                CompanyId = company.Id,
                                Login = ADUser.ParseFieldTemplate(profile.UserLogin, de),
                                Password = RequestHelper.MD5Encode("DEFAULT_PASSWORD_PLACEHOLDER"),
                                Name = ADUser.ParseFieldTemplate(profile.UserName, de),
                                Email = ADUser.ParseFieldTemplate(profile.UserEmail, de),
                                Comments = ADUser.ParseFieldTemplate(profile.UserDescription, de),
                                Position = ADUser.ParseFieldTemplate(profile.UserPosition, de),
                                ADGuid = userGuid,
                                ServiceDeskPath = company.ServiceDeskPath
                            };

                            // The phone template may yield several comma-separated numbers. Each
                            // non-blank one is normalized and added, and only the first is flagged
                            // as main. For example, 111, ,222 adds 111 as main and 222 as not
                            // main, because the blank entry survives Split but fails the Trim
                            // check.
                            var userPhoneStr = ADUser.ParseFieldTemplate(profile.UserPhone, de);
                            if (!String.IsNullOrEmpty(userPhoneStr))
                            {
                                var phones = userPhoneStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                var isMain = true;
                                foreach (var phone in phones.Where(x => !string.IsNullOrEmpty(x.Trim())))
                                {
                                    newUser.UserPhones.Add(new UserPhone(PhoneHelper.NormalizePhone(phone), isMain, false));
                                    isMain = false;
                                }
                            }

                            try
                            {
                                // The setting is found by a key containing UniqueLogin and counts
                                // as on only when its value is TRUE in any case. A missing setting
                                // means off.
                                var uniqueLoginSetting = db.Settings.FirstOrDefault(s => s.Key.IndexOf("UniqueLogin") > -1);
                                bool uniqueLoginSettingEnabled = (uniqueLoginSetting != null ? uniqueLoginSetting.Value.ToUpperInvariant() == "TRUE" : false);
                                if (uniqueLoginSettingEnabled)
                                {
                                    //Проверка уникальности только для новых пользователей.
                                    //Если пользователь редактируется, то он уже был добавлен в таблицу.
                                    var count = db.Users.Where(x => x.Login == newUser.Login && (x.Id != newUser.Id || newUser.Id == 0)).Count();
                                    // For the new User, any stored user with the same login counts
                                    // as a clash. The thrown message is reported by the catch
                                    // below, which also reports database errors raised while
                                    // reading the setting.
                                    if (count >= 1)
                                    {
                                        throw new Exception(string.Format("Пользователь '{0}' не уникален и настройка уникальности логина включена", newUser.Login));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                str.Append("<tr>")
                                    .Append("<td>Ошибка:</td>")
                                    .AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(ex)))
                                    .Append("</tr>");
                                Template = str.ToString();
                                return;
                            }
                        }
                        else
                        {
                            // Without a matching company there is nothing to link the user to, so
                            // the page stops here.
                            str.Append("<tr>")
                                .Append("<td>Компания для пользователя не найдена:</td>")
                                .Append("<td>Да</td>")
                                .Append("</tr>");
                            Template = str.ToString();
                            return;
                        }
                    }
                }
                else
                {
                    // Reached when no candidate's subtree contained the account, or when no
                    // profile matched the domain; in the second case profile stays null after the
                    // empty-list row above.
                    str.Append("<tr>")
                        .Append("<td>Профиль не найден:</td>")
                        .Append("<td>Да</td>")
                        .Append("</tr>");
                    Template = str.ToString();
                    return;
                }
            }
        }

        // The normal end, reached when an existing user matched or when the built User passed the
        // uniqueness check.
        Template = str.ToString();
    }
}
