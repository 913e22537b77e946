using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Task = System.Threading.Tasks.Task;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>Settings screens (SMS gateway, watermark, Asterisk routes, event log, update, screenshots, Excel) and the task report groups.</summary>
    [Collection("web")]
    public class IvpSettingsTests
    {
        private readonly WebFixture web;

        public IvpSettingsTests(WebFixture web) => this.web = web;

        private static async Task<JsonElement> Json(HttpResponseMessage r) => JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

        private T Db<T>(Func<AlraNixDataContext, T> f)
        {
            using var scope = web.Services.CreateScope();
            return f(scope.ServiceProvider.GetRequiredService<AlraNixDataContext>());
        }

        [Fact]
        public async Task TaskReportListsGroupsAndExportsAMatchingTask()
        {
            var name = "Report " + Guid.NewGuid().ToString("N")[..8];
            using (var scope = web.Services.CreateScope())
            {
                var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
                var admin = dc.Users.First(x => x.Id == 1);
                await scope.ServiceProvider.GetRequiredService<Domain.Services.ITaskService>().UpdateTask(dc, new Domain.Models.Task(), TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
                {
                    Name = name, Description = name, CreatorId = 1, ServiceId = 1, TypeId = 1, StatusId = 1, PriorityId = 2,
                    CategoryIds = new int[0], ExecutorIds = new int[0], ParticipantIds = new int[0]
                }, new AlraNixPrincipal(new AlraNixIdentity(admin, dc), admin.GetPermissions(dc)));
            }
            var c = await web.SignedIn();
            foreach (var group in new[] { "", "Status", "Created" })
                Assert.Contains(name, await c.GetStringAsync($"/TaskReport.ivp/List?reset=true&generateReport=1&tb_search={name}&tb_orderby=Name&tb_group_field={group}"));
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/TaskReport.ivp/Excel")).StatusCode);
            foreach (var report in new[] { "StatusChangeReport", "StatusTimeSpentReport", "TaskExpensesReport" })
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/{report}.ivp/List?reset=true&generateReport=1")).StatusCode);
        }

        [Fact]
        public async Task SmsGatewayIsChosenAndATestSmsReachesIt()
        {
            var log = System.IO.Path.GetTempFileName();
            var psi = new ProcessStartInfo("python3", System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hosts/sms_stub.py")));
            psi.Environment["SMS_STUB_PORT"] = "18083";
            psi.Environment["SMS_STUB_LOG"] = log;
            using var stub = Process.Start(psi);
            try
            {
                var c = await web.SignedIn();
                var url = "http://127.0.0.1:18083/";
                var saved = await Json(await c.PostAsync("/SmsGateway.ivp/Save", Form("json", "1", "id", "1", "Name", "MTC", "FromPhone", "Desk", "UserName", "u", "Password", "p", "GatewayURL", url, "SiteURL", "", "selectedgateway", "1")));
                Assert.False(saved.GetProperty("Disabled").GetBoolean());
                await Task.Delay(1000);
                var sent = await Json(await c.PostAsync("/SmsGateway.ivp/VerifySmsServer", Form("id", "1", "sender", "Desk", "login", "u", "password", "", "gateway", url, "phone", "89001234567")));
                Assert.True(sent.GetProperty("IsOK").GetBoolean());
                Assert.Contains("79001234567", System.IO.File.ReadAllText(log));
                await c.PostAsync("/SmsGateway.ivp/Save", Form("json", "1", "id", "1"));
                Assert.True(Db(dc => dc.SmsGateways.All(g => g.Disabled)));
            }
            finally { stub.Kill(); }
        }

        [Fact]
        public async Task CheckBoxListSettingsAreChangedOnTheirPages()
        {
            var c = await web.SignedIn();
            foreach (var key in new[] { "WorkflowDefinitionRule", "ServiceLevelDefinitionRule" })
            {
                var (id, before) = Db(dc => dc.Settings.Where(s => s.Key == key).Select(s => Tuple.Create(s.Id, s.Value)).First());
                var page = await c.GetStringAsync($"/settings.ivp/view/{id}");
                Assert.Contains("name=\"ListCheckBox\" value=\"Category\"", page);
                try
                {
                    await c.PostAsync("/settings.ivp/save", Form([.. BrowserFields(page).Where(f => f.Item2 != "TaskType"), ("ListCheckBox", "Category")]));
                    Assert.Equal("Service,Category", Db(dc => dc.Settings.First(s => s.Id == id).Value));
                }
                finally { await c.PostAsync("/settings.ivp/save", Form([("id", id + ""), .. before.Split(',').Select(v => ("ListCheckBox", v))])); }
            }
        }

        [Fact]
        public async Task WatermarkImageIsStoredAndServed()
        {
            var c = await web.SignedIn();
            var bytes = Guid.NewGuid().ToByteArray();
            var id = Db(dc => dc.Watermarks.Select(w => (int?)w.Id).FirstOrDefault());
            var form = new MultipartFormDataContent { { new StringContent("1"), "json" }, { new StringContent(id?.ToString() ?? ""), "id" }, { new ByteArrayContent(bytes), "Image", "mark.png" } };
            Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/Watermark.ivp/Save", form)).StatusCode);
            Assert.Equal(bytes, await c.GetByteArrayAsync("/Watermark.ivp/ViewFile"));
        }

        [Fact]
        public async Task AsteriskRouteTakesOnlyExecutorsWithPhonesAndIsListed()
        {
            var c = await web.SignedIn();
            var name = "Route " + Guid.NewGuid().ToString("N")[..8];
            var login = "op" + Guid.NewGuid().ToString("N")[..8];
            var user = Db(dc =>
            {
                var u = new User { Name = login, Login = login, Email = login + "@example.com", RoleId = 3, CompanyId = 1 };
                dc.Users.Add(u);
                dc.SaveChanges();
                return u.Id;
            });
            var route = Form("json", "1", "Name", name, "IsDefault", "false", "ClientCompanyId", "1", "ExecutorsUserIds", user + "");
            Assert.False((await Json(await c.PostAsync("/AsteriskRoute.ivp/Save", route))).GetProperty("IsOK").GetBoolean());
            Db(dc => { if (!dc.UserPhones.Any(p => p.UserId == 1)) dc.UserPhones.Add(new UserPhone { UserId = 1, Phone = "5551", IsMain = false }); return dc.SaveChanges(); });
            route = Form("json", "1", "Name", name, "IsDefault", "false", "ClientCompanyId", "1", "ExecutorsUserIds", "1");
            Assert.Equal(name, (await Json(await c.PostAsync("/AsteriskRoute.ivp/Save", route))).GetProperty("Name").GetString());
            Assert.Contains(name, await c.GetStringAsync("/AsteriskRoute.ivp/List?reset=true"));
        }

        [Fact]
        public async Task EventLogEntryIsShownAndDeleted()
        {
            var name = "Event " + Guid.NewGuid().ToString("N")[..8];
            var id = Db(dc =>
            {
                var e = new Domain.Models.EventLog { Date = DateTime.Now, TypeId = 1, Name_RU = name, Name_EN = name, Description_RU = name + " details", Description_EN = name + " details" };
                dc.EventLog.Add(e);
                dc.SaveChanges();
                return e.Id;
            });
            var c = await web.SignedIn();
            Assert.Contains(name, await c.GetStringAsync($"/EventLog.ivp/List?reset=true&tb_search={name}"));
            Assert.Contains(name + " details", await c.GetStringAsync($"/EventLog.ivp/ErrorDetails?errorid={id}"));
            await c.PostAsync("/EventLog.ivp/Delete", Form("id", id + ""));
            Assert.False(Db(dc => dc.EventLog.Any(e => e.Id == id)));
        }

        [Fact]
        public async Task UpdateGoesToTheFirstUpdateStage()
        {
            var c = await web.SignedIn();
            var r = await c.GetAsync("/UpdateSystem.ivp/Update");
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.EndsWith("Update_4_20", r.Headers.Location!.ToString());
        }

        [Fact]
        public async Task ScreenshotIsUploadedServedAndRemoved()
        {
            var c = await web.SignedIn();
            var bytes = Guid.NewGuid().ToByteArray();
            var up = new HttpRequestMessage(HttpMethod.Post, "/Screenshot.ivp/UploadImage") { Content = new ByteArrayContent(bytes) };
            up.Headers.Add("TYPE", "screenshot");
            up.Headers.Add("NAME", "shot.png");
            var id = int.Parse(await (await c.SendAsync(up)).Content.ReadAsStringAsync());
            Assert.Equal(bytes, await c.GetByteArrayAsync("/Screenshot.ivp/View/" + id));
            await c.GetAsync("/Screenshot.ivp/Remove/" + id);
            Assert.False(Db(dc => dc.Screenshots.Any(s => s.Id == id)));
        }

        [Fact]
        public async Task ChartRowIsExportedToExcel()
        {
            var c = await web.SignedIn();
            var r = await c.PostAsync("/Excel.ivp/ExportRowToChart", Form("aParam", "Jan|Feb", "bParam", "1|2"));
            Assert.Equal("application/vnd.ms-excel", r.Content.Headers.ContentType?.MediaType);
            Assert.Equal((byte)'P', (await r.Content.ReadAsByteArrayAsync())[0]);
        }

        [Fact]
        public async Task ExtensionOpensAndSavesOntoItsOwnPage()
        {
            var c = await web.SignedIn();
            var name = "Sql " + Guid.NewGuid().ToString("N")[..8];
            var list = await c.GetStringAsync("/extension.ivp/list");
            var form = await c.GetStringAsync("/" + System.Text.RegularExpressions.Regex.Match(list, "href=\"([^\"]+)\">Create<").Groups[1].Value);
            var r = await c.PostAsync("/extension.ivp/save", Form(BrowserFields(form, "extension.ivp/save").Where(f => f.Item1 != "Name" && f.Item1 != "Controller").Append(("Name", name)).Append(("Controller", "Sqleditor")).ToArray()));
            while (r.StatusCode == HttpStatusCode.Redirect)
                r = await c.GetAsync(r.Headers.Location);
            Assert.Contains("name=\"query\"", await r.Content.ReadAsStringAsync());
            list = await c.GetStringAsync("/extension.ivp/list");
            var row = System.Text.RegularExpressions.Regex.Match(list, "value=\"(\\d+)\" />\\s*<a href=\"([^\"]+)\">Open</a>\\s*</td>\\s*<td>\\d+</td>\\s*<td>" + name + "<");
            r = await c.GetAsync("/" + row.Groups[2].Value);
            while (r.StatusCode == HttpStatusCode.Redirect)
                r = await c.GetAsync(r.Headers.Location);
            Assert.Contains("name=\"query\"", await r.Content.ReadAsStringAsync());
            await c.PostAsync("/extension.ivp/delete", Form(BrowserFields(list, "extension.ivp/delete").Append(("id", row.Groups[1].Value)).ToArray()));
        }
    }
}
