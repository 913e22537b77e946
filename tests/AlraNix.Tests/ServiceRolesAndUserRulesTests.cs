using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using AlraNix.Domain.Models;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>A service's task type roles (servicetasktype.ivp/getroles) and its users' own notification rules (service.ivp/loadnotificationruleforusers), from the service's pages.</summary>
    [Collection("web")]
    public class ServiceRolesAndUserRulesTests
    {
        private readonly WebFixture web;
        public ServiceRolesAndUserRulesTests(WebFixture web) => this.web = web;

        /// <summary>A new service (task type 1 comes with it) and a new client of it; returns their ids.</summary>
        private async Task<(int service, int client, string name)> ServiceWithClient(HttpClient c)
        {
            var name = "sr" + Guid.NewGuid().ToString("N")[..8];
            var service = int.Parse(Regex.Match((await c.PostAsync("/service.ivp/save", Form("Name", name, "Code", name, "Enabled", "true", "ParentId", ""))).Headers.Location.ToString(), @"\d+$").Value);
            var client = (await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = name, Login = name, Password = "p1", Email = name + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            Assert.True((await web.Api().PostAsync("/api/ServiceUser", Stub.Json(new { ServiceId = service, AddUsers = new[] { new { UserId = client, RoleId = 3 } } }))).IsSuccessStatusCode);
            return (service, client, name);
        }

        [Fact]
        public async Task ATaskTypeLimitedToTheExecutorRoleOnItsServicePageIsNotOfferedToAClient()
        {
            var c = await web.SignedIn();
            var (service, _, name) = await ServiceWithClient(c);
            var client = await web.SignedIn(name, "p1");
            async Task<HttpResponseMessage> NewTask() => await client.GetAsync(WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync("/Task/SelectService?create=True"), "<a href=\"([^\"]+)\">" + name + "</a>").Groups[1].Value));
            Assert.Equal($"/Task/Create?serviceId={service}&typeId=1", (await NewTask()).Headers.Location.ToString());

            var types = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync($"/service.ivp/view/{service}"), "href=\"(servicetasktype.ivp/list/\\d+)\"").Groups[1].Value);
            var roles = await c.GetStringAsync("/" + Regex.Match(types, "href=\"(servicetasktype.ivp/getroles/\\d+)\"").Groups[1].Value);
            var executor = Regex.Match(roles, "name=\"workflowroleids\\[\\]\" value=\"(\\d+)\" />\\s*Executor\\s*<").Groups[1].Value;
            var saved = await c.PostAsync("/servicetasktype.ivp/saveroles", Form(BrowserFields(roles, "servicetasktype.ivp/saveroles").Append(("workflowroleids[]", executor)).ToArray()));
            Assert.Contains("Roles: Executor<", await saved.Content.ReadAsStringAsync());

            var refused = await NewTask();
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
            Assert.DoesNotContain($"Create?serviceId={service}", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AClientClearsNoTaskTypeRolesThroughTheEscalationRuleScreen()
        {
            var c = await web.SignedIn();
            var (service, _, name) = await ServiceWithClient(c);
            var types = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync($"/service.ivp/view/{service}"), "href=\"(servicetasktype.ivp/list/\\d+)\"").Groups[1].Value);
            var roles = await c.GetStringAsync("/" + Regex.Match(types, "href=\"(servicetasktype.ivp/getroles/\\d+)\"").Groups[1].Value);
            var executor = Regex.Match(roles, "name=\"workflowroleids\\[\\]\" value=\"(\\d+)\" />\\s*Executor\\s*<").Groups[1].Value;
            await c.PostAsync("/servicetasktype.ivp/saveroles", Form(BrowserFields(roles, "servicetasktype.ivp/saveroles").Append(("workflowroleids[]", executor)).ToArray()));
            await (await web.SignedIn(name, "p1")).PostAsync("/serviceescalationrule.ivp/saveroles", Form(BrowserFields(roles, "servicetasktype.ivp/saveroles").ToArray()));
            using var dc = new AlraNixDataContext();
            Assert.True(dc.ServiceTaskTypeWorkflowRoles.Any(r => r.ServiceTaskType.ServiceId == service));
        }

        [Fact]
        public async Task AUsersOwnNotificationRuleIsMadeListedAndRemovedFromTheServicePage()
        {
            var c = await web.SignedIn();
            var (service, client, name) = await ServiceWithClient(c);
            async Task<string> Users() => await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync($"/service.ivp/view/{service}"), "href=\"(service.ivp/loadnotificationruleforusers/\\d+)\"").Groups[1].Value);
            var add = $"service.ivp/getusernotificationruletableelement/{service}";
            var query = BrowserFields(await Users(), add).Where(f => f.Item1 != "userId").Append(("userId", client.ToString()));
            var row = await c.GetStringAsync("/" + add + "?" + string.Join("&", query.Select(f => f.Item1 + "=" + f.Item2)));
            Assert.Contains(name + " (client):", row);
            await AgentTests.PostRule(c, "/" + WebUtility.HtmlDecode(Regex.Match(row, "href=\"[^\"]*?(NotificationRule/Edit[^\"]*)\">Opener<").Groups[1].Value), null, 0);
            using (var dc = new AlraNixDataContext())
                Assert.Equal(-1, dc.NotificationRules.Single(r => r.ServiceId == service && r.UserId == client).RoleId);

            var list = await Users();
            Assert.Matches(name + " \\(client\\):\\s*<a href=\"[^\"]*NotificationRule/Edit\\?id=\\d+\">Opener<", list);
            var delete = Attr(Regex.Match(list, "<form[^>]*deleteusernotificationrule/" + service + "\"[^>]*>").Value, "action");
            Assert.EndsWith("service.ivp/loadnotificationruleforusers/" + service, (await c.PostAsync(delete, Form(BrowserFields(list, delete).ToArray()))).Headers.Location.ToString());
            using (var dc = new AlraNixDataContext())
                Assert.False(dc.NotificationRules.Any(r => r.ServiceId == service && r.UserId == client));
            Assert.DoesNotContain(name + " (client):", await Users());
        }

        [Fact]
        public async Task TheUserListsServiceRoleFilterNotInAndUndefinedKeepAUserWithNoRoleInTheService()
        {
            var c = await web.SignedIn();
            var (service, client, name) = await ServiceWithClient(c);
            var other = (await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = name + "x", Login = name + "x", Password = "p1", Email = name + "x@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created)).GetProperty("Id").GetInt32();
            foreach (var type in new[] { "2", "4" })
            {
                var list = await c.GetStringAsync($"/user.ivp/list?tb_serviceid={service}&fttName=1&fltName={name}&fttRoleId={type}&fltRoleId=3");
                Assert.Contains("name=\"id\" value=\"" + other + "\"", list);
                Assert.DoesNotContain("name=\"id\" value=\"" + client + "\"", list);
            }
        }
    }
}
