using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using Xunit;
using static AlraNix.Tests.PageForms;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>The mails of the changes made on the task form and card, on a service of its own whose notification rules
    /// (its page's "Notification rule: role" links) each ask for one event.</summary>
    [Collection("web")]
    public class TaskCardNotificationTests
    {
        private readonly WebFixture web;

        public TaskCardNotificationTests(WebFixture web) => this.web = web;

        private static string Key() => Guid.NewGuid().ToString("N")[..8];

        /// <summary>A user made on the user form (role 2: an executor, 3: a client), mailed at login@x.io.</summary>
        private static async Task<int> User(HttpClient c, string login, int roleId)
        {
            var token = Regex.Match(await c.GetStringAsync("/user.ivp/create"), "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;
            var r = await c.PostAsync("/user.ivp/save", Form("AntiForgeryToken", token, "Name", "U " + login, "Login", login, "Email", login + "@x.io",
                "CompanyId", "1", "RoleId", roleId + "", "password", "Pw12345678"));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            return int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);
        }

        /// <summary>Archives the executors made, so that they leave their seats of the Free plan.</summary>
        internal static async Task Archive(HttpClient c, params int[] users)
        {
            var token = Regex.Match(await c.GetStringAsync("/user.ivp/create"), "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;
            foreach (var id in users.Where(u => u > 0))
                await c.PostAsync("/user.ivp/save", Form("json", "1", "AntiForgeryToken", token, "id", id + "", "IsArchive", "true"));
        }

        /// <summary>A new service with the users, the standard task type and the rules of the roles named, each asking for
        /// its event with the template "Task notification".</summary>
        private static async Task<int> Service(HttpClient c, int[] users, params (string role, string tick)[] rules)
        {
            var k = Key();
            var r = await c.PostAsync("/service.ivp/save", Form("id", "0", "Name", "Sn" + k, "Code", "Sn" + k));
            var id = int.Parse(r.Headers.Location!.ToString().Split('/').Last());
            Assert.Contains("\"IsOK\":true", await (await c.PostAsync("/serviceuser.ivp/addusers", Form("uids", string.Join(",", users), "serviceid", id + ""))).Content.ReadAsStringAsync());
            await c.PostAsync("/servicetasktype.ivp/addselectedtasktypes", Form("ids[]", "1", "serviceid", id + ""));
            int template;
            using (var dc = new AlraNixDataContext()) template = dc.NotificationTemplates.First(t => t.TypeId == (int)TemplateType.TaskNotification && t.isDefault).Id;
            var view = await c.GetStringAsync("/service.ivp/view/" + id);
            foreach (var (role, tick) in rules)
                await AgentTests.PostRule(c, "/" + WebUtility.HtmlDecode(Regex.Match(view, $"href=\"(NotificationRule/Edit[^\"]*)\">Notification rule: {role}<").Groups[1].Value), tick, template);
            return id;
        }

        /// <summary>Posts the task form (id 0, on the service) or the task's card as a browser does, with the fields filled.</summary>
        private static async Task<int> Save(HttpClient c, int id, int service, params (string, string)[] filled)
        {
            var page = await c.GetStringAsync(id == 0 ? $"/Task/Create?serviceId={service}&typeId=1" : $"/Task/View/{id}");
            var form = new MultipartFormDataContent();
            foreach (var f in BrowserFields(page, $"/Task/Save/{id}").Where(f => filled.All(x => x.Item1 != f.Item1)).Concat(filled)) form.Add(new StringContent(f.Item2), f.Item1);
            var r = await c.PostAsync($"/Task/Save/{id}", form);
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            return int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"View/(\d+)").Groups[1].Value);
        }

        /// <summary>The mails of the task queued to the user of the login, once those of the change have been queued.</summary>
        private static async Task<int> Mails(int task, string login, int expected)
        {
            int Count()
            {
                using var dc = new AlraNixDataContext();
                return dc.Notifications.Count(n => n.TaskId == task && n.Recipient.Contains(login + "@x.io"));
            }
            for (var i = 0; i < 40 && Count() < expected; i++) await Task.Delay(250);
            return Count();
        }

        [Fact]
        public async Task ExecutorsAssignedOnTheTaskFormAndTheCardAreMailedOnceAndAnObserverAddedOnTheCardToo()
        {
            var c = await web.SignedIn();
            var k = Key();
            int e1 = 0, e2 = 0;
            try
            {
                e1 = await User(c, "a" + k, 2);
                e2 = await User(c, "b" + k, 2);
                var observer = await User(c, "o" + k, 3);
                var service = await Service(c, new[] { 1, e1, e2, observer }, ("Executor", "AssignToTask"), ("Observer", "ParticipantsChanged"));
                var id = await Save(c, 0, service, ("Name", "T" + k), ("ExecutorIds", e1 + ""));
                Assert.Equal(1, await Mails(id, "a" + k, 1));
                Assert.Contains($"<option value=\"{observer}\">", await c.GetStringAsync($"/Task/View/{id}"));
                await Save(c, id, service, ("ExecutorIds", e1 + ""), ("ExecutorIds", e2 + ""), ("ParticipantIds", observer + ""));
                Assert.Equal(1, await Mails(id, "b" + k, 1));
                Assert.Equal(1, await Mails(id, "o" + k, 1));
                Assert.Equal(1, await Mails(id, "a" + k, 1));
            }
            finally { await Archive(c, e1, e2); }
        }

        [Fact]
        public async Task NamePriorityAndDeadlineChangedOnTheCardMailTheOpenerAndACommentDoesNot()
        {
            var c = await web.SignedIn();
            var k = Key();
            var opener = await User(c, "c" + k, 3);
            var service = await Service(c, new[] { 1, opener }, ("Opener", "TaskChanged"));
            var id = await Save(await web.SignedIn("c" + k, "Pw12345678"), 0, service, ("Name", "T" + k));
            // The service level's deadline has seconds, which the card shows to the minute.
            await Save(c, id, service, ("CurrentComment", "no change " + k));
            await Task.Delay(3000);
            Assert.Equal(0, await Mails(id, "c" + k, 0));
            await Save(c, id, service, ("Name", "Renamed" + k), ("PriorityId", "1"), ("Deadline", "2031-01-02T10:00"));
            Assert.Equal(1, await Mails(id, "c" + k, 1));
            await Save(c, id, service, ("CurrentComment", "no change " + k));
            await Task.Delay(3000);
            Assert.Equal(1, await Mails(id, "c" + k, 1));
        }

        [Fact]
        public async Task AGroupPickedOnTheCardMailsItsMemberAndOperatorAndACommentDoesNot()
        {
            var c = await web.SignedIn();
            var k = Key();
            int member = 0, operatorId = 0;
            try
            {
                member = await User(c, "m" + k, 2);
                operatorId = await User(c, "p" + k, 2);
                var service = await Service(c, new[] { 1 }, ("In executor group", "ExecutorGroupChanged"), ("Executors group operator", "ExecutorGroupChanged"));
                var form = await c.GetStringAsync("/ExecutorGroup/Create");
                await c.PostAsync("/ExecutorGroup/Save", Form(BrowserFields(form, "/ExecutorGroup/Save").Where(f => f.Item1 != "Name")
                    .Concat(new[] { ("Name", "G" + k), ("eids", member + ""), ("eids", operatorId + ""), ("groupoperators", operatorId + "") }).ToArray()));
                int group;
                using (var dc = new AlraNixDataContext()) group = dc.ExecutorGroups.Single(g => g.Name == "G" + k).Id;
                // The service page's "Executor groups" answers a fragment: its base resolves its forms' actions.
                var groups = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/service.ivp/view/" + service), "href=\"(serviceexecutorgroup[^\"]*)\"").Groups[1].Value);
                Assert.Contains("<base href=", groups);
                await PostForm(c, groups, "serviceexecutorgroup.ivp/addgroups", ("groupsids", group + ""));
                var id = await Save(c, 0, service, ("Name", "T" + k));
                Assert.Contains($"<option value=\"{group}\">G{k}<", await c.GetStringAsync($"/Task/View/{id}"));
                await Save(c, id, service, ("ExecutorGroupId", group + ""));
                Assert.Equal(1, await Mails(id, "m" + k, 1));
                Assert.Equal(1, await Mails(id, "p" + k, 1));
                await Save(c, id, service, ("CurrentComment", "no change " + k));
                await Task.Delay(3000);
                Assert.Equal(1, await Mails(id, "m" + k, 1));
                Assert.Equal(1, await Mails(id, "p" + k, 1));
            }
            finally { await Archive(c, member, operatorId); }
        }

        [Fact]
        public async Task AnEvaluationPickedOnTheCardByTheClientMailsTheExecutorAndACommentDoesNot()
        {
            var c = await web.SignedIn();
            var k = Key();
            var executor = 0;
            try
            {
                executor = await User(c, "e" + k, 2);
                var client = await User(c, "c" + k, 3);
                var service = await Service(c, new[] { 1, executor, client }, ("Executor", "TaskEvaluated"));
                var opener = await web.SignedIn("c" + k, "Pw12345678");
                var id = await Save(opener, 0, service, ("Name", "T" + k));
                await Save(c, id, service, ("ExecutorIds", executor + ""));
                var card = await opener.GetStringAsync($"/Task/View/{id}");
                var good = Regex.Match(card, "<option value=\"(\\d+)\">Good<").Groups[1].Value;
                var evaluate = $"/Task/EvaluateTask/{id}";
                Assert.Equal(HttpStatusCode.Redirect, (await opener.PostAsync(evaluate, Form(BrowserFields(card, evaluate).Where(f => f.Item1 != "evaluateId").Append(("evaluateId", good)).ToArray()))).StatusCode);
                Assert.Equal(1, await Mails(id, "e" + k, 1));
                Assert.Contains("Evaluation: Good", await opener.GetStringAsync($"/Task/View/{id}"));
                await Save(opener, id, service, ("CurrentComment", "no change " + k));
                await Task.Delay(3000);
                Assert.Equal(1, await Mails(id, "e" + k, 1));
            }
            finally { await Archive(c, executor); }
        }

        [Fact]
        public async Task TheExecutorWhoCommentsOnTheCardIsMailedOnlyWithTheEditorSettingTrue()
        {
            var c = await web.SignedIn();
            var k = Key();
            int e1 = 0, e2 = 0, setting;
            using (var dc = new AlraNixDataContext()) setting = dc.Settings.Single(s => s.Key == "EditorTaskNotificationEvent").Id;
            var off = await c.GetStringAsync("/settings.ivp/view/" + setting);
            try
            {
                e1 = await User(c, "a" + k, 2);
                e2 = await User(c, "b" + k, 2);
                var service = await Service(c, new[] { 1, e1, e2 }, ("Executor", "NewComments"));
                var id = await Save(c, 0, service, ("Name", "T" + k), ("ExecutorIds", e1 + ""), ("ExecutorIds", e2 + ""));
                var commenter = await web.SignedIn("a" + k, "Pw12345678");
                await Save(commenter, id, service, ("CurrentComment", "first " + k));
                Assert.Equal(1, await Mails(id, "b" + k, 1));
                Assert.Equal(0, await Mails(id, "a" + k, 0));
                await PostForm(c, off, "settings.ivp/save", ("Value", "TRUE"));
                await Save(commenter, id, service, ("CurrentComment", "second " + k));
                Assert.Equal(2, await Mails(id, "b" + k, 2));
                Assert.Equal(1, await Mails(id, "a" + k, 1));
            }
            finally
            {
                await PostForm(c, off, "settings.ivp/save");
                await Archive(c, e1, e2);
            }
        }
    }
}
