using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlraNix.Domain.Models;
using Xunit;
using Task = System.Threading.Tasks.Task;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>What the forms offer for the manager detection rule, the unique asset identifier and an export template's services.</summary>
    [Collection("web")]
    public class SettingFormsTests
    {
        private readonly WebFixture web;
        public SettingFormsTests(WebFixture web) => this.web = web;

        private static string Link(string html, string text) => "/" + WebUtility.HtmlDecode(Regex.Match(html, "href=\"([^\"]+)\">" + text + "<").Groups[1].Value);

        private static string SettingPage(string key)
        {
            using var dc = new AlraNixDataContext();
            return "/settings.ivp/view/" + dc.Settings.Single(s => s.Key == key).Id;
        }

        [Fact]
        public async Task UserMadeOnTheFormHasTheDefaultManagerRule()
        {
            var c = await web.SignedIn();
            var k = "dm" + Guid.NewGuid().ToString("N")[..8];
            var setting = await c.GetStringAsync(SettingPage("DefaultDetectManagerRule"));
            try
            {
                await PostForm(c, setting, "settings.ivp/save", ("Value", "2"));
                await PostForm(c, await c.GetStringAsync("/user.ivp/create"), "user.ivp/save", ("Name", k), ("Login", k), ("Email", k + "@x.io"), ("CompanyId", "1"), ("RoleId", "3"), ("password", "Pw12345678"));
                using var dc = new AlraNixDataContext();
                Assert.Equal(2, dc.Users.Single(u => u.Login == k).DetectManagerRule);
            }
            finally { await PostForm(c, setting, "settings.ivp/save"); }
        }

        [Fact]
        public async Task AssetFormAsksWhetherItsInventoryNumberIsInUseOnlyWithUniqueIdentifierOn()
        {
            var c = await web.SignedIn();
            var k = "Inv" + Guid.NewGuid().ToString("N")[..8];
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(new AssetType { Name = "Type " + k, DisplayInventoryNumber = true }); dc.SaveChanges(); }
            // The asset list's Create, then the type's link; the check its inventory number names (js/uniqueidentifier.js asks it before saving).
            async System.Threading.Tasks.Task<string> Form() => await c.GetStringAsync(Link(await c.GetStringAsync(Link(await c.GetStringAsync("/assettable.ivp/list"), "Create")), "Type " + k));
            static string Check(string form) => Attr(Regex.Match(form, "<input[^>]*name=\"InventoryNumber\"[^>]*>").Value, "uniqueurl");
            var setting = await c.GetStringAsync(SettingPage("UniqueIdentificator"));
            try
            {
                await PostForm(c, setting, "settings.ivp/save", ("Value", "true"));
                var form = await Form();
                await PostForm(c, form, "asset.ivp/save", ("InventoryNumber", k), ("OwnerId", "1"));
                Assert.Equal("false", await c.GetStringAsync("/" + Check(form) + "?indetification=" + k + "&id=0"));
                await PostForm(c, setting, "settings.ivp/save", ("Value", "false"));
                form = await Form();
                Assert.Equal("", Check(form));
                await PostForm(c, form, "asset.ivp/save", ("InventoryNumber", k), ("OwnerId", "1"));
                using var dc = new AlraNixDataContext();
                Assert.Equal(2, dc.Assets.Count(a => a.InventoryNumber == k));
            }
            finally { await PostForm(c, setting, "settings.ivp/save"); }
        }

        [Fact]
        public async Task TemplateBoundToAServiceOnItsFormIsOfferedOnlyOnThatServicesTasks()
        {
            var c = await web.SignedIn();
            var k = "Et" + Guid.NewGuid().ToString("N")[..8];
            var service = new Service { NameXml = new XElement("Language", new XElement("En", "Service " + k)), FullName = "Service " + k, BreadCrumbs = "", IsPublic = true, DefaultPriorityId = 2 };
            AlraNix.Domain.Models.Task[] tasks;
            using (var dc = new AlraNixDataContext())
            {
                dc.Services.Add(service);
                dc.SaveChanges();
                tasks = new[] { service.Id, 1 }.Select(s => new AlraNix.Domain.Models.Task { Name = "Task " + k, CreatorId = 1, PriorityId = 2, StatusId = 1, ServiceId = s, TypeId = 1, Created = DateTime.Now, Version = 1 }).ToArray();
                dc.Tasks.AddRange(tasks);
                dc.SaveChanges();
            }
            var page = await c.GetStringAsync(Link(await c.GetStringAsync("/exporttemplate.ivp/list/1"), "Create"));
            var form = new MultipartFormDataContent();
            foreach (var (n, v) in BrowserFields(page).Append(("ListService", Regex.Match(page, "name=\"ListService\" value=\"(\\d+)\" />\\s*Service " + k).Groups[1].Value)))
                form.Add(new StringContent(n == "Description" ? k : v), n);
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("template " + k)), "file", "card.docx");
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/exporttemplate.ivp/save", form)).StatusCode);
            Assert.Contains(">" + k + "<", await c.GetStringAsync("/Task/View/" + tasks[0].Id));
            Assert.DoesNotContain(">" + k + "<", await c.GetStringAsync("/Task/View/" + tasks[1].Id));
        }
    }
}
