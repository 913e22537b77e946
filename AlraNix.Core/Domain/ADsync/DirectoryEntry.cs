/*
 * Represents one directory object reached over LDAP through the Novell LDAP client. The
 * constructor only parses the search path; the object's attributes are read from the server the
 * first time Properties is touched. Every operation opens its own connection, binds with Username
 * and Password, works on _port and closes the connection again. Credentials and UseSSL must
 * therefore be set before the first access. Searcher and SearcherDG return child entries that
 * share this entry's path and credentials and come preloaded with their own attributes.
 * ValidateCredentials checks a user's password by binding as that user in several forms.
 */
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using static AlraNix.Domain.ADsync.DirectoryEntry;

namespace AlraNix.Domain.ADsync
{
    public class DirectoryEntry : IDisposable
    {
        /// <summary>
        /// Used as the time limit of every read and search below, in milliseconds: 2 × 60 × 1000 =
        /// 120000.
        /// </summary>
        private const int TIME_LIMIT = 2 * 60 * 1000; //2 минуты
        /// <summary>
        /// The path as given to the constructor, with its scheme possibly rewritten by UseSSL;
        /// child entries from the searches are built from it.
        /// </summary>
        private string _searchPath;
        /// <summary>
        /// Parsed form of the path, with a GC: scheme already replaced by LDAP: or LDAPS:, giving
        /// host, base DN and attribute list.
        /// </summary>
        private LdapUrl _ldapUrl;
        /// <summary>
        /// Port of every connection: 3268 for a GC: path, 3269 once SSL is switched on for it, and
        /// otherwise the parsed URL's port. Connections use this value even when they build a new
        /// URL.
        /// </summary>
        private int _port;
        private bool _useSsl;

        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSSL
        {
            get
            {
                return _useSsl;
            }
            set
            {
                // Only a change from off to on has any effect; once on, setting false is ignored
                // and the path is not rewritten back.
                if (!_useSsl && value)
                {
                    _useSsl = value;
                    // An LDAP search path is rewritten to the LDAPS scheme, and a global catalog path
                    // is read as LDAPS, so the rebuilt URL carries the secure port.
                    _searchPath = _searchPath == null ? null : Regex.Replace(_searchPath, "^LDAP:", "LDAPS:", RegexOptions.IgnoreCase);
                    _ldapUrl = new LdapUrl(Regex.Replace(_searchPath, "^GC:", "LDAPS:", RegexOptions.IgnoreCase));
                    // Example: a GC: path starts at 3268 and moves to 3269, while an LDAP: path
                    // takes whatever port the rebuilt LDAPS URL reports.
                    _port = _port == 3268 ? 3269 : _ldapUrl.Port;
                }
            }
        }
        public string Path
        {
            get
            {
                // Once the entry's distinguishedName is known, the path is rebuilt on the same
                // host with that DN, so a child entry from a search points at itself; otherwise
                // the original path is returned. Reading this goes through Properties and can
                // trigger a server read.
                return Properties.DistinguishedName != null ? $"LDAP{(_useSsl ? "S" : "")}://{_ldapUrl.Host}/{Properties.DistinguishedName}" : _searchPath;
            }
        }
        public DirectoryEntryProperties Properties
        {
            get
            {
                // Loaded on first access only; Dispose sets the set back to null, so the next
                // access reads from the server again.
                if (_properties == null)
                    FillEntry();
                return _properties;
            }
        }

        public DirectoryEntry(string searchPath)
        {
            // A GC: prefix in any letter case selects port 3268 and is parsed as an LDAP: URL; any
            // other path is parsed as is and keeps its own port.
            if(searchPath.ToUpper().StartsWith("GC:"))
            {
                _port = 3268;
                _ldapUrl = new LdapUrl(Regex.Replace(searchPath, "^GC:", "LDAP:", RegexOptions.IgnoreCase));
            }
            else
            {
                _ldapUrl = new LdapUrl(searchPath);
                _port = _ldapUrl.Port;
            }
            _searchPath = searchPath;
        }

        private DirectoryEntryProperties _properties;

