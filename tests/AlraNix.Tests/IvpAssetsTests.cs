using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The .ivp screens of assets, knowledge base, mail import, task type fields, reports and the AD sync wizard.</summary>
    [Collection("web")]
    public class IvpAssetsTests
    {
        private readonly WebFixture web;
        private static readonly string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

        public IvpAssetsTests(WebFixture web) => this.web = web;

        private static async Task<JsonElement> Save(HttpClient c, string url, params (string, string)[] form)
        {
            var r = await c.PostAsync(url, new FormUrlEncodedContent(form.Append(("json", "1")).Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2))));
            var body = await r.Content.ReadAsStringAsync();
            Assert.True(r.StatusCode == HttpStatusCode.OK && body.StartsWith("{"), url + ": " + body);
            var json = JsonDocument.Parse(body).RootElement;
            Assert.False(json.TryGetProperty("IsOK", out var ok) && !ok.GetBoolean(), url + ": " + body);
            return json;
        }

        private static async Task<JsonElement> SaveWithIcon(HttpClient c, string url, params (string, string)[] form)
        {
            var content = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String(Png)), "file16", "t10.png" }, { new StringContent("1"), "json" } };
            foreach (var (k, v) in form) content.Add(new StringContent(v), k);
            var body = await (await c.PostAsync(url, content)).Content.ReadAsStringAsync();
            Assert.StartsWith("{\"Id\":", body);
            return JsonDocument.Parse(body).RootElement;
        }

        private static async Task<string> Page(HttpClient c, string url)
        {
            var r = await c.GetAsync(url);
            Assert.True(r.StatusCode == HttpStatusCode.OK, url + ": " + (int)r.StatusCode);
            return await r.Content.ReadAsStringAsync();
        }

        /// <summary>Posts the page's first form as the browser does (PageForms.BrowserFields, with an icon in its file16 input),
        /// with the given fields over them.</summary>
        private static async Task<HttpResponseMessage> Submit(HttpClient c, string html, params (string, string)[] over)
        {
            var content = new MultipartFormDataContent();
            if (html.Contains("name=\"file16\""))
                content.Add(new ByteArrayContent(Convert.FromBase64String(Png)), "file16", "t10.png");
            foreach (var (k, v) in PageForms.BrowserFields(html).Where(f => over.All(o => o.Item1 != f.Item1)).Concat(over)) content.Add(new StringContent(v), k);
            return await c.PostAsync("/" + PageForms.Attr(html.Substring(html.IndexOf("<form")), "action"), content);
        }

        /// <summary>The address of the page's link with the given text.</summary>
        private static string Link(string html, string text) => System.Text.RegularExpressions.Regex.Match(html, "href=\"([^\"]+)\">" + text + "<").Groups[1].Value.Replace("&amp;", "&");

        private static Process Start(string file, string args, params (string, string)[] env)
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var (k, v) in env) psi.Environment[k] = v;
            return Process.Start(psi);
        }

        private static string Root => System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../"));

        [Fact]
        public async Task AssetTypeWithFieldAssetLinksAndHistory()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = (await SaveWithIcon(c, "/AssetType.ivp/Save", ("Name", "Printer " + tag))).GetProperty("Id").GetInt32();
            var field = (await Save(c, "/AssetTypeDesignerField.ivp/Save?typeid=" + type, ("TypeId", type + ""), ("Name", "Serial"), ("FieldTypeId", "1"), ("SortOrder", "1|0"), ("ShowInList", "true"))).GetProperty("Id").GetInt32();
            Assert.Contains("Serial", await Page(c, "/Asset.ivp/Create?typeid=" + type));
            var linkType = (await SaveWithIcon(c, "/AssetLinkType.ivp/Save", ("TypeId", "1"), ("Name", "Cable " + tag))).GetProperty("Id").GetInt32();
            int NewAsset(JsonElement j) => j.GetProperty("Id").GetInt32();
            var a = NewAsset(await Save(c, "/Asset.ivp/Save", ("TypeId", type + ""), ("field" + field, "A-" + tag), ("OwnerId", "1")));
            var b = NewAsset(await Save(c, "/Asset.ivp/Save", ("TypeId", type + ""), ("field" + field, "B-" + tag), ("OwnerId", "1")));
            Assert.Contains("A-" + tag, await Page(c, "/Asset.ivp/View/" + a));
            var toAsset = await Save(c, "/AssetLink.ivp/Save", ("FirstAssetId", a + ""), ("LinkTypeId", linkType + ""), ("secondobject", b + "|1"));
            var toUser = await Save(c, "/AssetLink.ivp/Save", ("FirstAssetId", a + ""), ("LinkTypeId", linkType + ""), ("secondobject", "1|2"));
            Assert.Equal(b, toAsset.GetProperty("SecondAssetId").GetInt32());
            Assert.Equal(1, toUser.GetProperty("SecondUserId").GetInt32());
            await Save(c, "/Asset.ivp/Save", ("id", a + ""), ("TypeId", type + ""), ("field" + field, "C-" + tag), ("OwnerId", "1"));
            var history = await Page(c, "/AssetHistory.ivp/List/" + a);
            Assert.Contains("A-" + tag, history);
            Assert.Contains("C-" + tag, history);
            Assert.DoesNotContain(">B-" + tag, history);
            Assert.Contains("C-" + tag, await Page(c, "/Asset.ivp/Node"));
            var book = new NPOI.HSSF.UserModel.HSSFWorkbook(await c.GetStreamAsync("/AssetImport.ivp/GenerateTemplate/" + type));
            var head = book.GetSheetAt(0).GetRow(0).Cells.Select(x => x.StringCellValue).ToList();
            var row = book.GetSheetAt(0).CreateRow(1);
            foreach (var (h, v) in new[] { ("InventoryNumber", "INV-" + tag), ("Owner", "Administrator"), ("Serial", "I-" + tag) })
                row.CreateCell(head.IndexOf(h)).SetCellValue(v);
            var xls = new System.IO.MemoryStream();
            book.Write(xls);
            var upload = new MultipartFormDataContent { { new ByteArrayContent(xls.ToArray()), "file", "assets.xls" }, { new StringContent(type + ""), "typeid" } };
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/AssetImport.ivp/Import", upload)).StatusCode);
            using var dc = new AlraNixDataContext();
            Assert.Contains("I-" + tag, dc.Assets.Single(x => x.InventoryNumber == "INV-" + tag && x.TypeId == type).DataMapped);
        }

        [Fact]
        public async Task AssetLinkListSearchFindsTheLinkedAssetByItsName()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = (await SaveWithIcon(c, "/AssetType.ivp/Save", ("Name", "Printer " + tag))).GetProperty("Id").GetInt32();
            var field = (await Save(c, "/AssetTypeDesignerField.ivp/Save?typeid=" + type, ("TypeId", type + ""), ("Name", "Serial"), ("FieldTypeId", "1"), ("SortOrder", "1|0"), ("ShowInList", "true"))).GetProperty("Id").GetInt32();
            var linkType = (await SaveWithIcon(c, "/AssetLinkType.ivp/Save", ("TypeId", "1"), ("Name", "Cable " + tag))).GetProperty("Id").GetInt32();
            var a = (await Save(c, "/Asset.ivp/Save", ("TypeId", type + ""), ("field" + field, "A-" + tag), ("OwnerId", "1"))).GetProperty("Id").GetInt32();
            var b = (await Save(c, "/Asset.ivp/Save", ("TypeId", type + ""), ("field" + field, "B-" + tag), ("OwnerId", "1"))).GetProperty("Id").GetInt32();
            var link = (await Save(c, "/AssetLink.ivp/Save", ("FirstAssetId", a + ""), ("LinkTypeId", linkType + ""), ("secondobject", b + "|1"))).GetProperty("Id").GetInt32();
            // The list's search box, with the second asset's name as it is written (a capital B).
            Assert.Contains("assetlink.ivp/view/" + link + "\"", await Page(c, "/assetlink.ivp/list?tb_search=B-" + tag));
        }

        [Fact]
        public async Task AssetTypeFieldAndAssetAreMadeFromThePagesAndOpened()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = await Page(c, (await Submit(c, await Page(c, "/" + Link(await Page(c, "/assettype.ivp/list"), "Create")), ("Name", "Printer " + tag))).Headers.Location.PathAndQuery);
            var fields = await Page(c, "/" + Link(type, "Edit fields"));
            await Submit(c, await Page(c, "/" + Link(fields, "Create field")), ("Name", "Serial"), ("ShowInList", "true"));
            var create = await Page(c, "/" + Link(await Page(c, "/" + Link(await Page(c, "/assettable.ivp/list"), "Create")), "Printer " + tag));
            var field = System.Text.RegularExpressions.Regex.Match(create, "name=\"(field\\d+)\"").Groups[1].Value;
            var saved = await (await Submit(c, create, (field, "A-" + tag), ("OwnerId", "1"))).Content.ReadAsStringAsync();
            var asset = await Page(c, "/asset.ivp/view/" + PageForms.Val(saved, "id"));
            Assert.Contains("A-" + tag, asset);
            await Submit(c, asset, (field, "B-" + tag));
            var history = await Page(c, "/" + Link(asset, "History"));
            Assert.Contains("A-" + tag, history);
            Assert.Contains("B-" + tag, history);
        }

        [Fact]
        public async Task AssetHistorySortHeaderAndColumnsKeepTheAsset()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = new AssetType { Name = "History " + tag };
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.SaveChanges(); }
            var saved = await (await Submit(c, await Page(c, "/asset.ivp/create?typeid=" + type.Id), ("InventoryNumber", "INV-" + tag), ("OwnerId", "1"))).Content.ReadAsStringAsync();
            var history = await Page(c, "/assethistory.ivp/list/" + PageForms.Val(saved, "id"));
            Assert.Contains("INV-" + tag, await Page(c, "/" + Link(history, "Changed")));
            var columns = await Page(c, "/" + Link(history, "Columns"));
            var apply = PageForms.Attr(columns.Substring(columns.IndexOf("<form")), "action") + "?" + string.Join("&", PageForms.BrowserFields(columns).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2)));
            Assert.Contains("INV-" + tag, await Page(c, "/" + apply));
        }

        [Fact]
        public async Task AssetSavedOnItsFormIsFoundByItsTypeFieldFilters()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = new AssetType { Name = "Filtered " + tag };
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.SaveChanges(); }
            int Field(JsonElement j) => j.GetProperty("Id").GetInt32();
            var memory = Field(await Save(c, "/AssetTypeDesignerField.ivp/Save?typeid=" + type.Id, ("TypeId", type.Id + ""), ("Name", "Memory"), ("FieldTypeId", "2"), ("SortOrder", "1|0"), ("ShowInList", "true")));
            var model = Field(await Save(c, "/AssetTypeDesignerField.ivp/Save?typeid=" + type.Id, ("TypeId", type.Id + ""), ("Name", "Model"), ("FieldTypeId", "1"), ("SortOrder", "2|0"), ("ShowInList", "true")));
            var saved = await (await Submit(c, await Page(c, "/asset.ivp/create?typeid=" + type.Id), ("field" + memory, "1777"), ("field" + model, "HP-" + tag), ("OwnerId", "1"))).Content.ReadAsStringAsync();
            var asset = PageForms.Val(saved, "id");
            var filter = await Page(c, "/" + Link(await Page(c, "/assettable.ivp/list"), "Filter"));
            async Task<bool> Found(params (string, string)[] over) => (await Page(c, "/assettable.ivp/list?" + string.Join("&", PageForms.BrowserFields(filter).Where(f => over.All(o => o.Item1 != f.Item1)).Concat(over)
                .Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))))).Contains($"assettable.ivp/view/{asset}\"");
            var (greater, contains) = (new[] { ($"fttData_{type.Id}_{memory}", "2"), ($"flt1Data_{type.Id}_{memory}", "1000") }, new[] { ($"fttData_{type.Id}_{model}", "1"), ($"fltData_{type.Id}_{model}", "hp-" + tag) });
            try
            {
                Assert.True(await Found(greater));
                Assert.True(await Found(contains));
                await Submit(c, await Page(c, "/asset.ivp/view/" + asset), ("field" + memory, "500"));
                Assert.False(await Found(greater));
            }
            finally
            {
                // The list keeps its filter for the user: the other tests see the whole list.
                await Page(c, "/assettable.ivp/list?reset=true");
            }
        }

        [Fact]
        public async Task KnowledgeBaseDocumentWithTagIsFoundAgain()
        {
            var c = await web.SignedIn();
            var (tag, name) = ("tag" + Guid.NewGuid().ToString("N")[..8], "Toner " + Guid.NewGuid().ToString("N")[..8]);
            await Save(c, "/KBFolderPermission.ivp/Save", ("FolderId", "1"), ("PermissionId", "4"), ("UserId", "1"));
            var doc = await Save(c, "/KBDocument.ivp/Save", ("ParentId", "1"), ("Name", name), ("Description", "<p>Replace the cartridge</p>"), ("tid[]", tag));
            var id = doc.GetProperty("Id").GetInt32();
            Assert.Contains(name, await Page(c, "/KBDocument.ivp/Search?searchstring=" + Uri.EscapeDataString(name)));
            Assert.Contains("kbdocument.ivp/view/" + id + "\"", await Page(c, "/KBDocument.ivp/Search?searchstring=" + tag.ToUpper()));
            using var dc = new AlraNixDataContext();
            var tagId = dc.KBTags.Single(t => t.Value == tag).Id;
            Assert.Contains(name, await Page(c, "/KBDocument.ivp/Search?tid=" + tagId));
            Assert.Contains(name, await Page(c, "/KBDocument.ivp/List/1"));
            await Save(c, "/KBDocument.ivp/Save", ("ParentId", "1"), ("Name", "Drum " + name), ("Description", "<p>x</p>"), ("tid[]", tag));
            Assert.Equal(1, dc.KBTags.Count(t => t.Value == tag));
            Assert.Contains(tag, await Page(c, "/KBTag.ivp/List?tb_search=" + tag));
        }

        [Fact]
        public async Task MailImportAccountRuleAndSchedule()
        {
            var c = await web.SignedIn();
            using var dc = new AlraNixDataContext();
            var account = new ImportMailAccount { Name = "box " + Guid.NewGuid().ToString("N")[..8], TypeId = 1, Server = "127.0.0.1", Account = "a@alranix.test", CreateTask = true };
            dc.ImportMailAccounts.Add(account);
            dc.SaveChanges();
            var name = "Mail hours " + account.Name;
            var schedule = (await Save(c, "/Schedule.ivp/Save", ("Name", name))).GetProperty("Id").GetInt32();
            Assert.Equal(name + "|" + schedule, (await Page(c, "/ImportMailAccountRuleSchedule.ivp/Search?q=" + Uri.EscapeDataString(name.ToUpper()))).Trim());
            var rule = await Save(c, "/ImportMailAccountRule.ivp/Save", ("importmailaccountid", account.Id + ""), ("ServicePath", "1"), ("ContextId", "1"), ("Weight", "7"), ("ScheduleId", schedule + ""));
            Assert.Equal(account.Id, rule.GetProperty("ImportMailAccountId").GetInt32());
            Assert.Equal(schedule, rule.GetProperty("ScheduleId").GetInt32());
            Assert.Equal(1, dc.IMAccountRules.Count(r => r.ImportMailAccountId == account.Id && r.ServiceId == 1 && r.Weight == 7));
        }

        [Fact]
        public async Task TaskTypeFieldIsShownOnTheTaskCard()
        {
            var c = await web.SignedIn();
            var name = "Inventory " + Guid.NewGuid().ToString("N")[..8];
            var designer = await Page(c, "/tasktypedesignerfield.ivp/create?typeid=1");
            await PageForms.PostForm(c, designer, "tasktypedesignerfield.ivp/save", ("Name", name), ("FieldTypeId", "1"), ("SortOrder", "90|0"));
            Assert.Contains(name, await Page(c, "/Task/Create?serviceId=1&typeId=1"));
            Assert.Equal("/TaskType/", (await c.GetAsync("/TaskType.ivp/List")).Headers.Location?.OriginalString);
        }

        [Theory]
        [InlineData("StatusChangeReport"), InlineData("StatusTimeSpentReport"), InlineData("TaskExpensesReport"), InlineData("TaskReport"),
         InlineData("QuestionnaireGeneralReport"), InlineData("QuestionnaireTaskReport")]
        public async Task ReportOpensAndExportsToExcel(string report)
        {
            var c = await web.SignedIn();
            Assert.Contains("<table", await Page(c, "/" + report + ".ivp/List"));
            var excel = await c.GetAsync("/" + report + ".ivp/Excel");
            Assert.Equal(HttpStatusCode.OK, excel.StatusCode);
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, (await excel.Content.ReadAsByteArrayAsync())[..4]);
        }

        [Fact]
        public async Task ZabbixProfileReadsTemplatesFromTheServer()
        {
            using var zabbix = Start("python3", Root + "stubs/hosts/zabbix_stub.py", ("ZABBIX_STUB_PORT", "18091"));
            try
            {
                var c = await web.SignedIn();
                await Task.Delay(1000);
                var id = (await Save(c, "/AssetZabbixProfile.ivp/Save", ("Name", "Zabbix"), ("Server", "127.0.0.1:18091"), ("Login", "Admin"), ("Password", "zabbix"), ("templatesids", "10001"))).GetProperty("Id").GetInt32();
                var page = await Page(c, "/AssetZabbixProfile.ivp/View/" + id);
                Assert.Contains("value=\"10001\" checked=\"checked\"", page);
                Assert.Contains("Template OS Linux", page);
            }
            finally { zabbix.Kill(); }
        }

        [Fact]
        public async Task AdSyncWizardReadsTheDirectoryAndOffersFreePlanRoles()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alranix-ldap-ivp10");
            var env = new[] { ("LDAPHOST_DIR", dir), ("LDAP_PORT", "3891") };
            using (var s = Start("sh", Root + "stubs/hosts/ldaphost.sh start", env)) s.WaitForExit();
            try
            {
                var c = await web.SignedIn();
                var r = await c.PostAsync("/ActiveDirectorySync.ivp/Save", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["Name"] = "Test directory", ["Enabled"] = "true", ["Step"] = "2", ["UseOU"] = "true",
                    ["LDAPPath"] = "127.0.0.1:3891/dc=alranix,dc=test", ["SyncUserName"] = "cn=admin,dc=alranix,dc=test", ["SyncPassword"] = "admin",
                    ["UserLogin"] = "{sAMAccountName}", ["UserName"] = "{displayName}", ["UserEmail"] = "{mail}"
                }));
                var step2 = await r.Content.ReadAsStringAsync();
                Assert.Contains("IT, Sales)", step2);
                using var dc = new AlraNixDataContext();
                var profile = dc.ADSyncProfiles.OrderByDescending(p => p.Id).First(p => p.LDAPPath.StartsWith("127.0.0.1:3891"));
                var links = System.Text.RegularExpressions.Regex.Matches(step2, "loadadusers/([0-9a-f-]{36})").Select(m => m.Groups[1].Value).ToList();
                var users = string.Join("", await Task.WhenAll(links.Select(g => Page(c, $"/ActiveDirectorySync.ivp/LoadADUsers/{g}?profileid={profile.Id}"))));
                Assert.Contains("ivanov@alranix.test", users);
                profile.Step = 4;
                dc.SaveChanges();
                var step4 = await Page(c, "/ActiveDirectorySync.ivp/View/" + profile.Id);
                var offered = System.Text.RegularExpressions.Regex.Matches(step4.Substring(step4.IndexOf("name=\"UserRoleId\"")).Split("</select>")[0], "<option value=\"(\\d+)\"").Select(m => int.Parse(m.Groups[1].Value)).ToList();
                Assert.NotEmpty(offered);
                Assert.All(offered, id => Assert.Equal(2, dc.Roles.Single(x => x.Id == id).TypeId));
                profile.Enabled = false;
                dc.SaveChanges();
            }
            finally { using var s = Start("sh", Root + "stubs/hosts/ldaphost.sh stop", env); s.WaitForExit(); }
        }

        // A client role with the given permission aliases, made on the role form by the administrator.
        private async Task<int> ClientRole(string name, params string[] aliases)
        {
            var admin = await web.SignedIn();
            var form = await Page(admin, "/role.ivp/create");
            string Pid(string alias) => System.Text.RegularExpressions.Regex.Match(form, "value=\"(\\d+)\" />\\s*" + alias + "\\s*<").Groups[1].Value;
            var fields = PageForms.BrowserFields(form).Where(f => f.Item1 != "Name" && f.Item1 != "TypeId").Concat(new[] { ("Name", name), ("TypeId", "2") }).Concat(aliases.Select(a => ("pid", Pid(a))));
            var saved = await admin.PostAsync("/role.ivp/save", PageForms.Form(fields.ToArray()));
            return int.Parse(saved.Headers.Location!.ToString().Split('/').Last());
        }

        [Fact]
        public async Task ClientSeesTheAssetsOfItsOwnCompanyTreeOnly()
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            var role = await ClientRole("R" + u, "viewassets", "browseowncompanyassets");
            Asset own, other;
            using (var dc = new AlraNixDataContext())
            {
                var root = new Company { Name = "R" + u, TypeId = 1 };
                dc.Add(root);
                dc.SaveChanges();
                User Usr(Company co, string login) => new() { Name = login, Login = login, Password = AlraNix.Common.Helpers.RequestHelper.MD5Encode("p1"), RoleId = role, Company = co };
                Asset As(string name, Company co) => new() { Name = name, Breadcrumbs = name, InventoryNumber = name, AssetType = new AssetType { Name = "T" + u }, Owner = Usr(co, name), Created = DateTime.Now };
                (own, other) = (As("own" + u, root), As("other" + u, new Company { Name = "O" + u, TypeId = 1 }));
                dc.AddRange(Usr(new Company { Name = "D" + u, TypeId = 1, ParentId = root.Id }, "me" + u), own, other);
                dc.SaveChanges();
            }
            var list = await Page(await web.SignedIn("me" + u, "p1"), "/assettable.ivp/list");
            Assert.Contains($"assettable.ivp/view/{own.Id}\"", list);
            Assert.DoesNotContain($"assettable.ivp/view/{other.Id}\"", list);
        }

        [Fact]
        public async Task AssetLinkFormShowsOnlyALinkOfAnAssetTheUserSees()
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            var role = await ClientRole("R" + u, "editassets", "viewassets", "browseowncompanyassets");
            AssetLink own, other;
            using (var dc = new AlraNixDataContext())
            {
                var root = new Company { Name = "R" + u, TypeId = 1 };
                User Usr(Company co, string login) => new() { Name = login, Login = login, Password = AlraNix.Common.Helpers.RequestHelper.MD5Encode("p1"), RoleId = role, Company = co };
                AssetLink Lnk(string name, Company co) => new() { FirstAsset = new Asset { Name = name, Breadcrumbs = name, AssetType = new AssetType { Name = "T" + u }, Owner = Usr(co, name), Created = DateTime.Now }, AssetLinkType = new AssetLinkType { TypeId = 3, Name = "K" + name }, SecondDepartmentId = 1, Description = "D" + name, Created = DateTime.Now };
                (own, other) = (Lnk("own" + u, root), Lnk("other" + u, new Company { Name = "O" + u, TypeId = 1 }));
                dc.AddRange(Usr(root, "me" + u), own, other);
                dc.SaveChanges();
            }
            var me = await web.SignedIn("me" + u, "p1");
            Assert.Contains("Down" + u + " new", await Page(me, "/assetlink.ivp/create?oldlinkid=" + own.Id));
            foreach (var url in new[] { "/assetlink.ivp/create?oldlinkid=", "/assetlink.ivp/view/", $"/assetlink.ivp/createfromform?from=asset&linkassetid={own.FirstAssetId}&linkid=" })
                Assert.DoesNotContain("Dother" + u, await (await me.GetAsync(url + other.Id)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AssetAndCompanyPagesListTheirLinksToOpenSortAndDelete()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var asset = new Asset { Name = "L" + tag, Breadcrumbs = "L" + tag, InventoryNumber = "L" + tag, AssetType = new AssetType { Name = "T" + tag }, Created = DateTime.Now };
            var company = new Company { Name = "C" + tag, TypeId = 1 };
            using (var dc = new AlraNixDataContext()) { dc.AddRange(asset, company); dc.SaveChanges(); }
            var kind = (await SaveWithIcon(c, "/AssetLinkType.ivp/Save", ("TypeId", "3"), ("Name", "Kept by " + tag))).GetProperty("Id").GetInt32();
            var page = await Page(c, "/assettable.ivp/view/" + asset.Id);
            await Submit(c, await Page(c, "/" + Link(page, "Add link")), ("LinkTypeId", kind + ""), ("secondobject", company.Id + "|3"), ("Description", "D" + tag));
            // The asset's list of department links, served without a layout, carries the base its links resolve against.
            var list = await Page(c, "/" + Link(page, "Asset to department"));
            Assert.Contains("<base href=", list);
            var open = Link(list, "Open");
            Assert.Contains("D" + tag, await Page(c, "/" + open));
            Assert.Contains(open + "\"", await Page(c, "/" + Link(list, "Description")));
            Assert.Contains(open + "\"", await Page(c, "/" + Link(await Page(c, "/company.ivp/view/" + company.Id), "Asset links")));
            var delete = System.Text.RegularExpressions.Regex.Match(list, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value;
            var after = await (await c.PostAsync("/" + delete, PageForms.Form(PageForms.BrowserFields(list, delete).Append(("id", open.Split('/').Last())).ToArray()))).Content.ReadAsStringAsync();
            Assert.Contains("<base href=", after);
            Assert.DoesNotContain(open + "\"", after);
        }

        [Fact]
        public async Task AssetLinkListColumnsFilterAndResetEndOnTheAssetsList()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var kind = new AssetLinkType { TypeId = 3, Name = "Kept by " + tag };
            var type = new AssetType { Name = "T" + tag };
            var (own, other) = (new Asset { Name = "L" + tag, Breadcrumbs = "L" + tag, AssetType = type, Created = DateTime.Now }, new Asset { Name = "M" + tag, Breadcrumbs = "M" + tag, AssetType = type, Created = DateTime.Now });
            using (var dc = new AlraNixDataContext())
            {
                dc.AddRange(new AssetLink { FirstAsset = own, AssetLinkType = kind, SecondDepartmentId = 1, Description = "Own" + tag, Created = DateTime.Now },
                    new AssetLink { FirstAsset = other, AssetLinkType = kind, SecondDepartmentId = 1, Description = "Other" + tag, Created = DateTime.Now });
                dc.SaveChanges();
            }
            var list = await Page(c, "/" + Link(await Page(c, "/assettable.ivp/view/" + own.Id), "Asset to department"));
            var filter = await Page(c, "/" + Link(list, "Filter"));
            foreach (var form in new[] { await Page(c, "/" + Link(list, "Columns")), filter })
            {
                // A browser's GET form sends its fields in place of the action's own query.
                var action = System.Text.RegularExpressions.Regex.Match(form, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
                var applied = await Page(c, "/" + action.Replace("&amp;", "&").Split('?')[0] + "?" + string.Join("&", PageForms.BrowserFields(form, action).Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
                Assert.True(applied.Contains("Own" + tag) && !applied.Contains("Other" + tag), applied);
            }
            var reset = await Page(c, "/" + Link(filter, "Reset"));
            Assert.True(reset.Contains("Own" + tag) && !reset.Contains("Other" + tag), reset);
        }

        [Fact]
        public async Task OwnerChangedOnTheAssetFormIsMailedWithTheInventoryNumberInItsSubject()
        {
            var c = await web.SignedIn();
            var tag = Guid.NewGuid().ToString("N")[..8];
            var type = new AssetType { Name = "Owned " + tag };
            var owner = new User { Name = "O" + tag, Login = "o" + tag, Email = tag + "@example.com", RoleId = 3, CompanyId = 1, CurrentLanguage = "ru" };
            int setting;
            using (var dc = new AlraNixDataContext()) { dc.AddRange(type, owner); dc.SaveChanges(); setting = dc.Settings.Single(s => s.Key == "NotifyAssetOwnerChange").Id; }
            var off = await Page(c, "/settings.ivp/view/" + setting);
            try
            {
                await Submit(c, off, ("Value", "true"));
                var id = PageForms.Val(await (await Submit(c, await Page(c, "/asset.ivp/create?typeid=" + type.Id), ("OwnerId", "1"))).Content.ReadAsStringAsync(), "id");
                foreach (var (lang, to) in new[] { ("ru", owner.Id), ("en", 1) })
                {
                    await PageForms.Language(c, lang);
                    await Submit(c, await Page(c, "/asset.ivp/view/" + id), ("OwnerId", to + ""));
                }
                using var check = new AlraNixDataContext();
                // The Russian owner reads both mails in Russian, whichever language the editor works in.
                Assert.Equal(new[] { "Актив " + id, "Актив " + id }, check.Notifications.Where(n => n.Recipient == owner.Email).OrderBy(n => n.Id).Select(n => n.Subject));
            }
            finally
            {
                await PageForms.Language(c, "en");
                await Submit(c, off);
            }
        }
    }
}
