using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using AlraNix.Domain.Models;
using Xunit;
using Task = System.Threading.Tasks.Task;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>A Zabbix profile's software list (assetzabbixprofile.ivp/rendersoftware), opened from the profile's page.</summary>
    [Collection("web")]
    public class ZabbixSoftwareTests
    {
        private readonly WebFixture web;

        public ZabbixSoftwareTests(WebFixture web) => this.web = web;

        /// <summary>Posts the page's form of the given action as the browser does, with the given fields (filled in by its
        /// script, js/zabbixsoftware.js) over its own; the answer.</summary>
        private static async System.Threading.Tasks.Task<string> Post(HttpClient c, string html, string action, params (string, string)[] over)
        {
            return await (await PostForm(c, html, action, over)).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task ProgramsMarkedOnAZabbixProfileBecomeAssetsAndTickedOnesGoIntoAGroupAndOutAgain()
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            string[] soft = ["editor-" + u, "browser-" + u, "shell-" + u, "compiler-" + u];
            var data = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(data, "{\"templates\": [{\"templateid\": \"10001\", \"host\": \"Linux\", \"name\": \"Linux\"}], \"hosts\": [{\"hostid\": \"10199\", \"host\": \"pc\", \"name\": \"pc\", \"status\": \"0\", \"templateids\": [\"10001\"]}], "
                + "\"items\": [{\"itemid\": \"21999\", \"hostid\": \"10199\", \"name\": \"Software\", \"key_\": \"system.sw.packages\", \"value_type\": \"4\", \"status\": \"0\"}], "
                + "\"history\": [{\"itemid\": \"21999\", \"clock\": \"1700000000\", \"value\": \"" + string.Join("\\n", soft) + "\"}]}");
            using var stub = IvpScreensTests.ZabbixStub("18099", data);
            try
            {
                var c = await web.SignedIn();
                // Marked programs become assets of the type Software.
                using (var dc = new AlraNixDataContext())
                {
                    if (!dc.AssetTypes.Any(t => !t.IsArchive && t.Name == "Software"))
                        dc.AssetTypes.Add(new AssetType { Name = "Software" });
                    dc.SaveChanges();
                }
                Thread.Sleep(1000);
                var id = IvpScreensTests.ViewId(await IvpScreensTests.Submit(c, await c.GetStringAsync("/AssetZabbixProfile.ivp/Create"), [], ("Name", "Zabbix " + u), ("Server", "127.0.0.1:18099"),
                    ("Login", "Admin"), ("Password", "zabbix"), ("Enabled", "true"), ("ScheduleTime", DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss")), ("SoftwareKey", "system.sw.packages")));
                await IvpScreensTests.Submit(c, (await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id)).Replace("name=\"templatesids\"", "checked=\"checked\" name=\"templatesids\""), []);
                using (var agent = await AgentTests.Agent()) agent.ZabbixSync(false);

                // The profile's page opens its software; the first two programs are marked (a click on a row's mark).
                var software = "/" + Regex.Match(await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id), "assetzabbixprofile.ivp/rendersoftware[^\"]*").Value;
                var list = await c.GetStringAsync(software);
                foreach (var name in soft.Take(2))
                    await Post(c, list, "assetzabbixprofile.ivp/useinsync", ("dbid", Regex.Match(list, "dbid=\"(\\d+)\" zabbixname=\"" + name + "\"").Groups[1].Value), ("action", "addremove"));
                using (var agent = await AgentTests.Agent()) agent.ZabbixSync(true);
                using (var dc = new AlraNixDataContext())
                    Assert.Equal([soft[1], soft[0]], dc.Assets.Where(a => a.SoftwareId != null && a.Name.EndsWith(u)).Select(a => a.Name).OrderBy(n => n).ToArray());
                // The asset list finds them and shows each one's name, type and inventory number; its Excel button gives
                // them, and so does the asset selector of the task filters (then both forget the search, which they keep).
                var table = await c.GetStringAsync("/assettable.ivp/list?tb_search=" + u);
                Assert.Contains("Records: 2", table);
                Assert.Contains(">Inventory number<", table);
                foreach (var name in soft.Take(2))
                    Assert.Equal([name, "Software", ""], Regex.Matches(Regex.Match(table, "<tr>(?:(?!</tr>).)*&nbsp;" + name + "<.*?</tr>", RegexOptions.Singleline).Value, "&nbsp;([^<]*)</span>").Take(3).Select(m => m.Groups[1].Value));
                var sheet = await IvpSheet(c, "/" + Regex.Match(table, "href=\"([^\"]+)\">Excel<").Groups[1].Value);
                Assert.Equal(2, sheet.Count(r => r.Any(x => soft.Take(2).Contains(x.ToString()))));
                var selector = Regex.Match(await c.GetStringAsync("/taskreport.ivp/loadfilter"), "selurl=\"(assettable.ivp/select)\"").Groups[1].Value;
                Assert.Contains("&nbsp;" + soft[0] + "<", await c.GetStringAsync("/" + selector + "?tb_search=" + u));
                await c.GetStringAsync("/assettable.ivp/list?reset=true");
                await c.GetStringAsync("/assettable.ivp/select?reset=true");

                // The other two ticked (their boxes' Zabbix names) go into a group, which the groups page lists with them.
                list = await c.GetStringAsync(software);
                Assert.Contains("class=\"attacher\" zabbixname=\"" + soft[3] + "\"", list);
                list = await Post(c, list, "assetzabbixprofile.ivp/attach", ("name", "Tools " + u), ("sids", soft[2] + "," + soft[3]));
                var groups = "/" + Regex.Match(list, "assetzabbixprofile.ivp/loadattachdialog[^\"]*").Value;
                var members = Regex.Match(await c.GetStringAsync(groups), "<td>Tools " + u + "</td>\\s*<td>([^<]*)</td>").Groups[1].Value;
                Assert.Equal([soft[3], soft[2]], members.Split(", ").OrderBy(n => n).ToArray());

                // Taken out again, they stand outside any group, and the emptied group is gone.
                await Post(c, list, "assetzabbixprofile.ivp/dettach", ("sids", soft[2] + "," + soft[3]));
                Assert.DoesNotContain("Tools " + u, await c.GetStringAsync(groups));
                using (var dc = new AlraNixDataContext())
                    Assert.Equal(2, dc.AssetZabbixProfileSoftwares.Count(s => s.ProfileId == id && s.ParentId == null && (s.ZabbixName == soft[2] || s.ZabbixName == soft[3])));
            }
            finally
            {
                stub.Kill();
                System.IO.File.Delete(data);
            }
        }
    }
}
