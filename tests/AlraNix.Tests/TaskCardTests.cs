using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DbTask = AlraNix.Domain.Models.Task;

namespace AlraNix.Tests
{
    /// <summary>The task card (Task/Create, Save, View and its actions) as a signed-in administrator uses it.</summary>
    [Collection("web")]
    public class TaskCardTests
    {
        private readonly WebFixture web;
        public TaskCardTests(WebFixture web) => this.web = web;

        private static FormUrlEncodedContent Form(params (string, object)[] f) => new(f.ToDictionary(x => x.Item1, x => x.Item2.ToString()));

        private T Db<T>(Func<AlraNixDataContext, T> read)
        {
            using var scope = web.Services.CreateScope();
            return read(scope.ServiceProvider.GetRequiredService<AlraNixDataContext>());
        }

        private static async Task<int> Create(HttpClient c, string name, string comment = null, string file = null)
        {
            var r = await PageForms.SaveTask(c, 0, new() { ["Name"] = name, ["CurrentComment"] = comment }, file);
            return IdOf(r);
        }

        private static int IdOf(HttpResponseMessage r)
        {
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            return int.Parse(Regex.Match(r.Headers.Location.ToString(), @"(?:View/|parentId=)(\d+)").Groups[1].Value);
        }

        /// <summary>A copy of task type 1 with its field permissions, bound to its services; returns its id.</summary>
        private static async Task<int> CopyType(HttpClient c, string name) =>
            IdOf(await c.PostAsync("/TaskType/Copy", Form(("TypeId", 1), ("Name", name), ("IsCopyTypeMainFieldPermissions", true), ("IsBindToTypeServices", true))));

        /// <summary>Saves a field of the type's designer create form with the field type and name given.</summary>
        private static async Task<HttpResponseMessage> DesignField(HttpClient c, int type, string fieldType, string name)
        {
            var designer = await c.GetStringAsync($"/tasktypedesignerfield.ivp/create?typeid={type}");
            var fields = PageForms.BrowserFields(designer).Where(f => f.Item1 != "FieldTypeId" && f.Item1 != "Name").Append(("FieldTypeId", fieldType)).Append(("Name", name));
            return await c.PostAsync("/tasktypedesignerfield.ivp/save", PageForms.Form(fields.ToArray()));
        }

        private static FormUrlEncodedContent FormOf(string html, params (string, string)[] over) =>
            new(PageForms.FieldsOf(html, over.SelectMany(o => new[] { o.Item1, o.Item2 }).ToArray()));

        [Fact]
        public async System.Threading.Tasks.Task CreatedTaskShowsItsExecutorObserverCommentAndFileThatDownloadsAndItsCommentIsEdited()
        {
            var c = await web.SignedIn();
            var name = "card " + Guid.NewGuid();
            var id = await Create(c, name, "first words", "hello file");
            var html = await c.GetStringAsync($"/Task/View/{id}");
            Assert.Contains(name, html);
            Assert.Contains("first words", html);
            Assert.True(Db(dc => dc.TaskExecutors.Any(e => e.TaskId == id && e.UserId == 1) && dc.TaskParticipants.Any(p => p.TaskId == id && p.UserId == 1)));
            var link = Regex.Match(html, @"/Task/ViewFile/\d+\?save=True").Value;
            Assert.Equal("hello file", await c.GetStringAsync(link));
            var r = await c.PostAsync("/Task/EditComment", Form(("id", id), ("comment", "second words"), ("changed", PageForms.Val(html, "Changed")), ("version", 0), ("managedInTime", false)));
            Assert.Contains("\"IsOk\":true", await r.Content.ReadAsStringAsync());
            Assert.Equal("second words", Db(dc => dc.TaskLifetimes.Single(l => l.TaskId == id && l.Comments != null).Comments));
        }

        [Fact]
        public async System.Threading.Tasks.Task EditMovesStatusByTheMatrixAddsAndRemovesAnExpenseAndRefusesATransitionOutsideIt()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "edit " + Guid.NewGuid());
            var r = await PageForms.SaveTask(c, id, new() { ["Name"] = "edited", ["StatusId"] = "2", ["AddExpenses.UserId"] = "1", ["AddExpenses.Minutes"] = "45", ["AddExpenses.Date"] = "2026-01-05" });
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var t = Db(dc => dc.Tasks.AsNoTracking().Include(x => x.TaskExpenses).First(x => x.Id == id));
            Assert.Equal(("edited", 2, (decimal?)0.75m, 45), (t.Name, t.StatusId, t.Hours, t.TaskExpenses.Single().Minutes));

