using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Task = System.Threading.Tasks.Task;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>Asset link filter, asset history columns, SMS gateway screen, asset visibility by company, coordination print;
    /// asset and link types, Zabbix profile, knowledge base, mail rules, task type fields, task report Excel, AD wizard, site check.</summary>
    [Collection("web")]
    public class IvpScreensTests
    {
        private readonly WebFixture web;
        private static string U() => Guid.NewGuid().ToString("N")[..8];

        public IvpScreensTests(WebFixture web) => this.web = web;

        /// <summary>A task of the administrator in service 1, made as the mail import makes one.</summary>
        private static async System.Threading.Tasks.Task<Domain.Models.Task> AdminTask(IServiceScope scope, AlraNixDataContext dc, string name)
        {
            var admin = dc.Users.First(x => x.Id == 1);
            var task = new Domain.Models.Task();
            await scope.ServiceProvider.GetRequiredService<Domain.Services.ITaskService>().UpdateTask(dc, task, TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
            {
                Name = name, CreatorId = 1, ServiceId = 1, TypeId = 1, StatusId = 1, PriorityId = 2, CategoryIds = [], ExecutorIds = [], ParticipantIds = []
            }, new AlraNixPrincipal(new AlraNixIdentity(admin, dc), admin.GetPermissions(dc)));
            return task;
        }

        /// <summary>Posts the page's first form as the browser does (PageForms.BrowserFields), with the given fields over them
        /// (a name given twice posts both) and the given files.</summary>
        internal static async System.Threading.Tasks.Task<HttpResponseMessage> Submit(HttpClient c, string html, (string name, string file, byte[] data)[] files, params (string, string)[] over)
        {
            var fields = PageForms.BrowserFields(html).Where(f => over.All(o => o.Item1 != f.Item1)).Concat(over);
            var content = new MultipartFormDataContent();
            foreach (var (k, v) in fields) content.Add(new StringContent(v), k);
            foreach (var (name, file, data) in files) content.Add(new ByteArrayContent(data), name, file);
            return await c.PostAsync("/" + PageForms.Attr(html.Substring(html.IndexOf("<form")), "action"), content);
        }

        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        internal static int ViewId(HttpResponseMessage r) => int.Parse(Regex.Match(r.Headers.Location?.ToString() ?? "", @"view/(\d+)").Groups[1].Value);

        /// <summary>A mail import account of the given address, with a rule of each tag made from the Create form of its Rules
        /// list (the account page's link); the account's id and the list's address.</summary>
        private async System.Threading.Tasks.Task<(int account, string rules)> MailAccountRules(HttpClient c, string address, params string[] tags)
        {
            var account = new ImportMailAccount { Name = "box " + U(), TypeId = 1, Server = "127.0.0.1", Account = address, CreateTask = true };
            using (var dc = new AlraNixDataContext())
            {
                dc.ImportMailAccounts.Add(account);
                dc.SaveChanges();
            }
            var rules = "/" + Regex.Match(await c.GetStringAsync("/importmailaccount.ivp/view/" + account.Id), "importmailaccountrule.ivp/list[^\"]*").Value;
            foreach (var tag in tags)
                await Submit(c, await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync(rules), "importmailaccountrule.ivp/create[^\"]*").Value)), [], ("tid[]", tag));
            return (account.Id, rules);
        }

        [Fact]
        public async Task AssetLinkFilterListsTheLinkKinds()
        {
            var html = await (await web.SignedIn()).GetStringAsync("/AssetLink.ivp/LoadFilter");
            Assert.Contains("<option value=\"2\" >Asset to user</option>", html);
        }

        [Fact]
        public async Task AssetHistoryShowsTheAssetColumns()
        {
            var c = await web.SignedIn();
            var u = U();
            var type = new AssetType { Name = "H" + u };
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.SaveChanges(); }
            var r = await c.PostAsync("/Asset.ivp/Save", Form(("TypeId", type.Id + ""), ("InventoryNumber", "INV" + u), ("OwnerId", "1"), ("json", "1")));
            var id = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("Id").GetInt32();
            var html = await c.GetStringAsync("/AssetHistory.ivp/List/" + id);
            Assert.Contains("Inventory number", html);
            Assert.Contains("INV" + u, html);
        }

        [Fact]
        public async Task SmsGatewayIsEnabledBySavingItAndSendsATestMessage()
        {
            var c = await web.SignedIn();
            var log = System.IO.Path.GetTempFileName();
            var psi = new ProcessStartInfo("python3", System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hosts/sms_stub.py"));
            psi.Environment["SMS_STUB_PORT"] = "18093";
            psi.Environment["SMS_STUB_LOG"] = log;
            using var stub = Process.Start(psi);
            using var dc = new AlraNixDataContext();
            var enabled = dc.SmsGateways.Where(g => !g.Disabled).Select(g => g.Id).ToList();
            var g = new SmsGateway { Name = "MTC", FromPhone = "", UserName = "", Password = "", GatewayURL = "", SiteURL = "", Disabled = true };
            dc.SmsGateways.Add(g);
            dc.SaveChanges();
            try
            {
                Thread.Sleep(1000);
                (string, string)[] fields = [("id", g.Id + ""), ("Name", "MTC"), ("FromPhone", "desk"), ("UserName", "u"), ("Password", "p"), ("GatewayURL", "http://127.0.0.1:18093/"), ("SiteURL", ""), ("json", "1")];
                await c.PostAsync("/SmsGateway.ivp/Save", Form([.. fields, ("selectedgateway", g.Id + "")]));
                Assert.Equal([g.Id], dc.SmsGateways.AsNoTracking().Where(x => !x.Disabled).Select(x => x.Id).ToList());
                var verify = await c.PostAsync("/SmsGateway.ivp/VerifySmsServer", Form(("id", g.Id + ""), ("sender", "desk"), ("login", "u"), ("gateway", "http://127.0.0.1:18093/"), ("phone", "+7 900 111-22-33")));
                Assert.Contains("\"IsOK\":true", await verify.Content.ReadAsStringAsync());
                Assert.Contains("79001112233", System.IO.File.ReadAllText(log));
                await c.PostAsync("/SmsGateway.ivp/Save", Form([.. fields.Select(f => f.Item1 == "FromPhone" ? (f.Item1, "other") : f), ("selectedgateway", "0")]));
                var off = dc.SmsGateways.AsNoTracking().Single(x => x.Id == g.Id);
                Assert.True(off.Disabled && off.FromPhone == "desk");
            }
            finally
            {
                stub.Kill();
                System.IO.File.Delete(log);
                dc.SmsGateways.Where(x => x.Id == g.Id).ExecuteDelete();
                dc.SmsGateways.ExecuteUpdate(s => s.SetProperty(x => x.Disabled, x => !enabled.Contains(x.Id)));
            }
        }

        [Fact]
        public void OwnCompanyAssetsAreThoseUnderTheUsersRootCompany()
        {
            var u = U();
            using var dc = new AlraNixDataContext();
            Company Co(Company parent) => new() { Name = "C" + u, TypeId = 1, Level = parent == null ? 0 : 1, Parent = parent };
            var root = Co(null);
            var dept = Co(root);
            var other = Co(null);
            var role = new Role { TypeId = 2, NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", "R" + u)) };
            dc.AddRange(root, dept, other, role);
            dc.SaveChanges();
            foreach (var p in dc.Permissions.Where(p => p.Alias == "viewassets" || p.Alias == "browseowncompanyassets").ToList())
                dc.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = p.Id });
            User Usr(Company co) => new() { Name = "U" + u, Login = "U" + U(), RoleId = role.Id, Company = co };
            var me = Usr(dept);
            var type = new AssetType { Name = "V" + u };
            Asset As(Company co) => new() { Name = "V" + u, Breadcrumbs = "V" + u, AssetType = type, Owner = Usr(co), InventoryNumber = "V" + u, Created = DateTime.Now };
            dc.AddRange(me, As(root), As(other));
            dc.SaveChanges();
            var seen = dc.Assets.Where(a => a.InventoryNumber == "V" + u).Where(AssetSpecification.AssetByUser(dc, me.Id).Predicate).Select(a => a.Owner.CompanyId).ToList();
            Assert.Equal([root.Id], seen);
        }

        [Fact]
        public async Task CoordinationPrintShowsTheCoordinatorStatusText()
        {
            var c = await web.SignedIn();
            int taskId, listId;
            using (var scope = web.Services.CreateScope())
            {
                var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
                var task = await AdminTask(scope, dc, "print " + U());
                var list = new CoordinationList { TaskId = task.Id, Created = DateTime.Now, Coordinators = { new Coordinator { UserId = 1, IsCoordinated = true, IsIncluded = true }, new Coordinator { UserId = 1, IsIncluded = true } } };
                dc.CoordinationLists.Add(list);
                dc.SaveChanges();
                (taskId, listId) = (task.Id, list.Id);
            }
            foreach (var url in new[] { $"/Task/PrintCoordinationList/{listId}?taskId={taskId}&taskLifeTimeId=0", $"/Task/PrintCoordinationsList/{taskId}" })
            {
                var html = await c.GetStringAsync(url);
                Assert.Contains("<td>Coordinated</td>", html);
                Assert.Contains("<td>Waiting for coordination</td>", html);
            }
        }

        [Fact]
        public async Task AssetTypeWithItsIconAndALinkTypeAreCreatedFromTheirForms()
        {
            var c = await web.SignedIn();
            var u = U();
            var type = ViewId(await Submit(c, await c.GetStringAsync("/AssetType.ivp/Create"), [("file16", "type.png", Png)], ("Name", "Printer " + u)));
            var link = ViewId(await Submit(c, await c.GetStringAsync("/AssetLinkType.ivp/Create"), [("file16", "link.png", Png)], ("Name", "Cable " + u), ("TypeId", "1")));
            using var dc = new AlraNixDataContext();
            Assert.Equal("type.png", dc.AssetTypes.Single(t => t.Id == type).Image16);
            Assert.EndsWith(".png", dc.AssetLinkTypes.Single(t => t.Id == link && t.Name == "Cable " + u).Image16);
        }

        /// <summary>The Zabbix API stand-in started on the given port (on the given data file, else its own).</summary>
        internal static Process ZabbixStub(string port, string data = null)
        {
            var psi = new ProcessStartInfo("python3", System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hosts/zabbix_stub.py"));
            psi.Environment["ZABBIX_STUB_PORT"] = port;
            if (data != null)
                psi.Environment["ZABBIX_STUB_DATA"] = data;
            return Process.Start(psi);
        }

        [Fact]
        public async Task ZabbixProfileSavedWithItsPasswordReadsTheTemplates()
        {
            using var stub = ZabbixStub("18096");
            try
            {
                var c = await web.SignedIn();
                Thread.Sleep(1000);
                var form = await c.GetStringAsync("/AssetZabbixProfile.ivp/Create");
                var id = ViewId(await Submit(c, form, [], ("Name", "Zabbix " + U()), ("Server", "127.0.0.1:18096"), ("Login", "Admin"), ("Password", "zabbix")));
                Assert.Contains("Template OS Linux", await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id));
            }
            finally { stub.Kill(); }
        }

        [Fact]
        public async Task KnowledgeBaseDocumentWithAFileIsCreatedInANewFolder()
        {
            var c = await web.SignedIn();
            var u = U();
            var root = await c.GetStringAsync("/KBDocument.ivp/List/1");
            var folder = ViewId(await Submit(c, await c.GetStringAsync("/" + Regex.Match(root, "kbfolder.ivp/create[^\"]*").Value), [], ("Name", "Printers " + u)));
            Assert.Contains($"kbdocument.ivp/list/{folder}\">Printers {u}<", await c.GetStringAsync("/KBDocument.ivp/List/1"));
            await Submit(c, await c.GetStringAsync("/" + Regex.Match(root, "kbfolderpermission.ivp/create").Value), [], ("FolderId", folder + ""), ("PermissionId", "4"), ("UserId", "1"));
            var list = await c.GetStringAsync("/KBDocument.ivp/List/" + folder);
            var form = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(list, "kbdocument.ivp/create[^\"]*").Value));
            var saved = await (await Submit(c, form, [("file", "toner.txt", System.Text.Encoding.UTF8.GetBytes("replace the toner"))], ("Name", "Toner " + u), ("Description", "<p>Steps</p>"))).Content.ReadAsStringAsync();
            var view = await c.GetStringAsync("/KBDocument.ivp/View/" + PageForms.Attr(Regex.Match(saved, "<input type=\"hidden\" name=\"id\"[^>]*>").Value, "value"));
            Assert.Equal("replace the toner", await c.GetStringAsync("/" + Regex.Match(view, "kbdocument.ivp/viewfile/\\d+(?=\">toner.txt<)").Value));
            var back = Regex.Match(view, "href=\"([^\"]+)\">Back to list").Groups[1].Value;
            Assert.Equal("kbdocument.ivp/list/" + folder, back);
            Assert.Contains("Toner " + u, await c.GetStringAsync("/" + back));
        }

        [Fact]
        public async Task KnowledgeBaseDocumentTakesNothingFromATaskTheUserMayNotView()
        {
            var login = "kb" + U();
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var name = "Private " + U();
            int taskId, fileId;
            using (var scope = web.Services.CreateScope())
            {
                var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
                var task = await AdminTask(scope, dc, name);
                var file = new TaskFile { TaskId = task.Id, Name = "private.txt", Data = System.Text.Encoding.UTF8.GetBytes("private"), Created = DateTime.Now, CreatorId = 1 };
                dc.TaskFiles.Add(file);
                dc.SaveChanges();
                (taskId, fileId) = (task.Id, file.Id);
            }
            // A client that is not on the administrator's task gets neither its text nor its files.
            var c = await web.SignedIn(login, "p1");
            Assert.DoesNotContain(name, await c.GetStringAsync("/KBDocument.ivp/ImportTask/" + taskId));
            var form = await c.GetStringAsync("/KBDocument.ivp/Create?parentid=1&taskid=" + taskId);
            Assert.DoesNotContain(name, form);
            await Submit(c, form, [], ("Name", "Doc " + login), ("Description", "<p>x</p>"), ("tfid", fileId + ""));
            using (var dc = new AlraNixDataContext())
            {
                Assert.Equal(1, dc.KBDocuments.Count(d => d.Name == "Doc " + login));
                Assert.False(dc.KBDocumentFiles.Any(f => f.KBDocument.Name == "Doc " + login));
            }
        }

        [Fact]
        public async Task MailRuleStoresEachTagAndShowsItsOptionLabels()
        {
            var c = await web.SignedIn();
            using var dc = new AlraNixDataContext();
            var account = new ImportMailAccount { Name = "box " + U(), TypeId = 1, Server = "127.0.0.1", Account = "r@alranix.test", CreateTask = true };
            dc.ImportMailAccounts.Add(account);
            dc.SaveChanges();
            var form = await c.GetStringAsync("/ImportMailAccountRule.ivp/Create?importmailaccountid=" + account.Id);
            foreach (var label in new[] { ">Subject or content<", ">Subject<", ">Content<" })
                Assert.Contains(label, form);
            var boxes = Regex.Matches(form, "name=\"tid\\[\\]\"").Count;
            await Submit(c, form, [], boxes > 1 ? [("tid[]", "printer"), ("tid[]", "toner")] : [("tid[]", "printer, toner")]);
            Assert.Equal(["printer", "toner"], dc.IMAccountRules.Where(r => r.ImportMailAccountId == account.Id).SelectMany(r => r.IMAccountRuleTags).Select(t => t.IMTag.Value).OrderBy(v => v).ToList());
        }

        [Fact]
        public async Task TaskTypeFieldListShowsTheTypesFields()
        {
            var c = await web.SignedIn();
            var names = new[] { "Room " + U(), "Floor " + U() };
            foreach (var name in names)
                await Submit(c, await c.GetStringAsync("/TaskTypeField.ivp/Create/1"), [], ("Name", name));
            var list = await c.GetStringAsync("/TaskTypeField.ivp/List?tb_tasktypeid=1");
            Assert.All(names, n => Assert.Matches(">" + n + "</a>", list));
        }

        [Fact]
        public async Task TaskReportExcelHoldsTheRowsOnTheScreen()
        {
            var c = await web.SignedIn();
            var name = "report " + U();
            using (var scope = web.Services.CreateScope())
            {
                var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
                var admin = dc.Users.First(x => x.Id == 1);
                await scope.ServiceProvider.GetRequiredService<Domain.Services.ITaskService>().UpdateTask(dc, new Domain.Models.Task(), TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
                {
                    Name = name, CreatorId = 1, ServiceId = 1, TypeId = 1, StatusId = 1, PriorityId = 2, CategoryIds = [], ExecutorIds = [], ParticipantIds = []
                }, new AlraNixPrincipal(new AlraNixIdentity(admin, dc), admin.GetPermissions(dc)));
            }
            var page = await c.GetStringAsync("/TaskReport.ivp/List?reset=true&generateReport=1");
            // The report lists rows once a sort is chosen: the Id sort link, followed until the newest task shows.
            for (var i = 0; i < 2 && !page.Contains(name); i++)
                page = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(page, "taskreport.ivp/list[^\"]*tb_orderby=Id[^\"]*").Value));
            Assert.Contains(name, page);
            var cells = (await IvpSheet(c, "/" + Regex.Match(page, "taskreport.ivp/excel[^\"]*").Value)).SelectMany(r => r).Select(x => x.ToString()).ToList();
            Assert.Contains(cells, x => x.Contains(name));
        }

        [Fact]
        public async Task AdSyncWizardOpensAtItsFirstStepFromItsCreateLink()
        {
            var c = await web.SignedIn();
            var r = await c.GetAsync("/ActiveDirectorySync.ivp/Create");
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var wizard = await c.GetStringAsync(r.Headers.Location);
            Assert.Contains("<input type=\"hidden\" name=\"Step\" value=\"1\" />", wizard);
        }

        [Fact]
        public async Task SiteCheckAnswersItsStatusLineWithoutASession()
        {
            var r = await web.Client().GetAsync("/CheckSite.aspx?login=admin&password=21232f297a57a5a743894a0e4a801fc3");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.StartsWith("Status: OK", await r.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ZabbixTemplatesChosenOnAProfileStayChosenWhenItIsSavedAgain()
        {
            var data = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(data, "{\"templates\": [{\"templateid\": \"10001\", \"host\": \"Linux\", \"name\": \"Linux\"}, {\"templateid\": \"10002\", \"host\": \"Windows\", \"name\": \"Windows\"}], \"hosts\": [], \"items\": [], \"history\": []}");
            using var stub = ZabbixStub("18097", data);
            try
            {
                var c = await web.SignedIn();
                Thread.Sleep(1000);
                var list = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/status.ivp/list"), "assetzabbixprofile.ivp/list").Value);
                var id = ViewId(await Submit(c, await c.GetStringAsync("/" + Regex.Match(list, "assetzabbixprofile.ivp/create").Value), [], ("Name", "Zabbix " + U()), ("Server", "127.0.0.1:18097"), ("Login", "Admin"), ("Password", "zabbix")));
                // Both templates ticked, then the profile saved twice again as its page stands (the password box keeps the stored one).
                var page = await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id);
                await Submit(c, page.Replace("name=\"templatesids\"", "checked=\"checked\" name=\"templatesids\""), []);
                await Submit(c, await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id), []);
                await Submit(c, await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id), []);
                Assert.Equal(["10001", "10002"], PageForms.BrowserFields(await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id)).Where(f => f.Item1 == "templatesids").Select(f => f.Item2).OrderBy(v => v).ToList());
            }
            finally
            {
                stub.Kill();
                System.IO.File.Delete(data);
            }
        }

        [Fact]
        public async Task ZabbixProfileKeepsItsChoiceNotToSynchronizeFieldsThroughSaves()
        {
            using var stub = ZabbixStub("18098");
            try
            {
                var c = await web.SignedIn();
                Thread.Sleep(1000);
                var id = ViewId(await Submit(c, await c.GetStringAsync("/AssetZabbixProfile.ivp/Create"), [], ("Name", "Zabbix " + U()), ("Server", "127.0.0.1:18098"), ("Login", "Admin"), ("Password", "zabbix")));
                bool[] Updates() { using var dc = new AlraNixDataContext(); return dc.AssetZabbixProfileTemplates.Where(t => t.ProfileId == id).Select(t => t.UpdateFields).ToArray(); }
                // A template ticked with "Do not synchronize fields" as the page offers it (ticked), then saved again as it stands.
                await Submit(c, (await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id)).Replace("name=\"templatesids\"", "checked=\"checked\" name=\"templatesids\""), []);
                await Submit(c, await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id), []);
                Assert.Equal([false], Updates());
                // Unticked, the template's fields are synchronized again.
                await Submit(c, (await c.GetStringAsync("/AssetZabbixProfile.ivp/View/" + id)).Replace("value=\"True\" checked=\"checked\"", "value=\"True\""), []);
                Assert.Equal([true], Updates());
            }
            finally
            {
                stub.Kill();
            }
        }

        [Fact]
        public async Task KnowledgeBaseArticlesInTheRootFolderAndInANewSubfolderAreListedAndFound()
        {
            var c = await web.SignedIn();
            var u = U();
            var rootUrl = Regex.Match(await c.GetStringAsync("/status.ivp/list"), "kbdocument.ivp/list/\\d+").Value;
            var root = await c.GetStringAsync("/" + rootUrl);
            var folder = ViewId(await Submit(c, await c.GetStringAsync("/" + Regex.Match(root, "kbfolder.ivp/create[^\"]*").Value), [], ("Name", "Scanners " + u)));
            foreach (var url in new[] { rootUrl, "kbdocument.ivp/list/" + folder })
            {
                var name = "Jam " + u + " " + url.Split('/')[^1];
                var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/" + url), "kbdocument.ivp/create[^\"]*").Value);
                await Submit(c, form, [], ("Name", name), ("Description", "<p>Open the cover</p>"));
                var listed = await c.GetStringAsync("/" + url);
                Assert.Contains(name, await c.GetStringAsync("/" + Regex.Match(listed, "kbdocument.ivp/view/\\d+(?=\">" + name + "<)").Value));
                // The search form of the article's page, as its Search button sends it.
                Assert.Contains(">" + name + "<", await c.GetStringAsync("/kbdocument.ivp/search?" + string.Join("&", PageForms.BrowserFields(form, "kbdocument.ivp/search").Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2 == "" ? name : f.Item2)))));
            }
        }

        [Fact]
        public async Task MailRuleListSearchesAndDeletesOnItsAccountsList()
        {
            var c = await web.SignedIn();
            var tags = new[] { "printer" + U(), "toner" + U() };
            var (account, rules) = await MailAccountRules(c, "r@alranix.test", tags);
            using var dc = new AlraNixDataContext();
            var ids = dc.IMAccountRules.Where(r => r.ImportMailAccountId == account).OrderBy(r => r.Id).Select(r => "name=\"id\" value=\"" + r.Id + "\"").ToList();
            var search = "/" + Regex.Match(await c.GetStringAsync(rules), "class=\"search\" method=\"get\" action=\"([^\"]+)\"").Groups[1].Value + "?tb_search=";
            var found = await c.GetStringAsync(search + tags[1]);
            Assert.True(found.Contains(ids[1]) && !found.Contains(ids[0]), found);
            var list = await c.GetStringAsync(search);
            var delete = WebUtility.HtmlDecode(Regex.Match(list, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value);
            var left = await (await c.PostAsync("/" + delete, Form(BrowserFields(list, delete).Append(("id", Regex.Match(ids[1], "\\d+").Value)).ToArray()))).Content.ReadAsStringAsync();
            Assert.True(left.Contains(ids[0]) && !left.Contains(ids[1]), left);
        }

        [Fact]
        public async Task TaskTypeFieldEditOpensWithoutAnError()
        {
            var c = await web.SignedIn();
            var list = "/tasktypedesignerfield.ivp/list?typeid=1";
            var name = "Desk " + U();
            await Submit(c, await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync(list), "href=\"([^\"]+)\">Create field<").Groups[1].Value)), [], ("Name", name));
            var edit = Regex.Match(await c.GetStringAsync(list), "href=\"([^\"]+)\">Edit</a>\\s*</td>\\s*<td>[^<]*</td>\\s*<td>" + name + "<").Groups[1].Value;
            var page = await c.GetStringAsync("/" + WebUtility.HtmlDecode(edit));
            Assert.Contains("value=\"" + name + "\"", page);
            Assert.DoesNotContain("<ul class=\"errors\">", page);
        }

        [Fact]
        public async Task MailRuleListShowsTheColumnsItsRowsFillAndAppliesItsColumnsOnItsAccountsList()
        {
            var c = await web.SignedIn();
            var tag = "scanner" + U();
            var (_, rules) = await MailAccountRules(c, "r@alranix.test", tag);
            var list = await c.GetStringAsync(rules + "&reset=true");
            Assert.Matches(">" + tag + "</a></td>\\s*<td><a[^>]*>Subject or content</a></td>\\s*<td><a[^>]*>100</a></td>\\s*<td><a[^>]*>General support</a></td>\\s*<td><a[^>]*>Not specified</a></td>\\s*<td><a[^>]*>Not specified</a></td>", list);
            var columns = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(list, "href=\"([^\"]+)\">Columns<").Groups[1].Value));
            var apply = Regex.Match(columns, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
            var applied = await c.GetStringAsync("/" + apply + "?" + string.Join("&", BrowserFields(columns, apply).Where(f => f.Item2 == "IMTag").Select(f => f.Item1 + "=" + f.Item2)));
            await c.GetStringAsync(rules + "&reset=true");
            Assert.Matches("<th>\\s*Tags\\s*</th>\\s*</tr>", applied);
            Assert.Contains(">" + tag + "</a></td>", applied);
        }

        [Fact]
        public async Task MailRuleListFilterApplyAndExcelKeepTheAccount()
        {
            var c = await web.SignedIn();
            var tags = new[] { "filter" + U(), "filter" + U() };
            await MailAccountRules(c, "a@alranix.test", tags[0]);
            var list = await c.GetStringAsync((await MailAccountRules(c, "b@alranix.test", tags[1])).rules);
            var filter = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(list, "href=\"([^\"]+)\">Filter<").Groups[1].Value));
            var apply = Regex.Match(filter, "<form method=\"get\" action=\"([^\"]+)\"").Groups[1].Value;
            var applied = await c.GetStringAsync("/" + apply + "?" + string.Join("&", BrowserFields(filter, apply).Select(f => f.Item1 + "=" + f.Item2)));
            Assert.Contains(">" + tags[1] + "</a></td>", applied);
            Assert.DoesNotContain(tags[0], applied);
            var sheet = new NPOI.HSSF.UserModel.HSSFWorkbook(await c.GetStreamAsync("/" + WebUtility.HtmlDecode(Regex.Match(list, "href=\"([^\"]+)\">Excel<").Groups[1].Value))).GetSheetAt(0);
            Assert.Equal(1, sheet.LastRowNum);
            Assert.Contains(">" + tags[1] + "</a>", sheet.GetRow(1).GetCell(1).StringCellValue);
        }
    }
}