        private void FillEntry()
        {
            // Reads only the base object named by the URL, with the URL's attribute list; a URL
            // without a DN reads the empty DN.
            var searchPath = _ldapUrl;
            try
            {
                using(var conn = new LdapConnection
                {
                    SecureSocketLayer = searchPath.Secure || UseSSL,
                })
                {
                    // The server certificate is accepted only when the platform reports no SSL
                    // policy errors.
                    conn.UserDefinedServerCertValidationDelegate += (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                    conn.Connect(searchPath.Host, _port);
                    conn.Bind(Username, Password);
                    var entry = conn.Read(searchPath.GetDn() ?? "", searchPath.AttributeArray, new LdapSearchConstraints { TimeLimit = TIME_LIMIT, ReferralFollowing = true });

                    // The error thrown here names the DN; the general catch below wraps it once
                    // more and appends host and port.
                    if (entry == null)
                    {
                        throw new Exception($"{ResourceHelper.GeneralResource("Ad", "LdapError")} - \"{searchPath.GetDn()}\"");
                    }

                    var entryAttributes = entry.GetAttributeSet();
                    // An already loaded set is kept if one exists.
                    _properties = _properties ?? new DirectoryEntryProperties(entryAttributes.ToDictionary(s => s.Key, s => s.Value));
                }
            }
            catch (LdapException ex)
            {
                // LDAP failures become a message that ResourceHelper builds from the LDAP message
                // text, with host and port appended.
                throw new Exception($"{ResourceHelper.GeneralResource("Ad", ex.Message, ex.Message)} (host={searchPath.Host},port={_port})");
            }
            catch (Exception ex)
            {
                throw new Exception($"{ex.Message} (host={searchPath.Host},port={_port})", ex);
            }
        }

        /// <summary>
        /// Searches from this entry's DN with the given scope and filter and returns one new entry
        /// per result. Each result carries its own attribute set, so reading its Properties needs
        /// no further server call.
        /// </summary>
        public List<DirectoryEntry> Searcher(string filter, int scope, params string[] attributes)
        {
            var result = new List<DirectoryEntry>();
            // Path reads Properties first, which loads this entry if needed. Path still contains
            // GC: only when the entry has no DN; in that case the already converted URL is used
            // instead.
            var searchPath = Path.ToUpper().Contains("GC:") ? _ldapUrl : new LdapUrl(Path);
            using (var conn = new LdapConnection
            {
                SecureSocketLayer = searchPath.Secure || UseSSL,
            })
            {
                conn.UserDefinedServerCertValidationDelegate += (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                conn.Connect(searchPath.Host, _port);
                conn.Bind(Username, Password);
                // With no attributes requested, the URL's own attribute list is used, or an empty
                // list when the URL has none.
                var search = conn.Search(
                    (searchPath.GetDn() ?? ""),
                    scope,
                    filter,
                    attributes != null && attributes.Length != 0 ? attributes : searchPath.AttributeArray??(new string[]{}),
                    false,
                    new LdapSearchConstraints { TimeLimit = TIME_LIMIT, ReferralFollowing = true, MaxResults = 0 }
                    );
                _properties = _properties ?? new DirectoryEntryProperties(new Dictionary<string, LdapAttribute>());
                while (search.HasMore())
                {
                    // Children get the same path and credentials; setting UseSSL here repeats the
                    // scheme and port rewrite for them.
                    var newEntry = new DirectoryEntry(_searchPath) { Password = Password, UseSSL = UseSSL, Username = Username };
                    var entry = search.Next();
                    var entryAttributes = entry.GetAttributeSet();
                    newEntry._properties = new DirectoryEntryProperties(entryAttributes.ToDictionary(s => s.Key, s => s.Value));
                    // A result with this entry's objectGUID, such as the base object in a subtree
                    // search, is left out. A result without a readable GUID counts as Guid.Empty,
                    // so it is also dropped when this entry has no GUID either.
                    if (newEntry.Properties.ObjectGuid != this.Properties.ObjectGuid)
                    {
                        result.Add(newEntry);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Works like Searcher, but fetches results through a simple paged search of one entry per
        /// page and then walks the returned list.
        /// </summary>
        public List<DirectoryEntry> SearcherDG(string filter, int scope, params string[] attributes)
        {
            var result = new List<DirectoryEntry>();
            var searchPath = Path.ToUpper().Contains("GC:") ? _ldapUrl : new LdapUrl(Path);
            using (var conn = new LdapConnection
            {
                SecureSocketLayer = searchPath.Secure || UseSSL,
            })
            {
                conn.Connect(searchPath.Host, _port);
                conn.Bind(Username, Password);

                var searchPageSize = 1;

                var searchOptions = new SearchOptions(
                    (searchPath.GetDn() ?? ""),
                    scope,
                    filter,
                    attributes != null && attributes.Length != 0 ? attributes : searchPath.AttributeArray ?? (new string[] { }),
                    false,
                    new LdapSearchConstraints { TimeLimit = TIME_LIMIT, ReferralFollowing = true, MaxResults = 0 }
                    );
                var entries = conn.SearchUsingSimplePaging(searchOptions, searchPageSize);
                _properties = _properties ?? new DirectoryEntryProperties(new Dictionary<string, LdapAttribute>());
                foreach (var entry in entries)
                {
                    var newEntry = new DirectoryEntry(_searchPath) { Password = Password, UseSSL = UseSSL, Username = Username };
                    var entryAttributes = entry.GetAttributeSet();
                    newEntry._properties = new DirectoryEntryProperties(entryAttributes.ToDictionary(s => s.Key, s => s.Value));
                    if (newEntry.Properties.ObjectGuid != this.Properties.ObjectGuid)
                    {
                        result.Add(newEntry);
                    }
                }
            }
            return result;
        }

        public List<DirectoryEntry> Searcher(string filter, params string[] attributes)
        {
            // Subtree search from this entry's DN.
            return Searcher(filter, LdapConnection.ScopeSub, attributes);
        }
        /// <summary>
        /// Returns true when the password binds in any of three forms, and false on every failure.
        /// First the service account looks up the user by sAMAccountName and binds as that user's
        /// DN. If that fails, a login containing a backslash or @ is bound as typed; otherwise
        /// login@domain is tried for each configured domain.
        /// </summary>
        public bool ValidateCredentials(string domainPath, Models.ADSyncProfile profile, string login, string password)
        {
            try
            {
                // Host and base DN come from the profile's LDAP path, while SSL, port and service
                // account come from this entry.
                LdapUrl searchPath = new LdapUrl(profile.LDAPPath);
                using (var conn = new LdapConnection
                {
                    SecureSocketLayer = searchPath.Secure || UseSSL,
                })
                {
                    conn.UserDefinedServerCertValidationDelegate += (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                    conn.Connect(searchPath.Host, _port);
                    conn.Bind(Username, Password);

                    try
                    {
                        // The login is escaped before it goes into the filter, so characters such
                        // as * or ) match literally instead of changing the filter.
                        var searchFilter = $"(&(objectClass=user)(objectClass=person)(sAMAccountName={EscapeLdapFilterValue(login)}))";
                        var user = conn.Search(
                            (searchPath.GetDn() ?? ""),
                            LdapConnection.ScopeSub,
                            searchFilter,
                            new[] { "memberOf", "displayName", "sAMAccountName" },
                            false
                            ).Next();

                        if(user != null)
                        {
                            // Rebinding the same connection as the found user is what checks the
                            // password.
                            conn.Bind(user.Dn, password);
                            if (conn.Bound)
                                return true;
                        }
                    }
                    catch { }

                    // Errors in the lookup or in that bind are dropped silently. A login with a
                    // backslash or @ gets one direct bind, and an error there ends in the outer
                    // catch and returns false.
                    if (login.Contains("\\") || login.Contains("@"))
                    {
                        conn.Bind(login, password);
                        return conn.Bound;
                    }
                    // Candidates are the part after the first @ of the profile's UserLogin, then
                    // each trimmed comma-separated entry of DomainNames. Example: UserLogin svc@X
                    // and DomainNames "X, Y" give X and Y once each, so binds run as login@X and
                    // then login@Y.
                    var domains = new List<string>();
                    if (profile.UserLogin?.Contains("@")??false)
                    {

                        domains.Add(profile.UserLogin.Trim().Split('@')[1]);
                    }
                    if (!string.IsNullOrEmpty(profile.DomainNames))
                    {
                        domains.AddRange(profile.DomainNames.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                    }
                    var result = false;
                    foreach (var domain in domains.Distinct().ToList())
                    {
                        // A failed bind for one domain only moves on to the next; the loop stops
                        // at the first success.
                        try
                        {
                            var bindString = $"{login}@{domain}";
                            conn.Bind(bindString, password);
                            result |= conn.Bound;
                            if (result)
                                break;
                        }
                        catch { }
                    }
                    return result;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Escapes characters that are special in an LDAP filter value as a backslash plus two hex
        /// digits; for example, a*b( becomes a\2ab\28. Null and empty input are returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Drops the loaded attributes; a later read of Properties loads them from the server
        /// again.
        /// </summary>
        public void Dispose()
        {
            if(_properties!=null)
                _properties.Dispose();
            _properties = null;
        }
        public class DirectoryEntryProperties : IDisposable
        {
            private Dictionary<string, LdapAttribute> _properties;
            public DirectoryEntryProperties(Dictionary<string, LdapAttribute> properties)
            {
                _properties = properties;
            }
            /// <summary>
            /// Names are compared in lower case over every pair, so lookups ignore case; a missing
            /// name gives null.
            /// </summary>
            public LdapAttribute this[string key] => _properties.Where(s => s.Key.ToLower() == key.ToLower()).Select(s => s.Value).FirstOrDefault();
            private Guid? _objectGuid;
            /// <summary>
            /// Built from the first raw value of objectguid and cached after the first read. A
            /// missing attribute, or a value that is not 16 bytes, is swallowed and cached as
            /// Guid.Empty.
            /// </summary>
            public Guid ObjectGuid
            {
                get
                {
                    Guid objectGuid = Guid.Empty;
                    if (!_objectGuid.HasValue)
                    {
                        try { objectGuid = new Guid(this["objectguid"]?.ByteValueArray[0]); } catch { }
                        _objectGuid = objectGuid;
                    }
                    return _objectGuid ?? Guid.Empty;
                }
            }
            /// <summary>
            /// Null when the entry has no distinguishedName attribute.
            /// </summary>
            public string DistinguishedName => this["distinguishedName"]?.StringValue;
            public bool ContainsKey(string key)
            {
                return _properties.Any(s => s.Key.ToLower() == key.ToLower());
            }
            /// <summary>
            /// The first attribute in the dictionary's enumeration order, or null when the set is
            /// empty.
            /// </summary>
            public LdapAttribute FirstOrDefault()
            {
                return _properties.Select(s => s.Value).FirstOrDefault();
            }
            public void Dispose()
            {
                if (_properties != null)
                    _properties.Clear();
                _properties = null;
            }
        }
    }
}
