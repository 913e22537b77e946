using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Agent;
using AlraNix.Agent.Services.Impl;
using AlraNix.Agent.Services.Impl.Mail;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Helpers;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using Xunit;
using DomainTask = AlraNix.Domain.Models.Task;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>The agent's jobs, run once each as its workers run them, against the test database and the hosts of stubs/hosts.</summary>
    [Collection("web")]
    public class AgentTests
    {
        private static readonly string Hosts = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hosts"));
        private readonly string cs;
        private readonly WebFixture web;

        public AgentTests(WebFixture web)
        {
            this.web = web;
            _ = web.Services;
            cs = DataBaseHelper.GetConnectionString();
        }

        private static void Run(string script, string arg)
        {
            using var p = Process.Start(new ProcessStartInfo("sh", $"{Path.Combine(Hosts, script)} {arg}") { RedirectStandardOutput = true, RedirectStandardError = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }

        private static Process Python(string script, string env, string value, int port)
        {
            var info = new ProcessStartInfo("python3", Path.Combine(Hosts, script)) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment[env] = value;
            var p = Process.Start(info);
            for (var i = 0; i < 50 && !Open(port); i++) Thread.Sleep(200);
            return p;
        }

        internal static async Task<AlraNixAgent> Agent()
        {
            var agent = new AlraNixAgent(DataBaseHelper.GetConnectionString(), NullLogger.Instance);
            await agent.InitAsync();
            return agent;
        }

        private DomainTask NewTask(AlraNixDataContext dc, string name)
        {
            var task = new DomainTask
            {
                Name = name, Description = name, CreatorId = 1, Created = DateTime.Now,
                PriorityId = dc.Priorities.First().Id, ServiceId = 1, TypeId = 1,
                StatusId = dc.Status.First(s => !s.IsFinal && !s.IsFixed && !s.IsDeadlineAccountingPaused).Id
            };
            dc.Tasks.Add(task);
            dc.SaveChanges();
            return task;
        }

        // Test users take no executor seat of the Free plan.
        private static int Client(AlraNixDataContext dc) => dc.Roles.First(r => r.TypeId == 2).Id;

        // Starts the mail host again while a just stopped one still holds its ports.
        private static void StartMail()
        {
            Run("mailhost.sh", "start");
            for (var i = 1; i < 50 && !(Open(2525) && Open(1143)); i++) { Thread.Sleep(200); if (i % 10 == 0) Run("mailhost.sh", "start"); }
        }

        private static bool Open(int port)
        {
            try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; } catch (System.Net.Sockets.SocketException) { return false; }
        }

        private static string[] Maildir() =>
            Directory.GetFiles("/tmp/alranix-mail/maildir/agent", "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();

        private static void Send(string subject, string body, string from = "client@alranix.test")
        {
            var m = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
            m.From.Add(MailboxAddress.Parse(from));
            m.To.Add(MailboxAddress.Parse("agent@localhost"));
            using var c = new SmtpClient();
            c.Connect("127.0.0.1", 2525, MailKit.Security.SecureSocketOptions.None);
            c.Send(m);
            c.Disconnect(true);
        }

        [Fact]
        public async Task SlaOverdueMarksTheTaskPastItsDeadline()
        {
            int id;
            using (var dc = new AlraNixDataContext(cs))
            {
                var t = NewTask(dc, "sla " + Guid.NewGuid());
                t.Deadline = DateTime.Now.AddHours(-1);
                dc.SaveChanges();
                id = t.Id;
            }
            using (var agent = await Agent()) await agent.CheckReactionResolutionDate();
            using var check = new AlraNixDataContext(cs);
            Assert.True(check.Tasks.First(t => t.Id == id).ResolutionOverdue);
        }

        [Fact]
        public async Task EscalationRuleFiresOnceForEachOverdueTask()
        {
            int[] ids;
            int ruleId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var tasks = new[] { NewTask(dc, "esc " + Guid.NewGuid()), NewTask(dc, "esc " + Guid.NewGuid()) };
                foreach (var t in tasks) t.ResolutionOverdue = true;
                var rule = new ServiceEscalationRule { ServiceId = tasks[0].ServiceId, Name = "esc", Created = DateTime.Now, Enable = true };
                rule.ServiceEscalationRuleUsers.Add(new ServiceEscalationRuleUser { UserId = 1, IsExecutor = true });
                dc.ServiceEscalationRules.Add(rule);
                dc.SaveChanges();
                (ids, ruleId) = (tasks.Select(t => t.Id).ToArray(), rule.Id);
            }
            using (var agent = await Agent()) await agent.CheckAutomaticEscalation();
            using (var agent = await Agent()) await agent.CheckAutomaticEscalation();
            using var check = new AlraNixDataContext(cs);
            foreach (var id in ids)
            {
                Assert.Equal(1, check.TaskEscalations.Count(e => e.TaskId == id && e.ServiceEscalationRuleId == ruleId));
                Assert.True(check.Tasks.First(t => t.Id == id).Escalated);
                Assert.Contains(check.TaskExecutors, e => e.TaskId == id && e.UserId == 1);
            }
        }

        [Fact]
        public async Task EscalationRuleMadeOnTheServicePageMakesItsUserAnExecutor()
        {
            var name = "escpage" + Guid.NewGuid().ToString("N")[..8];
            int taskId, userId, watcherId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var u = new User { Name = name, Login = name, Email = name + "@alranix.test", RoleId = Client(dc), CompanyId = dc.Companies.First().Id };
                var w = new User { Name = "w" + name, Login = "w" + name, Email = "w" + name + "@alranix.test", RoleId = Client(dc), CompanyId = dc.Companies.First().Id, CurrentLanguage = "en" };
                dc.Users.AddRange(u, w);
                var t = NewTask(dc, "task " + name);
                t.ResolutionOverdue = true;
                dc.SaveChanges();
                (taskId, userId, watcherId) = (t.Id, u.Id, w.Id);
            }
            var c = await web.SignedIn();
            var form = await c.GetStringAsync("/serviceescalationrule.ivp/editableform/0?serviceid=1");
            Assert.Contains($"<option value=\"{userId}\">{name}</option>", form);
            var fields = PageForms.BrowserFields(form).Where(f => f.Item1 != "escalationrulename").Append(("escalationrulename", name))
                .Append(("escalationuids", userId.ToString())).Append(("escalationuids", watcherId.ToString())).Append(("escalationmemberuserexecutors", userId.ToString()));
            await c.PostAsync("/serviceescalationrule.ivp/saveescalationrulename", PageForms.Form(fields.ToArray()));
            using (var agent = await Agent()) await agent.CheckAutomaticEscalation();
            using var check = new AlraNixDataContext(cs);
            Assert.Contains(check.TaskEscalations, e => e.TaskId == taskId && e.ServiceEscalationRule.Name == name);
            Assert.Contains(check.TaskExecutors, e => e.TaskId == taskId && e.UserId == userId);
            // The rule's other member is mailed the task, which names the executor the rule set.
            Assert.Matches("executors [^.]*" + name, check.Notifications.Single(n => n.TaskId == taskId && n.Recipient.Contains("w" + name)).Body);
        }

        [Fact]
        public async Task RepeatRuleMakesItsTask()
        {
            int ruleId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var t = NewTask(dc, "repeat " + Guid.NewGuid());
                var rule = new TaskRepeatRule { TemplateTaskId = t.Id, PeriodicityType = 1, PeriodicityValue = "1", RepeatTime = "00:00", StartDate = DateTime.Today.AddDays(-1), Active = true, NextCreateDate = DateTime.Now.AddMinutes(-1), CopyDetails = true, TimeZone = TimeZoneInfo.Local.Id };
                dc.TaskRepeatRule.Add(rule);
                dc.SaveChanges();
                ruleId = rule.Id;
            }
            using (var agent = await Agent()) agent.GenerateRepeatedTasks();
            using var check = new AlraNixDataContext(cs);
            Assert.True(check.Tasks.Count(t => t.TaskRepeatRuleId == ruleId) >= 1);
            Assert.True(check.TaskRepeatRule.First(r => r.Id == ruleId).NextCreateDate > DateTime.Now);
        }

        [Fact]
        public async Task WeeklyRuleCatchesUpOnItsOwnDay()
        {
            // A weekly rule on today's day of the week, stopped since two weeks ago.
            int ruleId;
            var today = DateTime.Today;
            using (var dc = new AlraNixDataContext(cs))
            {
                var t = NewTask(dc, "weekly " + Guid.NewGuid());
                var rule = new TaskRepeatRule { TemplateTaskId = t.Id, PeriodicityType = 2, PeriodicityValue = ((int)today.DayOfWeek).ToString(), RepeatTime = "00:00", StartDate = today.AddDays(-21), Active = true, NextCreateDate = today.AddDays(-14), CopyDetails = true, TimeZone = TimeZoneInfo.Local.Id };
                dc.TaskRepeatRule.Add(rule);
                dc.SaveChanges();
                ruleId = rule.Id;
            }
            using (var agent = await Agent()) agent.GenerateRepeatedTasks();
            // Each missed week is made on the rule's day, none on the day after.
            using var check = new AlraNixDataContext(cs);
            Assert.Equal(new[] { today.AddDays(-14), today.AddDays(-7), today }, check.Tasks.Where(t => t.TaskRepeatRuleId == ruleId).OrderBy(t => t.Created).Select(t => t.Created).ToArray());
        }

        /// <summary>Sends what is queued, as the agent's mail job does, through the mail host; returns the maildir's mails.</summary>
        private async Task<string[]> SendQueued()
        {
            StartMail();
            var defaults = new List<int>();
            try
            {
                using (var dc = new AlraNixDataContext(cs))
                {
                    // The job mails through the default SMTP: other tests' defaults stand aside meanwhile.
                    defaults = dc.Smtps.Where(s => s.IsDefault).Select(s => s.Id).ToList();
                    dc.Smtps.Where(s => s.IsDefault).ExecuteUpdate(x => x.SetProperty(s => s.IsDefault, false));
                    dc.Smtps.Add(new Smtp { Name = "maildir " + Guid.NewGuid(), Server = "127.0.0.1", Port = 2525, EmailFrom = "desk@alranix.test", IsDefault = true });
                    dc.SaveChanges();
                }
                using (var agent = await Agent()) Assert.True(await agent.SendNotificationAndRemind(3, null, true));
                return Maildir();
            }
            finally
            {
                Run("mailhost.sh", "stop");
                using var dc = new AlraNixDataContext(cs);
                dc.Smtps.Where(s => s.IsDefault).ExecuteUpdate(x => x.SetProperty(s => s.IsDefault, false));
                dc.Smtps.Where(s => defaults.Contains(s.Id)).ExecuteUpdate(x => x.SetProperty(s => s.IsDefault, true));
            }
        }

        [Fact]
        public async Task NotificationAndReminderMailsReachTheMaildir()
        {
            var subject = "notify " + Guid.NewGuid();
            using (var dc = new AlraNixDataContext(cs))
            {
                var t = NewTask(dc, subject);
                dc.Notifications.Add(new Notification { Recipient = "agent@alranix.test", Subject = subject, Title = subject, Body = "body", InsertDate = DateTime.Now, TaskId = t.Id });
                var u = new User { Name = subject, Login = subject, Email = "remind@alranix.test", RoleId = Client(dc), CompanyId = dc.Companies.First().Id };
                dc.Users.Add(u);
                dc.SaveChanges();
                dc.TaskRemind.Add(new TaskRemind { TaskId = t.Id, UserId = u.Id, Date = DateTime.Now.AddMinutes(-1), Subject = "remind " + subject, Massage = "remind" });
                dc.SaveChanges();
            }
            var mails = await SendQueued();
            Assert.Contains(mails, m => m.Contains("Subject: " + subject));
            Assert.Contains(mails, m => m.Contains("Subject: remind " + subject));
        }

        private static string Val(string html, string name) =>
            WebUtility.HtmlDecode(Regex.Match(html, "name=\"" + name + "\"[^>]*?value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>Posts the task card of id (0: a new task) with the fields it holds, the administrator as executor, and a comment.</summary>
        private static async Task<int> Card(HttpClient c, int id, string name, string comment)
        {
            var html = await c.GetStringAsync(id == 0 ? "/Task/Create?serviceId=1&typeId=1" : $"/Task/View/{id}");
            var form = new MultipartFormDataContent();
            foreach (var f in new[] { "__RequestVerificationToken", "Changed", "Deadline" }) form.Add(new StringContent(Val(html, f)), f);
            var fields = new Dictionary<string, string> { ["Id"] = id + "", ["ServiceId"] = "1", ["TypeId"] = "1", ["CreatorId"] = "1", ["FileTokens"] = "0", ["Name"] = name, ["Description"] = name,
                ["StatusId"] = Regex.Match(html, "<option value=\"(\\d+)\" selected=\"selected\">").Groups[1].Value, ["PriorityId"] = "2", ["ExecutorIds"] = "1", ["CurrentComment"] = comment, ["deadlinesystem"] = Val(html, "Deadline") };
            foreach (var f in fields) form.Add(new StringContent(f.Value ?? ""), f.Key);
            var r = await c.PostAsync($"/Task/Save/{id}", form);
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            return int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value);
        }

        /// <summary>Posts the rule page's form as its script does; the event named is ticked and given the template offered.</summary>
        internal static async Task PostRule(HttpClient c, string url, string tick, int templateId)
        {
            var html = await c.GetStringAsync(url);
            var data = Regex.Match(html, "<form id=\"rule\"([^>]*)>").Groups[1].Value;
            int? D(string n) => int.TryParse(Regex.Match(data, "data-" + n + "=\"([^\"]*)\"").Groups[1].Value, out var v) ? v : null;
            var rule = new Dictionary<string, object> { ["Id"] = D("id"), ["RoleId"] = D("role"), ["ServiceId"] = D("service"), ["WorkflowId"] = D("workflow"), ["UserId"] = D("user") };
            var templates = new List<Dictionary<string, object>>();
            foreach (Match row in Regex.Matches(html, "<tr data-(event|status)=\"(\\d+)\">(.*?)</tr>", RegexOptions.Singleline))
            {
                var box = Regex.Match(row.Groups[3].Value, "<input type=\"checkbox\" name=\"(\\w+)\"([^>]*)>");
                var ticked = box.Groups[1].Value == tick;
                if (box.Success) rule[box.Groups[1].Value] = ticked || box.Groups[2].Value.Contains("checked");
                var t = new Dictionary<string, object> { ["RuleId"] = rule["Id"], ["Event"] = row.Groups[1].Value == "event" ? row.Groups[2].Value : null, ["NotificationStatusId"] = row.Groups[1].Value == "status" ? int.Parse(row.Groups[2].Value) : null };
                foreach (Match select in Regex.Matches(row.Groups[3].Value, "<select name=\"(\\w+)\">(.*?)</select>", RegexOptions.Singleline))
                {
                    var chosen = Regex.Match(select.Groups[2].Value, "<option value=\"(\\d+)\" selected").Groups[1].Value;
                    if (ticked && select.Groups[1].Value == "TemplateId" && select.Groups[2].Value.Contains($"<option value=\"{templateId}\"")) chosen = templateId + "";
                    if (chosen != "") t[select.Groups[1].Value] = int.Parse(chosen);
                }
                if (t.Count > 3) templates.Add(t);
            }
            rule["NotificationRuleTemplates"] = templates;
            var r = await c.PostAsync("/NotificationRule/Edit", new StringContent(System.Text.Json.JsonSerializer.Serialize(rule), System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        }

        [Fact]
        public async Task ExecutorRuleSavedAndEditedOnItsPageMailsACommentToTheExecutor()
        {
            var c = await web.SignedIn();
            var comments = ((int)NotificationEvent.NewComments).ToString();
            int templateId, ruleId;
            using (var dc = new AlraNixDataContext(cs)) templateId = dc.NotificationTemplates.First(t => t.TypeId == (int)TemplateType.TaskNotification && t.isDefault).Id;
            // The service page links the executor's rule: a new one for the role and service, or the one it has.
            async Task<string> RuleLink() => "/" + WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync("/service.ivp/view/1"), "href=\"/?(NotificationRule/Edit[^\"]*)\">Notification rule: Executor<").Groups[1].Value);
            await PostRule(c, await RuleLink(), "NewComments", templateId);
            var link = await RuleLink();
            ruleId = int.Parse(Regex.Match(link, @"^/NotificationRule/Edit\?id=(\d+)$").Groups[1].Value);
            using (var dc = new AlraNixDataContext(cs)) Assert.Equal((int)DomainTask.UserRoleOnTask.Executor, dc.NotificationRules.Single(r => r.Id == ruleId && r.ServiceId == 1 && r.NewComments).RoleId);
            await PostRule(c, link, null, 0);
            using (var dc = new AlraNixDataContext(cs)) Assert.Contains(dc.NotificationRuleTemplates, t => t.RuleId == ruleId && t.Event == comments && t.TemplateId == templateId);
            var name = "cm" + Guid.NewGuid().ToString("N")[..8];
            // The administrator is the executor; his seeded address is no mail address the job sends to.
            using (var dc = new AlraNixDataContext(cs)) dc.Users.Where(u => u.Id == 1).ExecuteUpdate(x => x.SetProperty(u => u.Email, "executor@alranix.test"));
            // He comments himself: the editor of a change is mailed only with EditorTaskNotificationEvent TRUE.
            int setting;
            using (var dc = new AlraNixDataContext(cs)) setting = dc.Settings.Single(s => s.Key == "EditorTaskNotificationEvent").Id;
            var off = await c.GetStringAsync("/settings.ivp/view/" + setting);
            int id;
            try
            {
                await PageForms.PostForm(c, off, "settings.ivp/save", ("Value", "TRUE"));
                id = await Card(c, 0, name, null);
                await Card(c, id, name, "comment " + name);
                for (var i = 0; i < 60 && !Queued(); i++) await Task.Delay(500);
            }
            finally
            {
                await PageForms.PostForm(c, off, "settings.ivp/save");
                using var dc = new AlraNixDataContext(cs);
                dc.Users.Where(u => u.Id == 1).ExecuteUpdate(x => x.SetProperty(u => u.Email, "admin@localhost"));
            }
            Assert.True(Queued());
            Assert.Contains(await SendQueued(), m => m.Contains($"Subject: Task #{id}: {name}"));

            bool Queued()
            {
                using var dc = new AlraNixDataContext(cs);
                return dc.Notifications.Any(n => n.TaskId == id && n.Recipient.Contains("executor@alranix.test") && n.Body.Contains("comment " + name));
            }
        }

        [Fact]
        public async Task MailBecomesATaskAndItsReplyAComment()
        {
            if (Directory.Exists("/tmp/alranix-mail/maildir")) Directory.Delete("/tmp/alranix-mail/maildir", true);
            StartMail();
            try
            {
                var subject = "import " + Guid.NewGuid();
                int accountId;
                using (var dc = new AlraNixDataContext(cs))
                {
                    var a = new ImportMailAccount { Name = subject, TypeId = (int)MailConnectType.IMAP, AuthenticationMode = (int)MailAuthenticationMethods.All, Server = "127.0.0.1", Port = 1143, Account = "agent", Password = "agent", CreateTask = true, CreateTaskCommentFromReply = true, CreateFromUnregUsers = true, DefaultUserId = 1 };
                    a.IMAccountRules.Add(new IMAccountRule { ServiceId = 1, TaskTypeId = 1, PriorityId = dc.Priorities.First().Id, StatusId = 1 });
                    dc.ImportMailAccounts.Add(a);
                    dc.SaveChanges();
                    accountId = a.Id;
                }
                Send(subject, "first mail");
                var id = await Import(accountId, dc => dc.Tasks.Where(t => t.Name == subject).Select(t => t.Id).FirstOrDefault());
                Assert.NotEqual(0, id);
                // The client answers the task's notification mails, in English and in Russian, their subjects kept.
                using (var dc = new AlraNixDataContext(cs))
                {
                    var readers = new[] { "en", "ru" }.Select(l => new User { Name = l + subject, Login = l + subject, Email = l + "@alranix.test", RoleId = Client(dc), Company = dc.Companies.First(), CurrentLanguage = l }).ToArray();
                    dc.Users.AddRange(readers);
                    dc.SaveChanges();
                    NotificationSender.ProcessNotification(dc, dc.Tasks.Single(t => t.Id == id), "", NotificationEvent.TaskChanged, UpdatedColumns.None, readers, dc.NotificationTemplates.First(t => t.TypeId == (int)TemplateType.TaskNotification && t.isDefault), true);
                    dc.SaveChanges();
                    foreach (var mailed in dc.Notifications.Where(n => n.TaskId == id).Select(n => n.Subject).ToList()) Send("RE: " + mailed, "reply text");
                }
                Assert.NotEqual(0, await Import(accountId, dc => dc.TaskLifetimes.Count(c => c.TaskId == id && c.Comments.Contains("reply text")) / 2));
                using var check = new AlraNixDataContext(cs);
                check.ImportMailAccounts.Where(a => a.Id == accountId).ExecuteUpdate(s => s.SetProperty(a => a.Disable, true));
            }
            finally { Run("mailhost.sh", "stop"); }
        }

        [Fact]
        public async Task SubCompanyUserRepliesWithAStatusAndTheTaskTakesTheCommentAndTheStatus()
        {
            if (Directory.Exists("/tmp/alranix-mail/maildir")) Directory.Delete("/tmp/alranix-mail/maildir", true);
            StartMail();
            try
            {
                var name = "sub" + Guid.NewGuid().ToString("N")[..8];
                int id, to, accountId;
                using (var dc = new AlraNixDataContext(cs))
                {
                    var user = new User { Name = name, Login = name, Email = name + "@alranix.test", RoleId = Client(dc), Company = new Company { Name = name, TypeId = 1, ParentId = dc.Companies.First().Id } };
                    var a = new ImportMailAccount { Name = name, TypeId = (int)MailConnectType.IMAP, AuthenticationMode = (int)MailAuthenticationMethods.All, Server = "127.0.0.1", Port = 1143, Account = "agent", Password = "agent", CreateTaskCommentFromReply = true };
                    var task = NewTask(dc, name);
                    task.Creator = user;
                    dc.AddRange(a, new ServiceCompany { ServiceId = task.ServiceId, Company = user.Company });
                    dc.SaveChanges();
                    (id, accountId) = (task.Id, a.Id);
                    to = dc.WorkflowStatusMatrixes.OrderBy(w => w.Id).First(w => w.RoleId == user.RoleId && w.FromStatusId == task.StatusId).ToStatusId;
                }
                Send($"RE: #{id} {name} ||{to}", "reply text", name + "@alranix.test");
                Assert.NotEqual(0, await Import(accountId, dc => dc.TaskLifetimes.Count(c => c.TaskId == id && c.Comments.Contains("reply text"))));
                using var check = new AlraNixDataContext(cs);
                Assert.Equal(to, check.Tasks.Single(t => t.Id == id).StatusId);
                check.ImportMailAccounts.Where(a => a.Id == accountId).ExecuteUpdate(s => s.SetProperty(a => a.Disable, true));
            }
            finally { Run("mailhost.sh", "stop"); }
        }

        private async Task<int> Import(int accountId, Func<AlraNixDataContext, int> found)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var watcher = new MailWatcher(cs, NullLogger.Instance, new EventLogger(cs, false), ConfigurationHelper.AppSettings, cts.Token);
            var run = watcher.StartWatching(accountId, false);
            var result = 0;
            while (!cts.IsCancellationRequested && result == 0)
            {
                await Task.Delay(1000);
                using var dc = new AlraNixDataContext(cs);
                result = found(dc);
            }
            cts.Cancel();
            try { await run; } catch (OperationCanceledException) { }
            return result;
        }

        [Fact]
        public async Task SmsGoesThroughTheGatewaySavedOnItsPage()
        {
            var log = Path.GetTempFileName();
            using var stub = Python("sms_stub.py", "SMS_STUB_LOG", log, 18081);
            using var dc = new AlraNixDataContext(cs);
            var enabled = dc.SmsGateways.Where(g => !g.Disabled).Select(g => g.Id).ToList();
            try
            {
                var c = await web.SignedIn();
                var page = await c.GetStringAsync("/smsgateway.ivp/view");
                var box = PageForms.Attr(Regex.Match(page, "<input[^>]*name=\"selectedgateway\"[^>]*>").Value, "value");
                await c.PostAsync("/smsgateway.ivp/save", new FormUrlEncodedContent(PageForms.FieldsOf(page, "GatewayURL", "http://127.0.0.1:18081/", "FromPhone", "paged", "UserName", "u", "Password", "pw", "selectedgateway", box)));
                var body = "sms " + Guid.NewGuid();
                dc.Notifications.Add(new Notification { Recipient = "+79990001122", Subject = "s", Title = "s", Body = body, IsSms = true, InsertDate = DateTime.Now });
                dc.SaveChanges();
                using (var agent = await Agent()) Assert.True(agent.SendSmsNotification(3));
                Assert.Contains("naming=paged&login=&password=pw", File.ReadAllLines(log).Single(l => l.Contains(body)));
            }
            finally
            {
                stub.Kill();
                File.Delete(log);
                dc.SmsGateways.ExecuteUpdate(s => s.SetProperty(g => g.Disabled, g => !enabled.Contains(g.Id)));
            }
        }

        [Fact]
        public async Task SmsReachesTheGateway()
        {
            var log = Path.GetTempFileName();
            using var stub = Python("sms_stub.py", "SMS_STUB_LOG", log, 18081);
            using var dc = new AlraNixDataContext(cs);
            var enabled = dc.SmsGateways.Where(g => !g.Disabled).Select(g => g.Id).ToList();
            try
            {
                var body = "sms " + Guid.NewGuid();
                dc.SmsGateways.Where(g => enabled.Contains(g.Id)).ExecuteUpdate(s => s.SetProperty(g => g.Disabled, true));
                dc.SmsGateways.Add(new SmsGateway { Name = "MTC", GatewayURL = "http://127.0.0.1:18081/", SiteURL = "", FromPhone = "desk", Password = "x", UserName = "x" });
                dc.Notifications.Add(new Notification { Recipient = "+79990001122", Subject = "s", Title = "s", Body = body, IsSms = true, InsertDate = DateTime.Now });
                dc.SaveChanges();
                using (var agent = await Agent()) Assert.True(agent.SendSmsNotification(3));
                Assert.Contains(body, File.ReadAllText(log));
                using var check = new AlraNixDataContext(cs);
                Assert.True(check.Notifications.First(n => n.Body == body).IsSent);
            }
            finally
            {
                stub.Kill();
                File.Delete(log);
                dc.SmsGateways.ExecuteUpdate(s => s.SetProperty(g => g.Disabled, g => !enabled.Contains(g.Id)));
            }
        }

        [Fact]
        public async Task AdSyncImportsTheDirectoryUsers()
        {
            Run("ldaphost.sh", "start");
            try
            {
                using (var dc = new AlraNixDataContext(cs))
                {
                    dc.ADSyncProfiles.Add(new ADSyncProfile { Name = "test", Enabled = true, LDAPPath = "127.0.0.1:3890/dc=alranix,dc=test", UserRoleId = Client(dc),
                        UserLogin = "{sAMAccountName}", UserName = "{displayName}", UserEmail = "{mail}", SyncUserName = "cn=admin,dc=alranix,dc=test", SyncPassword = "admin", ManualSyncRequired = true });
                    dc.SaveChanges();
                }
                using (var agent = await Agent()) agent.SynchronizeWithActiveDirectory(false);
                using var check = new AlraNixDataContext(cs);
                var user = check.Users.Include(u => u.Company).FirstOrDefault(u => u.Login == "ivanov");
                Assert.Equal("ivanov@alranix.test", user?.Email);
                Assert.Equal("Helpdesk", user.Company.Name);
                Assert.Contains(check.Users, u => u.Login == "sidorov");
            }
            finally { Run("ldaphost.sh", "stop"); }
        }

        [Fact]
        public async Task ZabbixSyncImportsHostsAsAssets()
        {
            using var stub = Python("zabbix_stub.py", "ZABBIX_STUB_PORT", "18080", 18080);
            try
            {
                using (var dc = new AlraNixDataContext(cs))
                {
                    var p = new AssetZabbixProfile { Name = "test", Server = "127.0.0.1:18080", Login = "Admin", Password = "zabbix", Enabled = true, ManualSyncRequired = true, ScheduleTime = DateTime.Today };
                    p.AssetZabbixProfileTemplates.Add(new AssetZabbixProfileTemplate { TemplateId = 10001, UpdateFields = true });
                    dc.AssetZabbixProfiles.Add(p);
                    dc.SaveChanges();
                }
                using (var agent = await Agent()) agent.ZabbixSync(false);
                var list = await (await web.SignedIn()).GetStringAsync("/assettable.ivp/list");
                Assert.Contains("web01", list);
                Assert.Contains("db01", list);
            }
            finally { stub.Kill(); }
        }

        [Fact]
        public async Task PushReachesTheApnsStandIn()
        {
            var token = "ios-" + Guid.NewGuid();
            int deviceId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var t = NewTask(dc, "push " + token);
                var device = new UserDevice { UserId = 1, Token = token, UserDeviceType = (byte)UserDeviceTypeEnum.IOS };
                var push = new PushNotification { Message = "push " + token, TaskId = t.Id, InsertDate = DateTime.Now, Status = 1 };
                dc.PushNotificationDevices.Add(new PushNotificationDevice { PushNotification = push, UserDevice = device, Status = 1 });
                dc.SaveChanges();
                deviceId = device.Id;
            }
            using (var agent = await Agent()) await agent.SendPushNotifications(25, null, null, null, null);
            Assert.Contains(ApnsService.Sent, s => s.Token == token);
            using var check = new AlraNixDataContext(cs);
            Assert.Equal(2, check.PushNotificationDevices.First(d => d.UserDeviceId == deviceId).Status);
        }

        [Fact]
        public async Task ResolvedTaskCreatorIsAskedToCloseIt()
        {
            var name = "resolved " + Guid.NewGuid();
            ResolvedTaskOf(name, "creator@alranix.test", "en");
            await AskToCloseResolved();
            using var check = new AlraNixDataContext(cs);
            // The seeded template's text.
            Assert.Contains(check.Notifications, n => n.Recipient.Contains("creator@alranix.test") && n.Body.Contains(name) && n.Body.Contains("is resolved"));
        }

        [Fact]
        public async Task TimedTransitionChangesTheStatus()
        {
            await TransitionMovesTheTask(AutoTransitionType.Status, 1, t => t.LastStatusChangedDate = DateTime.Now.AddMinutes(-10));
        }

        [Fact]
        public async Task BeforeDeadlineTransitionMovesATaskWhoseDeadlineIsWithinTheRuleTime()
        {
            await TransitionMovesTheTask(AutoTransitionType.Deadline, 60, t => t.Deadline = DateTime.Now.AddMinutes(10));
        }

        // A workflow rule of this type and time moves a task of its from-status, set as given, to its to-status.
        private async Task TransitionMovesTheTask(AutoTransitionType type, int time, Action<DomainTask> set)
        {
            int id, toId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var from = new Status { NameXmlMapped = "<Language><En>from</En></Language>" };
                var to = new Status { NameXmlMapped = "<Language><En>to</En></Language>" };
                dc.Status.AddRange(from, to);
                dc.SaveChanges();
                dc.WorkflowStatusMatrixes.Add(new WorkflowStatusMatrix { WorkflowId = dc.Workflows.First().Id, FromStatusId = from.Id, ToStatusId = to.Id, AutoTransitionType = (int)type, Time = time });
                var t = NewTask(dc, "transition " + Guid.NewGuid());
                t.StatusId = from.Id;
                set(t);
                dc.SaveChanges();
                (id, toId) = (t.Id, to.Id);
            }
            using (var agent = await Agent()) await agent.UpdateTransactions();
            using var check = new AlraNixDataContext(cs);
            Assert.Equal(toId, check.Tasks.First(t => t.Id == id).StatusId);
        }

        [Fact]
        public async Task AutomaticStatusChangeGivesATaskWithoutALevelTheTermsOfTheFoundLevel()
        {
            int id;
            using (var dc = new AlraNixDataContext(cs)) id = NewTask(dc, "level " + Guid.NewGuid()).Id;
            using (var agent = await Agent()) await agent.AutomaticStatusChange();
            using var check = new AlraNixDataContext(cs);
            var task = check.Tasks.First(t => t.Id == id);
            // The seeded level applies to everything; its terms are minutes per priority.
            var norm = check.ServiceLevelPriorities.Single(p => p.ServiceLevelId == 1 && p.PriorityId == task.PriorityId);
            Assert.Equal(1, task.ServiceLevelId);
            Assert.Equal(norm.ResolutionTime, task.ResolutionDuration);
            Assert.NotNull(task.Deadline);
        }

        [Fact]
        public async Task AutomaticStatusChangeFindsALevelByTheServiceLevelDefinitionRule()
        {
            var name = "bylevelrule" + Guid.NewGuid().ToString("N")[..8];
            int id, ruleId;
            string before;
            using (var dc = new AlraNixDataContext(cs))
            {
                // A heavier rule bound to another user than the creator; the service level setting also
                // ticks User, the workflow setting does not.
                var other = new User { Name = name, Login = name, Email = name + "@alranix.test", RoleId = Client(dc), CompanyId = dc.Companies.First().Id };
                var rule = new ServiceLevelRule { ServiceLevel = new ServiceLevel { Name = name, Description = name }, Weight = 1000 };
                rule.ServiceLevelRuleUsers.Add(new ServiceLevelRuleUser { User = other });
                dc.ServiceLevelRules.Add(rule);
                var setting = dc.Settings.First(s => s.Key == "ServiceLevelDefinitionRule");
                before = setting.Value;
                setting.Value = before + ",User";
                dc.SaveChanges();
                (id, ruleId) = (NewTask(dc, name).Id, rule.Id);
            }
            try
            {
                using (var agent = await Agent()) await agent.AutomaticStatusChange();
            }
            finally
            {
                using var dc = new AlraNixDataContext(cs);
                // The rule would take every other task, as the seeded setting leaves users out.
                dc.Settings.First(s => s.Key == "ServiceLevelDefinitionRule").Value = before;
                dc.ServiceLevelRules.Remove(dc.ServiceLevelRules.Include(r => r.ServiceLevelRuleUsers).First(r => r.Id == ruleId));
                dc.SaveChanges();
            }
            using var check = new AlraNixDataContext(cs);
            Assert.Equal(1, check.Tasks.First(t => t.Id == id).ServiceLevelId);
        }

        [Fact]
        public async Task HourlyFilterSubscriptionIsMailed()
        {
            var name = "subscriber" + Guid.NewGuid().ToString("N")[..8];
            int userId, filterId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var u = new User { Name = name, Login = name, Email = "subscriber@alranix.test", RoleId = Client(dc), CompanyId = dc.Companies.First().Id, CurrentLanguage = "en" };
                dc.Users.Add(u);
                dc.SaveChanges();
                userId = u.Id;
            }
            var c = await web.SignedIn();
            try
            {
                // The task list searched, saved as a filter and subscribed to on the saved filters' Subscribe form.
                var list = await c.GetStringAsync("/Task?tb_search=" + name);
                await c.PostAsync("/Task/SaveState", PageForms.Form(PageForms.BrowserFields(list, "/Task/SaveState").Where(f => f.Item1 != "FilterName").Append(("FilterName", name)).ToArray()));
                using (var dc = new AlraNixDataContext(cs)) filterId = dc.Filter.Single(f => f.Name == name).Id;
                var form = await c.GetStringAsync("/filternotification.ivp/create");
                await c.PostAsync("/filternotification.ivp/save", new FormUrlEncodedContent(PageForms.FieldsOf(form, "FilterId", filterId + "", "UserId", userId + "", "PeriodId", (int)SubscribePeriod.Hour + "")));
                using (var agent = await Agent()) await agent.GenerateSubscribeNotifications("09:00", false, null, null, null, false);
                using var check = new AlraNixDataContext(cs);
                // The seeded subscription template names the filter and links the list that shows it.
                var body = check.Notifications.Single(n => n.Recipient.Contains("subscriber@alranix.test") && n.Subject.Contains(name)).Body;
                var link = new Uri(Regex.Match(body, @"http\S+").Value).PathAndQuery;
                Assert.Equal($"/task/Index?stateid={filterId}", link);
                var page = await c.GetStringAsync(link);
                Assert.Contains($"name=\"tb_search\" value=\"{name}\"", page);
                Assert.Contains($"name=\"OldFilterId\" value=\"{filterId}\"", page);
            }
            finally { await c.GetAsync("/Task?reset=True"); }
        }

        [Fact]
        public async Task PurgeRemovesOnlyOldRows()
        {
            var name = "purge " + Guid.NewGuid();
            using (var dc = new AlraNixDataContext(cs))
            {
                dc.EventLog.Add(new EventLog { Date = DateTime.Now.AddDays(-100), Name_RU = name, Name_EN = "old", TypeId = (int)EventLogType.InternalError });
                dc.EventLog.Add(new EventLog { Date = DateTime.Now, Name_RU = name, Name_EN = "new", TypeId = (int)EventLogType.InternalError });
                dc.SaveChanges();
            }
            using (var agent = await Agent()) Assert.True(await agent.StartClearTableProcedure(ClearTable.EventLog, 90, cs, 60) >= 1);
            using var check = new AlraNixDataContext(cs);
            Assert.Equal(new[] { "new" }, check.EventLog.Where(l => l.Name_RU == name).Select(l => l.Name_EN).ToArray());
        }

        [Fact]
        public async Task MailAccountAndRuleMadeFromThePagesImportAMailIntoATaskUnderTheRule()
        {
            var c = await web.SignedIn();
            async Task<HttpResponseMessage> Post(string html, params (string, string)[] over) =>
                await c.PostAsync("/" + PageForms.Attr(html.Substring(html.IndexOf("<form")), "action"), PageForms.Form(PageForms.BrowserFields(html).Where(f => over.All(o => o.Item1 != f.Item1)).Concat(over).ToArray()));
            var subject = "printer jam " + Guid.NewGuid();
            var accounts = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/status.ivp/list"), "href=\"([^\"]+)\">Mail import accounts<").Groups[1].Value);
            var saved = await Post(await c.GetStringAsync("/" + Regex.Match(accounts, "importmailaccount.ivp/create").Value), ("Name", subject), ("TypeId", (int)MailConnectType.IMAP + ""), ("Server", "127.0.0.1"), ("Port", "1143"),
                ("Account", "agent"), ("Password", "agent"), ("AuthenticationMode", (int)MailAuthenticationMethods.All + ""), ("CreateTask", "true"), ("CreateFromUnregUsers", "true"), ("DefaultUserId", "1"));
            var account = await c.GetStringAsync(saved.Headers.Location);
            var accountId = int.Parse(saved.Headers.Location!.ToString().Split('/')[^1]);
            var rules = await c.GetStringAsync("/" + Regex.Match(account, "importmailaccountrule.ivp/list[^\"]*").Value);
            var form = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(rules, "importmailaccountrule.ivp/create[^\"]*").Value));
            // A browser posts the form's relative action against the page's base, as the tests do.
            Assert.Contains("<base href=", form);
            string[] Options(string select) => Regex.Matches(Regex.Match(form, "name=\"" + select + "\".*?</select>", RegexOptions.Singleline).Value, "<option value=\"(\\d+)\"").Select(m => m.Groups[1].Value).ToArray();
            var priority = Options("PriorityId").Last();
            Assert.Matches("class=\"errors\">\\s*<li>abc is not", await (await Post(form, ("Weight", "abc"))).Content.ReadAsStringAsync());
            using (var dc = new AlraNixDataContext(cs)) Assert.False(dc.IMAccountRules.Any(r => r.ImportMailAccountId == accountId));
            await Post(form, ("Weight", "5"), ("tid[]", "printer"), ("ServicePath", "1"), ("StatusId", Options("StatusId")[0]), ("PriorityId", priority));
            if (Directory.Exists("/tmp/alranix-mail/maildir")) Directory.Delete("/tmp/alranix-mail/maildir", true);
            StartMail();
            try
            {
                Send(subject, "the tray is stuck");
                var id = await Import(accountId, dc => dc.Tasks.Where(t => t.Name == subject).Select(t => t.Id).FirstOrDefault());
                using var check = new AlraNixDataContext(cs);
                var task = check.Tasks.Single(t => t.Id == id);
                Assert.Equal(1, task.ServiceId);
                Assert.Equal(int.Parse(priority), task.PriorityId);
                check.ImportMailAccounts.Where(a => a.Id == accountId).ExecuteUpdate(s => s.SetProperty(a => a.Disable, true));
            }
            finally { Run("mailhost.sh", "stop"); }
        }

        [Fact]
        public async Task MailUnderARuleWithoutAStatusBringsTheSenderTheErrorMail()
        {
            var c = await web.SignedIn();
            var subject = "no status " + Guid.NewGuid();
            int accountId;
            using (var dc = new AlraNixDataContext(cs))
            {
                var a = new ImportMailAccount { Name = subject, TypeId = (int)MailConnectType.IMAP, AuthenticationMode = (int)MailAuthenticationMethods.All, Server = "127.0.0.1", Port = 1143, Account = "agent", Password = "agent", CreateTask = true, CreateFromUnregUsers = true, DefaultUserId = 1 };
                dc.ImportMailAccounts.Add(a);
                dc.SaveChanges();
                accountId = a.Id;
            }
            var rules = await c.GetStringAsync($"/importmailaccountrule.ivp/list?id={accountId}");
            var form = await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(rules, "importmailaccountrule.ivp/create[^\"]*").Value));
            await c.PostAsync("/" + PageForms.Attr(form.Substring(form.IndexOf("<form")), "action"), PageForms.Form(PageForms.BrowserFields(form).ToArray()));
            using (var dc = new AlraNixDataContext(cs)) Assert.Null(dc.IMAccountRules.Single(r => r.ImportMailAccountId == accountId).StatusId);
            if (Directory.Exists("/tmp/alranix-mail/maildir")) Directory.Delete("/tmp/alranix-mail/maildir", true);
            StartMail();
            try
            {
                Send(subject, "no status");
                Assert.NotEqual(0, await Import(accountId, dc => dc.Notifications.Count(n => n.Recipient == "client@alranix.test" && n.Subject == "Re: " + subject)));
                using var check = new AlraNixDataContext(cs);
                check.ImportMailAccounts.Where(a => a.Id == accountId).ExecuteUpdate(s => s.SetProperty(a => a.Disable, true));
            }
            finally { Run("mailhost.sh", "stop"); }
        }

        /// <summary>A resolved, not closed task of a new client who reads mail in the given language; its id.</summary>
        private int ResolvedTaskOf(string name, string email, string language)
        {
            using var dc = new AlraNixDataContext(cs);
            var u = new User { Name = name, Login = name, Email = email, RoleId = Client(dc), CompanyId = dc.Companies.First().Id, CurrentLanguage = language };
            dc.Users.Add(u);
            dc.SaveChanges();
            var t = NewTask(dc, name);
            t.CreatorId = u.Id;
            t.StatusId = dc.Status.First(s => s.IsFixed && !s.IsFinal).Id;
            dc.SaveChanges();
            return t.Id;
        }

        /// <summary>The agent's job that asks the creators of resolved tasks to close them.</summary>
        private async Task AskToCloseResolved()
        {
            using var check = new AlraNixDataContext(cs);
            if (!check.Smtps.Any()) check.Smtps.Add(new Smtp { Name = "test", Server = "127.0.0.1", Port = 2525, EmailFrom = "desk@alranix.test", IsDefault = true });
            check.SaveChanges();
            // The job takes the first SMTP and stops if it is archived: other tests' archived ones stay out of the way meanwhile.
            var archived = check.Smtps.Where(s => s.IsArchive).Select(s => s.Id).ToList();
            check.Smtps.Where(s => archived.Contains(s.Id)).ExecuteUpdate(x => x.SetProperty(s => s.IsArchive, false));
            try
            {
                using var agent = await Agent();
                agent.SendNotificationOfClosedTaskTime = 0;
                await agent.SendNotificationsOfClosedTaskAsync();
            }
            finally { check.Smtps.Where(s => archived.Contains(s.Id)).ExecuteUpdate(x => x.SetProperty(s => s.IsArchive, true)); }
        }

        [Fact]
        public async Task TemplateSubjectSavedOnItsScreenReachesTheMailsOfItsLanguage()
        {
            var k = Guid.NewGuid().ToString("N")[..8];
            var c = await web.SignedIn();
            // The screen's list opens the template of the "resolved, not closed" mails.
            var view = "/" + Regex.Match(await c.GetStringAsync("/notificationtemplate.ivp/list"), "href=\"(notificationtemplate.ivp/view/\\d+)\">Open</a>\\s*</td>\\s*<td>\\d+</td>\\s*<td>Task must be closed<").Groups[1].Value;
            async Task<string> Save(string subject)
            {
                var page = await c.GetStringAsync(view);
                var form = PageForms.BrowserFields(page, "notificationtemplate.ivp/save").Select(f => f.Item1 == "Subject" ? (f.Item1, subject) : f).ToArray();
                Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/notificationtemplate.ivp/save", PageForms.Form(form))).StatusCode);
                return page;
            }
            var english = await Save("Close task %id%, " + k);
            // The page's language link, followed from the template's page, sets the language and leads back to it, now in Russian.
            async Task Language(string lang)
            {
                var change = new HttpRequestMessage(HttpMethod.Get, "/" + Regex.Match(english, $"href=\"(language.ivp/change/{lang})\"").Groups[1].Value);
                change.Headers.Referrer = new Uri(c.BaseAddress, view);
                Assert.Equal(change.Headers.Referrer, (await c.SendAsync(change)).Headers.Location);
            }
            await Language("ru");
            Assert.StartsWith("Закройте заявку", PageForms.Val(await Save("Закройте заявку %id%, " + k), "Subject"));
            // The link also keeps the administrator's own language: back to English.
            await Language("en");
            var en = ResolvedTaskOf("en " + k, "en" + k + "@alranix.test", "en");
            var ru = ResolvedTaskOf("ru " + k, "ru" + k + "@alranix.test", "ru");
            await AskToCloseResolved();
            using var check = new AlraNixDataContext(cs);
            Assert.Equal($"Close task {en}, {k}", check.Notifications.Single(n => n.TaskId == en).Subject);
            Assert.Equal($"Закройте заявку {ru}, {k}", check.Notifications.Single(n => n.TaskId == ru).Subject);
        }
    }
}
