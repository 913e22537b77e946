using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNixDataContext = AlraNix.Domain.Models.AlraNixDataContext;
using User = AlraNix.Domain.Models.User;
using Smtp = AlraNix.Domain.Models.Smtp;
using ADSyncProfile = AlraNix.Domain.Models.ADSyncProfile;
using AlraNix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlraNix.Tests
{
    [Collection("web")]
    public class SignInTests
    {
        private readonly WebFixture web;

        public SignInTests(WebFixture web) => this.web = web;

        private AlraNixDataContext Dc() => web.Services.CreateScope().ServiceProvider.GetRequiredService<AlraNixDataContext>();

        private User NewUser(AlraNixDataContext dc, string login, string password, Action<User> set = null)
        {
            var admin = dc.Users.Single(u => u.Login == "admin");
            var user = new User { Name = login, Login = login, Password = RequestHelper.MD5Encode(password), CompanyId = admin.CompanyId, RoleId = dc.Roles.First(r => r.TypeId == 2).Id };
            set?.Invoke(user);
            dc.Users.Add(user);
            dc.SaveChanges();
            return user;
        }

        private static Task<HttpResponseMessage> LogOn(HttpClient client, string login, string password) =>
            client.PostAsync("/Login/LogOn", new FormUrlEncodedContent(new Dictionary<string, string> { ["Login"] = login, ["Password"] = password }));

        private static void Run(string file, string args, Dictionary<string, string> env = null)
        {
            // No redirection: the daemons started would keep a redirected pipe open.
            var start = new ProcessStartInfo(file, args);
            foreach (var e in env ?? new()) start.Environment[e.Key] = e.Value;
            using var p = Process.Start(start);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        private static string Script(string name) => Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hosts", name);

        [Fact]
        public async Task LogOnWrongPasswordBlockedUserAndLogOff()
        {
            var client = await web.SignedIn();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Task/List")).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Login/Logout")).StatusCode);
            Assert.Contains("/Login/LogOn", (await client.GetAsync("/Task/List")).Headers.Location?.ToString());

            var wrong = await LogOn(web.Client(), "admin", "not-the-password");
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            Assert.Contains("Wrong login or password", await wrong.Content.ReadAsStringAsync());

            using var dc = Dc();
            var login = "vtb" + Guid.NewGuid().ToString("N")[..8];
            NewUser(dc, login, "pw", u => u.BlockedTill = DateTime.Now.AddHours(1));
            var blocked = await LogOn(web.Client(), login, "pw");
            Assert.Equal(HttpStatusCode.OK, blocked.StatusCode);
            Assert.Contains("blocked", await blocked.Content.ReadAsStringAsync());
        }

        private static void SetTwoFactor(AlraNixDataContext dc, bool on)
        {
            dc.Settings.Single(s => s.Key == "twofactorauth").Value = on ? "true" : "false";
            dc.SaveChanges();
            AppServicesHelper.Application.TryRemove("dbsettings", out _);
            ReinitUserPermission.InitSettings();
        }

        [Fact]
        public async Task TwoFactorCodeIsMailedAndChecked()
        {
            var dir = Path.Combine(Path.GetTempPath(), "vtl-mail-" + Guid.NewGuid().ToString("N")[..6]);
            var env = new Dictionary<string, string> { ["MAILHOST_DIR"] = dir, ["SMTP_PORT"] = "2531", ["IMAP_PORT"] = "1151" };
            Run("sh", Script("mailhost.sh") + " start", env);
            using var dc = Dc();
            var defaults = dc.Smtps.Where(s => s.IsDefault).ToList();
            defaults.ForEach(s => s.IsDefault = false);
            var smtp = new Smtp { Name = "vtl", Server = "127.0.0.1", Port = 2531, IsDefault = true, SmtpTypeId = (int)Domain.Enums.SmtpTypeEnum.Local, EmailFrom = "desk@alranix.test" };
            dc.Smtps.Add(smtp);
            var login = "vt2" + Guid.NewGuid().ToString("N")[..8];
            NewUser(dc, login, "pw", u => u.Email = login + "@alranix.test");
            SetTwoFactor(dc, true);
            try
            {
                var client = web.Client();
                var first = await LogOn(client, login, "pw");
                Assert.Equal("/Login/LogOnAuthenticator", first.Headers.Location?.ToString());
                var mail = Directory.GetFiles(Path.Combine(dir, "maildir/agent/new")).Select(File.ReadAllText).Single(m => m.Contains(login + "@alranix.test"));
                var body = mail.Substring(mail.IndexOf("\n\n", StringComparison.Ordinal)).Trim();
                var text = body.Contains(' ') ? body : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
                var code = Regex.Match(text.Replace(login, ""), @"\d{6}").Value;
                Assert.Contains(login, text);

                var wrong = await client.PostAsync("/Login/LogOnAuthenticator", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code == "000000" ? "111111" : "000000" }));
                Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
                var right = await client.PostAsync("/Login/LogOnAuthenticator", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }));
                Assert.Equal(HttpStatusCode.Redirect, right.StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Task/List")).StatusCode);
            }
            finally
            {
                SetTwoFactor(dc, false);
                dc.Smtps.Remove(smtp);
                defaults.ForEach(s => s.IsDefault = true);
                dc.SaveChanges();
                Run("sh", Script("mailhost.sh") + " stop", env);
            }
        }

        [Fact]
        public async Task LdapUserSignsInWithTheDirectoryPassword()
        {
            // ldaphost.sh loads msuser.schema, whose sAMAccountName has no equality rule, so the
            // log-on search could not find a user there: this directory declares it with one.
            var dir = Path.Combine(Path.GetTempPath(), "vtl-ldap-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            File.WriteAllText(Path.Combine(dir, "ad.schema"),
                "attributetype ( 1.3.6.1.4.1.99999.1.1 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )\n" +
                "attributetype ( 1.3.6.1.4.1.99999.1.2 NAME 'objectGUID' EQUALITY octetStringMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.40 SINGLE-VALUE )\n" +
                "objectclass ( 1.3.6.1.4.1.99999.2.1 NAME 'user' SUP inetOrgPerson STRUCTURAL MAY ( sAMAccountName $ objectGUID ) )\n");
            File.WriteAllText(Path.Combine(dir, "slapd.conf"), string.Concat(new[] { "core", "cosine", "inetorgperson" }.Select(s => $"include /etc/ldap/schema/{s}.schema\n")) +
                $"include {dir}/ad.schema\npidfile {dir}/slapd.pid\nmodulepath /usr/lib/ldap\nmoduleload back_mdb\ndatabase mdb\nsuffix \"dc=alranix,dc=test\"\nrootdn \"cn=admin,dc=alranix,dc=test\"\nrootpw admin\ndirectory {dir}/db\n");
            var guid = Guid.NewGuid();
            var login = "vtl" + guid.ToString("N")[..8];
            File.WriteAllText(Path.Combine(dir, "data.ldif"), "dn: dc=alranix,dc=test\nobjectClass: dcObject\nobjectClass: organization\no: t\ndc: alranix\n\n" +
                $"dn: cn={login},dc=alranix,dc=test\nobjectClass: user\ncn: {login}\nsn: {login}\nsAMAccountName: {login}\nuserPassword: ldap-pw\nobjectGUID:: {Convert.ToBase64String(guid.ToByteArray())}\n");
            Run("/usr/sbin/slapadd", $"-f {dir}/slapd.conf -l {dir}/data.ldif");
            Run("/usr/sbin/slapd", $"-f {dir}/slapd.conf -h ldap://127.0.0.1:3897/");
            using var dc = Dc();
            var user = NewUser(dc, login, "stale-pw", u => u.ADGuid = guid);
            var profile = new ADSyncProfile { Name = login, Enabled = true, LDAPPath = "LDAP://127.0.0.1:3897/dc=alranix,dc=test", CompanyId = user.CompanyId,
                UserLogin = "{sAMAccountName}", DomainNames = "alranix.test", SyncUserName = "cn=admin,dc=alranix,dc=test", SyncPassword = "admin" };
            dc.ADSyncProfiles.Add(profile);
            dc.SaveChanges();
            ConfigurationHelper.AppSettings["LDAPAuthentication"] = "true";
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await LogOn(web.Client(), login, "wrong-pw")).StatusCode);
                Assert.Equal(HttpStatusCode.Redirect, (await LogOn(web.Client(), login, "ldap-pw")).StatusCode);
                dc.Entry(user).Reload();
                Assert.Equal(RequestHelper.MD5Encode("ldap-pw"), user.Password);
                Assert.StartsWith("Status: wrong password", await web.Client().GetStringAsync($"/CheckSite.aspx?login={login}&password=wrong-pw"));
                Assert.StartsWith("Status: OK", await web.Client().GetStringAsync($"/CheckSite.aspx?login={login}&password=ldap-pw"));
            }
            finally
            {
                ConfigurationHelper.AppSettings["LDAPAuthentication"] = "false";
                dc.ADSyncProfiles.Remove(profile);
                dc.SaveChanges();
                Run("sh", $"-c \"kill $(cat {dir}/slapd.pid)\"");
            }
        }
    }
}
