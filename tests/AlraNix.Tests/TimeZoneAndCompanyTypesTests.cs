using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Xunit;
using static AlraNix.Tests.PageForms;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>The program's time zone setting in the task report, and the lists of client and external companies.</summary>
    [Collection("web")]
    public class TimeZoneAndCompanyTypesTests
    {
        private readonly WebFixture web;

        public TimeZoneAndCompanyTypesTests(WebFixture web) => this.web = web;

        private static string U() => Guid.NewGuid().ToString("N")[..8];

        [Fact]
        public async Task TaskReportShowsCreatedInTheProgramsTimeZoneToAUserWithoutHisOwn()
        {
            var c = await web.SignedIn();
            var mark = "tz" + U();
            await SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = mark });
            DateTime created;
            int setting, admin;
            using (var dc = new AlraNixDataContext())
            {
                created = dc.Tasks.Single(t => t.Name == mark).Created;
                setting = dc.Settings.Single(s => s.Key == "TimeZone").Id;
                admin = dc.Users.Single(u => u.Login == "admin").Id;
            }
            // The task's row in the task report, filtered by its name (the identity, and so its zone, is made at sign-in).
            async Task<string> Row()
            {
                c = await web.SignedIn();
                var page = await c.GetStringAsync("/taskreport.ivp/list?reset=true");
                var filter = await c.GetStringAsync("/" + Regex.Match(page, "href=\"(taskreport.ivp/loadfilter)\"").Groups[1].Value);
                var fields = BrowserFields(filter, "taskreport.ivp/list").Select(f => f.Item1 == "fttname" ? (f.Item1, "1") : f.Item1 == "fltname" ? (f.Item1, mark) : f);
                page = await c.GetStringAsync("/taskreport.ivp/list?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
                return Regex.Match(page, "<tr>\\s*<td>(?:(?!</tr>).)*<td>" + mark + "</td>.*?</tr>", RegexOptions.Singleline).Value;
            }
            string In(string zone) => TimeZoneInfo.ConvertTime(created, TimeZoneInfo.Local, TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("M/d/yyyy h:mm", CultureInfo.InvariantCulture);
            var zone = await c.GetStringAsync("/settings.ivp/view/" + setting);
            try
            {
                await PostForm(c, zone, "settings.ivp/save", ("Value", "Asia/Tokyo"));
                Assert.Contains(In("Asia/Tokyo"), await Row());
                await PostForm(c, await c.GetStringAsync("/user.ivp/view/" + admin), "user.ivp/save", ("TimeZone", "America/New_York"));
                Assert.Contains(In("America/New_York"), await Row());
            }
            finally
            {
                await PostForm(c, zone, "settings.ivp/save");
                await PostForm(c, await c.GetStringAsync("/user.ivp/view/" + admin), "user.ivp/save", ("TimeZone", ""));
                await c.GetStringAsync("/taskreport.ivp/list?reset=true");
            }
        }

        [Fact]
        public async Task ClientAndExternalCompaniesAreListedFromTheCompaniesPageWithACompanyField()
        {
            var c = await web.SignedIn();
            var n = U();
            await PostForm(c, await c.GetStringAsync("/companydesignerfield.ivp/create"), "companydesignerfield.ivp/save", ("Name", "Cf" + n));
            var companies = await c.GetStringAsync("/company.ivp/list");
            string Link(string text) => "/" + WebUtility.HtmlDecode(Regex.Match(companies, "href=\"([^\"]*)\">" + text + "</a>").Groups[1].Value);
            try
            {
                foreach (var (type, list) in new[] { ("Clients", "Clients"), ("ExternalContractors", "External companies") })
                {
                    var form = await c.GetStringAsync(Link("Create"));
                    var r = await PostForm(c, form, "company.ivp/save", ("Name", type + n), ("TypeId", Regex.Match(form, "<option value=\"(\\d)\"[^>]*>" + type + "<").Groups[1].Value));
                    var page = await c.GetStringAsync(Link(list));
                    Assert.Contains(type + n + "<", page);
                    Assert.Contains(type + n, await c.GetStringAsync("/" + Regex.Match(page, "href=\"(company.ivp/view/" + Regex.Match(r.Headers.Location!.ToString(), "\\d+$").Value + ")\"").Groups[1].Value));
                    Assert.Contains((await IvpSheet(c, "/" + Regex.Match(page, "href=\"([^\"]+)\">Excel<").Groups[1].Value)).SelectMany(x => x), x => x.ToString().EndsWith(" " + type + n));
                }
                // The menu's Companies entry shows the own structure again, not the list opened last.
                var own = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(companies, "href=\"([^\"]*)\">Companies</a>").Groups[1].Value));
                Assert.DoesNotContain("ExternalContractors" + n, own);
            }
            finally
            {
                await c.GetStringAsync(Link("Own structure"));
            }
        }
    }
}
