using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>A service's automatic executors (service.ivp/loadexecutorrules), a task type's default name and description on the
    /// task form, the API's new task template posted back, and the forms that their controllers make read-only.</summary>
    [Collection("web")]
    public class ExecutorRulesDefaultsAndReadonlyFormsTests
    {
        private readonly WebFixture web;
        public ExecutorRulesDefaultsAndReadonlyFormsTests(WebFixture web) => this.web = web;

        private static string U() => Guid.NewGuid().ToString("N")[..8];

        /// <summary>Posts the page's form of the given action (as the page writes it) as a browser does, with the given fields filled in.</summary>
        private static Task<HttpResponseMessage> Post(HttpClient c, string html, string action, params (string, string)[] filled) =>
            c.PostAsync((action.StartsWith("/") ? "" : "/") + action, Form(BrowserFields(html, action).Where(f => filled.All(x => x.Item1 != f.Item1)).Concat(filled).ToArray()));

        /// <summary>The page that the page's link of the given address pattern leads to.</summary>
        private static async Task<string> Follow(HttpClient c, string html, string href) =>
            await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(html, "href=\"/?(" + href + ")\"").Groups[1].Value));

        /// <summary>A client's new task on the service, posted from the task form as shown.</summary>
        private static async Task<DbTaskView> ClientTask(HttpClient client, int service, string name)
        {
            var form = await client.GetStringAsync($"/Task/Create?serviceId={service}&typeId=1");
            var r = await Post(client, form, "/Task/Save/0", ("Name", name));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            return Of(int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value));
        }

        /// <summary>A task's id, executor group, executors and observers (ids joined by commas).</summary>
        private record DbTaskView(int Id, int? Group, string Executors, string Observers);

        private static DbTaskView Of(int id)
        {
            using var dc = new AlraNixDataContext();
            var t = dc.Tasks.AsNoTracking().Include(x => x.TaskExecutors).Include(x => x.TaskParticipants).First(x => x.Id == id);
            return new DbTaskView(id, t.ExecutorGroupId, string.Join(",", t.TaskExecutors.Select(e => e.UserId)), string.Join(",", t.TaskParticipants.Select(p => p.UserId)));
        }

        [Fact]
        public async Task RulesByCategoryAndByStatusMadeOnTheServicePageAssignTheirExecutorsAndAreDeletedThere()
        {
            var c = await web.SignedIn();
            var n = "er" + U();
            var service = int.Parse(Regex.Match((await c.PostAsync("/service.ivp/save", Form("Name", n, "Code", n, "Enabled", "true", "ParentId", ""))).Headers.Location.ToString(), @"\d+$").Value);
            var client = (await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = n, Login = n, Password = "p1", Email = n + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            Assert.Contains("\"IsOK\":true", await (await c.PostAsync("/serviceuser.ivp/addusers", Form("serviceid", service.ToString(), "uids", "1," + client, "rids", "1,3"))).Content.ReadAsStringAsync());
            var group = int.Parse(Regex.Match((await c.PostAsync("/ExecutorGroup/Save", Form("Id", "0", "Name", "G" + n, "eids", "1", "groupleader", "1"))).Headers.Location.ToString(), @"\d+$").Value);
            var page = await c.GetStringAsync($"/service.ivp/view/{service}");
            await Post(c, await Follow(c, page, "serviceexecutorgroup.ivp/list/\\d+"), "serviceexecutorgroup.ivp/addgroups", ("groupsids", group.ToString()));

            var rules = await Follow(c, page, "service.ivp/loadexecutorrules/\\d+\\?type=category");
            await Post(c, rules, "service.ivp/createexecutorrule", ("userids", "1"));
            await Post(c, rules, "service.ivp/createobserverrule", ("userids", "1"));
            rules = await (await Post(c, rules, "service.ivp/creategroupexecutorrule", ("groupid", group.ToString()))).Content.ReadAsStringAsync();
            Assert.Contains("Any category: executor group G" + n, rules);
            var you = await web.SignedIn(n, "p1");
            var first = await ClientTask(you, service, "first " + n);
            Assert.Equal((group, "1", "1"), (first.Group, first.Executors, first.Observers));

            var ruleid = Regex.Match(rules, "executor Administrator\\s*<form[^>]*>\\s*<input type=\"hidden\" name=\"type\" value=\"category\" />\\s*<input type=\"hidden\" name=\"ruleid\" value=\"(\\d+)\"").Groups[1].Value;
            rules = await (await c.PostAsync("/service.ivp/deleteexecutorrule", Form("type", "category", "ruleid", ruleid))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("executor Administrator", rules);
            var task = await ClientTask(you, service, "second " + n);
            Assert.Empty(task.Executors);

            var byStatus = await Follow(c, page, "service.ivp/loadexecutorrules/\\d+\\?type=status");
            byStatus = await (await Post(c, byStatus, "service.ivp/createexecutorrule", ("id", "2"), ("userids", "1"))).Content.ReadAsStringAsync();
            Assert.Contains("In progress: executor Administrator", byStatus);
            var card = await c.GetStringAsync($"/Task/View/{task.Id}");
            Assert.Equal(HttpStatusCode.Redirect, (await Post(c, card, $"/Task/Save/{task.Id}", ("StatusId", "2"))).StatusCode);
            Assert.Equal("1", Of(task.Id).Executors);
            Assert.DoesNotContain("In progress: executor", await (await Post(c, byStatus, "service.ivp/deleteexecutorrule")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ATaskMadeOnTheWebFormOfATypeWithADefaultNameAndDescriptionCarriesThem()
        {
            var c = await web.SignedIn();
            var n = U();
            var type = int.Parse(Regex.Match((await c.PostAsync("/TaskType/Copy", Form("TypeId", "1", "Name", "Dflt" + n, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"))).Headers.Location.ToString(), @"(\d+)[^\d]*$").Groups[1].Value);
            var fields = await c.GetStringAsync($"/TaskTypeMainField/List?tasktypeid={type}");
            foreach (var f in new[] { "Name", "Description" })
                Assert.Contains("\"IsOk\":true", await (await Post(c, await Follow(c, fields, "[^\"]+(?=\">" + f + "<)"), "/TaskTypeMainField/Save", ("DefaultValue", f + " by default " + n))).Content.ReadAsStringAsync());
            var form = await c.GetStringAsync($"/Task/Create?serviceId=1&typeId={type}");
            var r = await Post(c, form, "/Task/Save/0");
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            using var dc = new AlraNixDataContext();
            var t = dc.Tasks.Find(int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value));
            Assert.Equal(("Name by default " + n, "Description by default " + n), (t.Name, t.Description));
        }

        [Fact]
        public async Task ACategoryChosenOnAClientsTaskFormBringsTheExecutorOfItsRuleMadeOnTheServicePage()
        {
            var c = await web.SignedIn();
            var n = "ec" + U();
            var service = int.Parse(Regex.Match((await c.PostAsync("/service.ivp/save", Form("Name", n, "Code", n, "Enabled", "true", "ParentId", ""))).Headers.Location.ToString(), @"\d+$").Value);
            var client = (await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = n, Login = n, Password = "p1", Email = n + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            Assert.Contains("\"IsOK\":true", await (await c.PostAsync("/serviceuser.ivp/addusers", Form("serviceid", service.ToString(), "uids", "1," + client, "rids", "1,3"))).Content.ReadAsStringAsync());
            var category = Regex.Match((await Post(c, await c.GetStringAsync("/Category/Create"), "/Category/Save", ("Name", "Cat " + n))).Headers.Location.ToString(), @"\d+$").Value;
            var page = await c.GetStringAsync($"/service.ivp/view/{service}");
            await Post(c, await Follow(c, page, "ServiceCategory/List\\?serviceid=\\d+"), "/ServiceCategory/AddCategories", ("ids", category));

            var rules = await Follow(c, page, "service.ivp/loadexecutorrules/\\d+\\?type=category");
            rules = await (await Post(c, rules, "service.ivp/createexecutorrule", ("id", Regex.Match(rules, "<option value=\"(\\d+)\">Cat " + n + "<").Groups[1].Value), ("userids", "1"))).Content.ReadAsStringAsync();
            Assert.Contains("Cat " + n + ": executor Administrator", rules);
            Assert.Contains("action=\"service.ivp/save\"", await Follow(c, rules, "service.ivp/view/\\d+"));

            var you = await web.SignedIn(n, "p1");
            var form = await you.GetStringAsync($"/Task/Create?serviceId={service}&typeId=1");
            var chosen = Regex.Match(form, "<select name=\"CategoryIds\"[^>]*>.*?<option value=\"(\\d+)\">Cat " + n + "<", RegexOptions.Singleline).Groups[1].Value;
            var r = await Post(you, form, "/Task/Save/0", ("Name", "categorised " + n), ("CategoryIds", chosen));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Equal("1", Of(int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value)).Executors);
        }

        [Fact]
        public async Task ACategoryWithAnExecutorRuleMadeOnTheServicePageIsMergedAndItsRuleGoesToTheMainCategory()
        {
            var c = await web.SignedIn();
            var n = "mc" + U();
            var service = int.Parse(Regex.Match((await c.PostAsync("/service.ivp/save", Form("Name", n, "Code", n, "Enabled", "true", "ParentId", ""))).Headers.Location.ToString(), @"\d+$").Value);
            var merged = Regex.Match((await Post(c, await c.GetStringAsync("/Category/Create"), "/Category/Save", ("Name", "Cat " + n))).Headers.Location.ToString(), @"\d+$").Value;
            var main = Regex.Match((await Post(c, await c.GetStringAsync("/Category/Create"), "/Category/Save", ("Name", "Main " + n))).Headers.Location.ToString(), @"\d+$").Value;
            var page = await c.GetStringAsync($"/service.ivp/view/{service}");
            await Post(c, await Follow(c, page, "ServiceCategory/List\\?serviceid=\\d+"), "/ServiceCategory/AddCategories", ("ids", merged));
            await Post(c, await Follow(c, page, "service.ivp/loadexecutorrules/\\d+\\?type=category"), "service.ivp/createexecutorrule", ("id", merged), ("userids", "1"));

            var result = await c.PostAsync("/Category/MergeCategories", Form("maincategoryId", main, "categoryids", main, "categoryids", merged));
            Assert.Contains("true", await result.Content.ReadAsStringAsync());
            Assert.Contains("Main " + n + ": executor Administrator", await Follow(c, page, "service.ivp/loadexecutorrules/\\d+\\?type=category"));
        }

        [Fact]
        public async Task ATypesDefaultNameSetInRussianOnlyFillsARussianUsersFormAfterAnEnglishUserOpenedIt()
        {
            var c = await web.SignedIn();
            var n = U();
            var type = int.Parse(Regex.Match((await c.PostAsync("/TaskType/Copy", Form("TypeId", "1", "Name", "Ru" + n, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"))).Headers.Location.ToString(), @"(\d+)[^\d]*$").Groups[1].Value);
            var field = await Follow(c, await c.GetStringAsync($"/TaskTypeMainField/List?tasktypeid={type}"), "[^\"]+(?=\">Name<)");
            // The main fields are read once per language: an English user's form first, then the Russian user's.
            await PageForms.Language(c, "ru");
            try
            {
                Assert.Contains("\"IsOk\":true", await (await Post(c, field, "/TaskTypeMainField/Save", ("DefaultValue", "Имя " + n))).Content.ReadAsStringAsync());
                await (await web.SignedIn()).GetStringAsync($"/Task/Create?serviceId=1&typeId={type}");
                var r = await Post(c, await c.GetStringAsync($"/Task/Create?serviceId=1&typeId={type}"), "/Task/Save/0");
                Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
                using var dc = new AlraNixDataContext();
                Assert.Equal("Имя " + n, dc.Tasks.Find(int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value)).Name);
            }
            finally
            {
                await PageForms.Language(c, "en");
            }
        }

        [Fact]
        public async Task TheApisNewTaskTemplateFilledAndPostedBackMakesTheTask()
        {
            var api = web.Api();
            var template = JsonNode.Parse(await api.GetStringAsync("/api/NewTask?serviceid=1&tasktypeid=1"))["Task"];
            Assert.Null(template["ExecutorGroupId"]);
            template["Name"] = "template " + U();
            template["Description"] = "filled";
            var made = await Stub.Read(await api.PostAsync("/api/Task", new StringContent(template.ToJsonString(), System.Text.Encoding.UTF8, "application/json")), HttpStatusCode.Created);
            Assert.Equal(template["Name"].GetValue<string>(), made.GetProperty("Task").GetProperty("Name").GetString());
        }

        [Fact]
        public async Task AUserWhoMayOnlyViewUsersSeesTheCompanyFormWithoutSaveAndDeleteWhileAnEditorSavesIt()
        {
            var c = await web.SignedIn();
            var n = "ro" + U();
            var company = Regex.Match((await c.PostAsync("/company.ivp/save", Form("Name", n, "ParentId", "1"))).Headers.Location.ToString(), @"view/(\d+)").Groups[1].Value;
            // A client role may not hold editusers: the editor's role is of the executor type, and its user is archived after, freeing his seat.
            async Task<(int, HttpClient)> UserOf(string permission, string type)
            {
                var role = await c.GetStringAsync("/role.ivp/create");
                var pid = Regex.Match(role, "value=\"(\\d+)\" />\\s*" + permission + "\\s").Groups[1].Value;
                var saved = await Post(c, role, "role.ivp/save", ("Name", permission + n), ("TypeId", type), ("pid", pid));
                var roleId = int.Parse(Regex.Match(saved.Headers.Location.ToString(), @"view/(\d+)").Groups[1].Value);
                var login = permission + n;
                var user = await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = roleId })), HttpStatusCode.Created);
                return (user.GetProperty("Id").GetInt32(), await web.SignedIn(login, "p1"));
            }

            var viewer = await (await UserOf("viewusers", "2")).Item2.GetStringAsync($"/company.ivp/view/{company}");
            Assert.Contains($"value=\"{n}\"", viewer);
            Assert.DoesNotContain(">Save<", viewer);
            Assert.DoesNotContain("company.ivp/delete", viewer);

            var (editorId, editor) = await UserOf("editusers", "1");
            try
            {
                var form = await editor.GetStringAsync($"/company.ivp/view/{company}");
                Assert.Contains(">Delete<", form);
                await Post(editor, form, "company.ivp/save", ("Name", n + "x"));
                using var dc = new AlraNixDataContext();
                Assert.Equal(n + "x", dc.Companies.Find(int.Parse(company)).Name);
            }
            finally
            {
                await Stub.Read(await web.Api().PutAsync("/api/Archive/Users", Stub.Json(new { Ids = new[] { editorId }, IsArchive = true })));
            }
        }
    }
}
