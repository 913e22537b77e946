using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>.ivp screens of companies, users, roles and permissions, as the administrator works them.</summary>
    [Collection("web")]
    public class IvpAccountsTests
    {
        private readonly WebFixture web;
        public IvpAccountsTests(WebFixture web) => this.web = web;

        private static string U() => Guid.NewGuid().ToString("N")[..8];

        private static Task<HttpResponseMessage> Post(HttpClient c, string url, params (string, string)[] form)
        {
            var d = new List<KeyValuePair<string, string>>();
            foreach (var (k, v) in form) d.Add(new(k, v));
            return c.PostAsync(url, new FormUrlEncodedContent(d));
        }

        private static async Task<string> Token(HttpClient c, string formUrl) =>
            Regex.Match(await c.GetStringAsync(formUrl), "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>Saves a user through the user form; returns the response.</summary>
        private static async Task<HttpResponseMessage> SaveUser(HttpClient c, string login, int roleId, int companyId = 1)
        {
            var f = new List<(string, string)> { ("AntiForgeryToken", await Token(c, "/user.ivp/create")), ("Name", "U " + login),
                ("Login", login), ("Email", login + "@x.io"), ("CompanyId", companyId.ToString()), ("RoleId", roleId.ToString()), ("password", "Pw12345678") };
            return await Post(c, "/user.ivp/save", f.ToArray());
        }

        private static int IdFrom(HttpResponseMessage r) => int.Parse(Regex.Match(r.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);

        [Fact]
        public async Task Screens_open_by_controller_name_without_action()
        {
            var c = await web.SignedIn();
            foreach (var s in new[] { "role", "status", "priority", "asset", "company", "user", "service", "role.ivp/list?pagesize=0" })
                Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/" + (s.Contains('/') ? s : s + ".ivp"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/nosuchscreen.ivp")).StatusCode);
        }

        [Fact]
        public async Task Company_is_created_edited_given_user_and_field_found_and_deleted()
        {
            var c = await web.SignedIn();
            var n = "Co" + U();
            var r = await Post(c, "/company.ivp/save", ("name", n), ("phone", "123"));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            var id = IdFrom(r);
            await Post(c, "/company.ivp/save", ("id", id.ToString()), ("name", n + "x"));
            Assert.Contains(n + "x", await c.GetStringAsync("/company.ivp/view/" + id));
            Assert.Contains(n + "x", await c.GetStringAsync("/company.ivp/list?search=" + n + "x"));
            Assert.DoesNotContain(n + "x", await c.GetStringAsync("/company.ivp/list?search=zz" + U()));

            var f = await (await Post(c, "/companyfield.ivp/save", ("json", "1"), ("Name", "F" + n), ("FieldTypeId", "1"), ("SortOrder", "1"))).Content.ReadAsStringAsync();
            Assert.Matches("\"Id\":[1-9]", f);
            var login = "cu" + U();
            Assert.Equal(HttpStatusCode.Redirect, (await SaveUser(c, login, 3, id)).StatusCode);
            Assert.Contains(login, await c.GetStringAsync("/company.ivp/companyusers/" + id));

            await Post(c, "/company.ivp/delete", ("id", id.ToString()));
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/company.ivp/view/" + id)).StatusCode);
        }

        [Fact]
        public async Task Executors_are_limited_by_plan_archived_free_a_seat_and_phone_is_required()
        {
            var c = await web.SignedIn();
            var made = new List<int>();
            string refused = null;
            for (var i = 0; i < 4 && refused == null; i++)
            {
                var r = await SaveUser(c, "ex" + U(), 2);
                if (r.StatusCode == HttpStatusCode.Redirect) made.Add(IdFrom(r));
                else refused = await r.Content.ReadAsStringAsync();
            }
            Assert.Contains("Exceeded limit of executors", refused);
            var t = await Token(c, "/user.ivp/create");
            foreach (var id in made)
                Assert.Contains("\"IsArchive\":true", await (await Post(c, "/user.ivp/save", ("json", "1"), ("AntiForgeryToken", t), ("id", id.ToString()), ("IsArchive", "true"))).Content.ReadAsStringAsync());
            var ok = await SaveUser(c, "ex" + U(), 2);
            Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
            var uid = IdFrom(ok).ToString();

            Assert.Contains("\"IsOK\":false", await (await Post(c, "/user.ivp/savephone", ("userid", uid), ("phonenumber", ""))).Content.ReadAsStringAsync());
            Assert.Contains("\"IsOK\":true", await (await Post(c, "/user.ivp/savephone", ("userid", uid), ("phonenumber", "+79001234567"))).Content.ReadAsStringAsync());
            Assert.Contains("79001234567", await c.GetStringAsync("/user.ivp/phones/" + uid));
            await Post(c, "/user.ivp/save", ("json", "1"), ("AntiForgeryToken", await Token(c, "/user.ivp/create")), ("id", uid), ("IsArchive", "true"));
        }

        [Fact]
        public async Task Role_permission_decides_which_screens_its_user_sees()
        {
            var c = await web.SignedIn();
            var form = await c.GetStringAsync("/role.ivp/create");
            var pid = Regex.Match(form, "value=\"(\\d+)\" />\\s*viewusers\\s").Groups[1].Value;
            var t = Regex.Match(form, "name=\"AntiForgeryToken\" value=\"([^\"]*)\"").Groups[1].Value;
            var rn = "R" + U();
            var r = await Post(c, "/role.ivp/save", ("AntiForgeryToken", t), ("Name", rn), ("TypeId", "2"), ("pid", pid));
            Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
            Assert.Contains(rn, await c.GetStringAsync("/user.ivp/roles"));
            var login = "ru" + U();
            Assert.Equal(HttpStatusCode.Redirect, (await SaveUser(c, login, IdFrom(r))).StatusCode);

            var u = await web.SignedIn(login, "Pw12345678");
            Assert.Equal(HttpStatusCode.OK, (await u.GetAsync("/user.ivp/list")).StatusCode);
            foreach (var s in new[] { "/role.ivp/list", "/service.ivp/list", "/status.ivp/list", "/user.ivp/create" })
                Assert.Equal(HttpStatusCode.Forbidden, (await u.GetAsync(s)).StatusCode);
        }
        [Fact]
        public async Task Service_is_created_under_another_given_user_group_and_type_and_copied()
        {
            var c = await web.SignedIn();
            var n = "S" + U();
            var parent = IdFrom(await Post(c, "/service.ivp/save", ("Name", n), ("Code", n), ("Enabled", "true")));
            var r = await Post(c, "/service.ivp/save", ("Name", n + "c"), ("Code", n + "c"), ("Enabled", "true"), ("ParentId", parent.ToString()));
            var id = IdFrom(r).ToString();
            Assert.Contains(n + " / " + n + "c", await c.GetStringAsync("/service.ivp/view/" + id));
            Assert.Contains("\"IsOK\":true", await (await Post(c, "/serviceuser.ivp/addusers", ("uids", "1"), ("serviceid", id))).Content.ReadAsStringAsync());
            var g = Regex.Match(await (await Post(c, "/workflowexecutorgroup.ivp/save", ("json", "1"), ("Name", "G" + n))).Content.ReadAsStringAsync(), "\"Id\":(\\d+)").Groups[1].Value;
            Assert.Contains("G" + n, await (await Post(c, "/serviceexecutorgroup.ivp/addgroups", ("groupsids", g), ("serviceid", id))).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/servicetasktype.ivp/list/" + parent)).StatusCode);
            Assert.Contains("value=\"1\"", await (await Post(c, "/servicetasktype.ivp/addselectedtasktypes", ("ids[]", "1"), ("serviceid", id))).Content.ReadAsStringAsync());

            var copy = await Post(c, "/service.ivp/copyservice", ("id", id), ("newname", n + "k"), ("newcode", n + "k"), ("copysettings", "true"));
            Assert.Equal(HttpStatusCode.Redirect, copy.StatusCode);
            var cid = IdFrom(copy).ToString();
            Assert.NotEqual(id, cid);
            Assert.Contains("G" + n, await c.GetStringAsync("/serviceexecutorgroup.ivp/list/" + cid));
        }
    }
}
