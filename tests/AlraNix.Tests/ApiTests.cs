using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>A stand-in of stubs/hosts/ run with /usr/bin/python3 on a fixed local port, stopped on Dispose.</summary>
    public sealed class Stub : IDisposable
    {
        private readonly Process p;

        public Stub(int port, params string[] args)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "hosts"))) root = root.Parent;
            var start = new ProcessStartInfo("/usr/bin/python3", args) { WorkingDirectory = root.FullName };
            foreach (var v in new[] { "TELEGRAM", "WHATSAPP", "ASTERISK" }) start.Environment[v + "_STUB_PORT"] = port.ToString();
            p = Process.Start(start);
            for (var i = 0; i < 100; i++)
                try { using var c = new TcpClient("127.0.0.1", port); return; } catch (SocketException) { Thread.Sleep(100); }
            Dispose();
            throw new Exception("stand-in did not start: " + string.Join(" ", args));
        }

        public void Dispose() { p.Kill(true); p.WaitForExit(); }

        public static StringContent Json(object o) => new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

        public static async Task<JsonElement> Read(HttpResponseMessage r, HttpStatusCode code = HttpStatusCode.OK)
        {
            var s = await r.Content.ReadAsStringAsync();
            Assert.True(code == r.StatusCode, $"{r.RequestMessage?.RequestUri}: {r.StatusCode} {s}");
            try { return JsonDocument.Parse(s).RootElement; } catch (JsonException) { return default; }
        }
    }

    [Collection("web")]
    public class ApiTests
    {
        private readonly WebFixture web;
        private readonly HttpClient api;
        private readonly string u = Guid.NewGuid().ToString("N")[..8];

        public ApiTests(WebFixture web) { this.web = web; api = web.Api(); }

        private static Task<JsonElement> Read(HttpResponseMessage r, HttpStatusCode code = HttpStatusCode.OK) => Stub.Read(r, code);
        private static StringContent Json(object o) => Stub.Json(o);

        /// <summary>A user made through the API (role 3: a client, no executor seat), password p1.</summary>
        private async Task<(int id, string login)> NewUser(string email = null)
        {
            var login = "api" + Guid.NewGuid().ToString("N")[..8];
            var r = await Read(await api.PostAsync("/api/User", Json(new { Name = login, Login = login, Password = "p1", Email = email ?? login + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            return (r.GetProperty("Id").GetInt32(), login);
        }

        /// <summary>A task of the administrator on the seeded service, made by the domain task service.</summary>
        private async Task<int> NewTask(string name)
        {
            using var scope = web.Services.CreateScope();
            var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
            var admin = dc.Users.First(x => x.Id == 1);
            var task = new Domain.Models.Task();
            await scope.ServiceProvider.GetRequiredService<Domain.Services.ITaskService>().UpdateTask(dc, task, TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
            {
                Name = name, Description = name, CreatorId = 1, ServiceId = 1, TypeId = 1, StatusId = 1, PriorityId = 2,
                CategoryIds = new int[0], ExecutorIds = new int[0], ParticipantIds = new int[0]
            }, new AlraNixPrincipal(new AlraNixIdentity(admin, dc), admin.GetPermissions(dc)));
            return task.Id;
        }

        [Fact]
        public async Task CurrentUserWrongPasswordAndMissingRole()
        {
            var me = await Read(await api.GetAsync("/api/User?getcurrentuserinfo=true"));
            Assert.Equal("admin", me.GetProperty("Login").GetString());
            Assert.Equal(HttpStatusCode.Unauthorized, (await web.Api("admin", "wrong").GetAsync("/api/User?getcurrentuserinfo=true")).StatusCode);
            var (_, login) = await NewUser();
            Assert.Equal(HttpStatusCode.Forbidden, (await web.Api(login, "p1").GetAsync("/api/Company")).StatusCode);
        }

        [Fact]
        public async Task AnotherAuthorizationSchemeIsRefusedAsUnsigned()
        {
            // A Bearer header, which the API does not take, is answered as a call without credentials.
            var c = web.Client();
            c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "x");
            Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/User?getcurrentuserinfo=true")).StatusCode);
        }

        [Fact]
        public async Task UsersAndUserFields()
        {
            var (id, login) = await NewUser();
            await Read(await api.PutAsync($"/api/User/{id}", Json(new { Name = "R " + login })));
            Assert.Equal("R " + login, (await Read(await api.GetAsync($"/api/User/{id}"))).GetProperty("Name").GetString());
            Assert.Contains((await Read(await api.GetAsync("/api/User?search=" + login))).GetProperty("Users").EnumerateArray(), x => x.GetProperty("Id").GetInt32() == id);
            Assert.Equal(JsonValueKind.Array, (await Read(await api.GetAsync("/api/UserFields"))).ValueKind);
        }

        [Fact]
        public async Task UserMadeAnExecutorBeyondTheExecutorLimitIsToldOfTheLimit()
        {
            // The Free plan seats three executors; the executors of company 1 take seats on its service.
            var ids = new System.Collections.Generic.List<int>();
            using (var dc = new AlraNixDataContext())
                for (var i = SecurityHelper.GetCountOfExecutors(dc); i < 3; i++)
                    ids.Add((await Read(await api.PostAsync("/api/User", Json(new { Name = "x" + i + u, Login = "x" + i + u, Password = "p1", Email = "x" + i + u + "@x.local", CompanyId = 1, RoleId = 2 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32());
            var (id, _) = await NewUser();
            var r = await api.PutAsync($"/api/User/{id}", Json(new { RoleId = 2 }));
            await api.PutAsync("/api/Archive/Users", Json(new { Ids = ids, IsArchive = true }));
            Assert.Contains("Exceeded limit of executors", await r.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OwnAccountUserReadsThroughATaskOnlyTheUsersOnIt()
        {
            var (client, login) = await NewUser();
            var (other, _) = await NewUser();
            var task = await NewTask("Users " + u);
            using (var dc = new AlraNixDataContext())
            {
                dc.TaskParticipants.Add(new TaskParticipant { TaskId = task, UserId = client });
                dc.SaveChanges();
            }
            var own = web.Api(login, "p1");
            Assert.Equal(1, (await Read(await own.GetAsync($"/api/User/1?taskId={task}"))).GetProperty("Id").GetInt32());
            Assert.Equal(HttpStatusCode.BadRequest, (await own.GetAsync($"/api/User/{other}?taskId={task}")).StatusCode);
        }

        [Fact]
        public async Task CompaniesFieldsDocumentsAndFiles()
        {
            var cid = (await Read(await api.PostAsync("/api/Company", Json(new { Name = "Co " + u, TypeId = 1 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            await Read(await api.PutAsync($"/api/Company/{cid}", Json(new { Name = "Co2 " + u })));
            Assert.Equal("Co2 " + u, (await Read(await api.GetAsync($"/api/Company/{cid}"))).GetProperty("Name").GetString());
            await Read(await api.GetAsync("/api/CompanyFields"));
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("doc " + u)), "f", "f.txt" }, { new StringContent("contract"), "fName" } };
            var fileId = int.Parse((await Read(await api.PostAsync("/api/CompanyDocumentFile", form))).GetProperty("Data").GetString());
            var doc = await Read(await api.PostAsync("/api/CompanyDocument", Json(new { CompanyId = cid, FileId = fileId, TypeId = 1 })), HttpStatusCode.Created);
            Assert.Equal("doc " + u, await api.GetStringAsync($"/api/CompanyDocumentFile/{doc.GetProperty("FileId").GetInt32()}"));
            await Read(await api.PutAsync($"/api/CompanyDocument/{doc.GetProperty("Id").GetInt32()}", Json(new { NameFromUser = "n" + u })));
            Assert.Equal("n" + u, (await Read(await api.GetAsync($"/api/CompanyDocument/{doc.GetProperty("Id").GetInt32()}"))).GetProperty("NameFromUser").GetString());
        }

        [Fact]
        public async Task BulkArchive()
        {
            var (id, _) = await NewUser();
            await Read(await api.PutAsync("/api/Archive/Users", Json(new { Ids = new[] { id }, IsArchive = true })));
            Assert.True((await Read(await api.GetAsync($"/api/User/{id}"))).GetProperty("IsArchive").GetBoolean());
        }

        [Fact]
        public async Task AssetsTypesAndLinkTypes()
        {
            var type = new AssetType { Name = "T" + u };
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.SaveChanges(); }
            var id = (await Read(await api.PostAsync("/api/Asset", Json(new { InventoryNumber = "I" + u, TypeId = type.Id })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            await Read(await api.PutAsync($"/api/Asset/{id}", Json(new { InventoryNumber = "J" + u, TypeId = type.Id })));
            Assert.Equal("J" + u, (await Read(await api.GetAsync($"/api/Asset/{id}"))).GetProperty("InventoryNumber").GetString());
            Assert.Contains((await Read(await api.GetAsync($"/api/Asset?isTaskHintMode=true&serviceid=1&search=J{u}"))).GetProperty("Assets").EnumerateArray(), a => a.GetProperty("Id").GetInt32() == id);
            Assert.Equal("T" + u, (await Read(await api.GetAsync($"/api/AssetType/{type.Id}"))).GetProperty("Name").GetString());
            await Read(await api.PostAsync("/api/AssetLinkTypes", Json(new { Name = "L" + u, IsArchive = false })));
            Assert.Contains((await Read(await api.GetAsync("/api/AssetLinkTypes"))).EnumerateArray(), l => l.GetProperty("Name").GetString() == "L" + u);
        }

        [Fact]
        public async Task TaskPickersAndNewTaskForm()
        {
            foreach (var p in new[] { "TaskPriority", "TaskStatus", "TaskType", "TaskType/1?serviceid=1", "TaskExecutor?serviceid=1", "TaskObserver?serviceid=1", "TaskExecutorGroup?serviceid=1", "TaskCoordinator?serviceid=1&workflowid=1&statusid=1" })
                await Read(await api.GetAsync("/api/" + p));
            Assert.Contains((await Read(await api.GetAsync("/api/TaskCreator?serviceid=1"))).GetProperty("Users").EnumerateArray(), x => x.GetProperty("Id").GetInt32() == 1);
            var form = await Read(await api.GetAsync("/api/NewTask?serviceid=1&include=usertaskrights"));
            Assert.Equal(1, form.GetProperty("Task").GetProperty("ServiceId").GetInt32());
            Assert.Equal(JsonValueKind.Object, form.GetProperty("Rights").ValueKind);
            var xml = new HttpRequestMessage(HttpMethod.Get, "/api/NewTask?serviceid=1");
            xml.Headers.Accept.ParseAdd("application/xml");
            Assert.StartsWith("<TaskForm><Task>", await (await api.SendAsync(xml)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TaskSearchAndHistory()
        {
            var id = await NewTask("Find " + u);
            Assert.Contains((await Read(await api.PostAsync($"/api/SearchHint?search={u}", Json(new { })))).GetProperty("Tasks").EnumerateArray(), t => t.GetProperty("Id").GetInt32() == id);
            Assert.Contains((await Read(await api.GetAsync($"/api/SearchHint?search={id}"))).GetProperty("Hints").EnumerateArray(), h => h.GetProperty("ObjectType").GetString() == "task");
            Assert.NotEmpty((await Read(await api.GetAsync($"/api/TaskLifetime?taskid={id}"))).GetProperty("TaskLifetimes").EnumerateArray());
        }

        [Fact]
        public async Task TaskExpenses()
        {
            var task = await NewTask("Expenses " + u);
            var id = (await Read(await api.PostAsync("/api/TaskExpenses", Json(new { TaskId = task, Minutes = 30, Comments = u })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            Assert.Contains((await Read(await api.GetAsync($"/api/TaskExpenses?taskid={task}"))).GetProperty("Expenses").EnumerateArray(), e => e.GetProperty("Id").GetInt32() == id);
            Assert.Equal(45, (await Read(await api.PutAsync($"/api/TaskExpenses/{id}", Json(new { Id = id, Minutes = 45, Comments = u })))).GetProperty("Minutes").GetInt32());
            Assert.Contains((await Read(await api.GetAsync($"/api/ExpensesExecutors?taskid={task}&searchstring=adm"))).EnumerateArray(), e => e.GetProperty("Id").GetInt32() == 1);
            await Read(await api.DeleteAsync($"/api/TaskExpenses/{id}"));
            Assert.Empty((await Read(await api.GetAsync($"/api/TaskExpenses?taskid={task}"))).GetProperty("Expenses").EnumerateArray());
        }

        [Fact]
        public async Task SavedFiltersAndServiceMembers()
        {
            var (uid, _) = await NewUser();
            using (var db = new AlraNixDataContext())
            {
                db.Filter.AddRange(new Filter { Name = "F" + u, Page = "p" + u, UserId = 1 }, new Filter { Name = "G" + u, Page = "p" + u, UserId = uid });
                db.SaveChanges();
            }
            Assert.Equal(new[] { "F" + u }, (await Read(await api.GetAsync("/api/Filter?resource=p" + u))).EnumerateArray().Select(f => f.GetProperty("Name").GetString()));
            var cid = (await Read(await api.PostAsync("/api/Company", Json(new { Name = "Sc " + u, TypeId = 1 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            await Read(await api.PostAsync("/api/ServiceUser", Json(new { ServiceId = 1, AddUsers = new[] { new { UserId = uid, RoleId = 3 } } })), HttpStatusCode.Created);
            await Read(await api.PostAsync("/api/ServiceCompany", Json(new { ServiceId = 1, CompanyIds = cid.ToString() })), HttpStatusCode.Created);
            using var dc = new AlraNixDataContext();
            Assert.True(dc.ServiceUsers.Any(s => s.ServiceId == 1 && s.UserId == uid && !s.IsDeleted));
            Assert.True(dc.ServiceCompanies.Any(s => s.ServiceId == 1 && s.CompanyId == cid));
        }

        [Fact]
        public async Task NotificationIsQueued()
        {
            var form = new MultipartFormDataContent { { new StringContent("Body " + u), "Body" }, { new StringContent("to@x.local"), "Recipients" }, { new StringContent("S" + u), "Subject" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes(u)), "file", "a.txt" } };
            await Read(await api.PostAsync("/api/Notification", form), HttpStatusCode.Created);
            using var dc = new AlraNixDataContext();
            var n = dc.Notifications.Include(x => x.NotificationAttachments).Single(x => x.Subject == "S" + u);
            Assert.Equal("to@x.local", n.Recipient);
            Assert.Single(n.NotificationAttachments);
        }

        [Fact]
        public async Task PushTokensAndTestPush()
        {
            var device = new { DeviceName = "d", Token = "t" + u, DeviceType = "android" };
            await Read(await api.PostAsync("/api/Token", Json(device)), HttpStatusCode.Created);
            await Read(await api.PostAsync("/api/Push", Json(device)), HttpStatusCode.Created);
            using (var dc = new AlraNixDataContext())
                Assert.True(dc.PushNotificationDevices.Any(d => d.UserDevice.RegistrationId == "t" + u && d.UserDevice.UserId == 1));
            Assert.True((await Read(await api.GetAsync($"/api/Token?deviceType=android&token=t{u}"))).GetBoolean());
            using (var dc = new AlraNixDataContext())
                Assert.False(dc.UserDevices.Any(d => d.RegistrationId == "t" + u));
        }

        [Fact]
        public async Task TwoFactorCodeIsMailedAndChecked()
        {
            var dir = Directory.CreateTempSubdirectory("alranix-2fa").FullName;
            foreach (var d in new[] { "new", "cur", "tmp" }) Directory.CreateDirectory(Path.Combine(dir, d));
            using var smtpHost = new Stub(2537, "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:2537", "-c", "aiosmtpd.handlers.Mailbox", dir);
            using var dc = new AlraNixDataContext();
            var defaults = dc.Smtps.Where(s => s.IsDefault).Select(s => s.Id).ToList();
            dc.Smtps.Where(s => s.IsDefault).ExecuteUpdate(s => s.SetProperty(x => x.IsDefault, false));
            var smtp = new Smtp { Name = "2fa" + u, Server = "127.0.0.1", Port = 2537, EmailFrom = "desk@x.local", IsDefault = true, SmtpTypeId = (int)SmtpTypeEnum.Local };
            dc.Smtps.Add(smtp);
            dc.Settings.Where(s => s.Key == "twofactorauth").ExecuteUpdate(s => s.SetProperty(x => x.Value, "true"));
            AppServicesHelper.Application.TryRemove("dbsettings" + AppServicesHelper.GetDbNameFromXHeader(), out _);
            dc.SaveChanges();
            try
            {
                ReinitUserPermission.ReadSettings(dc);
                var (_, login) = await NewUser(u + "@desk.local");
                var client = web.Api(login, "p1");
                Assert.True((await Read(await client.GetAsync("/api/TwoFactorAuth"))).GetBoolean());
                var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "new")).Single());
                var body = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(mail[(mail.IndexOf("\n\n") + 2)..].Split('\n'))));
                var code = System.Text.RegularExpressions.Regex.Match(body, @"(?<!\w)\d{6}(?!\w)").Value;
                Assert.Contains("To: " + u + "@desk.local", mail);
                Assert.False((await Read(await client.GetAsync("/api/TwoFactorAuth/" + (code == "000000" ? "111111" : "000000")))).GetBoolean());
                Assert.True((await Read(await client.GetAsync("/api/TwoFactorAuth/" + code))).GetBoolean());
            }
            finally
            {
                dc.Settings.Where(s => s.Key == "twofactorauth").ExecuteUpdate(s => s.SetProperty(x => x.Value, "false"));
                AppServicesHelper.Application.TryRemove("dbsettings" + AppServicesHelper.GetDbNameFromXHeader(), out _);
                // The settings read in the try are still tracked with "true"; read them afresh.
                dc.ChangeTracker.Clear();
                ReinitUserPermission.ReadSettings(dc);
                dc.Smtps.Where(s => s.Id == smtp.Id).ExecuteUpdate(s => s.SetProperty(x => x.IsDefault, false).SetProperty(x => x.IsArchive, true));
                dc.Smtps.Where(s => defaults.Contains(s.Id)).ExecuteUpdate(s => s.SetProperty(x => x.IsDefault, true));
            }
        }

        [Fact]
        public async Task TaskIsCreatedFromTheNewTaskFormReadChangedAndShownOnTheCard()
        {
            // The Task of the form /api/NewTask gives, its filled fields as they are.
            var form = (await Read(await api.GetAsync("/api/NewTask?serviceid=1"))).GetProperty("Task").EnumerateObject()
                .Where(p => p.Value.ValueKind != JsonValueKind.Null).ToDictionary(p => p.Name, p => (object)p.Value);
            var refused = await api.PostAsync("/api/Task", Json(form));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.StartsWith("Возникла ошибка при создании заявки. Причина: ", await refused.Content.ReadAsStringAsync());
            form["Name"] = "Api " + u;
            var id = (await Read(await api.PostAsync("/api/Task", Json(form)), HttpStatusCode.Created)).GetProperty("Task").GetProperty("Id").GetInt32();
            Assert.Equal("Api " + u, (await Read(await api.GetAsync($"/api/Task/{id}"))).GetProperty("Task").GetProperty("Name").GetString());
            var xml = new HttpRequestMessage(HttpMethod.Get, $"/api/Task/{id}");
            xml.Headers.Accept.ParseAdd("application/xml");
            Assert.Contains($"<Name>Api {u}</Name>", await (await api.SendAsync(xml)).Content.ReadAsStringAsync());
            await Read(await api.PutAsync($"/api/Task/{id}", Json(new { Name = "Put " + u })));
            Assert.Contains("Put " + u, await (await web.SignedIn()).GetStringAsync($"/Task/View/{id}"));
            var (_, login) = await NewUser();
            Assert.Equal(HttpStatusCode.Forbidden, (await web.Api(login, "p1").GetAsync($"/api/Task/{id}")).StatusCode);
        }

        [Fact]
        public async Task TaskFileIsPostedToATaskAndReadBack()
        {
            var id = await NewTask("File " + u);
            var bare = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(u)), "f", "noextension" } };
            Assert.Equal("File must have extention: noextension", (await Read(await api.PostAsync("/api/TaskFile", bare), HttpStatusCode.BadRequest)).GetProperty("MessageDetail").GetString());
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("file " + u)), "f", "f.txt" } };
            var token = (await Read(await api.PostAsync("/api/TaskFile", form))).GetProperty("Data").GetString();
            var fileId = (await Read(await api.PutAsync($"/api/Task/{id}", Json(new { FileTokens = token })))).GetProperty("Task").GetProperty("FileIds").GetString();
            Assert.Equal("file " + u, await api.GetStringAsync($"/api/TaskFile/{fileId}"));
        }

        /// <summary>A row saved through the .ivp screen's form (the administrator); its id from the redirect to view/{id}.</summary>
        private async Task<int> SaveOnScreen(string screen, params (string, string)[] form)
        {
            var r = await (await web.SignedIn()).PostAsync($"/{screen}.ivp/save", new FormUrlEncodedContent(form.Select(f => new System.Collections.Generic.KeyValuePair<string, string>(f.Item1, f.Item2))));
            return int.Parse(System.Text.RegularExpressions.Regex.Match(r.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);
        }

        [Fact]
        public async Task CategoriesListTheirOwnRows()
        {
            var id = await SaveOnScreen("category", ("id", ""), ("Name", "Ca" + u));
            Assert.Contains((await Read(await api.GetAsync($"/api/Category?search=Ca{u}"))).GetProperty("Categories").EnumerateArray(), c => c.GetProperty("Id").GetInt32() == id && c.GetProperty("Name").GetString() == "Ca" + u);
            Assert.Equal("Ca" + u, (await Read(await api.GetAsync($"/api/Category/{id}"))).GetProperty("Name").GetString());
        }

        [Fact]
        public async Task ServicesListTheirOwnRows()
        {
            var id = await SaveOnScreen("service", ("Name", "Se" + u), ("Code", "Se" + u), ("Enabled", "true"));
            var all = await Read(await api.GetAsync("/api/Service?pagesize=100000"));
            Assert.Contains(all.GetProperty("Services").EnumerateArray(), s => s.GetProperty("Id").GetInt32() == id && s.GetProperty("Name").GetString() == "Se" + u);
            var (_, login) = await NewUser();
            Assert.Empty((await Read(await web.Api(login, "p1").GetAsync("/api/Service"))).GetProperty("Services").EnumerateArray());
        }

        [Fact]
        public async Task AsteriskIncomingCallReachesTheHubAndOutboundCallTheExchange()
        {
            using var pbx = new Stub(18184, "stubs/hosts/asterisk_stub.py");
            var ext = "ext" + Random.Shared.Next(100000, 999999);
            using (var dc = new AlraNixDataContext())
            {
                var row = dc.Asterisks.OrderBy(a => a.Id).FirstOrDefault() ?? dc.Asterisks.Add(new Asterisk()).Entity;
                (row.IsEnabled, row.Path, row.Login, row.Password) = (true, "http://127.0.0.1:18184", "pbx", "secret");
                dc.UserPhones.Where(p => p.UserId == 1).ExecuteUpdate(s => s.SetProperty(x => x.IsMain, false));
                dc.UserPhones.Add(new UserPhone { UserId = 1, Phone = ext, IsMain = true });
                dc.SaveChanges();
            }
            // The hub over SignalR long polling: negotiate, handshake, then polls.
            var token = (await Read(await api.PostAsync("/asterisk/negotiate?negotiateVersion=1", null))).GetProperty("connectionToken").GetString();
            await Read(await api.PostAsync("/asterisk?id=" + token, new StringContent("{\"protocol\":\"json\",\"version\":1}\u001e")));
            await api.GetStringAsync("/asterisk?id=" + token);
            var received = "";
            for (var i = 0; i < 5 && !received.Contains("incomingCall"); i++)
            {
                await Read(await api.GetAsync($"/api/Asterisk/phonecall?client=%2B7900{Random.Shared.Next(1000000, 9999999)}&ext={ext}&id=c{u}"));
                received += await api.GetStringAsync("/asterisk?id=" + token);
            }
            Assert.Contains($"\"callerid\\\":\\\"c{u}\\\"", received);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.GetAsync($"/api/Asterisk/phonecall?client=%2B79001234567&ext=&id=x")).StatusCode);

            await Read(await api.PostAsync("/api/Asterisk/call", Json(new { phone = "+79005550011" })));
            var calls = await Read(await new HttpClient().GetAsync("http://127.0.0.1:18184/calls"));
            Assert.Contains(calls.EnumerateArray(), c => c.GetProperty("operator").GetString() == ext[3..] && c.GetProperty("client").GetString().EndsWith("79005550011")
                && c.GetProperty("authorization").GetString() == "Basic cGJ4OnNlY3JldA==");
        }

        /// <summary>The Task of the form /api/NewTask gives, named, with the given fields over it.</summary>
        private async Task<System.Collections.Generic.Dictionary<string, object>> NewTaskForm(params (string, object)[] fields)
        {
            var form = (await Read(await api.GetAsync("/api/NewTask?serviceid=1"))).GetProperty("Task").EnumerateObject()
                .Where(p => p.Value.ValueKind != JsonValueKind.Null).ToDictionary(p => p.Name, p => (object)p.Value);
            form["Name"] = "Api " + u;
            foreach (var f in fields) form[f.Item1] = f.Item2;
            return form;
        }

        [Fact]
        public async Task TaskKeepsTheFilesAndCategoriesSentAsText()
        {
            var files = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("a " + u)), "f", "a.txt" }, { new ByteArrayContent(Encoding.UTF8.GetBytes("b " + u)), "g", "b.txt" } };
            var tokens = (await Read(await api.PostAsync("/api/TaskFile", files))).GetProperty("Data").GetString();
            var categories = $"{await SaveOnScreen("category", ("id", ""), ("Name", "Ca" + u))}, {await SaveOnScreen("category", ("id", ""), ("Name", "Cb" + u))}";
            var form = await NewTaskForm(("FileTokens", tokens), ("CategoryIds", categories));
            var task = (await Read(await api.PostAsync("/api/Task", Json(form)), HttpStatusCode.Created)).GetProperty("Task");
            var id = task.GetProperty("Id").GetInt32();
            // The task's files come in no set order: both are attached, with their contents.
            var contents = await Task.WhenAll(task.GetProperty("FileIds").GetString().Split(',').Select(f => api.GetStringAsync($"/api/TaskFile/{f.Trim()}")));
            Assert.Equal(new[] { "a " + u, "b " + u }, contents.OrderBy(c => c));
            // The categories as the task list gives them, sent back with another change.
            var listed = (await Read(await api.GetAsync($"/api/Task?search=Api {u}"))).GetProperty("Tasks")[0].GetProperty("CategoryIds").GetString();
            await Read(await api.PutAsync($"/api/Task/{id}", Json(new { Name = "Put " + u, CategoryIds = listed })));
            Assert.Equal($"Ca{u}||Cb{u}", (await Read(await api.GetAsync($"/api/Task/{id}"))).GetProperty("Task").GetProperty("Categories").GetString());
        }

        [Fact]
        public async Task RussianSpeakingUserCreatesAndUpdatesATaskWithADeadline()
        {
            // The administrator's language set to Russian by the menu's language link, and back.
            var c = await web.SignedIn();
            await PageForms.Language(c, "ru");
            try
            {
                var form = await NewTaskForm();
                Assert.True(form.ContainsKey("Deadline"));
                var id = (await Read(await api.PostAsync("/api/Task", Json(form)), HttpStatusCode.Created)).GetProperty("Task").GetProperty("Id").GetInt32();
                await Read(await api.PutAsync($"/api/Task/{id}", Json(new { Deadline = "2026-12-21T10:00:00" })));
                Assert.StartsWith("2026-12-21T10:00", (await Read(await api.GetAsync($"/api/Task/{id}"))).GetProperty("Task").GetProperty("Deadline").GetString());
            }
            finally
            {
                await PageForms.Language(c, "en");
            }
        }

        [Fact]
        public async Task TaskKeepsTheResolutionDateSentByAnEdit()
        {
            var id = await NewTask("Resolved " + u);
            await Read(await api.PutAsync($"/api/Task/{id}", Json(new { ResolutionDateFact = "2026-12-21T10:00:00" })));
            Assert.StartsWith("2026-12-21T10:00", (await Read(await api.GetAsync($"/api/Task/{id}"))).GetProperty("Task").GetProperty("ResolutionDateFact").GetString());
        }

        [Fact]
        public async Task CreatedTaskLocationGivesThatTask()
        {
            var created = await api.PostAsync("/api/Task", Json(await NewTaskForm()));
            var id = (await Read(created, HttpStatusCode.Created)).GetProperty("Task").GetProperty("Id").GetInt32();
            Assert.Equal(id, (await Read(await api.GetAsync(created.Headers.Location))).GetProperty("Task").GetProperty("Id").GetInt32());
        }

        [Fact]
        public async Task CreatedAndUpdatedEntitiesLocationsGiveThem()
        {
            async Task<int> Located(Task<HttpResponseMessage> sent, HttpStatusCode code = HttpStatusCode.Created)
            {
                var r = await sent;
                var id = (await Read(r, code)).GetProperty("Id").GetInt32();
                Assert.Equal(id, (await Read(await api.GetAsync(r.Headers.Location))).GetProperty("Id").GetInt32());
                return id;
            }
            var type = new AssetType { Name = "T" + u };
            using (var dc = new AlraNixDataContext()) { dc.AssetTypes.Add(type); dc.SaveChanges(); }
            var asset = await Located(api.PostAsync("/api/Asset", Json(new { InventoryNumber = "I" + u, TypeId = type.Id })));
            await Located(api.PutAsync($"/api/Asset/{asset}", Json(new { InventoryNumber = "J" + u, TypeId = type.Id })), HttpStatusCode.OK);
            var company = await Located(api.PostAsync("/api/Company", Json(new { Name = "Lo " + u, TypeId = 1 })));
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("doc " + u)), "f", "f.txt" }, { new StringContent("contract"), "fName" } };
            var file = int.Parse((await Read(await api.PostAsync("/api/CompanyDocumentFile", form))).GetProperty("Data").GetString());
            await Located(api.PostAsync("/api/CompanyDocument", Json(new { CompanyId = company, FileId = file, TypeId = 1 })));
            var task = await NewTask("Located " + u);
            var expense = await Located(api.PostAsync("/api/TaskExpenses", Json(new { TaskId = task, Minutes = 30, Comments = u })));
            await Located(api.PutAsync($"/api/TaskExpenses/{expense}", Json(new { Id = expense, Minutes = 45, Comments = u })), HttpStatusCode.OK);
            var login = "loc" + u;
            await Located(api.PostAsync("/api/User", Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.local", CompanyId = 1, RoleId = 3 })));
        }
    }
}
