using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;
using static AlraNix.Tests.PageForms;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>The dashboard's gauge filter and settings, and the AD sync wizard's excluded groups.</summary>
    [Collection("web")]
    public class DashboardFilterAndAdGroupsTests
    {
        private readonly WebFixture web;

        public DashboardFilterAndAdGroupsTests(WebFixture web) => this.web = web;

        [Fact]
        public async Task GaugeFilterOnOneServiceMakesTheGaugesCountOnlyItsTasks()
        {
            var c = await web.SignedIn();
            var mark = "gf" + Guid.NewGuid().ToString("N")[..8];
            var service = new Service { NameXml = new XElement("Language", new XElement("En", "Service " + mark)), FullName = "Service " + mark, BreadCrumbs = "", IsPublic = true, DefaultPriorityId = 2 };
            using (var dc = new AlraNixDataContext())
            {
                dc.Services.Add(service);
                dc.SaveChanges();
                dc.ServiceUsers.Add(new ServiceUser { ServiceId = service.Id, UserId = 1, RoleId = 1, DirectLink = true });
                // Closed today: the new service's task late and rated Bad (1), one of the first service in time and rated Excellent (4).
                dc.Tasks.AddRange(new[] { (service.Id, 1, true), (1, 4, false) }.Select(x => new AlraNix.Domain.Models.Task { Name = mark, CreatorId = 1, PriorityId = 1, StatusId = 5, ServiceId = x.Item1,
                    TypeId = 1, Created = DateTime.Now, Closed = DateTime.Now, Version = 1, EvaluationId = x.Item2, ResolutionOverdue = x.Item3, ReactionOverdue = x.Item3 }));
                dc.SaveChanges();
            }
            // The figures of the dashboard's gauges: average evaluation, tickets in time, reaction in time.
            async Task<double[]> Gauges()
            {
                var figures = new System.Collections.Generic.List<double>();
                foreach (Match m in Regex.Matches(await c.GetStringAsync("/dashboard.ivp/default"), "<a href=\"(gauge\\.ivp/[a-z]+)\">"))
                    figures.Add(JObject.Parse(await c.GetStringAsync("/" + m.Groups[1].Value)).Properties().Single().Value.Value<double>());
                return figures.ToArray();
            }
            var open = Attr(Regex.Match(await c.GetStringAsync("/dashboard.ivp/default"), "<form[^>]*gauge\\.ivp/loadfilter[^>]*>").Value, "action");
            var filter = await c.GetStringAsync("/" + open);
            // The service list's script asks its acurl for the typed part; the one service found is chosen as "Equal or child" (1).
            var acurl = Attr(Regex.Match(filter, "<select id=\"fltService_Path\"[^>]*>").Value, "acurl");
            var path = JObject.Parse(await c.GetStringAsync("/" + acurl + "?q=" + mark))["Result"]!.Single()["Value"]!["path"]!.ToString();
            var fields = BrowserFields(filter, "gauge.ivp/savefilter").Where(f => f.Item1 != "fttService_Path").Append(("fttService_Path", "1")).Append(("fltService_Path", path));
            Assert.EndsWith("dashboard.ivp/default", (await c.PostAsync("/gauge.ivp/savefilter", Form(fields.ToArray()))).Headers.Location.ToString());
            Assert.Equal(new[] { 1.0, 0, 0 }, await Gauges());
            filter = await c.GetStringAsync("/" + open);
            Assert.Contains("selected=\"true\">Service " + mark, filter);
            Assert.EndsWith("dashboard.ivp/default", (await c.PostAsync("/gauge.ivp/deletefilter", Form(BrowserFields(filter, "gauge.ivp/deletefilter").ToArray()))).Headers.Location.ToString());
            var all = await Gauges();
            Assert.True(all[0] > 1 && all[1] > 0 && all[2] > 0, string.Join(", ", all));
        }

        [Fact]
        public async Task GaugeSavedAsTheUsersOwnIsShownOnTheDashboardAsItsSettingsSay()
        {
            var c = await web.SignedIn();
            // The average evaluation gauge's settings, saved as the user's own gauge (defpersswitch 1); returns the names of the user's gauges on the dashboard.
            async Task<string> Save(string showOnDashboard)
            {
                await c.PostAsync("/gauge.ivp/savegaugesettings", Form("name", "Reports.AverageEvaluation", "action", "gauge.ivp/averageevaluation", "defpersswitch", "1", "ticks", "5",
                    "targetvalue", "3", "maxvalue", "4", "suffix", "", "greenrangestart", "3", "greenrangeend", "4", "yellowrangestart", "2", "yellowrangeend", "3",
                    "redrangestart", "0", "redrangeend", "2", "showorder", "1", "showondashboard", showOnDashboard));
                return await (await c.PostAsync("/gauge.ivp/getgaugesjson", Form("defpersswitch", "1"))).Content.ReadAsStringAsync();
            }
            try
            {
                Assert.DoesNotContain("Reports.AverageEvaluation", await Save("false"));
                Assert.Contains("Reports.AverageEvaluation", await Save("true"));
            }
            finally
            {
                await c.PostAsync("/gauge.ivp/deletepersonalgauges", null);
            }
        }

        [Fact]
        public async Task ProfileSavedWithMoreThan2000ExcludedGroupsKeepsThemAll()
        {
            var c = await web.SignedIn();
            using var dc = new AlraNixDataContext();
            var profile = new ADSyncProfile { Name = "eg" + Guid.NewGuid().ToString("N")[..8], Step = 5 };
            dc.ADSyncProfiles.Add(profile);
            dc.SaveChanges();
            var groups = Enumerable.Range(0, 2001).Select(i => new ADSyncExcludedGroup { ProfileId = profile.Id, Guid = Guid.NewGuid(), Name = "g" + i, TypeId = 1 }).ToList();
            dc.ADSyncExcludedGroups.AddRange(groups);
            dc.SaveChanges();
            try
            {
                // The profile saved again with its excluded groups as they stand.
                await c.PostAsync("/ActiveDirectorySync.ivp/Save", Form("Id", profile.Id.ToString(), "Name", profile.Name, "Step", "5",
                    "excludedgroupsguids", string.Join(",", groups.Select(g => g.Guid)), "excludedgroupsnames", string.Join(",", groups.Select(g => g.Name)), "excludedgroupstypes", string.Join(",", groups.Select(g => 1))));
                Assert.Equal(2001, dc.ADSyncExcludedGroups.Count(g => g.ProfileId == profile.Id));
            }
            finally
            {
                dc.ADSyncProfiles.Where(p => p.Id == profile.Id).ExecuteDelete();
            }
        }

        // The user's groups are looked up through the global catalog (GC://host, port 3268).
        private static void Ldap(string command)
        {
            var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../"));
            var psi = new ProcessStartInfo("sh", root + "stubs/hosts/ldaphost.sh " + command) { RedirectStandardOutput = true };
            psi.Environment["LDAPHOST_DIR"] = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alranix-ldap-gc");
            psi.Environment["LDAP_PORT"] = "3268";
            using var p = Process.Start(psi)!;
            p.WaitForExit();
        }

        /// <summary>The wizard's step 2 of the profile, its users, Ivan Ivanov's groups and their "Exclude from the sync" form
        /// posted as shown; returns Ivan Ivanov's groups page.</summary>
        private static async Task<string> ExcludeIvanIvanovsGroup(HttpClient c, int profileId)
        {
            var step2 = await c.GetStringAsync("/activedirectorysync.ivp/view/" + profileId);
            var users = string.Concat(await Task.WhenAll(Regex.Matches(step2, "href=\"(activedirectorysync\\.ivp/loadadusers/[^\"]+)\"").Select(m => c.GetStringAsync("/" + m.Groups[1].Value))));
            var user = await c.GetStringAsync("/" + Regex.Match(users, "Ivan Ivanov</td>.*?href=\"(activedirectorysync\\.ivp/getaduserinfo/[^\"]+)\"", RegexOptions.Singleline).Groups[1].Value);
            var action = Attr(Regex.Match(user, "<form[^>]*>").Value, "action");
            await c.PostAsync("/" + action, Form(BrowserFields(user, action).ToArray()));
            return user;
        }

        [Fact]
        public async Task DirectoryUsersGroupExcludedFromTheSyncIsListedAmongTheExcludedGroups()
        {
            Ldap("start");
            var c = await web.SignedIn();
            using var dc = new AlraNixDataContext();
            var profile = new ADSyncProfile { Name = "gc" + Guid.NewGuid().ToString("N")[..8], Enabled = true, Step = 2, UseOU = true, LDAPPath = "127.0.0.1:3268/dc=alranix,dc=test",
                SyncUserName = "cn=admin,dc=alranix,dc=test", SyncPassword = "admin", UserLogin = "{sAMAccountName}", UserName = "{displayName}", UserEmail = "{mail}" };
            dc.ADSyncProfiles.Add(profile);
            dc.SaveChanges();
            try
            {
                var user = await ExcludeIvanIvanovsGroup(c, profile.Id);
                var excluded = await c.GetStringAsync("/" + Regex.Match(user, "href=\"(activedirectorysync\\.ivp/getexcludedgroups/\\d+)\"").Groups[1].Value);
                Assert.Contains("<td>Helpdesk</td>", excluded);
            }
            finally
            {
                dc.ADSyncProfiles.Remove(profile);
                dc.SaveChanges();
                Ldap("stop");
            }
        }

        [Fact]
        public async Task MembersOfAGroupExcludedInTheWizardAreLeftOutOfTheAgentsSync()
        {
            Ldap("start");
            var c = await web.SignedIn();
            using var dc = new AlraNixDataContext();
            var profile = new ADSyncProfile { Name = "ex" + Guid.NewGuid().ToString("N")[..8], Enabled = true, Step = 2, LDAPPath = "127.0.0.1:3268/dc=alranix,dc=test", UserRoleId = dc.Roles.First(r => r.TypeId == 2).Id,
                SyncUserName = "cn=admin,dc=alranix,dc=test", SyncPassword = "admin", UserLogin = "{sAMAccountName}", UserName = "{displayName}", UserEmail = "{mail}", ManualSyncRequired = true };
            dc.ADSyncProfiles.Add(profile);
            dc.SaveChanges();
            // Runs the agent's sync and reads the directory's users it brought in (changed by it, not archived).
            async Task<string[]> Sync()
            {
                var start = DateTime.Now;
                using (var agent = await AgentTests.Agent()) agent.SynchronizeWithActiveDirectory(false);
                using var check = new AlraNixDataContext();
                return check.Users.Where(u => u.ADGuid != null && !u.IsArchive && u.Changed >= start).Select(u => u.Login).OrderBy(l => l).ToArray();
            }
            try
            {
                var user = await ExcludeIvanIvanovsGroup(c, profile.Id);
                Assert.Equal(new[] { "petrov", "sidorov" }, await Sync());
                var excluded = await c.GetStringAsync("/" + Regex.Match(user, "href=\"(activedirectorysync\\.ivp/getexcludedgroups/\\d+)\"").Groups[1].Value);
                var action = Attr(Regex.Match(excluded, "<form[^>]*>").Value, "action");
                await c.PostAsync("/" + action, Form(BrowserFields(excluded, action).ToArray()));
                dc.ADSyncProfiles.Where(p => p.Id == profile.Id).ExecuteUpdate(s => s.SetProperty(p => p.ManualSyncRequired, true));
                Assert.Equal(new[] { "ivanov", "petrov", "sidorov" }, await Sync());
                Assert.Equal("Helpdesk", dc.Users.Where(u => u.Login == "ivanov" && u.ADGuid != null).Select(u => u.Company.Name).Single());
            }
            finally
            {
                dc.ADSyncProfiles.Remove(profile);
                dc.SaveChanges();
                Ldap("stop");
            }
        }
    }
}
