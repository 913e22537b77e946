// Stand-in for the unserved package Novell.Directory.Ldap: the called LDAP client members, handing on to System.DirectoryServices.Protocols.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Novell.Directory.Ldap.Controls;
using P = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public LdapException(string message, int resultCode, Exception inner = null) : base(message, inner) { ResultCode = resultCode; }
        public int ResultCode { get; }

        private static readonly Dictionary<int, string> Names = new() { [1] = "Operations Error", [3] = "Time Limit Exceeded", [4] = "Size Limit Exceeded",
            [10] = "Referral", [32] = "No Such Object", [34] = "Invalid DN Syntax", [49] = "Invalid Credentials", [50] = "Insufficient Access Rights",
            [51] = "Busy", [52] = "Unavailable", [53] = "Unwilling To Perform", [81] = "Server Down", [85] = "Ldap Timeout", [91] = "Connect Error" };

        internal static LdapException From(Exception ex)
        {
            var code = ex switch { P.LdapException l => l.ErrorCode, P.DirectoryOperationException d => (int)(d.Response?.ResultCode ?? 0), _ => 80 };
            return code == 10 ? new LdapReferralException(ex) : new LdapException(Names.TryGetValue(code, out var n) ? n : ex.Message, code, ex);
        }
    }

    public class LdapReferralException : LdapException
    {
        public LdapReferralException(Exception inner) : base("Referral", 10, inner) { }
    }

    public class LdapUrl
    {
        private readonly string _dn;
        public LdapUrl(string url)
        {
            var i = url.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) throw new ArgumentException("Bad LDAP URL: " + url);
            var scheme = url.Substring(0, i).ToLowerInvariant();
            if (scheme != "ldap" && scheme != "ldaps") throw new ArgumentException("Bad LDAP URL scheme: " + url);
            Secure = scheme == "ldaps";
            var rest = url.Substring(i + 3);
            var slash = rest.IndexOf('/');
            var hostPort = slash < 0 ? rest : rest.Substring(0, slash);
            var c = hostPort.LastIndexOf(':');
            Host = c < 0 ? hostPort : hostPort.Substring(0, c);
            Port = c < 0 ? (Secure ? 636 : 389) : int.Parse(hostPort.Substring(c + 1));
            if (slash < 0) return;
            var parts = rest.Substring(slash + 1).Split('?');
            _dn = parts[0].Length == 0 ? null : Uri.UnescapeDataString(parts[0]).Replace("\\/", "/");
            if (parts.Length > 1 && parts[1].Length > 0) AttributeArray = parts[1].Split(',');
        }
        public string Host { get; }
        public int Port { get; }
        public bool Secure { get; }
        public string[] AttributeArray { get; }
        public string GetDn() => _dn;
    }

    public class LdapAttribute
    {
        public LdapAttribute(string name, byte[][] values) { Name = name; ByteValueArray = values; }
        public string Name { get; }
        public byte[][] ByteValueArray { get; }
        public string[] StringValueArray => ByteValueArray.Select(b => Encoding.UTF8.GetString(b)).ToArray();
        public string StringValue => ByteValueArray.Length == 0 ? null : Encoding.UTF8.GetString(ByteValueArray[0]);
        public int Size() => ByteValueArray.Length;
    }

    public class LdapAttributeSet : Dictionary<string, LdapAttribute>
    {
        public LdapAttributeSet() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    public class LdapEntry
    {
        private readonly LdapAttributeSet _attributes = new();
        internal LdapEntry(P.SearchResultEntry e)
        {
            Dn = e.DistinguishedName;
            foreach (string name in e.Attributes.AttributeNames)
                _attributes[name] = new LdapAttribute(name, e.Attributes[name].GetValues(typeof(byte[])).Cast<byte[]>().ToArray());
        }
        public string Dn { get; }
        public LdapAttributeSet GetAttributeSet() => _attributes;
    }

    public class LdapControl { }

    public class LdapSearchConstraints
    {
        public int TimeLimit { get; set; }
        public int ServerTimeLimit { get; set; }
        public int MaxResults { get; set; } = 1000;
        public int BatchSize { get; set; } = 1;
        public bool ReferralFollowing { get; set; }
        internal LdapControl[] Controls { get; private set; } = Array.Empty<LdapControl>();
        public void SetControls(LdapControl control) => Controls = new[] { control };
        public void SetControls(LdapControl[] controls) => Controls = controls ?? Array.Empty<LdapControl>();
    }

    public class SearchOptions
    {
        public SearchOptions(string searchBase, int scope, string filter, string[] targetAttributes, bool typesOnly, LdapSearchConstraints searchConstraints = null)
        {
            SearchBase = searchBase; Scope = scope; Filter = filter; TargetAttributes = targetAttributes; TypesOnly = typesOnly; SearchConstraints = searchConstraints;
        }
        public string SearchBase { get; }
        public int Scope { get; }
        public string Filter { get; }
        public string[] TargetAttributes { get; }
        public bool TypesOnly { get; }
        public LdapSearchConstraints SearchConstraints { get; }
    }

    public interface ILdapSearchResults
    {
        bool HasMore();
        LdapEntry Next();
        LdapControl[] ResponseControls { get; }
    }

    internal class LdapSearchResults : ILdapSearchResults
    {
        private readonly Queue<LdapEntry> _entries;
        public LdapSearchResults(IEnumerable<LdapEntry> entries, LdapControl[] controls) { _entries = new Queue<LdapEntry>(entries); ResponseControls = controls; }
        public bool HasMore() => _entries.Count > 0;
        public LdapEntry Next() => _entries.Count > 0 ? _entries.Dequeue() : throw new InvalidOperationException("LdapSearchResults.Next(): no more results");
        public LdapControl[] ResponseControls { get; }
    }

    public class LdapConnection : IDisposable
    {
        public const int ScopeBase = 0, ScopeOne = 1, ScopeSub = 2;
        private P.LdapConnection _conn;

        public bool SecureSocketLayer { get; set; }
        public bool Bound { get; private set; }
        public bool Connected => _conn != null;
        public event RemoteCertificateValidationCallback UserDefinedServerCertValidationDelegate;

        public void Connect(string host, int port)
        {
            _conn?.Dispose();
            Bound = false;
            _conn = new P.LdapConnection(new P.LdapDirectoryIdentifier(host, port)) { AutoBind = false };
            _conn.SessionOptions.ProtocolVersion = 3;
            _conn.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            var check = UserDefinedServerCertValidationDelegate;
            if (check != null && OperatingSystem.IsWindows())
                _conn.SessionOptions.VerifyServerCertificate = (c, cert) =>
                {
                    using var cert2 = new X509Certificate2(cert);
                    using var chain = new X509Chain();
                    var errors = chain.Build(cert2) ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateChainErrors;
                    return check(this, cert2, chain, errors);
                };
        }

        public void Bind(string dn, string passwd)
        {
            if (_conn == null) throw new LdapException("Connect Error", 91);
            Bound = false;
            try
            {
                // As in Novell, an empty password makes the bind anonymous.
                var anonymous = string.IsNullOrEmpty(dn) || string.IsNullOrEmpty(passwd);
                if (anonymous) { _conn.AuthType = P.AuthType.Anonymous; _conn.Bind(null); }
                else { _conn.AuthType = P.AuthType.Basic; _conn.Bind(new NetworkCredential(dn, passwd)); }
                Bound = !anonymous;
            }
            catch (Exception ex) when (ex is P.LdapException || ex is P.DirectoryOperationException) { throw LdapException.From(ex); }
        }

        public LdapEntry Read(string dn, string[] attrs, LdapSearchConstraints cons)
            => Run(dn, ScopeBase, "(objectClass=*)", attrs, false, cons, Array.Empty<LdapControl>(), out _).FirstOrDefault();

        public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly, LdapSearchConstraints cons = null)
        {
            var entries = Run(@base, scope, filter, attrs, typesOnly, cons, cons?.Controls ?? Array.Empty<LdapControl>(), out var controls);
            return new LdapSearchResults(entries, controls);
        }

        public List<LdapEntry> SearchUsingSimplePaging(SearchOptions options, int pageSize)
        {
            var result = new List<LdapEntry>();
            byte[] cookie = null;
            do
            {
                result.AddRange(Run(options.SearchBase, options.Scope, options.Filter, options.TargetAttributes, options.TypesOnly, options.SearchConstraints,
                    new LdapControl[] { new SimplePagedResultsControl(pageSize, cookie) }, out var controls));
                cookie = controls.OfType<SimplePagedResultsControl>().FirstOrDefault()?.Cookie;
            } while (cookie != null && cookie.Length != 0);
            return result;
        }

        private List<LdapEntry> Run(string @base, int scope, string filter, string[] attrs, bool typesOnly, LdapSearchConstraints cons, LdapControl[] controls, out LdapControl[] responseControls)
        {
            if (_conn == null) throw new LdapException("Connect Error", 91);
            var request = new P.SearchRequest(@base ?? "", filter, (P.SearchScope)scope, attrs == null || attrs.Length == 0 ? null : attrs) { TypesOnly = typesOnly };
            if (cons != null)
            {
                if (cons.MaxResults > 0) request.SizeLimit = cons.MaxResults;
                if (cons.ServerTimeLimit > 0) request.TimeLimit = TimeSpan.FromSeconds(cons.ServerTimeLimit);
                if (cons.TimeLimit > 0) _conn.Timeout = TimeSpan.FromMilliseconds(cons.TimeLimit);
                _conn.SessionOptions.ReferralChasing = cons.ReferralFollowing ? P.ReferralChasingOptions.All : P.ReferralChasingOptions.None;
            }
            foreach (var c in controls.OfType<SimplePagedResultsControl>())
                request.Controls.Add(new P.PageResultRequestControl(c.Size) { Cookie = c.Cookie ?? Array.Empty<byte>() });
            P.SearchResponse response;
            try { response = (P.SearchResponse)_conn.SendRequest(request); }
            catch (P.DirectoryOperationException ex) when (ex.Response is P.SearchResponse r && r.ResultCode == P.ResultCode.SizeLimitExceeded) { response = r; }
            catch (Exception ex) when (ex is P.LdapException || ex is P.DirectoryOperationException) { throw LdapException.From(ex); }
            responseControls = response.Controls.OfType<P.PageResultResponseControl>().Select(c => (LdapControl)new SimplePagedResultsControl(0, c.Cookie)).ToArray();
            return response.Entries.Cast<P.SearchResultEntry>().Select(e => new LdapEntry(e)).ToList();
        }

        public void Disconnect() { _conn?.Dispose(); _conn = null; Bound = false; }
        public void Dispose() => Disconnect();
    }
}

namespace Novell.Directory.Ldap.Controls
{
    public class SimplePagedResultsControl : LdapControl
    {
        public SimplePagedResultsControl(int size, byte[] cookie) { Size = size; Cookie = cookie; }
        public int Size { get; }
        public byte[] Cookie { get; }
    }
}