            r = await PageForms.SaveTask(c, id, new() { ["StatusId"] = "5" });
            Assert.Contains("The transition to the status &quot;Closed&quot; is not allowed", await r.Content.ReadAsStringAsync());
            Assert.Equal(2, Db(dc => dc.Tasks.First(x => x.Id == id).StatusId));

            var changed = PageForms.Val(await c.GetStringAsync($"/Task/View/{id}"), "Changed");
            r = await c.PostAsync("/Task/RemoveExpenses", Form(("id", t.TaskExpenses.Single().Id), ("changed", changed)));
            Assert.Contains("\"success\":true", await r.Content.ReadAsStringAsync());
            Assert.False(Db(dc => dc.TaskExpenses.Any(e => e.TaskId == id)));
        }

        [Fact]
        public async System.Threading.Tasks.Task StatusThatRequiresACommentIsRefusedWithoutOne()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "comment " + Guid.NewGuid());
            var (status, ws, m) = Db(dc =>
            {
                var s = new Status { NameXml = XElement.Parse("<Language><Ru>Нужен комментарий</Ru><En>Needs comment</En></Language>"), IsCommentRequired = true, SortOrder = 99 };
                var w = new WorkflowStatus { WorkflowId = 1, Status = s };
                var x = new WorkflowStatusMatrix { WorkflowId = 1, FromStatusId = 1, ToStatus = s, RoleId = 1 };
                dc.AddRange(s, w, x);
                dc.SaveChanges();
                return (s.Id, w, x.Id);
            });
            try
            {
                var r = await PageForms.SaveTask(c, id, new() { ["StatusId"] = status.ToString() });
                Assert.Contains("A comment is required for the status &quot;Needs comment&quot;", await r.Content.ReadAsStringAsync());
                Assert.Equal(1, Db(dc => dc.Tasks.First(x => x.Id == id).StatusId));
            }
            finally
            {
                Db(dc => dc.Database.ExecuteSql($"DELETE FROM \"WorkflowStatusMatrix\" WHERE \"Id\" = {m}; DELETE FROM \"WorkflowStatus\" WHERE \"StatusId\" = {status}; DELETE FROM \"Status\" WHERE \"Id\" = {status}"));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CoordinationStatusOpensAListThatTheCoordinatorAgrees()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "coord " + Guid.NewGuid());
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["StatusId"] = "2" })).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["StatusId"] = "3", ["CoordinatorIds"] = "1" })).StatusCode);
            Assert.Contains("/Task/CoordinateTaskFromMail/" + id, await c.GetStringAsync($"/Task/View/{id}"));
            await c.GetAsync($"/Task/CoordinateTaskFromMail/{id}");
            var list = Db(dc => dc.CoordinationLists.Include(l => l.Coordinators).Single(l => l.TaskId == id));
            Assert.True(list.Closed.HasValue && list.Coordinators.Single().UserId == 1 && list.Coordinators.Single().IsCoordinated);
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskIsCreatedUnderAChildServicePickedByItsName()
        {
            var c = await web.SignedIn();
            var n = "svc" + Guid.NewGuid().ToString("N")[..8];
            int Service(string name, string parent) => int.Parse(Regex.Match(c.PostAsync("/service.ivp/save", Form(("Name", name), ("Code", name), ("Enabled", true), ("ParentId", parent))).Result.Headers.Location.ToString(), @"\d+$").Value);
            var parentId = Service(n, "");
            var childId = Service(n + "c", parentId.ToString());
            foreach (var s in new[] { parentId, childId })
                Assert.True((await web.Api().PostAsync("/api/ServiceUser", new StringContent($"{{\"ServiceId\":{s},\"AddUsers\":[{{\"UserId\":1,\"RoleId\":1}}]}}", System.Text.Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            var list = await c.GetStringAsync("/Task/SelectService?create=True");
            var link = WebUtility.HtmlDecode(Regex.Match(list, "<a href=\"([^\"]+)\">" + n + " / " + n + "c</a>").Groups[1].Value);
            var create = (await c.GetAsync(link)).Headers.Location.ToString();
            var id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = n, ["ServiceId"] = childId.ToString() }, null, create));
            Assert.Equal(childId, Db(dc => dc.Tasks.Find(id).ServiceId));
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskLeavesCoordinationAndItsListShowsAsEnded()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "leave " + Guid.NewGuid());
            await PageForms.SaveTask(c, id, new() { ["StatusId"] = "2" });
            await PageForms.SaveTask(c, id, new() { ["StatusId"] = "3", ["CoordinatorIds"] = "1" });
            Assert.Contains("Waiting for coordination", await c.GetStringAsync($"/Task/PrintCoordinationsList/{id}"));
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["StatusId"] = "2" })).StatusCode);
            Assert.Null(Db(dc => dc.Tasks.Find(id).ActiveCoordinationListId));
            var print = await c.GetStringAsync($"/Task/PrintCoordinationsList/{id}");
            Assert.Contains("(aborted)", print);
            Assert.DoesNotContain("Waiting for coordination", print);
        }

        [Fact]
        public async System.Threading.Tasks.Task DriversAndCustomTextFieldValuesShowOnTheirViewPagesAndInTheTaskReport()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await PageForms.CustomType(c, "Drivers", new[] { (7, 3), (8, 1), (9, 1), (10, 1), (11, 1), (12, 5), (13, 5) }, (13, "Volvo"));
            var page = await c.GetStringAsync($"/Drivers/Create?serviceId=1&typeId={type}");
            var driver = IdOf(await c.PostAsync("/Drivers/Save/0", FormOf(page, ("customfield7", "2026-12-20T10:00"), ("customfield8", "P" + n), ("customfield10", "From" + n), ("customfield11", "Airport"))));
            var view = await c.GetStringAsync($"/Drivers/View/{driver}");
            Assert.Contains($"value=\"From{n}\"", view);
            Assert.Contains("value=\"2026-12-20T10:00\"", view);

            var plain = await CopyType(c, "Plain" + n);
            var field = Db(dc =>
            {
                var f = new TaskTypeField { TypeId = plain, FieldTypeId = (int)Domain.FieldType.String, NameXml = new XElement("Language", new XElement("En", "Note" + n)) };
                dc.TaskTypeFields.Add(f);
                dc.SaveChanges();
                return f.Id;
            });
            var task = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = "T" + n, ["TypeId"] = plain.ToString(), ["field" + field] = "Note text " + n }, null, $"/Task/Create?serviceId=1&typeId={plain}"));
            Assert.Contains($"value=\"Note text {n}\"", await c.GetStringAsync($"/Task/View/{task}"));

            var from = Db(dc => dc.TaskTypeFields.First(f => f.TypeId == type && f.CustomFieldId == 10).Id);
            Assert.Contains("From" + n, await c.GetStringAsync($"/TaskReport.ivp/List?reset=true&generateReport=1&tb_search=P{n}&tb_columns=Id,Name,field{from}"));
            Assert.Contains("Note text " + n, await c.GetStringAsync($"/TaskReport.ivp/List?reset=true&generateReport=1&tb_search=T{n}&tb_columns=Id,Name,field{field}"));
        }

        [Fact]
        public async System.Threading.Tasks.Task MeetingIsBookedWithEquipmentAndShowsIt()
        {
            var c = await web.SignedIn();
            var type = await PageForms.CustomType(c, "Meetings", new[] { (1, 3), (2, 2), (3, 5), (4, 1), (5, 7), (6, 5) }, (3, "Blue room"), (6, "Projector"));
            var start = Db(dc => dc.TaskTypeFields.First(f => f.TypeId == type && f.CustomFieldId == 1).Id);
            var field = await c.GetStringAsync($"/tasktypefield.ivp/view/{start}");
            await c.PostAsync("/tasktypefield.ivp/save", FormOf(field));
            Assert.True(Db(dc => dc.TaskTypeFieldPermissions.Single(p => p.FieldId == start && p.RoleId == 1).CanInput));
            AlraNix.Common.Settings.DBSettings["hwserviceid"] = "1";
            try
            {
                var page = await c.GetStringAsync($"/Meetings/Create?serviceId=1&typeId={type}");
                Assert.Contains("name=\"cb_1\"", page);
                Assert.Contains("/Meetings/GetShedule", page);
                var day = new DateTime(2040, 1, 1).AddDays(Random.Shared.Next(3000)).ToString("yyyy-MM-dd");
                var room = Regex.Match(page, "<option value=\"(\\d+)\"[^>]*>Blue room").Groups[1].Value;
                var id = IdOf(await c.PostAsync("/Meetings/Save/0", FormOf(page, ("customfield3", room), ("customfield1", day + "T09:00"), ("customfield2", "00:30"), ("customfield4", "R"), ("customfield5", "Demo"), ("cb_1", "1"))));
                Assert.Matches("name=\"cb_1\" value=\"1\" checked", await c.GetStringAsync($"/Meetings/View/{id}"));
            }
            finally
            {
                AlraNix.Common.Settings.DBSettings.Remove("hwserviceid");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task EvaluationAndReminderAreKeptOnTheTask()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "eval " + Guid.NewGuid());
            var changed = PageForms.Val(await c.GetStringAsync($"/Task/View/{id}"), "Changed");
            var r = await c.PostAsync("/Task/EvaluateTask", Form(("id", id), ("evaluateId", 3), ("comment", "well done"), ("changed", changed)));
            Assert.Equal($"/Task/View/{id}", r.Headers.Location?.ToString());
            Assert.Equal(3, Db(dc => dc.Tasks.First(x => x.Id == id).EvaluationId));
            Assert.Contains("well done", await c.GetStringAsync($"/Task/View/{id}"));

            await c.PostAsync("/Task/SaveRemindOnTask", Form(("taskId", id), ("remindId", 0), ("subject", "call back"), ("message", "m"), ("planDate", "2030-01-02"), ("remindTime", "10:30")));
            var form = await c.GetStringAsync($"/Task/RemindOnTask?taskId={id}");
            Assert.Equal(("call back", "2030-01-02", "10:30"), (PageForms.Val(form, "subject"), PageForms.Val(form, "planDate"), PageForms.Val(form, "remindTime")));
            await c.PostAsync("/Task/RemoveRemindOnTask", Form(("remindId", PageForms.Val(form, "remindId"))));
            Assert.False(Db(dc => dc.TaskRemind.Any(x => x.TaskId == id)));
        }

        [Fact]
        public async System.Threading.Tasks.Task ApiBuildsTheNewTaskFormAndExpensesExecutorsFromTheCardService()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "api " + Guid.NewGuid());
            var api = web.Api();
            var form = await api.GetAsync("/api/NewTask?serviceid=1&tasktypeid=1");
            Assert.Equal(HttpStatusCode.OK, form.StatusCode);
            Assert.Contains("\"ServiceId\":1,", await form.Content.ReadAsStringAsync());
            Assert.Contains("{\"Id\":1,\"Name\":\"Administrator\"", await api.GetStringAsync($"/api/ExpensesExecutors?taskid={id}"));
        }

        [Fact]
        public void TaskWithExecutorAndCommentIsWrittenAndReadBackThroughTheDataContext()
        {
            var now = DateTime.Now;
            var id = Db(dc =>
            {
                var t = new DbTask { Name = "dc " + Guid.NewGuid(), CreatorId = 1, PriorityId = 2, StatusId = 1, ServiceId = 1, TypeId = 1, Created = now };
                t.TaskExecutors.Add(new TaskExecutor { Task = t, UserId = 1 });
                dc.TaskLifetimes.Add(new TaskLifetime { Task = t, Date = now, EditorId = 1, StatusId = 1, Comments = "stored comment" });
                dc.Tasks.Add(t);
                dc.SubmitChanges();
                return t.Id;
            });
            var back = Db(dc => dc.Tasks.AsNoTracking().Include(t => t.TaskExecutors).Include(t => t.TaskLifetimes).First(t => t.Id == id));
            Assert.Equal(1, back.TaskExecutors.Single().UserId);
            Assert.Equal("stored comment", back.TaskLifetimes.Single().Comments);
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskMovesToAnotherServiceFromItsCard()
        {
            var c = await web.SignedIn();
            var n = "move" + Guid.NewGuid().ToString("N")[..8];
            var service = int.Parse(Regex.Match((await c.PostAsync("/service.ivp/save", Form(("Name", n), ("Code", n), ("Enabled", true), ("ParentId", "")))).Headers.Location.ToString(), @"\d+$").Value);
            Assert.True((await web.Api().PostAsync("/api/ServiceUser", new StringContent($"{{\"ServiceId\":{service},\"AddUsers\":[{{\"UserId\":1,\"RoleId\":1}}]}}", System.Text.Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            var id = await Create(c, n);
            var link = WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync($"/Task/View/{id}"), "href=\"(/Task/SelectService/[^\"]+)\"").Groups[1].Value);
            var select = PageForms.BrowserFields(await c.GetStringAsync(link), "/Task/ChangeTaskService").Where(f => f.Item1 != "ServiceId").Append(("ServiceId", service.ToString())).ToArray();
            var card = await (await c.PostAsync("/Task/ChangeTaskService", PageForms.Form(select))).Content.ReadAsStringAsync();
            Assert.Contains("Service: " + n, card);
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync($"/Task/Save/{id}", PageForms.Form(PageForms.BrowserFields(card, $"/Task/Save/{id}").ToArray()))).StatusCode);
            Assert.Equal(service, Db(dc => dc.Tasks.Find(id).ServiceId));
            Assert.Contains("Service: " + n, await c.GetStringAsync($"/Task/View/{id}"));
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskGetsAParentLosesItAndIsMergedFromItsCard()
        {
            var c = await web.SignedIn();
            var parent = await Create(c, "parent " + Guid.NewGuid());
            var id = await Create(c, "child " + Guid.NewGuid());
            var card = await c.GetStringAsync($"/Task/View/{id}");
            var dialog = await c.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(card, "href=\"(/Task/ChooseParentDialog/[^\"]+)\"").Groups[1].Value));
            var set = PageForms.BrowserFields(dialog, "/Task/BindToParent").Where(f => f.Item1 != "parentId").Append(("parentId", parent.ToString())).ToArray();
            Assert.Equal($"/Task/View/{id}", (await c.PostAsync("/Task/BindToParent", PageForms.Form(set))).Headers.Location.ToString());
            Assert.Equal((int?)parent, Db(dc => dc.Tasks.Find(id).ParentId));
            Assert.Equal($"/Task/View/{id}", (await c.PostAsync("/Task/UnbindTaskFromParent", PageForms.Form(PageForms.BrowserFields(dialog, "/Task/UnbindTaskFromParent").ToArray()))).Headers.Location.ToString());
            Assert.Null(Db(dc => dc.Tasks.Find(id).ParentId));
            var merge = await c.GetStringAsync(Regex.Match(card, "href=\"(/Task/MergeTicketDialog/[^\"]+)\"").Groups[1].Value);
            var r = await c.PostAsync("/Task/MergeToParent", PageForms.Form(PageForms.BrowserFields(merge, "/Task/MergeToParent").Where(f => f.Item1 != "parentId").Append(("parentId", parent.ToString())).ToArray()));
            Assert.Equal($"/Task/View/{parent}", r.Headers.Location.ToString());
            Assert.Equal((int?)parent, Db(dc => dc.Tasks.Find(id).ParentId));
        }

        [Fact]
        public async System.Threading.Tasks.Task FileFieldAndAttachmentAreAddedOpenedAndRemovedFromTheCard()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await CopyType(c, "Files" + n);
            await DesignField(c, type, "6", "Scan" + n);
            var page = await c.GetStringAsync($"/Task/Create?serviceId=1&typeId={type}");
            var field = Regex.Match(page, "type=\"file\" name=\"(field\\d+)\"").Groups[1].Value;
            var form = new MultipartFormDataContent();
            foreach (var f in PageForms.BrowserFields(page, "/Task/Save/0").Where(f => f.Item1 != "Name").Append(("Name", "T" + n))) form.Add(new StringContent(f.Item2), f.Item1);
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("scanned text")), field, "scan.txt");
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("attached text")), "file", "note.txt");
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("more text")), "file", "more.txt");
            var id = IdOf(await c.PostAsync("/Task/Save/0", form));

            var card = await c.GetStringAsync($"/Task/View/{id}");
            var scan = Regex.Match(card, "name=\"" + field + "\"[^<]*</label></p>\\s*<ul>\\s*<li><a href=\"([^\"]+)\">scan.txt</a>").Groups[1].Value;
            Assert.Equal("scanned text", await c.GetStringAsync(WebUtility.HtmlDecode(scan)));
            Assert.Contains(">note.txt</a>", card);
            Assert.Contains(">more.txt</a>", card);
            var boxes = Regex.Matches(card, "name=\"DeletedFiles\" value=\"(\\d+)\"").Select(m => ("DeletedFiles", m.Groups[1].Value));
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync($"/Task/Save/{id}", PageForms.Form(PageForms.BrowserFields(card, $"/Task/Save/{id}").Concat(boxes).ToArray()))).StatusCode);
            card = await c.GetStringAsync($"/Task/View/{id}");
            Assert.DoesNotContain(">scan.txt</a>", card);
            Assert.DoesNotContain(">note.txt</a>", card);
            Assert.DoesNotContain(">more.txt</a>", card);
        }

        [Fact]
        public async System.Threading.Tasks.Task DateAndBoolFieldsKeepTheirValuesThroughCardSavesInEnglishAndRussian()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await CopyType(c, "Flags" + n);
            var (date, flag) = Db(dc =>
            {
                var d = new TaskTypeField { TypeId = type, FieldTypeId = (int)Domain.FieldType.Date, NameXml = new XElement("Language", new XElement("En", "Due" + n)) };
                var b = new TaskTypeField { TypeId = type, FieldTypeId = (int)Domain.FieldType.Bool, NameXml = new XElement("Language", new XElement("En", "Paid" + n)) };
                dc.TaskTypeFields.AddRange(d, b);
                dc.SaveChanges();
                return (d.Id, b.Id);
            });
            var id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = "T" + n, ["TypeId"] = type.ToString(), ["field" + date] = "2026-12-30T00:00", ["field" + flag] = "true" }, null, $"/Task/Create?serviceId=1&typeId={type}"));
            try
            {
                // Each language: the card's form posted as the browser does, twice; the values stay stored and shown.
                foreach (var lang in new[] { "en", "ru" })
                {
                    await PageForms.Language(c, lang);
                    for (var i = 0; i < 2; i++)
                    {
                        var card = await c.GetStringAsync($"/Task/View/{id}");
                        Assert.Matches($"name=\"field{date}\" value=\"2026-12-30T00:00\"", card);
                        Assert.Matches($"name=\"field{flag}\"><option value=\"\"></option><option value=\"true\" selected", card);
                        Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync($"/Task/Save/{id}", PageForms.Form(PageForms.BrowserFields(card, $"/Task/Save/{id}").ToArray()))).StatusCode);
                        var values = Db(dc => dc.TaskFieldValues.Where(v => v.TaskId == id && !v.IsDeleted).ToList());
                        Assert.Equal((DateTime?)new DateTime(2026, 12, 30), values.Single(v => v.FieldId == date).DateValue);
                        Assert.True(values.Single(v => v.FieldId == flag).BitValue);
                    }
                }
            }
            finally
            {
                await PageForms.Language(c, "en");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ANumberTypedWithADecimalCommaInRussianIsThatNumberOnTheCardInTheListItsSortAndItsExcel()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await CopyType(c, "Sums" + n);
            var field = Db(dc =>
            {
                var f = new TaskTypeField { TypeId = type, FieldTypeId = (int)Domain.FieldType.Numeric, NameXml = new XElement("Language", new XElement("En", "Sum" + n), new XElement("Ru", "Sum" + n)) };
                dc.TaskTypeFields.Add(f);
                dc.SaveChanges();
                return f.Id;
            });
            await PageForms.Language(c, "ru");
            try
            {
                // 1,5 and 10: by the number, 1,5 sorts first.
                var id = 0;
                foreach (var (name, sum) in new[] { ("b", "10"), ("a", "1,5") })
                    id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = n + name, ["TypeId"] = type.ToString(), ["field" + field] = sum }, null, $"/Task/Create?serviceId=1&typeId={type}"));
                Assert.Contains($"name=\"field{field}\" value=\"1.5\"", await c.GetStringAsync($"/Task/View/{id}"));
                await c.GetStringAsync($"/Task/Index?reset=true&tb_search={n}&tb_islikesearch=true");
                var index = await c.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync("/Task/List"), "href=\"([^\"]+)\">Sum" + n + "</a>").Groups[1].Value));
                var list = await c.GetStringAsync("/Task/List");
                Assert.Equal(new[] { n + "a", n + "b" }, Regex.Matches(list, "&nbsp;(" + n + "[ab])<").Select(m => m.Groups[1].Value));
                Assert.Contains($"href=\"Task/view/{id}\">1.5</a>", list);
                var rows = PageForms.Sheet(await c.GetByteArrayAsync(WebUtility.HtmlDecode(Regex.Match(index, "href=\"([^\"]+)\">Excel<").Groups[1].Value)));
                Assert.Equal(new[] { "1.5", "10" }, rows.Skip(1).Select(x => x[Array.IndexOf(rows[0], "Sum" + n)]));
            }
            finally
            {
                await PageForms.Language(c, "en");
                await c.GetStringAsync("/Task/List?reset=true");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ManagerOfTheCreatorsParentCompanyMovesTheTaskByTheSeniorLeadersTransition()
        {
            var name = "senior " + Guid.NewGuid();
            var (id, m) = Db(dc =>
            {
                var parent = new Company { Name = "P " + name, TypeId = 1 };
                dc.Companies.Add(parent);
                dc.SaveChanges();
                var creator = new User { Name = name, Login = name, RoleId = 3, Company = new Company { Name = "S " + name, TypeId = 1, ParentId = parent.Id } };
                var x = new WorkflowStatusMatrix { WorkflowId = 1, FromStatusId = 1, ToStatusId = 5, FunctionalRoleClassName = "SeniorLeaders" };
                var t = new DbTask { Name = name, Description = name, Creator = creator, Created = DateTime.Now, PriorityId = 2, ServiceId = 1, TypeId = 1, StatusId = 1 };
                dc.AddRange(new CompanyManager { CompanyId = parent.Id, UserId = 1 }, x, t);
                dc.SaveChanges();
                return (t.Id, x.Id);
            });
            try
            {
                var c = await web.SignedIn();
                Assert.Contains("<option value=\"5\"", Regex.Match(await c.GetStringAsync($"/Task/View/{id}"), "name=\"StatusId\".*?</select>", RegexOptions.Singleline).Value);
                var creator = Db(dc => dc.Tasks.First(x => x.Id == id).CreatorId).ToString();
                Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["StatusId"] = "5", ["CreatorId"] = creator })).StatusCode);
                Assert.Equal(5, Db(dc => dc.Tasks.First(x => x.Id == id).StatusId));
            }
            finally
            {
                Db(dc => dc.Database.ExecuteSql($"DELETE FROM \"WorkflowStatusMatrix\" WHERE \"Id\" = {m}"));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task DriversCardLinksItsExportTemplates()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await PageForms.CustomType(c, "Drivers", new[] { (7, 3), (8, 1), (9, 1), (10, 1), (11, 1), (12, 5), (13, 5) }, (13, "Volvo"));
            var page = await c.GetStringAsync($"/Drivers/Create?serviceId=1&typeId={type}");
            var driver = IdOf(await c.PostAsync("/Drivers/Save/0", FormOf(page, ("customfield7", "2026-12-20T10:00"), ("customfield8", "P" + n))));
            Db(dc => { dc.ExportTemplates.Add(new ExportTemplate { ExportTemplateTypeId = (int)Domain.ExportTemplateTypeEnum.Tasks, Description = "Trip " + n, FileName = "trip.txt", ContentType = "text/plain", BlobData = System.Text.Encoding.UTF8.GetBytes("trip " + n) }); return dc.SaveChanges(); });
            // The card links the template with the task's id encoded; the link answers the template's file.
            var link = WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync($"/Drivers/View/{driver}"), "href=\"([^\"]+)\">Trip " + n + "<").Groups[1].Value);
            Assert.Equal(driver.ToString(), AlraNix.Common.Helpers.FormatHelper.DecodeRsa(link.Split("entityid=")[1]));
            Assert.Equal("trip " + n, await c.GetStringAsync("/" + link));
        }

        [Fact]
        public async System.Threading.Tasks.Task EachCardRowAndFullHistoryRowNamesTheUserWhoWroteIt()
        {
            var login = "writer" + Guid.NewGuid().ToString("N")[..8];
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var client = await web.SignedIn(login, "p1");
            var creator = Db(dc => dc.Users.First(u => u.Login == login).Id).ToString();
            var id = IdOf(await PageForms.SaveTask(client, 0, new() { ["Name"] = login, ["CreatorId"] = creator, ["ExecutorIds"] = "", ["ParticipantIds"] = "", ["CurrentComment"] = "client words" }));
            var admin = await web.SignedIn();
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(admin, id, new() { ["CreatorId"] = creator, ["CurrentComment"] = "admin words" })).StatusCode);
            foreach (var page in new[] { $"/Task/View/{id}", $"/Task/GetTaskLifeTimeFull/{id}" })
            {
                var html = await admin.GetStringAsync(page);
                Assert.Matches($"<td>{login}</td><td>[^<]*</td><td>client words</td>", html);
                Assert.Matches("<td>Administrator</td><td>[^<]*</td><td>admin words</td>", html);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ListFieldGetsItsEntriesOnItsPageAndTheCardKeepsTheChosenOneInTheListColumn()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var type = await CopyType(c, "Lists" + n);
            var field = PageForms.Val(await (await DesignField(c, type, "5", "Color" + n)).Content.ReadAsStringAsync(), "id");
            // The field's page: its last form adds an entry.
            foreach (var entry in new[] { "Red" + n, "Blue" + n })
            {
                var page = await c.GetStringAsync($"/tasktypedesignerfield.ivp/view/{field}?typeid={type}");
                var add = page.Substring(page.LastIndexOf("<form class=\"combobox\""));
                await c.PostAsync("/" + PageForms.Attr(add, "action"), PageForms.Form(PageForms.BrowserFields(add).Select(f => f.Item1 == "name" ? (f.Item1, entry) : f).ToArray()));
            }
            var blue = Regex.Match(await c.GetStringAsync($"/Task/Create?serviceId=1&typeId={type}"), $"<select name=\"field{field}\"><option value=\"\"></option>\\s*<option value=\"\\d+\">Red{n}</option>\\s*<option value=\"(\\d+)\">Blue{n}</option>").Groups[1].Value;
            var id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = "T" + n, ["TypeId"] = type.ToString(), ["field" + field] = blue }, null, $"/Task/Create?serviceId=1&typeId={type}"));
            for (var i = 0; i < 2; i++)
            {
                var card = await c.GetStringAsync($"/Task/View/{id}");
                Assert.Contains($"<option value=\"{blue}\" selected=\"selected\">Blue{n}</option>", card);
                Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync($"/Task/Save/{id}", PageForms.Form(PageForms.BrowserFields(card, $"/Task/Save/{id}").ToArray()))).StatusCode);
            }
            try
            {
                await c.GetStringAsync($"/Task/Index?reset=true&tb_search={n}&tb_islikesearch=true");
                Assert.Contains($">Blue{n}</a>", await c.GetStringAsync("/Task/List"));
            }
            finally
            {
                await c.GetStringAsync("/Task/List?reset=true");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task FullHistoryShowsARowForAPriorityChangeAndOneForADeadlineChange()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "versions " + Guid.NewGuid());
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["PriorityId"] = "3" })).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["PriorityId"] = "3", ["Deadline"] = "2031-05-07T09:30" })).StatusCode);
            // Newest on top: the deadline's row, the priority's row, then the creation's (status, service, normal priority).
            var rows = Regex.Matches(await c.GetStringAsync($"/Task/GetTaskLifeTimeFull/{id}"), "<tr id=.*?</tr>", RegexOptions.Singleline).Select(m => m.Value).ToList();
            Assert.Equal(3, rows.Count);
            Assert.Matches(@"<td>High</td><td>[^<]*2031[^<]*</td>", rows[0]);
            Assert.Matches(@"<td>General support</td>\s*<td>High</td>", rows[1]);
            Assert.DoesNotContain("2031", rows[1]);
            Assert.Contains("<td>Normal</td>", rows[2]);
        }

        [Fact]
        public async System.Threading.Tasks.Task WorkflowJsonGivesTheWorkflowAndStatusesOfATask()
        {
            var c = await web.SignedIn();
            var id = await Create(c, "workflow " + Guid.NewGuid());
            var r = await c.PostAsync("/Task/ViewInfoWorkfowJson", Form(("id", id), ("serviceRoleId", 1), ("taskTypeId", 1)));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Contains("\"Workflow\":{\"Id\":1", await r.Content.ReadAsStringAsync());
        }

        [Fact]
        public async System.Threading.Tasks.Task WorkflowJsonOfATaskBeingCreatedGivesTheStatusesItMayBeCreatedIn()
        {
            var c = await web.SignedIn();
            var r = await c.PostAsync("/Task/ViewInfoWorkfowJson", Form(("id", 0), ("serviceRoleId", 1), ("taskTypeId", 1)));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            // The seeded workflow creates a task in its initial status New.
            Assert.Contains("\"Statuses\":[{\"Id\":1,\"Name\":\"New\"", await r.Content.ReadAsStringAsync());
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskTypeFieldPageBackToListListsTheFieldsOfItsType()
        {
            var c = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var designer = await c.GetStringAsync("/tasktypedesignerfield.ivp/create?typeid=1");
            var fields = PageForms.BrowserFields(designer).Where(f => f.Item1 != "Name").Append(("Name", "Back" + n));
            var saved = await (await c.PostAsync("/tasktypedesignerfield.ivp/save", PageForms.Form(fields.ToArray()))).Content.ReadAsStringAsync();
            try
            {
                await c.GetStringAsync("/tasktypefield.ivp/list?reset=true");
                var back = Regex.Match(await c.GetStringAsync("/tasktypefield.ivp/view/" + PageForms.Val(saved, "id")), "<a href=\"([^\"]*)\">Back to list<").Groups[1].Value;
                Assert.Contains($">Back{n}</a>", await c.GetStringAsync("/" + WebUtility.HtmlDecode(back)));
            }
            finally
            {
                await c.GetStringAsync("/tasktypefield.ivp/list?reset=true");
                await c.PostAsync("/tasktypedesignerfield.ivp/delete?typeid=1", PageForms.Form(PageForms.BrowserFields(saved, "tasktypedesignerfield.ivp/delete?typeid=1").ToArray()));
            }
        }
    }
}
