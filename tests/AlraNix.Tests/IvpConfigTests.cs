using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    [Collection("web")]
    public class IvpConfigTests
    {
        private readonly WebFixture web;

        public IvpConfigTests(WebFixture web) => this.web = web;

        /// <summary>Posts a form to {screen}.ivp/save and returns the id of the saved record from the redirect to view/{id}.</summary>
        private static async Task<int> Save(HttpClient c, string screen, HttpContent form)
        {
            var r = await c.PostAsync($"/{screen}.ivp/save", form);
            Assert.True(r.StatusCode == HttpStatusCode.Redirect, screen + ": " + await r.Content.ReadAsStringAsync());
            return int.Parse(r.Headers.Location!.ToString().Split('/').Last());
        }

        private static MultipartFormDataContent WithImage(string file, params string[] kv)
        {
            var m = new MultipartFormDataContent();
            for (int i = 0; i < kv.Length; i += 2) m.Add(new StringContent(kv[i + 1]), kv[i]);
            // 1x1 PNG
            m.Add(new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC")), file, "i.png");
            return m;
        }

        private static string Key() => Guid.NewGuid().ToString("N")[..8];

        /// <summary>Registers a task through the public page with the token of an outside site.</summary>
        private async Task<int> RegisterPublicTask(string name, string roleid = "3")
        {
            var admin = await web.SignedIn();
            using (var dc = new AlraNixDataContext())
                if (!dc.Settings.Any(s => s.Key == "TokenKey"))
                    await Save(admin, "settings", Form("id", "", "Key", "TokenKey", "Value", "v9key", "SortOrder", "1"));
            string key;
            using (var dc = new AlraNixDataContext()) key = dc.Settings.Single(s => s.Key == "TokenKey").Value;
            var email = Key() + "@example.com";
            var token = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("Visitor" + email + key))).ToLowerInvariant();
            return await Save(web.Client(), "registertask", Form("name", "Visitor", "email", email, "token", token, "serviceid", "1",
                "companyid", "1", "roleid", roleid, "taskname", name, "description", "help"));
        }

        [Fact]
        public async Task RequestConfigurationIsCreatedAndUsedByReports()
        {
            var c = await web.SignedIn();
            var k = Key();
            var status = await Save(c, "status", WithImage("file16", "id", "", "Name", "St" + k, "SortOrder", "90", "Color", "#ff0000"));
            var priority = await Save(c, "priority", WithImage("file16", "id", "", "Name", "Pr" + k, "SortOrder", "90"));
            var category = await Save(c, "category", Form("id", "", "Name", "Ca" + k));
            var evaluation = await Save(c, "evaluation", Form("id", "", "Name", "Ev" + k, "Number", "7"));
            using (var dc = new AlraNixDataContext())
            {
                Assert.NotNull(dc.Status.Single(s => s.Id == status).Image16);
                Assert.NotNull(dc.Priorities.Single(s => s.Id == priority).Image16);
                Assert.True(dc.Categories.Any(s => s.Id == category) && dc.Evaluations.Any(s => s.Id == evaluation));
            }
            // An empty tb_search clears a search kept in the administrator's list state (the MVC screens of the same name share it).
            foreach (var (screen, name) in new[] { ("status", "St"), ("priority", "Pr"), ("category", "Ca"), ("evaluation", "Ev") })
                Assert.Contains(name + k, await c.GetStringAsync($"/{screen}.ivp/list?tb_search="));
            // A new status becomes a column of the category report.
            Assert.Contains("St" + k, await c.GetStringAsync("/categoryreport.ivp/list"));
            // A new status needs its icon.
            var noIcon = await c.PostAsync("/status.ivp/save", Form("id", "", "Name", "X" + k));
            Assert.Equal(HttpStatusCode.OK, noIcon.StatusCode);
            using (var dc = new AlraNixDataContext()) Assert.Equal(0, dc.Status.Count(s => s.Id > status));
        }

        [Fact]
        public async Task FieldLanguagesOfANameAreSaved()
        {
            var c = await web.SignedIn();
            var id = await Save(c, "category", Form("id", "", "Name", "Fl" + Key()));
            Assert.Contains("name=\"lang_En\"", await c.GetStringAsync($"/fieldlanguage.ivp/load?table=Categories&field=NameXml&id={id}"));
            var k = Key();
            await c.PostAsync("/fieldlanguage.ivp/save", Form("table", "Categories", "field", "NameXml", "id", id.ToString(), "lang_En", "En" + k, "lang_De", "De" + k));
            using var dc = new AlraNixDataContext();
            var xml = dc.Categories.Single(x => x.Id == id).NameXml;
            Assert.Equal(("En" + k, "De" + k), (xml.Element("En")?.Value, xml.Element("De")?.Value));
        }

        [Fact]
        public async Task SavedFilterIsStoredRenamedAndMadeDefault()
        {
            var c = await web.SignedIn();
            var name = "F" + Key();
            await c.PostAsync("/Task/SaveState", Form("FilterName", name, "CommonFilter", "true", "fltname", "hello", "fttname", "1"));
            int id;
            using (var dc = new AlraNixDataContext()) id = dc.Filter.Single(f => f.Name == name).Id;
            Assert.Contains(name, await c.GetStringAsync("/savedfilter.ivp/filterslist"));
            await c.PostAsync("/savedfilter.ivp/rename", Form("id", id.ToString(), "name", name + "x"));
            await c.PostAsync("/savedfilter.ivp/setdefault", Form("id", id.ToString()));
            using (var dc = new AlraNixDataContext())
            {
                var f = dc.Filter.Single(x => x.Id == id);
                Assert.Equal((name + "x", true, (int?)null), (f.Name, f.IsDefault, f.UserId));
                Assert.Contains("fltname=hello", f.SerializeFilter);
            }
        }

        [Fact]
        public async Task CommonFilterIsNotRenamedMadeDefaultOrDeletedByAClient()
        {
            var c = await web.SignedIn();
            var name = "F" + Key();
            await c.PostAsync("/Task/SaveState", Form("FilterName", name, "CommonFilter", "true", "fltname", "hello"));
            int id;
            using (var dc = new AlraNixDataContext()) id = dc.Filter.Single(f => f.Name == name).Id;
            var login = "fc" + Key();
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var client = await web.SignedIn(login, "p1");
            await client.PostAsync("/savedfilter.ivp/rename", Form("id", id.ToString(), "name", name + "x"));
            await client.PostAsync("/savedfilter.ivp/setdefault", Form("id", id.ToString()));
            await client.PostAsync("/savedfilter.ivp/deletesavedstates", Form("id", id.ToString()));
            using (var dc = new AlraNixDataContext())
            {
                var f = dc.Filter.Single(x => x.Id == id);
                Assert.Equal((name, false), (f.Name, f.IsDefault));
            }
        }

        [Fact]
        public async Task NotificationTemplateIsEdited()
        {
            var c = await web.SignedIn();
            var id = await Save(c, "notificationtemplate", Form("id", "", "TypeId", "1", "SortOrder", "50", "Name", "Nt", "Subject", "S", "Message", "M"));
            var k = Key();
            Assert.Equal(id, await Save(c, "notificationtemplate", Form("id", id.ToString(), "TypeId", "1", "SortOrder", "50", "Name", "Nt", "Subject", "Subj" + k, "Message", "M")));
            Assert.Contains("Subj" + k, await c.GetStringAsync($"/notificationtemplate.ivp/view/{id}"));
        }

        [Fact]
        public async Task ScheduleWithDayExceptionIsSaved()
        {
            var c = await web.SignedIn();
            var id = await Save(c, "schedule", Form("id", "", "Name", "Sch" + Key(), "Description", "d"));
            var r = await c.PostAsync("/scheduledayexception.ivp/save",
                Form("id", "", "ScheduleId", id.ToString(), "Date", "2030-01-15", "TimeStart", "2030-01-15 10:00", "TimeEnd", "2030-01-15 15:00"));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            using var dc = new AlraNixDataContext();
            var ex = dc.ScheduleDayExceptions.Single(e => e.ScheduleId == id);
            Assert.Equal(new DateTime(2030, 1, 15, 10, 0, 0), ex.TimeStart);
            // Only one end of the working time is an error.
            await c.PostAsync("/scheduledayexception.ivp/save", Form("id", "", "ScheduleId", id.ToString(), "Date", "2030-01-16", "TimeStart", "2030-01-16 10:00"));
            Assert.Equal(1, dc.ScheduleDayExceptions.Count(e => e.ScheduleId == id));
        }

        [Fact]
        public async Task SmtpSettingsAreSavedAndTestMailArrives()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "hosts"))) root = Path.GetDirectoryName(root)!;
            var dir = Path.Combine(Path.GetTempPath(), "ivpconfig-mail");
            void Host(string cmd)
            {
                var p = new ProcessStartInfo("sh", $"{root}/stubs/hosts/mailhost.sh {cmd}");
                p.Environment["MAILHOST_DIR"] = dir; p.Environment["SMTP_PORT"] = "2591"; p.Environment["IMAP_PORT"] = "1591";
                Process.Start(p)!.WaitForExit();
            }
            Host("start");
            try
            {
                var c = await web.SignedIn();
                var id = await Save(c, "smtp", Form("id", "", "Name", "Local", "Server", "127.0.0.1", "Port", "2591", "EmailFrom", "desk@example.com", "AuthorizationMode", "0"));
                using (var dc = new AlraNixDataContext()) Assert.Equal(2591, dc.Smtps.Single(s => s.Id == id).Port);
                var answer = await (await c.PostAsync("/smtp.ivp/verifyemailserver", Form("server", "127.0.0.1", "port", "2591", "authorizationmode", "0",
                    "account", "", "password", "x", "emailfrom", "desk@example.com", "emailto", "agent@example.com"))).Content.ReadAsStringAsync();
                Assert.Equal("\"agent@example.com\"", answer);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "maildir", "agent", "new")));
                // A wrong address is refused before connecting.
                Assert.Contains("IsOK\":false", await (await c.PostAsync("/smtp.ivp/verifyemailserver", Form("server", "127.0.0.1", "port", "2591",
                    "authorizationmode", "0", "password", "x", "emailfrom", "desk", "emailto", "agent@example.com"))).Content.ReadAsStringAsync());
            }
            finally { Host("stop"); }
        }

        [Fact]
        public async Task AnonymousVisitorRegistersTaskOnPublicPage()
        {
            var id = await RegisterPublicTask("Public " + Key());
            using (var dc = new AlraNixDataContext())
            {
                var task = dc.Tasks.Single(t => t.Id == id);
                Assert.Equal(1, task.ServiceId);
                Assert.Equal("Visitor", dc.Users.Single(u => u.Id == task.CreatorId).Name);
            }
            var anon = web.Client();
            Assert.Contains("name=\"captcha\"", await anon.GetStringAsync("/registertask.ivp"));
            // A wrong token or a wrong captcha registers nothing.
            foreach (var f in new[] { Form("name", "V", "email", "v@example.com", "token", "bad", "serviceid", "1", "taskname", "T"),
                                      Form("serviceid", "1", "taskname", "T", "description", "d", "captcha", "nope") })
            {
                var r = await anon.PostAsync("/registertask.ivp/save", f);
                Assert.NotEqual(HttpStatusCode.Redirect, r.StatusCode);
            }
        }

        [Fact]
        public async Task NewVisitorOnThePublicPageTakesItsCompanyDefaultRoleAndNotThePostedOne()
        {
            var id = await RegisterPublicTask("Role " + Key(), "1");
            using var dc = new AlraNixDataContext();
            var creatorId = dc.Tasks.Single(t => t.Id == id).CreatorId;
            Assert.Equal(3, dc.Users.Single(u => u.Id == creatorId).RoleId);
        }

        [Fact]
        public async Task QuestionnaireIsFilledInByTheCreatorOnceAndLowMarkIsReported()
        {
            var tid = await RegisterPublicTask("Q " + Key());
            var q = new Questionnaire { Name = "Q", NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", "Q")), MinimalMark = 3, Emails = "Boss@Example.com" };
            var question = new QuestionnaireQuestion { Questionnaire = q, QuestionXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", "How?")) };
            QuestionnaireAnswer Answer(int mark) => new() { QuestionnaireQuestion = question, Mark = mark, AnswerXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", "m" + mark)) };
            var (good, bad) = (Answer(5), Answer(1));
            using (var dc = new AlraNixDataContext())
            {
                dc.QuestionnaireAnswers.AddRange(good, bad);
                dc.Tasks.Single(t => t.Id == tid).CreatorId = 1;
                dc.SaveChanges();
            }
            var c = await web.SignedIn();
            var page = await c.GetStringAsync("/questionnaire.ivp/questionnaire/" + AlraNix.Common.Helpers.FormatHelper.EncodeRsa($"{tid}|{q.Id}"));
            Assert.Contains($"name=\"a{question.Id}\" value=\"{bad.Id}\"", page);
            var form = Form("id", tid.ToString(), "a" + question.Id, bad.Id.ToString());
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/questionnaire.ivp/saveform", form)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsync("/questionnaire.ivp/saveform", form)).StatusCode);
            using (var dc = new AlraNixDataContext())
            {
                Assert.Equal(bad.Id, dc.TaskQuestionnaireAnswers.Single(a => a.TaskId == tid).AnswerId);
                Assert.Equal("boss@example.com", dc.Notifications.Single(n => n.TaskId == tid).Recipient);
            }
        }

        [Fact]
        public async Task ReportsOpenWithTasksAndExportToExcel()
        {
            await RegisterPublicTask("Report " + Key());
            var c = await web.SignedIn();
            const string run = "?generateReport=true&fltstatusid=1&fttstatusid=1";
            // The reports start from their Reset link, as another test may have left a filter saved.
            await c.GetStringAsync("/servicereport.ivp/list?reset=true");
            await c.GetStringAsync("/creatorreport.ivp/list?reset=true");
            Assert.Contains("General support", await c.GetStringAsync("/servicereport.ivp/list" + run));
            Assert.Contains("Visitor", await c.GetStringAsync("/creatorreport.ivp/list" + run));
            foreach (var report in new[] { "categoryreport", "creatorreport", "oldexecutorreport", "servicereport", "oldservicereport", "statuschangereport",
                                           "statustimespentreport", "taskexpensesreport", "questionnairegeneralreport", "questionnairetaskreport" })
            {
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/{report}.ivp/list")).StatusCode);
                var x = await c.GetAsync($"/{report}.ivp/excel" + run);
                Assert.Equal("application/vnd.ms-excel", x.Content.Headers.ContentType?.MediaType);
                Assert.Equal(0xD0, (await x.Content.ReadAsByteArrayAsync())[0]);
            }
        }

        [Fact]
        public async Task DashboardCountsTasksByServiceAndStatus()
        {
            var c = await web.SignedIn();
            int Count(string page) => int.TryParse(System.Text.RegularExpressions.Regex.Match(page, @"General support</a>\s*</td>\s*<td[^>]*>\s*(\d+)").Groups[1].Value, out var n) ? n : 0;
            var before = Count(await c.GetStringAsync("/dashboard.ivp"));
            await RegisterPublicTask("Dash " + Key());
            Assert.Equal(before + 1, Count(await c.GetStringAsync("/dashboard.ivp")));
        }

        /// <summary>The fields of the page's first form as a browser posts them (PageForms.BrowserFields), one value a name.</summary>
        private static Dictionary<string, string> FormFields(string html)
        {
            var fields = new Dictionary<string, string>();
            foreach (var (name, value) in PageForms.BrowserFields(html))
                fields[name] = value;
            return fields;
        }

        /// <summary>Posts the page's form with the given values put in the fields it offers (each must be one of them).</summary>
        private static async Task<HttpResponseMessage> Submit(HttpClient c, string page, string action, params string[] kv)
        {
            var fields = FormFields(await c.GetStringAsync(page));
            for (int i = 0; i < kv.Length; i += 2)
            {
                Assert.True(fields.ContainsKey(kv[i]), page + " offers no " + kv[i]);
                fields[kv[i]] = kv[i + 1];
            }
            return await c.PostAsync(action, new FormUrlEncodedContent(fields));
        }

        [Fact]
        public async Task SavedFilterListOpensWithASubscription()
        {
            var c = await web.SignedIn();
            var name = "Sub" + Key();
            await c.PostAsync("/Task/SaveState", Form("FilterName", name, "CommonFilter", "true", "fltname", "hello", "fttname", "1"));
            int id;
            using (var dc = new AlraNixDataContext()) id = dc.Filter.Single(f => f.Name == name).Id;
            var r = await Submit(c, "/filternotification.ivp/create", "/filternotification.ivp/save", "FilterId", id.ToString(), "UserId", "1", "PeriodId", "3");
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var list = await c.GetStringAsync("/savedfilter.ivp/filterslist");
            Assert.Matches(name + "</td>(?s:.)*?: weekly</a>", list);
        }

        [Fact]
        public async Task DashboardShowsTheThreeGaugesWithFigures()
        {
            var tid = await RegisterPublicTask("Gauge " + Key());
            using (var dc = new AlraNixDataContext())
            {
                var task = dc.Tasks.Single(t => t.Id == tid);
                task.StatusId = 5;
                task.Closed = DateTime.Now;
                task.EvaluationId = 4;
                dc.SaveChanges();
            }
            var c = await web.SignedIn();
            var links = Regex.Matches(await c.GetStringAsync("/dashboard.ivp"), "<a href=\"(gauge\\.ivp/[a-z]+)\">").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "gauge.ivp/averageevaluation", "gauge.ivp/ticketsintime", "gauge.ivp/reactionintime" }, links);
            foreach (var link in links)
            {
                var figure = System.Text.Json.JsonDocument.Parse(await c.GetStringAsync("/" + link)).RootElement.EnumerateObject().Single().Value.GetDouble();
                Assert.True(figure > 0, link + ": " + figure);
            }
        }

        [Fact]
        public async Task QuestionnaireWithTwoQuestionsIsMadeFromItsForm()
        {
            var c = await web.SignedIn();
            var name = "Qn" + Key();
            var r = await Submit(c, "/questionnaire.ivp/create", "/questionnaire.ivp/save", "Name", name, "MinimalMark", "3", "q1", "Fast?", "aq1_a1", "Yes", "mq1_a1", "5");
            var id = int.Parse(r.Headers.Location!.ToString().Split('/').Last());
            var page = await c.GetStringAsync($"/questionnaire.ivp/view/{id}");
            var add = Regex.Match(page, "href=\"([^\"]+add=question)\"").Groups[1].Value;
            await Submit(c, "/" + add, "/questionnaire.ivp/save", "q0", "Kind?", "aq0_a1", "Yes", "mq0_a1", "5");
            using var dc = new AlraNixDataContext();
            var questions = dc.QuestionnaireQuestions.Where(q => q.QuestionnaireId == id).OrderBy(q => q.Id).ToList();
            Assert.Equal(new[] { "Fast?", "Kind?" }, questions.Select(q => q.Question));
            Assert.All(questions, q => Assert.Equal(5, q.QuestionnaireAnswers.Single(a => a.IsDefault).Mark));
        }

        [Fact]
        public async Task WatermarkImageAndExtensionAreSaved()
        {
            var c = await web.SignedIn();
            var page = await c.GetStringAsync("/watermark.ivp/view");
            var file = Regex.Match(page, "type=\"file\" name=\"([^\"]+)\"");
            Assert.True(file.Success, "no image input");
            var form = WithImage(file.Groups[1].Value);
            foreach (var f in FormFields(page)) form.Add(new StringContent(f.Value), f.Key);
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync("/watermark.ivp/save", form)).StatusCode);
            Assert.Equal(0x89, (await c.GetByteArrayAsync("/watermark.ivp/viewfile"))[0]);
            var name = "Ext" + Key();
            Assert.Equal(HttpStatusCode.Redirect, (await Submit(c, "/extension.ivp/create", "/extension.ivp/save", "Name", name)).StatusCode);
            using var dc = new AlraNixDataContext();
            Assert.False(dc.Extensions.Single(e => e.Name == name).System);
        }

        [Fact]
        public async Task EveryReportOnTheReportsPageOpensByItsLink()
        {
            var c = await web.SignedIn();
            var page = await c.GetStringAsync("/choosereport.ivp/list");
            var links = Regex.Matches(page[page.IndexOf("<h1>")..], "href=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("questionnairegeneralreport.ivp/list", links);
            Assert.Contains("questionnairetaskreport.ivp/list", links);
            // The API log answers 400 until its settings are given (README).
            foreach (var link in links.Where(l => !l.StartsWith("ApiLogging")))
            {
                var r = await c.GetAsync("/" + link);
                Assert.True(r.StatusCode == HttpStatusCode.OK, link + ": " + (int)r.StatusCode);
            }
            Assert.Contains("Number of requests in status &quot;New&quot;.", await c.GetStringAsync("/servicereport.ivp/list"));
        }

        [Fact]
        public async Task AssetIsAddedToAServiceFromItsAssetsPart()
        {
            var c = await web.SignedIn();
            var k = Key();
            var asset = new Asset { Name = "Sa" + k, Breadcrumbs = "Sa" + k, InventoryNumber = "Sa" + k, AssetType = new AssetType { Name = "T" + k }, Created = DateTime.Now };
            using (var dc = new AlraNixDataContext()) { dc.Assets.Add(asset); dc.SaveChanges(); }
            var part = Regex.Match(await c.GetStringAsync("/service.ivp/view/1"), "href=\"(serviceasset\\.ivp/[^\"]+)\"").Groups[1].Value;
            var page = await c.GetStringAsync("/" + part);
            Assert.Contains($"<option value=\"{asset.Id}\">{asset.Name}</option>", page);
            var fields = BrowserFields(page, "serviceasset.ivp/addasset").Append(("assetid", asset.Id.ToString()));
            page = await (await c.PostAsync("/serviceasset.ivp/addasset", Form(fields.ToArray()))).Content.ReadAsStringAsync();
            Assert.Contains($"name=\"ids[]\" value=\"{asset.Id}\"", page);
            using (var dc = new AlraNixDataContext()) Assert.True(dc.ServiceAssets.Any(s => s.ServiceId == 1 && s.AssetId == asset.Id));
            // Taken off again from the same page, so that service 1 stays open to every asset.
            fields = BrowserFields(page, "serviceasset.ivp/deleteassets").Append(("ids[]", asset.Id.ToString()));
            await c.PostAsync("/serviceasset.ivp/deleteassets", Form(fields.ToArray()));
            using (var dc = new AlraNixDataContext()) Assert.False(dc.ServiceAssets.Any(s => s.ServiceId == 1));
        }

        [Fact]
        public async Task EscalationRuleIsMadeEditedAndDeletedFromTheServicePage()
        {
            var c = await web.SignedIn();
            var name = "Esc" + Key();
            const string save = "serviceescalationrule.ivp/saveescalationrulename";
            var list = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/service.ivp/view/1"), "href=\"(serviceescalationrule\\.ivp/[^\"]+)\"").Groups[1].Value);
            var form = await c.GetStringAsync("/" + Regex.Match(list, "href=\"(serviceescalationrule\\.ivp/editableform/[^\"]+)\">Create<").Groups[1].Value);
            // Administrator joins as an executor; the Executor role and the task's opener are told.
            var fields = BrowserFields(form, save).Where(f => f.Item1 != "escalationrulename").Append(("escalationrulename", name))
                .Append(("escalationuids", "1")).Append(("escalationmemberuserexecutors", "1")).Append(("escalationrids", "2")).Append(("escalationtrids", "-1"));
            list = await (await c.PostAsync("/" + save, Form(fields.ToArray()))).Content.ReadAsStringAsync();
            form = await c.GetStringAsync("/" + Regex.Match(list, "href=\"(serviceescalationrule\\.ivp/editableform/\\d+)\">" + name + "<").Groups[1].Value);
            // Edited from its own form: renamed and the role taken off, the other members kept as the form shows them.
            fields = BrowserFields(form, save).Where(f => f.Item1 != "escalationrulename" && f.Item1 != "escalationrids").Append(("escalationrulename", name + "b"));
            list = await (await c.PostAsync("/" + save, Form(fields.ToArray()))).Content.ReadAsStringAsync();
            using (var dc = new AlraNixDataContext())
            {
                var rule = dc.ServiceEscalationRules.Single(r => r.Name == name + "b");
                Assert.Equal(new[] { "1 True", "-1 False" }, rule.ServiceEscalationRuleUsers.Select(u => (u.UserId ?? u.RoleId ?? u.RoleOnTaskId) + " " + u.IsExecutor).OrderByDescending(m => m));
                fields = BrowserFields(list, "serviceescalationrule.ivp/deleteescalationrules").Append(("ids[]", rule.Id.ToString())).ToList();
            }
            await c.PostAsync("/serviceescalationrule.ivp/deleteescalationrules", Form(fields.ToArray()));
            using (var dc = new AlraNixDataContext()) Assert.False(dc.ServiceEscalationRules.Any(r => r.Name == name + "b"));
        }

        [Fact]
        public async Task EscalationRuleIsNotChangedByAClient()
        {
            var c = await web.SignedIn();
            var name = "Esc" + Key();
            const string save = "serviceescalationrule.ivp/saveescalationrulename";
            var form = await c.GetStringAsync("/serviceescalationrule.ivp/editableform/0?serviceid=1");
            await c.PostAsync("/" + save, Form(BrowserFields(form, save).Where(f => f.Item1 != "escalationrulename").Append(("escalationrulename", name)).ToArray()));
            int id;
            using (var dc = new AlraNixDataContext()) id = dc.ServiceEscalationRules.Single(r => r.Name == name).Id;
            var login = "ec" + Key();
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            form = await c.GetStringAsync("/serviceescalationrule.ivp/editableform/" + id);
            await (await web.SignedIn(login, "p1")).PostAsync("/" + save, Form(BrowserFields(form, save).Where(f => f.Item1 != "escalationrulename").Append(("escalationrulename", name + "x")).ToArray()));
            using (var dc = new AlraNixDataContext()) Assert.Equal(name, dc.ServiceEscalationRules.Single(r => r.Id == id).Name);
        }

        [Fact]
        public async Task ExportTemplateIsSavedWithItsFileAndReadBack()
        {
            var c = await web.SignedIn();
            var list = await c.GetStringAsync("/exporttemplate.ivp/list/2");
            var page = await c.GetStringAsync("/" + Regex.Match(list, "href=\"(exporttemplate\\.ivp/create)\"").Groups[1].Value);
            var name = "Et" + Key();
            var form = new MultipartFormDataContent();
            foreach (var (k, v) in BrowserFields(page))
                form.Add(new StringContent(k == "Description" ? name : k == "ExportTemplateTypeId" ? "2" : v), k);
            var bytes = Encoding.UTF8.GetBytes("template " + name);
            form.Add(new ByteArrayContent(bytes), Regex.Match(page, "type=\"file\" name=\"([^\"]+)\"").Groups[1].Value, "card.docx");
            var saved = await c.PostAsync("/exporttemplate.ivp/save", form);
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
            var view = await c.GetStringAsync(saved.Headers.Location);
            Assert.Contains("<option value=\"2\" selected=\"selected\">", view);
            var file = Regex.Match(view, "href=\"(exporttemplate\\.ivp/viewfile/\\d+)\">card.docx<").Groups[1].Value;
            Assert.Equal(bytes, await c.GetByteArrayAsync("/" + file));
        }

        [Fact]
        public async Task PeriodAndDayExceptionAreAddedFromTheSchedulePageAndShownThere()
        {
            var c = await web.SignedIn();
            var name = "Sch" + Key();
            var id = await Save(c, "schedule", Form("id", "", "Name", name, "Description", "d"));
            // The schedule's view opens its calendar.
            async Task<string> Calendar() => await c.GetStringAsync((await c.GetAsync($"/schedule.ivp/view/{id}")).Headers.Location);
            // A link as a browser follows it: relative to the site root (the pages' base).
            string Link(string html, string text) => new Uri(c.BaseAddress!, WebUtility.HtmlDecode(Regex.Match(html, "href=\"([^\"]+)\">" + text + "<").Groups[1].Value)).ToString();
            var calendar = await Calendar();
            var page = await c.GetStringAsync(Link(calendar, "Add period"));
            Assert.Contains("type=\"checkbox\" name=\"day0\"", page);
            var period = FormFields(page);
            (period["Name"], period["day0"], period["timestart0"], period["timeend0"]) = ("Week " + name, "true", "09:00", "18:00");
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/scheduleperiod.ivp/save", new FormUrlEncodedContent(period))).StatusCode);
            var day = "/" + WebUtility.HtmlDecode(Regex.Match(calendar, "<td>\\s*<a href=\"(schedule\\.ivp/daydetails/[^\"]+)\"").Groups[1].Value);
            var r = await Submit(c, Link(await c.GetStringAsync(day), "Add day exception"), "/scheduledayexception.ivp/save", "TimeStart", "10:00", "TimeEnd", "15:00");
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            calendar = await Calendar();
            Assert.Contains(">Week " + name + ", ", calendar);
            Assert.Matches(">[^<]+ 10:00-15:00</a>", calendar);
            Assert.Contains("<p>Day exception: 10:00-15:00</p>", await c.GetStringAsync(day));
        }

        [Fact]
        public async Task RenamedParentCompanyNameShowsInTheFullNamesBelowIt()
        {
            var c = await web.SignedIn();
            var k = Key();
            static int Id(HttpResponseMessage r) => int.Parse(r.Headers.Location!.ToString().Split('/').Last());
            var parent = Id(await Submit(c, "/company.ivp/create", "/company.ivp/save", "Name", "P" + k));
            var child = Id(await Submit(c, "/company.ivp/create", "/company.ivp/save", "Name", "C" + k, "ParentId", parent.ToString()));
            var grandchild = Id(await Submit(c, "/company.ivp/create", "/company.ivp/save", "Name", "G" + k, "ParentId", child.ToString()));
            await Submit(c, $"/company.ivp/view/{parent}", "/company.ivp/save", "Name", "R" + k);
            Assert.Equal($"R{k} / C{k}", Val(await c.GetStringAsync($"/company.ivp/view/{child}"), "FullName"));
            Assert.Equal($"R{k} / C{k} / G{k}", Val(await c.GetStringAsync($"/company.ivp/view/{grandchild}"), "FullName"));
        }

        [Fact]
        public async Task TaskUserCompanyAndAssetAreExportedThroughATemplateFromTheirPages()
        {
            var c = await web.SignedIn();
            var k = Key();
            var asset = new Asset { Name = "Ea" + k, Breadcrumbs = "Ea" + k, InventoryNumber = "Ea" + k, AssetType = new AssetType { Name = "T" + k }, Created = DateTime.Now };
            string user, company;
            using (var dc = new AlraNixDataContext()) { dc.Assets.Add(asset); dc.SaveChanges(); (user, company) = (dc.Users.Single(u => u.Id == 1).Name, dc.Companies.Single(x => x.Id == 1).Name); }
            var task = (await SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = "Et" + k })).Headers.Location!.ToString();
            foreach (var (type, macro, page, value) in new[] { (1, "taskname", task, "Et" + k), (2, "assetname", "/assettable.ivp/view/" + asset.Id, asset.Name), (3, "username", "/user.ivp/view/1", user), (4, "companyname", "/company.ivp/view/1", company) })
            {
                // A template of the page's type, saved from the export template form with a document that holds the macro.
                var docx = new MemoryStream();
                using (var zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
                    foreach (var (n, x) in new[] { ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
                        ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                        ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Value: %" + macro + "%</w:t></w:r></w:p></w:body></w:document>") })
                        using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(x);
                var form = new MultipartFormDataContent();
                foreach (var (n, v) in BrowserFields(await c.GetStringAsync("/exporttemplate.ivp/create"), "exporttemplate.ivp/save"))
                    form.Add(new StringContent(n == "Description" ? macro + k : n == "ExportTemplateTypeId" ? type.ToString() : v), n);
                form.Add(new ByteArrayContent(docx.ToArray()), "file", macro + ".docx");
                await Save(c, "exporttemplate", form);
                // The page links the template; the link answers the document filled with the page's entity.
                var link = WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync(page), "href=\"([^\"]+)\">" + macro + k + "<").Groups[1].Value);
                using var filled = new ZipArchive(new MemoryStream(await c.GetByteArrayAsync("/" + link)));
                Assert.Contains("Value: " + value + "<", new StreamReader(filled.GetEntry("word/document.xml")!.Open()).ReadToEnd());
            }
        }

        [Fact]
        public async Task NotificationTemplateIsMadeAndEditedFromTheMenuAndTheFreePlanOffersNoQueryForm()
        {
            var c = await web.SignedIn();
            string Link(string html, string text) => "/" + WebUtility.HtmlDecode(Regex.Match(html, "href=\"([^\"]+)\">" + text + "<").Groups[1].Value);
            var list = Link(await c.GetStringAsync("/status.ivp/list"), "Notification templates");
            var name = "Qt" + Key();
            var create = await c.GetStringAsync(Link(await c.GetStringAsync(list), "Create"));
            // The query form (type 6) that companies take as query templates is offered on the Professional and Enterprise plans only.
            Assert.Contains("<option value=\"7\"", create);
            Assert.DoesNotContain("<option value=\"6\"", create);
            var id = await Save(c, "notificationtemplate", Form(BrowserFields(create, "notificationtemplate.ivp/save").Select(f => f.Item1 == "Name" ? (f.Item1, name) : f).ToArray()));
            // Opened from the list and saved again under another name.
            var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync(list), $"href=\"(notificationtemplate\\.ivp/view/{id})\">Open<").Groups[1].Value);
            await Save(c, "notificationtemplate", Form(BrowserFields(form, "notificationtemplate.ivp/save").Select(f => f.Item1 == "Name" ? (f.Item1, name + " edited") : f).ToArray()));
            Assert.Contains(name + " edited", await c.GetStringAsync(list));
        }

        [Fact]
        public async Task RepeatRuleThatMadeTasksIsDeletedFromItsListAndTheirTasksOnlyWhenTheListIsAskedTo()
        {
            var c = await web.SignedIn();
            foreach (var withTasks in new[] { false, true })
            {
                // A rule made on its form from a task, and a task that it makes.
                var task = Regex.Match((await SaveTask(c, 0, new() { ["Name"] = "Rt" + Key() })).Headers.Location!.ToString(), @"\d+$").Value;
                var rule = await Save(c, "taskrepeat", Form(BrowserFields(await c.GetStringAsync("/taskrepeat.ivp/create")).Select(f => f.Item1 == "TemplateTaskId" ? (f.Item1, task) : f).ToArray()));
                await c.GetAsync($"/taskrepeat.ivp/generatetasks?ruleid={rule}&count=1");
                int[] made;
                using (var dc = new AlraNixDataContext()) made = dc.Tasks.Where(t => t.TaskRepeatRuleId == rule).Select(t => t.Id).ToArray();
                Assert.Equal(2, made.Length);
                // Ticked in the list and deleted, with the list's box for their tasks ticked or not.
                var list = await c.GetStringAsync("/taskrepeat.ivp/list");
                var box = Regex.Match(list, "<input[^>]*name=\"deletetasks\"[^>]*>").Value;
                var fields = BrowserFields(list, "taskrepeat.ivp/delete").Append(("id", rule.ToString()));
                var left = await (await c.PostAsync("/taskrepeat.ivp/delete", Form((withTasks ? fields.Append(("deletetasks", Attr(box, "value"))) : fields).ToArray()))).Content.ReadAsStringAsync();
                Assert.DoesNotContain($"taskrepeat.ivp/view/{rule}\"", left);
                using (var dc = new AlraNixDataContext()) Assert.Equal(withTasks ? 0 : 2, dc.Tasks.Count(t => made.Contains(t.Id)));
            }
        }

        [Fact]
        public async Task RepeatRuleGivenALaterStartDateOnItsFormIsNextDueFromThatDate()
        {
            var c = await web.SignedIn();
            var rule = await Save(c, "taskrepeat", Form(BrowserFields(await c.GetStringAsync("/taskrepeat.ivp/create")).ToArray()));
            var start = DateTime.Today.AddMonths(2);
            await Save(c, "taskrepeat", Form(BrowserFields(await c.GetStringAsync($"/taskrepeat.ivp/view/{rule}")).Select(f => f.Item1 == "StartDate" ? (f.Item1, start.ToString("yyyy-MM-dd HH:mm:ss")) : f).ToArray()));
            using var dc = new AlraNixDataContext();
            Assert.True(dc.TaskRepeatRule.Single(r => r.Id == rule).NextCreateDate > start.AddDays(-1));
        }

        [Fact]
        public async Task RecommendedActionIsMadeForTheRolesChosenOnItsForm()
        {
            var c = await web.SignedIn();
            var k = Key();
            var list = "/" + Regex.Match(await c.GetStringAsync("/service.ivp/view/1"), "recommendedaction.ivp/list[^\"]*").Value;
            var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync(list), "recommendedaction.ivp/create[^\"]*").Value);
            Assert.Equal(new[] { "0", "1", "2", "3" }, Regex.Matches(Regex.Match(form, "name=\"taskroletypesids\".*?</select>", RegexOptions.Singleline).Value, "value=\"(\\d)\"").Select(m => m.Groups[1].Value));
            var fields = BrowserFields(form).Where(f => f.Item1 != "RecommendedAction").Concat(new[] { ("RecommendedAction", "Call " + k), ("taskroletypesids", "1"), ("taskroletypesids", "3") });
            var page = await (await c.PostAsync("/recommendedaction.ivp/save", Form(fields.ToArray()))).Content.ReadAsStringAsync();
            var id = int.Parse(Val(page, "id"));
            string Roles() { using var dc = new AlraNixDataContext(); return dc.WorkflowStatusRecommendedActions.Find(id)!.TaskRoleTypes; }
            try
            {
                Assert.Equal("1,3", Roles());
                // Saved again from its page as it stands, it keeps its roles; its workflow's list shows it.
                await c.PostAsync("/recommendedaction.ivp/save", Form(BrowserFields(page).ToArray()));
                Assert.Equal("1,3", Roles());
                Assert.Contains("Call " + k, await c.GetStringAsync(list));
            }
            finally
            {
                using var dc = new AlraNixDataContext();
                dc.WorkflowStatusRecommendedActions.Remove(dc.WorkflowStatusRecommendedActions.Find(id)!);
                dc.SaveChanges();
            }
        }

        [Fact]
        public async Task RecommendedActionListDeletesTheTickedActionAndKeepsItsWorkflowAfterSearch()
        {
            var c = await web.SignedIn();
            int[] ids;
            using (var dc = new AlraNixDataContext())
            {
                var made = new[] { 4, 5 }.Select(s => new WorkflowStatusRecommendedAction { WorkflowStatusId = s, TaskRoleTypes = "3" }).ToList();
                dc.WorkflowStatusRecommendedActions.AddRange(made);
                dc.SaveChanges();
                ids = made.Select(a => a.Id).ToArray();
            }
            try
            {
                var list = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/service.ivp/view/1"), "recommendedaction.ivp/list[^\"]*").Value);
                var delete = Regex.Match(list, "action=\"(recommendedaction.ivp/delete[^\"]*)\"").Groups[1].Value;
                var left = await (await c.PostAsync("/" + delete, Form(BrowserFields(list, delete).Append(("id", ids[0].ToString())).ToArray()))).Content.ReadAsStringAsync();
                Assert.DoesNotContain($"recommendedaction.ivp/view/{ids[0]}\"", left);
                Assert.Contains($"recommendedaction.ivp/view/{ids[1]}\"", left);
                // Searched with an empty box, the list is still the workflow's.
                var search = Regex.Match(left, "class=\"search\" method=\"get\" action=\"([^\"]*)\"").Groups[1].Value;
                Assert.Contains($"recommendedaction.ivp/view/{ids[1]}\"", await c.GetStringAsync("/" + search + "?tb_search="));
            }
            finally
            {
                using var dc = new AlraNixDataContext();
                dc.WorkflowStatusRecommendedActions.RemoveRange(dc.WorkflowStatusRecommendedActions.Where(a => ids.Contains(a.Id)));
                dc.SaveChanges();
            }
        }

        [Fact]
        public async Task NotificationTemplateSavedNoLongerDefaultHandsTheDefaultOn()
        {
            var c = await web.SignedIn();
            var create = await c.GetStringAsync("/notificationtemplate.ivp/create");
            // Two Telegram templates (type 18) made on the form, the first ticked as the default of its type.
            Task<int> Make(params (string, string)[] over) => Save(c, "notificationtemplate", Form(BrowserFields(create, "notificationtemplate.ivp/save")
                .Select(f => f.Item1 == "Name" ? (f.Item1, "Qd" + Key()) : f.Item1 == "TypeId" ? (f.Item1, "18") : f).Concat(over).ToArray()));
            var first = await Make(("isDefault", "true"));
            await Make();
            // The first saved again with the box unticked.
            var form = BrowserFields(await c.GetStringAsync($"/notificationtemplate.ivp/view/{first}"), "notificationtemplate.ivp/save");
            Assert.Contains(("isDefault", "true"), form);
            await Save(c, "notificationtemplate", Form(form.Where(f => f.Item1 != "isDefault").ToArray()));
            using var dc = new AlraNixDataContext();
            Assert.NotEqual(first, dc.NotificationTemplates.Single(t => t.TypeId == 18 && t.isDefault).Id);
        }

        [Fact]
        public async Task CategorySelectListsTheServiceCategoriesUnderTheirRoot()
        {
            var c = await web.SignedIn();
            var k = Key();
            var root = await Save(c, "category", Form("id", "", "Name", "Cr" + k));
            var form = await c.GetStringAsync($"/category.ivp/create?parentid={root}&backtoparent=true");
            var child = await Save(c, "category", Form(BrowserFields(form).Where(f => f.Item1 != "Name").Append(("Name", "Cc" + k)).ToArray()));
            var service = await Save(c, "service", Form("Name", "Sc" + k, "Code", "Sc" + k, "Enabled", "true"));
            using (var dc = new AlraNixDataContext())
            {
                dc.ServiceCategories.Add(new ServiceCategory { ServiceId = service, CategoryId = child, UsageDate = DateTime.Now });
                dc.SaveChanges();
            }
            var select = await c.GetStringAsync($"/category.ivp/select?tb_serviceid={service}");
            Assert.Contains("Cr" + k, select);
            Assert.Contains("Cc" + k, select);
        }

        /// <summary>A new service level and a new task type (a copy of type 1, in the services of type 1) for a service level rule of the test.</summary>
        private static async Task<(int level, int type)> LevelAndType(HttpClient c, string name)
        {
            var level = await Save(c, "servicelevel", Form("id", "", "Name", name, "Description", name, "SortOrder", "1"));
            var copy = await c.PostAsync("/TaskType/Copy", Form("TypeId", "1", "Name", name, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"));
            return (level, int.Parse(copy.Headers.Location!.ToString().Split('/', '?')[^1]));
        }

        [Fact]
        public async Task ServiceLevelRuleMadeOnItsFormGivesItsLevelToNewTasksOfItsServiceAndTaskType()
        {
            var c = await web.SignedIn();
            var name = "Sl" + Key();
            var (level, type) = await LevelAndType(c, name);
            var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/servicelevelrule.ivp/list"), "href=\"(servicelevelrule\\.ivp/create)\"").Groups[1].Value);
            // Service 1 and the new type ticked (the seeded ServiceLevelDefinitionRule is Service,TaskType).
            Assert.Contains("name=\"ListServicePath\" value=\"1\"", form);
            Assert.Contains($"name=\"ListTaskType\" value=\"{type}\"", form);
            Assert.Contains($"<option value=\"{level}\">", form);
            await Save(c, "servicelevelrule", Form(BrowserFields(form, "servicelevelrule.ivp/save").Where(f => f.Item1 != "ServiceLevelId")
                .Concat(new[] { ("ServiceLevelId", level.ToString()), ("ListServicePath", "1"), ("ListTaskType", type.ToString()) }).ToArray()));
            static int Id(HttpResponseMessage r) => int.Parse(r.Headers.Location!.ToString().Split('/').Last());
            var bound = Id(await SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = name, ["TypeId"] = type.ToString() }, null, $"/Task/Create?serviceId=1&typeId={type}"));
            var other = Id(await SaveTask(c, 0, new Dictionary<string, string> { ["Name"] = name + " type 1" }));
            using var dc = new AlraNixDataContext();
            Assert.Equal(level, dc.Tasks.Find(bound)!.ServiceLevelId);
            Assert.NotEqual(level, dc.Tasks.Find(other)!.ServiceLevelId);
            // The list's Excel holds the rule's level and task type as text, not the links of the page.
            var list = await c.GetStringAsync("/servicelevelrule.ivp/list");
            var sheet = new NPOI.HSSF.UserModel.HSSFWorkbook(await c.GetStreamAsync("/" + Regex.Match(list, "href=\"([^\"]+)\">Excel<").Groups[1].Value)).GetSheetAt(0);
            Assert.Equal(name, Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).Single(r => r.GetCell(0).StringCellValue == name).GetCell(3).StringCellValue);
        }

        [Fact]
        public async Task ServiceLevelRuleCheckPageListsTheRulesOfAServiceAndTaskType()
        {
            var c = await web.SignedIn();
            var name = "Sc" + Key();
            var (level, type) = await LevelAndType(c, name);
            var rule = new ServiceLevelRule { ServiceLevelId = level, Weight = 100 };
            rule.ServiceLevelRuleServices.Add(new ServiceLevelRuleService { ServiceId = 1 });
            rule.ServiceLevelRuleTaskTypes.Add(new ServiceLevelRuleTaskType { TaskTypeId = type });
            using (var dc = new AlraNixDataContext()) { dc.ServiceLevelRules.Add(rule); dc.SaveChanges(); }
            var check = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/servicelevelrule.ivp/list"), "href=\"([^\"]+)\">Check rules<").Groups[1].Value);
            Assert.Contains($"<option value=\"{type}\">", check);
            var fields = BrowserFields(check, "servicelevelrule.ivp/checkrule").Where(f => f.Item1 != "ServicePath" && f.Item1 != "taskTypeId");
            var result = await (await c.PostAsync("/servicelevelrule.ivp/checkrule", Form(fields.Concat(new[] { ("ServicePath", "1"), ("taskTypeId", type.ToString()) }).ToArray()))).Content.ReadAsStringAsync();
            // The rule of the service and the type is listed with its level (a link to the rule) and its task type.
            Assert.Contains($"<a href=\"servicelevelrule.ivp/view/{rule.Id}\">{name}</a>", result);
            Assert.Contains($"<td>{name}</td>", result);
        }

        [Fact]
        public async Task ServiceLevelTimesPerPriorityAreEnteredOnItsFormKeptAndShownAgain()
        {
            var c = await web.SignedIn();
            var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/servicelevel.ivp/list"), "href=\"(servicelevel\\.ivp/create)\"").Groups[1].Value);
            var p = Regex.Match(form, "name=\"reactiontime_(\\d+)\"").Groups[1].Value;
            static (string, string)[] Over(string html, params (string, string)[] over) => BrowserFields(html).Where(f => over.All(o => o.Item1 != f.Item1)).Concat(over).ToArray();
            var id = await Save(c, "servicelevel", Form(Over(form, ("Name", "Times" + Key()), ("reactiontime_" + p, "15"), ("resolutiontime_" + p, "120"))));
            var view = await c.GetStringAsync($"/servicelevel.ivp/view/{id}");
            Assert.Equal(("15", "120"), (Val(view, "reactiontime_" + p), Val(view, "resolutiontime_" + p)));
            await Save(c, "servicelevel", Form(Over(view, ("reactiontime_" + p, "30"))));
            Assert.Equal("30", Val(await c.GetStringAsync($"/servicelevel.ivp/view/{id}"), "reactiontime_" + p));
            // The seeded level shows its stored times.
            using var dc = new AlraNixDataContext();
            var seeded = dc.ServiceLevelPriorities.First(x => x.ServiceLevelId == 1);
            Assert.Equal(seeded.ResolutionTime + "", Val(await c.GetStringAsync("/servicelevel.ivp/view/1"), "resolutiontime_" + seeded.PriorityId));
        }

        [Fact]
        public async Task EachServicesCompaniesPageListsAddsAndDeletesItsOwnCompanies()
        {
            var c = await web.SignedIn();
            var k = Key();
            var company = await Save(c, "company", Form("id", "0", "Name", "Co" + k, "TypeId", "1"));
            var services = new[] { await Save(c, "service", Form("id", "0", "Name", "Sa" + k, "Code", "Sa" + k)), await Save(c, "service", Form("id", "0", "Name", "Sb" + k, "Code", "Sb" + k)) };
            async Task<string> Companies(int service) =>
                await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync("/service.ivp/view/" + service), "href=\"(servicecompany\\.ivp/[^\"]+)\"").Groups[1].Value));
            var fields = BrowserFields(await Companies(services[1]), "servicecompany.ivp/addcompanies").Append(("companyIds", company.ToString()));
            Assert.Contains("\"IsOK\":true", await (await c.PostAsync("/servicecompany.ivp/addcompanies", Form(fields.ToArray()))).Content.ReadAsStringAsync());
            var page = await Companies(services[1]);
            Assert.Contains($"<input type=\"checkbox\" name=\"ids[]\" value=\"{company}\" />\n<a href=\"company.ivp/view/{company}\">Co{k}</a>", page);
            Assert.DoesNotContain($"name=\"ids[]\" value=\"{company}\"", await Companies(services[0]));
            fields = BrowserFields(page, "servicecompany.ivp/deletecompanies").Append(("ids[]", company.ToString()));
            var r = await c.PostAsync("/servicecompany.ivp/deletecompanies", Form(fields.ToArray()));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            page = await c.GetStringAsync(r.Headers.Location);
            Assert.Contains($"value=\"{services[1]}\"", page);
            Assert.DoesNotContain($"name=\"ids[]\" value=\"{company}\"", page);
        }

        [Fact]
        public async Task LowMarkMailOfARussianAndAnEnglishUserHoldsNoPlaceholder()
        {
            var c = await web.SignedIn();
            var x = (string t) => new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", t));
            var q = new Questionnaire { NameXml = x("Q"), MinimalMark = 3, Emails = "admin@localhost" };
            var bad = new QuestionnaireAnswer { QuestionnaireQuestion = new QuestionnaireQuestion { Questionnaire = q, QuestionXml = x("How?") }, Mark = 1, AnswerXml = x("Bad") };
            using (var dc = new AlraNixDataContext()) { dc.QuestionnaireAnswers.Add(bad); dc.SaveChanges(); }
            try
            {
                foreach (var lang in new[] { "ru", "en" })
                {
                    await Language(c, lang);
                    var tid = await RegisterPublicTask("L " + Key());
                    using (var dc = new AlraNixDataContext()) { dc.Tasks.Single(t => t.Id == tid).CreatorId = 1; dc.SaveChanges(); }
                    var page = await c.GetStringAsync("/questionnaire.ivp/questionnaire/" + AlraNix.Common.Helpers.FormatHelper.EncodeRsa($"{tid}|{q.Id}"));
                    await c.PostAsync("/questionnaire.ivp/saveform", Form([.. BrowserFields(page), ("a" + bad.QuestionId, bad.Id + "")]));
                    using (var dc = new AlraNixDataContext()) Assert.Matches(lang == "ru" ? "^Оценка <a [^%]*</a>$" : "^Evaluation <a [^%]*</a>$", dc.Notifications.Single(n => n.TaskId == tid).Body);
                }
            }
            finally { await Language(c, "en"); }
        }

        /// <summary>Tasks of the administrator on the service, with the priority and status given.</summary>
        private static int[] NewTasks(int service, int priority, int status, int count)
        {
            using var dc = new AlraNixDataContext();
            var tasks = Enumerable.Range(0, count).Select(i => new AlraNix.Domain.Models.Task { Name = "T" + i, CreatorId = 1, PriorityId = priority, StatusId = status, ServiceId = service, TypeId = 1, Created = DateTime.Now, Version = 1 }).ToList();
            dc.Tasks.AddRange(tasks);
            dc.SaveChanges();
            return tasks.Select(t => t.Id).ToArray();
        }

        [Fact]
        public async Task AServiceWithTasksIsDeletedFromItsPage()
        {
            var c = await web.SignedIn();
            var k = Key();
            var service = await Save(c, "service", Form("id", "0", "Name", "Sd" + k, "Code", "Sd" + k));
            var tasks = NewTasks(service, 1, 1, 2);
            var view = await c.GetStringAsync($"/service.ivp/view/{service}");
            var list = await (await c.PostAsync("/service.ivp/delete", Form(BrowserFields(view, "service.ivp/delete").ToArray()))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("class=\"errors\"", list);
            using var dc = new AlraNixDataContext();
            Assert.False(dc.Services.Any(s => s.Id == service) || dc.Tasks.Any(t => tasks.Contains(t.Id)));
        }

        [Fact]
        public async Task AServiceWithItsNotificationRuleAndFolderPermissionIsDeletedFromItsPageWithThem()
        {
            var c = await web.SignedIn();
            var k = Key();
            var service = await Save(c, "service", Form("id", "0", "Name", "Sr" + k, "Code", "Sr" + k));
            var view = await c.GetStringAsync($"/service.ivp/view/{service}");
            await AgentTests.PostRule(c, "/" + WebUtility.HtmlDecode(Regex.Match(view, "href=\"(NotificationRule/Edit[^\"]*)\">Notification rule: Executor<").Groups[1].Value), null, 0);
            await Submit(c, "/kbfolderpermission.ivp/create", "/kbfolderpermission.ivp/save", "FolderId", "1", "PermissionId", "4", "ServiceId", $"{service}");
            using (var dc = new AlraNixDataContext())
                Assert.True(dc.NotificationRules.Any(r => r.ServiceId == service) && dc.KBFolderPermissions.Any(p => p.ServiceId == service));
            var list = await (await c.PostAsync("/service.ivp/delete", Form(BrowserFields(view, "service.ivp/delete").ToArray()))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("class=\"errors\"", list);
            using (var dc = new AlraNixDataContext())
                Assert.False(dc.Services.Any(s => s.Id == service) || dc.NotificationRules.Any(r => r.ServiceId == service) || dc.KBFolderPermissions.Any(p => p.ServiceId == service));
        }

        [Fact]
        public async Task APriorityOrStatusThatTasksHoldIsRefusedWithAMessageAndAnUnusedOneIsDeleted()
        {
            var c = await web.SignedIn();
            var k = Key();
            var priority = await Save(c, "priority", WithImage("file16", "id", "", "Name", "Pd" + k, "SortOrder", "90"));
            var status = await Save(c, "status", WithImage("file16", "id", "", "Name", "Sd" + k, "SortOrder", "90", "Color", "#ff0000"));
            var task = NewTasks(1, priority, status, 1)[0];
            async Task<string> Delete(string screen, int id) => await (await c.PostAsync($"/{screen}.ivp/delete",
                Form(BrowserFields(await c.GetStringAsync($"/{screen}.ivp/view/{id}"), $"{screen}.ivp/delete").ToArray()))).Content.ReadAsStringAsync();
            Assert.Contains("FK_Task_Priority_PriorityId", await Delete("priority", priority));
            Assert.Contains("FK_Task_Status_StatusId", await Delete("status", status));
            using (var dc = new AlraNixDataContext())
            {
                Assert.True(dc.Tasks.Any(t => t.Id == task) && dc.Priorities.Any(p => p.Id == priority) && dc.Status.Any(s => s.Id == status));
                dc.Tasks.Remove(dc.Tasks.Find(task)!);
                dc.SaveChanges();
            }
            await Delete("priority", priority);
            await Delete("status", status);
            using (var dc = new AlraNixDataContext())
                Assert.False(dc.Priorities.Any(p => p.Id == priority) || dc.Status.Any(s => s.Id == status));
        }

        [Fact]
        public async Task AServiceATaskWasMovedOutOfIsDeletedFromItsPage()
        {
            var c = await web.SignedIn();
            var k = Key();
            var service = await Save(c, "service", Form("id", "0", "Name", "Sm" + k, "Code", "Sm" + k));
            var task = NewTasks(service, 1, 1, 1)[0];
            await c.PostAsync("/serviceuser.ivp/addusers", Form("serviceid", $"{service}", "uids", "1", "rids", "1"));
            await SaveTask(c, task, new Dictionary<string, string> { ["ServiceId"] = "1" });
            var view = await c.GetStringAsync($"/service.ivp/view/{service}");
            var list = await (await c.PostAsync("/service.ivp/delete", Form(BrowserFields(view, "service.ivp/delete").ToArray()))).Content.ReadAsStringAsync();
            Assert.DoesNotContain("class=\"errors\"", list);
            using var dc = new AlraNixDataContext();
            Assert.True(!dc.Services.Any(s => s.Id == service) && dc.Tasks.Any(t => t.Id == task && t.ServiceId == 1));
        }

        [Fact]
        public async Task TheListShownAfterADeleteSortsWithoutAnError()
        {
            var c = await web.SignedIn();
            var priority = await Save(c, "priority", WithImage("file16", "id", "", "Name", "Pl" + Key(), "SortOrder", "90"));
            var list = await (await c.PostAsync("/priority.ivp/delete", Form(BrowserFields(await c.GetStringAsync($"/priority.ivp/view/{priority}"), "priority.ivp/delete").ToArray()))).Content.ReadAsStringAsync();
            var sort = Regex.Match(list, "href=\"([^\"]*sort=Name)\"").Groups[1].Value;
            Assert.DoesNotContain("class=\"errors\"", await c.GetStringAsync("/" + WebUtility.HtmlDecode(sort)));
        }
    }
}
