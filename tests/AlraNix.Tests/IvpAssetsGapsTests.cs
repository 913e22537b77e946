using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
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

namespace AlraNix.Tests
{
    /// <summary>Asset link filter, asset history columns, SMS gateway screen, asset visibility by company, coordination print.</summary>
    [Collection("web")]
    public class IvpAssetsGapsTests
    {
        private readonly WebFixture web;
        private static string U() => Guid.NewGuid().ToString("N")[..8];

        public IvpAssetsGapsTests(WebFixture web) => this.web = web;

        private static FormUrlEncodedContent Form(params (string, string)[] f) => new(f.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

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
            Asset As(Company co) => new() { AssetType = type, Owner = Usr(co), InventoryNumber = "V" + u, Created = DateTime.Now };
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
                var admin = dc.Users.First(x => x.Id == 1);
                var task = new Domain.Models.Task();
                await scope.ServiceProvider.GetRequiredService<Domain.Services.ITaskService>().UpdateTask(dc, task, TaskSubmitEnums.SubmitFrom.Mail, new TaskSubmitModel
                {
                    Name = "print " + U(), CreatorId = 1, ServiceId = 1, TypeId = 1, StatusId = 1, PriorityId = 2, CategoryIds = [], ExecutorIds = [], ParticipantIds = []
                }, new AlraNixPrincipal(new AlraNixIdentity(admin, dc), admin.GetPermissions(dc)));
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
    }
}
