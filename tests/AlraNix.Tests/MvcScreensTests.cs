using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Xml.Linq;
using AlraNix.Domain.Models;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>The MVC screens beside the task card, through the web program.</summary>
    [Collection("web")]
    public class MvcScreensTests
    {
        private readonly WebFixture web;

        public MvcScreensTests(WebFixture web) => this.web = web;

        private static string U() => Guid.NewGuid().ToString("N").Substring(0, 8);

        private static int IdFrom(HttpResponseMessage r) => int.Parse(r.Headers.Location!.ToString().Split('/', '?')[^1]);

        private static FormUrlEncodedContent FormOf(string html, params string[] kv) => new(PageForms.FieldsOf(html, kv));

        /// <summary>A Drivers task made through its own form; returns its id.</summary>
        private async Task<int> DriversTask(HttpClient c, string passenger)
        {
            var type = await PageForms.CustomType(c, "Drivers", new[] { (7, 3), (8, 1), (9, 1), (10, 1), (11, 1), (12, 5), (13, 5) }, (13, "Volvo"));
            var page = await (await c.GetAsync($"/Drivers/Create?serviceId=1&typeId={type}")).Content.ReadAsStringAsync();
            Assert.Contains(">Volvo</option>", page);
            var r = await c.PostAsync("/Drivers/Save/0", FormOf(page, "customfield7", "2026-12-20T10:00", "customfield8", passenger, "customfield11", "Airport"));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains("/Drivers/View/", r.Headers.Location!.ToString());
            return IdFrom(r);
        }

        [Fact]
        public async Task CategoryTreeIsBuiltAndMerged()
        {
            var c = await web.SignedIn();
            var n = U();
            var root = IdFrom(await c.PostAsync("/Category/Save", Form("Id", "0", "Name", "Root" + n)));
            var child = IdFrom(await c.PostAsync("/Category/Save", Form("Id", "0", "Name", "Child" + n, "ParentId", root.ToString())));
            var other = IdFrom(await c.PostAsync("/Category/Save", Form("Id", "0", "Name", "Other" + n)));
            Assert.Contains($"Root{n} / Child{n}", await c.GetStringAsync("/Category/List?tb_search=" + n));
            var merged = await c.PostAsync("/Category/MergeCategories", Form("maincategoryId", root.ToString(), "categoryids", other.ToString(), "isUnbindChilds", "false"));
            Assert.Contains("true", await merged.Content.ReadAsStringAsync());
            using var dc = new AlraNixDataContext();
            Assert.Null(dc.Categories.Find(other));
            Assert.Equal(root, dc.Categories.Find(child)!.ParentId);
        }

        [Fact]
        public async Task CategoryFormRefusedForATakenNameKeepsWhatWasTyped()
        {
            var c = await web.SignedIn();
            var n = U();
            var root = IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Root" + n)));
            var page = await (await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync($"/Category/CreateChild?parentid={root}"), "Name", "Root" + n, "Description", "Typed" + n))).Content.ReadAsStringAsync();
            Assert.Contains("Category same name", page);
            Assert.Equal(new[] { "Root" + n, root.ToString() }, new[] { Val(page, "Name"), Val(page, "ParentId") });
            Assert.Contains("Typed" + n + "</textarea>", page);
        }

        [Fact]
        public async Task MergedCategorysChildGoesUnderTheMainCategoryOrToTheRootWhenUnbound()
        {
            var c = await web.SignedIn();
            foreach (var unbind in new[] { false, true })
            {
                var n = U();
                var main = IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Main" + n)));
                var merged = IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Merged" + n)));
                var child = IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Child" + n, "ParentId", merged.ToString())));
                var dialog = await (await c.PostAsync("/Category/MergeCategoriesDialog", Form("categoryids", main.ToString(), "categoryids", merged.ToString()))).Content.ReadAsStringAsync();
                var fields = BrowserFields(dialog, "/Category/MergeCategories").Append(("maincategoryId", main.ToString()));
                var box = Regex.Match(dialog, "<input[^>]*name=\"isUnbindChilds\"[^>]*>").Value;
                var result = await c.PostAsync("/Category/MergeCategories", Form((unbind ? fields.Append(("isUnbindChilds", Attr(box, "value"))) : fields).ToArray()));
                Assert.Contains("true", await result.Content.ReadAsStringAsync());
                using var dc = new AlraNixDataContext();
                Assert.Null(dc.Categories.Find(merged));
                Assert.Equal(unbind ? (int?)null : main, dc.Categories.Find(child)!.ParentId);
            }
        }

        [Fact]
        public async Task ExecutorGroupIsMadeAndAttachedToAService()
        {
            var c = await web.SignedIn();
            var r = await c.PostAsync("/ExecutorGroup/Save", Form("Id", "0", "Name", "Group" + U(), "eids", "1", "groupleader", "1"));
            var id = IdFrom(r);
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/ExecutorGroup/AddServices", Form("id", id.ToString(), "serviceIds", "1"))).StatusCode);
            Assert.Contains("value=\"1\" /> General support", await c.GetStringAsync($"/ExecutorGroup/Services/{id}"));
            using var dc = new AlraNixDataContext();
            Assert.True(dc.ServiceExecutorGroups.Any(s => s.ExecutorGroupId == id && s.ServiceId == 1));
        }

        [Fact]
        public async Task TaskTypeMainFieldIsSet()
        {
            var c = await web.SignedIn();
            var type = IdFrom(await c.PostAsync("/TaskType/Copy", Form("TypeId", "1", "Name", "Type" + U(), "IsCopyTypeMainFieldPermissions", "true")));
            int field;
            using (var dc = new AlraNixDataContext())
                field = dc.TaskTypeMainFields.Single(f => f.TaskTypeId == type && f.MainField == 5).Id;
            var page = await c.GetStringAsync($"/TaskTypeMainField/View/{field}?typeid={type}");
            var saved = await c.PostAsync("/TaskTypeMainField/Save", FormOf(page, "Name", "Due date", "MainFieldPermissions[0].IsRequired", "true"));
            Assert.Contains("\"IsOk\":true", await saved.Content.ReadAsStringAsync());
            using (var dc = new AlraNixDataContext())
            {
                var perms = dc.TaskTypeMainFieldPermissions.Where(p => p.TaskTypeMainFieldId == field && p.RoleId == 1).ToList();
                Assert.True(Assert.Single(perms).IsRequired);
            }
            Assert.Contains("value=\"Due date\"", await c.GetStringAsync($"/TaskTypeMainField/View/{field}?typeid={type}"));
        }

        private static string SheetText(byte[] xlsx)
        {
            using var zip = new ZipArchive(new MemoryStream(xlsx));
            return string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        [Fact]
        public async Task ReportsOpenAndExportToExcel()
        {
            var c = await web.SignedIn();
            var passenger = "P" + U();
            await DriversTask(c, passenger);
            foreach (var report in new[] { "TaskReport", "ServiceReport", "ExecutorReport", "StatusTimeSpentReport", "AnalyticalReport" })
            {
                var token = Guid.NewGuid().ToString();
                Assert.Contains("<table", await c.GetStringAsync($"/{report}/Index?tokenreport={token}"));
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/{report}/ExcelToken?tokenreport={token}")).StatusCode);
                HttpResponseMessage excel = null;
                for (var i = 0; i < 50 && excel?.StatusCode != HttpStatusCode.OK; i++, await Task.Delay(200))
                    excel = await c.GetAsync($"/{report}/Excel?tokenreport={token}");
                Assert.Equal(HttpStatusCode.OK, excel!.StatusCode);
                var text = SheetText(await excel.Content.ReadAsByteArrayAsync());
                Assert.Contains(report == "TaskReport" ? passenger : "<worksheet", text);
            }
        }

        [Fact]
        public async Task ApiLogOpensOnlyOnTheHostingSite()
        {
            var c = await web.SignedIn();
            Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/ApiLogging/Index")).StatusCode);
            var config = (Microsoft.Extensions.Configuration.IConfiguration)web.Services.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration))!;
            var user = "api" + U();
            using (var dc = new AlraNixDataContext()) { dc.ApiLogging.Add(new ApiLogging { Date = DateTime.Now, UserName = user, StatusCode = "200", Query = "/api/task" }); dc.SaveChanges(); }
            config["appSettings:apiRateLimit:sitePrefix"] = "last";
            config["appSettings:apiRateLimit:logConnectionString"] = AlraNixDataContext.ConnectionString;
            try
            {
                Assert.Contains(user, await c.GetStringAsync("/ApiLogging/Index?groupBy=All&days=1"));
            }
            finally
            {
                config["appSettings:apiRateLimit:sitePrefix"] = null;
                config["appSettings:apiRateLimit:logConnectionString"] = null;
            }
        }

        [Fact]
        public async Task ApiLogLinksThePageAfterTheFirstHundredRecords()
        {
            var c = await web.SignedIn();
            var config = (Microsoft.Extensions.Configuration.IConfiguration)web.Services.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration))!;
            var user = "api" + U();
            using (var dc = new AlraNixDataContext())
            {
                dc.ApiLogging.AddRange(Enumerable.Range(0, 101).Select(i => new ApiLogging { Date = DateTime.Now, UserName = user, StatusCode = "200", Query = "/api/task" }));
                dc.SaveChanges();
            }
            config["appSettings:apiRateLimit:sitePrefix"] = "last";
            config["appSettings:apiRateLimit:logConnectionString"] = AlraNixDataContext.ConnectionString;
            try
            {
                var page = await c.GetStringAsync("/ApiLogging/Index");
                var search = string.Join("&", FieldsOf(page, "groupBy", "All", "searchString", user).Select(f => f.Key + "=" + WebUtility.UrlEncode(f.Value)));
                Assert.Contains("pageNumber=2\"", await c.GetStringAsync("/ApiLogging/Index?" + search));
            }
            finally
            {
                config["appSettings:apiRateLimit:sitePrefix"] = null;
                config["appSettings:apiRateLimit:logConnectionString"] = null;
            }
        }

        [Fact]
        public async Task SqlEditorRunsASelectOnlyWhenItsExtensionAllowsIt()
        {
            var c = await web.SignedIn();
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/Sqleditor/Index")).StatusCode);
            var ext = new Extension { Name = "SQL editor", Controller = "Sqleditor", System = true };
            using (var dc = new AlraNixDataContext()) { dc.Extensions.Add(ext); dc.SaveChanges(); }
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/Sqleditor/Index")).StatusCode);
                using (var dc = new AlraNixDataContext()) { dc.Extensions.Find(ext.Id)!.System = false; dc.SaveChanges(); }
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/Sqleditor/Index")).StatusCode);
                Assert.Contains("<td>42</td>", await (await c.PostAsync("/Sqleditor/Index", Form("query", "select 40+2 as answer"))).Content.ReadAsStringAsync());
                Assert.Contains("Only SELECT", await (await c.PostAsync("/Sqleditor/Index", Form("query", "delete from \"Asset\""))).Content.ReadAsStringAsync());
                var xlsx = await c.PostAsync("/Sqleditor/Index", Form("query", "select 'x" + ext.Id + "' as v", "excelbutton", "1"));
                Assert.Contains("x" + ext.Id, SheetText(await xlsx.Content.ReadAsByteArrayAsync()));
            }
            finally
            {
                using var dc = new AlraNixDataContext();
                dc.Extensions.Remove(dc.Extensions.Find(ext.Id)!);
                dc.SaveChanges();
            }
        }

        [Fact]
        public async Task SystemInfoSiteCheckAndNotificationRule()
        {
            var c = await web.SignedIn();
            Assert.Matches("Database size</th><td>\\d+", await c.GetStringAsync("/SystemInfo/Index"));
            Assert.StartsWith("Status: OK", await c.GetStringAsync("/CheckSite.aspx"));
            int last;
            using (var dc = new AlraNixDataContext()) last = dc.NotificationRules.Select(r => r.Id).DefaultIfEmpty().Max();
            var json = "{\"Id\":0,\"RoleId\":2,\"ServiceId\":1,\"NewComments\":true,\"NotificationRuleTemplates\":[{\"Event\":\"3\",\"TemplateId\":1}]}";
            var r = await c.PostAsync("/NotificationRule/Edit", new StringContent(json, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            using (var dc = new AlraNixDataContext())
            {
                var rule = dc.NotificationRules.Single(x => x.Id > last);
                Assert.True(rule.NewComments);
                Assert.Equal(1, dc.NotificationRuleTemplates.Single(t => t.RuleId == rule.Id).TemplateId);
            }
        }

        [Fact]
        public async Task SmtpSettingsAreSavedAndTheOAuthCallbackForwards()
        {
            var c = await web.SignedIn();
            var name = "Mail" + U();
            var page = await c.GetStringAsync("/Smtp/Create");
            Assert.Contains("\"error\":", await (await c.PostAsync("/Smtp/Save", FormOf(page, "Name", name, "SmtpTypeId", "0"))).Content.ReadAsStringAsync());
            var saved = await c.PostAsync("/Smtp/Save", FormOf(page, "Name", name, "SmtpTypeId", "2", "Server", "127.0.0.1", "Port", "2525", "EmailFrom", "desk@example.com"));
            Assert.Contains("\"success\":true", await saved.Content.ReadAsStringAsync());
            Assert.Contains(name, await c.GetStringAsync("/Smtp/List?tb_search=" + name));
            var back = await web.Client().GetAsync("/Smtp/OAuthToken?state=4_http://desk.example/&code=abc");
            Assert.Equal("http://desk.example/smtp/GetOAuthToken?code=abc&typeid=4", back.Headers.Location!.ToString());
        }

        [Fact]
        public async Task FieldComboBoxOptionsAreAddedAndRemovedWithTheirChildren()
        {
            var c = await web.SignedIn();
            var field = new UserField { FieldTypeId = (int)Domain.FieldType.Select, SortOrder = "1" };
            using (var dc = new AlraNixDataContext()) { dc.Set<UserField>().Add(field); dc.SaveChanges(); }
            async Task<string> Edit(int parent, string name) => Regex.Match(await (await c.PostAsync("/UserFieldComboBox/EditCombo",
                Form("id", "0", "fieldId", field.Id.ToString(), "parentId", parent.ToString(), "name", name))).Content.ReadAsStringAsync(), "\"id\":(\\d+)").Groups[1].Value;
            var parent = int.Parse(await Edit(0, "Parent"));
            await Edit(parent, "Child");
            using (var dc = new AlraNixDataContext())
                Assert.Equal(parent, dc.Set<UserFieldComboBox>().Single(x => x.FieldId == field.Id && x.ParentId != null).ParentId);
            await c.PostAsync("/UserFieldComboBox/RemoveComboValue", Form("id", parent.ToString(), "fieldId", field.Id.ToString()));
            using (var dc = new AlraNixDataContext())
                Assert.False(dc.Set<UserFieldComboBox>().Any(x => x.FieldId == field.Id));
        }

        [Fact]
        public async Task AssetFileIsImported()
        {
            var c = await web.SignedIn();
            var number = "INV" + U();
            var type = new AssetType { Name = "Type" + number };
            // An asset without a number, as a Zabbix sync makes for a type without a number prefix, is no match.
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.Assets.Add(new Asset { AssetType = type, Name = "Synced" + number, Breadcrumbs = "Synced" + number, SearchString = "Synced" + number, Created = DateTime.Now, Changed = DateTime.Now }); dc.SaveChanges(); }
            var template = await c.GetByteArrayAsync($"/AssetImport/GetTemplate/{type.Id}");
            var file = new MemoryStream();
            file.Write(template);
            using (var zip = new ZipArchive(file, ZipArchiveMode.Update, true))
            {
                var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")!;
                string xml;
                using (var rd = new StreamReader(sheet.Open())) xml = rd.ReadToEnd();
                xml = xml.Replace("</row></sheetData>",
                    $"</row><row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>{number}</t></is></c></row></sheetData>");
                sheet.Delete();
                using var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
                w.Write(xml);
            }
            var form = new MultipartFormDataContent { { new StringContent(type.Id.ToString()), "typeid" }, { new ByteArrayContent(file.ToArray()), "file", "assets.xlsx" } };
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/AssetImport/ImportFromExcel", form)).StatusCode);
            var status = "";
            for (var i = 0; i < 50 && !status.Contains("Inserted 1"); i++, await Task.Delay(200))
                status = await c.GetStringAsync("/AssetImport/ResultStatuses");
            Assert.Contains(number, status);
            await c.GetAsync("/AssetImport/Index?reset=true");
            using (var dc = new AlraNixDataContext())
                Assert.True(dc.Assets.Any(a => a.InventoryNumber == number && a.TypeId == type.Id));
        }

        [Fact]
        public async Task DriversTaskIsCreatedThroughItsForm()
        {
            var c = await web.SignedIn();
            var passenger = "P" + U();
            var id = await DriversTask(c, passenger);
            using var dc = new AlraNixDataContext();
            var task = dc.Tasks.Find(id)!;
            Assert.EndsWith(passenger, task.Name);
            Assert.Contains("Airport", task.Description);
        }

        [Fact]
        public async Task MeetingsTaskIsCreatedAndShownInTheSchedule()
        {
            var c = await web.SignedIn();
            var type = await PageForms.CustomType(c, "Meetings", new[] { (1, 3), (2, 2), (3, 5), (4, 1), (5, 7), (6, 5) }, (3, "Blue room"));
            var page = await (await c.GetAsync($"/Meetings/Create?serviceId=1&typeId={type}")).Content.ReadAsStringAsync();
            var room = Regex.Match(page, "<option value=\"(\\d+)\">Blue room").Groups[1].Value;
            var requester = "R" + U();
            var day = new DateTime(2030, 1, 1).AddDays(Random.Shared.Next(3000)).ToString("yyyy-MM-dd");
            FormUrlEncodedContent Booking() => FormOf(page, "customfield3", room, "customfield1", day + "T10:00", "customfield2", "01:30", "customfield4", requester, "customfield5", "Planning");
            var r = await c.PostAsync("/Meetings/Save/0", Booking());
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains(requester + ", 10:00, 11:30", await (await c.PostAsync("/Meetings/Save/0", Booking())).Content.ReadAsStringAsync()); // the room is taken
            Assert.Contains("/Meetings/View/", r.Headers.Location!.ToString());
            var schedule = await (await c.PostAsync("/Meetings/GetShedule", Form("serviceId", "1", "date", day))).Content.ReadAsStringAsync();
            Assert.Matches("<td>11:30[^<]*AM</td>", schedule); // the end time in the request's language (en-US)
            Assert.Contains($"Blue room</a></td><td>{requester}</td>", schedule);
        }

        [Fact]
        public async Task ComplexOrderTaskTypeCheckReportsAnErrorOnlyForATypeNotLinkedToTheService()
        {
            var c = await web.SignedIn();
            var unlinked = IdFrom(await c.PostAsync("/TaskType/Copy", Form("TypeId", "1", "Name", "Type" + U(), "IsCopyTypeMainFieldPermissions", "true")));
            async Task<string> Check(int typeId) => await (await c.PostAsync("/ComplexOrderCommon/ValidateComplexOrderTaskTypeEx", Form("taskTypeId", typeId.ToString(), "serviceId", "1"))).Content.ReadAsStringAsync();
            Assert.Contains("\"IsError\":false", await Check(1));
            Assert.Contains("\"IsError\":true", await Check(unlinked));
        }

        private static List<string> Links(string html) => Regex.Matches(html, "href=\"/?([^\"#]+)\"").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

        [Fact]
        public async Task MenusLinkEveryMvcScreen()
        {
            var c = await web.SignedIn();
            var ext = new Extension { Name = "SQL editor", Controller = "Sqleditor", System = false };
            using (var dc = new AlraNixDataContext()) { dc.Extensions.Add(ext); dc.SaveChanges(); }
            try
            {
                var links = new List<string>();
                foreach (var page in new[] { "/settings.ivp/list", "/Task/Index", "/choosereport.ivp/list", "/service.ivp/view/1" })
                    links.AddRange(Links(await c.GetStringAsync(page)));
                Assert.Contains("ApiLogging/Index", links);
                foreach (var screen in new[] { "Category/List", "ExecutorGroup/List", "TaskType/Index", "TaskReport/Index", "ServiceReport/Index", "ExecutorReport/Index",
                    "StatusTimeSpentReport/Index", "AnalyticalReport/Index", "Smtp/List", "SystemInfo/Index", "NotificationRule/Edit?roleId=-3&serviceId=1", "AssetImport/Index",
                    "Sqleditor/Index", "TelegramAccount/List", "WhatsappAccount/List", "BotRule/List", "ServiceCategory/List?serviceid=1" })
                {
                    Assert.Contains(screen, links);
                    Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/" + screen)).StatusCode);
                }
            }
            finally
            {
                using var dc = new AlraNixDataContext();
                dc.Extensions.Remove(dc.Extensions.Find(ext.Id)!);
                dc.SaveChanges();
            }
        }

        [Fact]
        public async Task ServiceCategoriesAreAddedSetDefaultAndArchived()
        {
            var c = await web.SignedIn();
            var n = U();
            var ids = new List<int>();
            foreach (var name in new[] { "Def" + n, "Arc" + n })
                ids.Add(IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", name))));
            var list = "/ServiceCategory/List?serviceid=1&tb_search=" + n;
            foreach (var id in ids)
            {
                var adding = await c.GetStringAsync(list);
                Assert.Contains("\"success\":true", await (await c.PostAsync("/ServiceCategory/AddCategories", FormOf(adding[adding.LastIndexOf("<form")..], "ids", id.ToString()))).Content.ReadAsStringAsync());
            }
            var page = await c.GetStringAsync(list);
            Assert.Contains("function setCategoryDefault(a, id)", page);
            var isDefault = Regex.Match(page, $"setCategoryDefault\\(this, {ids[0]}\\); return false;\" data-value=\"(\\w+)\"").Groups[1].Value;
            Assert.Contains("\"success\":true", await (await c.PostAsync("/ServiceCategory/SetCategoryDefault", Form("serviceid", "1", "categoryid", ids[0].ToString(), "isdefault", isDefault))).Content.ReadAsStringAsync());
            Assert.Contains($"type=\"checkbox\" name=\"id\" value=\"{ids[1]}\"", page);
            var archive = WebUtility.HtmlDecode(Regex.Match(page, "formaction=\"([^\"]+issetarchive=true[^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value);
            Assert.Contains("\"success\":true", await (await c.PostAsync(archive, FormOf(page, "ids", ids[1].ToString()))).Content.ReadAsStringAsync());
            page = await c.GetStringAsync(list);
            Assert.Contains("Def" + n, page);
            Assert.Contains("Arc" + n, page);
            using var dc = new AlraNixDataContext();
            Assert.True(dc.ServiceCategories.Single(x => x.ServiceId == 1 && x.CategoryId == ids[0]).IsDefault);
            Assert.True(dc.ServiceCategories.Single(x => x.ServiceId == 1 && x.CategoryId == ids[1]).IsArchive);
        }

        [Fact]
        public async Task TaskTypeIsCreatedWithItsIconAndABooleanSetting()
        {
            var c = await web.SignedIn();
            var n = U();
            var form = new MultipartFormDataContent();
            foreach (var f in PageForms.FieldsOf(await c.GetStringAsync("/TaskType/Create"), "Name", "Type" + n))
                form.Add(new StringContent(f.Value), f.Key);
            form.Add(new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC")), "file16", $"t{n}.png");
            var view = (await c.PostAsync("/TaskType/Save/0", form)).Headers.Location!.ToString();
            var page = await c.GetStringAsync(view);
            Assert.Contains($"img/tasktypes/t{n}.png", page);
            var setting = page[page.IndexOf("value=\"OneExecutorOnTicket\"")..];
            var posted = await c.PostAsync("/TaskType/ChangeSettingValue", FormOf(page[page.LastIndexOf("<form", page.Length - setting.Length)..], "settingValue", "True"));
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            page = await c.GetStringAsync(view);
            setting = page[page.IndexOf("value=\"OneExecutorOnTicket\"")..];
            Assert.Contains("<option value=\"True\" selected", setting[..setting.IndexOf("</form>")]);
            var passenger = "P" + U();
            var task = await DriversTask(c, passenger);
            using (var dc = new AlraNixDataContext())
            {
                var type = dc.TaskTypes.Single(t => t.Image16 == $"t{n}.png").Id;
                Assert.True(new AlraNix.Domain.ViewModels.TaskTypeCommonSettigs(dc, type).OneExecutorOnTicket);
                dc.Tasks.Find(task)!.TypeId = type;
                dc.SaveChanges();
            }
            Assert.Contains(passenger, await c.GetStringAsync("/TaskReport.ivp/list?reset=true&generateReport=1&tb_search=" + passenger));
        }

        [Fact]
        public async Task SmtpServerIsOpenedFromItsListRowAndEdited()
        {
            var c = await web.SignedIn();
            var name = "Smtp" + U();
            await c.PostAsync("/Smtp/Save", FormOf(await c.GetStringAsync("/Smtp/Create"), "Name", name, "SmtpTypeId", "2", "Server", "127.0.0.1", "Port", "2525", "EmailFrom", "desk@example.com"));
            var list = await c.GetStringAsync("/Smtp/List?tb_search=" + name);
            var id = Regex.Match(list, "addSmtp\\((\\d+)\\)").Groups[1].Value;
            Assert.Contains("function addSmtp(id)", list);
            var page = await c.GetStringAsync("/Smtp/View/" + id);
            Assert.Contains("\"success\":true", await (await c.PostAsync("/Smtp/Save", FormOf(page, "Port", "2526"))).Content.ReadAsStringAsync());
            using var dc = new AlraNixDataContext();
            Assert.Equal(2526, dc.Smtps.Find(int.Parse(id))!.Port);
        }

        [Fact]
        public async Task BotListsShowTheirRowsAndOpenThem()
        {
            var c = await web.SignedIn();
            var n = U();
            var rule = new BotRule { Weight = 7, ServiceId = 1, StatusId = 1 };
            using (var dc = new AlraNixDataContext())
            {
                dc.BotAccounts.Add(new BotAccount { Name = "Tg" + n, BotType = AlraNix.Domain.Enums.BotTypeEnum.Telegram, Token = "t" + n });
                dc.BotAccounts.Add(new BotAccount { Name = "Wa" + n, BotType = AlraNix.Domain.Enums.BotTypeEnum.Whatsapp, Token = "w" + n });
                dc.BotRules.Add(rule);
                dc.SaveChanges();
            }
            foreach (var (screen, kind, search, shows) in new[] { ("TelegramAccount", "addTelegramAccount", "Tg" + n, "Tg" + n), ("WhatsappAccount", "addWhatsappAccount", "Wa" + n, "Wa" + n), ("BotRule", "addBotRule", "", "value=\"7\"") })
            {
                var list = await c.GetStringAsync($"/{screen}/List?tb_pagesize=1000");
                var id = screen == "BotRule" ? rule.Id.ToString() : Regex.Match(list, $"return {kind}\\((\\d+)\\)\"><span id=\"\\d+\">&nbsp;{search}").Groups[1].Value;
                Assert.Contains($"return {kind}({id})", list);
                Assert.Contains(shows, await c.GetStringAsync($"/{screen}/View?id={id}"));
            }
        }

        /// <summary>A copy of the standard task type made through its copy form; returns its id.</summary>
        private static async Task<int> CopiedType(HttpClient c, string name) =>
            IdFrom(await c.PostAsync("/TaskType/Copy", Form(BrowserFields(await c.GetStringAsync("/TaskType/ShowCopyDialog?typeId=1"), "/TaskType/Copy").Where(f => f.Item1 != "Name").Append(("Name", name)).ToArray())));

        [Fact]
        public async Task TypeGivenTheDriversControllerOnItsFormOpensTheDriversFormAtOnce()
        {
            var c = await web.SignedIn();
            var type = await CopiedType(c, "Ctl" + U());
            async Task<HttpResponseMessage> SaveWith(string controller) =>
                await c.PostAsync($"/TaskType/Save/{type}", Form(BrowserFields(await c.GetStringAsync($"/TaskType/View/{type}"), $"/TaskType/Save/{type}").Where(f => f.Item1 != "ControllerName").Append(("ControllerName", controller)).ToArray()));
            Assert.Equal(HttpStatusCode.Redirect, (await SaveWith("Drivers")).StatusCode);
            Assert.StartsWith("/Drivers/Create", (await c.GetAsync($"/Task/Create?serviceId=1&typeId={type}")).Headers.Location!.ToString());
            Assert.Equal(HttpStatusCode.Redirect, (await SaveWith("")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/Task/Create?serviceId=1&typeId={type}")).StatusCode);
        }

        [Fact]
        public async Task TaskTypeSettingsShowTheirStoredValues()
        {
            var c = await web.SignedIn();
            var type = await CopiedType(c, "Set" + U());
            var page = await c.GetStringAsync($"/TaskType/View/{type}");
            Assert.All(Regex.Matches(page, "<select name=\"settingValue\">.*?</select>", RegexOptions.Singleline), m => Assert.Contains("selected", m.Value));
            var form = page[page.LastIndexOf("<form", page.IndexOf("value=\"OneExecutorOnTicket\""))..];
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/TaskType/ChangeSettingValue", Form(BrowserFields(form).ToArray()))).StatusCode);
            using var dc = new AlraNixDataContext();
            Assert.False(new AlraNix.Domain.ViewModels.TaskTypeCommonSettigs(dc, type).OneExecutorOnTicket);
        }

        [Fact]
        public async Task DesignerBackLinkListsThatTypesFields()
        {
            var c = await web.SignedIn();
            var n = U();
            var type = await CopiedType(c, "Fld" + n);
            var types = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/status.ivp/list"), "href=\"([^\"]+)\">Task type fields<").Groups[1].Value);
            var list = await c.GetStringAsync(Regex.Match(types, $"href=\"(/?tasktypedesignerfield.ivp/list\\?typeid={type})\"").Groups[1].Value);
            var create = await c.GetStringAsync(Regex.Match(list, "href=\"([^\"]+/create[^\"]*)\"").Groups[1].Value);
            var saved = await (await c.PostAsync("/tasktypedesignerfield.ivp/save", Form(BrowserFields(create).Where(f => f.Item1 != "Name").Append(("Name", "Field" + n)).ToArray()))).Content.ReadAsStringAsync();
            var back = await c.GetAsync(Regex.Match(saved, "href=\"([^\"]+)\">Back to list<").Groups[1].Value);
            Assert.Equal(HttpStatusCode.OK, back.StatusCode);
            Assert.Contains("Field" + n, await back.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OneOfTwoSmtpServersAndExecutorGroupsIsDeletedFromTheirLists()
        {
            var c = await web.SignedIn();
            var n = U();
            foreach (var name in new[] { "A" + n, "B" + n })
            {
                await c.PostAsync("/Smtp/Save", FormOf(await c.GetStringAsync("/Smtp/Create"), "Name", name, "SmtpTypeId", "2", "Server", "127.0.0.1", "Port", "2525", "EmailFrom", "desk@example.com"));
                await c.PostAsync("/ExecutorGroup/Save", Form(BrowserFields(await c.GetStringAsync("/ExecutorGroup/Create"), "/ExecutorGroup/Save").Where(f => f.Item1 != "Name").Append(("Name", name)).Append(("eids", "1")).Append(("groupleader", "1")).ToArray()));
            }
            foreach (var screen in new[] { "Smtp", "ExecutorGroup" })
            {
                var list = await c.GetStringAsync($"/{screen}/List?tb_pagesize=1000");
                var id = Regex.Match(list, $"name=\"id\" value=\"(\\d+)\"[^\n]*?&nbsp;A{n}<").Groups[1].Value;
                var delete = Regex.Match(list, "formaction=\"([^\"]+)\" data-ids=\"(\\w+)\"");
                var r = await c.PostAsync(delete.Groups[1].Value, Form(("__RequestVerificationToken", Val(list, "__RequestVerificationToken")), (delete.Groups[2].Value, id)));
                Assert.Contains("\"IsOk\":true", await r.Content.ReadAsStringAsync());
                list = await c.GetStringAsync($"/{screen}/List?tb_pagesize=1000");
                Assert.DoesNotContain($"&nbsp;A{n}<", list);
                Assert.Contains($"&nbsp;B{n}<", list);
            }
        }

        [Fact]
        public async Task ImagesOfTheCategoryTreeAndTheServiceMembersAreServed()
        {
            var c = await web.SignedIn();
            var n = U();
            var root = IdFrom(await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Root" + n)));
            await c.PostAsync("/Category/Save", FormOf(await c.GetStringAsync("/Category/Create"), "Name", "Child" + n, "ParentId", root.ToString()));
            var service = new Uri(c.BaseAddress!, "/service.ivp/view/1");
            var html = await c.GetStringAsync(service);
            var members = new Uri(new Uri(service, Attr(Regex.Match(html, "<base[^>]*>").Value, "href")), Regex.Match(html, "href=\"(serviceuser.ivp/list[^\"]*)\"").Groups[1].Value);
            foreach (var page in new[] { new Uri(c.BaseAddress!, "/Category/Tree?tb_search=Child" + n), members })
            {
                html = await c.GetStringAsync(page);
                var images = Regex.Matches(html, "<img[^>]*>").Select(m => new Uri(new Uri(page, Attr(Regex.Match(html, "<base[^>]*>").Value, "href")), Attr(m.Value, "src"))).ToList();
                Assert.NotEmpty(images);
                foreach (var image in images)
                    Assert.Equal(HttpStatusCode.OK, (await c.GetAsync(image)).StatusCode);
            }
        }

        [Fact]
        public async Task ClientFollowingAnMvcMenuLinkItMayNotOpenGetsTheAccessDeniedPageWhoseMainPageLinkOpens()
        {
            var login = "cl" + U();
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var c = await web.SignedIn(login, "p1");
            var refused = new List<string>();
            foreach (var link in Links(Regex.Match(await c.GetStringAsync("/Task/Index"), "<nav>.*?</nav>", RegexOptions.Singleline).Value).Where(l => !l.Contains("Logout")))
            {
                var r = await c.GetAsync("/" + link);
                if (r.StatusCode != HttpStatusCode.Forbidden) continue;
                refused.Add(link);
                var main = Regex.Match(await r.Content.ReadAsStringAsync(), "href=\"([^\"]+)\">Main page<").Groups[1].Value;
                Assert.Contains("<title>Tasks</title>", await c.GetStringAsync(main));
            }
            Assert.Contains("Category", refused);
            Assert.Contains("Smtp/List", refused);
        }
    }
}
