using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNixDataContext = AlraNix.Domain.Models.AlraNixDataContext;
using Role = AlraNix.Domain.Models.Role;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>A common saved filter's access rights (Saved filters list) and a new role made from an existing one (role list).</summary>
    [Collection("web")]
    public class FilterRightsAndRoleCopyTests
    {
        private readonly WebFixture web;
        public FilterRightsAndRoleCopyTests(WebFixture web) => this.web = web;

        [Fact]
        public async Task CommonFilterGivenToTheExecutorRoleIsOfferedToAnExecutorAndNotToAClient()
        {
            var name = "frf" + Guid.NewGuid().ToString("N")[..8];
            var c = await web.SignedIn();
            var fields = BrowserFields(await c.GetStringAsync("/Task/Index?reset=true"), "/Task/SaveState");
            await c.PostAsync("/Task/SaveState", Form(fields.Where(f => f.Item1 != "FilterName").Append(("FilterName", name)).Append(("CommonFilter", "true")).ToArray()));
            var list = await c.GetStringAsync("/savedfilter.ivp/filterslist");
            var rights = await c.GetStringAsync("/" + Regex.Match(list, name + "</td>.*?href=\"(savedfilter.ivp/editaccessrights[^\"]*)\"", RegexOptions.Singleline).Groups[1].Value);
            var executorRole = Regex.Match(rights, "name=\"roles\" value=\"(\\d+)\" />\\s*Executor\\s").Groups[1].Value;
            fields = BrowserFields(rights, "savedfilter.ivp/save").Where(f => f.Item1 != "ispublic").Append(("roles", executorRole)).ToList();
            await c.PostAsync("/savedfilter.ivp/save", Form(fields.ToArray()));

            var login = "fre" + Guid.NewGuid().ToString("N")[..8];
            foreach (var (l, role) in new[] { (login, 2), ("c" + login, 3) })
                await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = l, Login = l, Password = "p1", Email = l + "@x.local", CompanyId = 1, RoleId = role })), HttpStatusCode.Created);
            try
            {
                Assert.Contains(">" + name + "</a>", await (await web.SignedIn(login, "p1")).GetStringAsync("/Task/Index?reset=true"));
                Assert.DoesNotContain(name, await (await web.SignedIn("c" + login, "p1")).GetStringAsync("/Task/Index?reset=true"));
            }
            finally
            {
                var uid = new AlraNixDataContext().Users.Single(u => u.Login == login).Id;
                await c.PostAsync("/user.ivp/delete", Form(BrowserFields(await c.GetStringAsync("/user.ivp/list"), "user.ivp/delete").Append(("id", uid.ToString())).ToArray()));
            }
        }

        [Fact]
        public async Task RoleMadeFromTheExecutorRoleHasItsFieldRights()
        {
            var name = "frr" + Guid.NewGuid().ToString("N")[..8];
            var c = await web.SignedIn();
            var dialog = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/role.ivp/list"), "href=\"(role.ivp/showdialog)\"").Groups[1].Value);
            var form = await c.GetStringAsync("/" + Regex.Match(dialog, "href=\"(role.ivp/create\\?roleid=\\d+)\">Executor<").Groups[1].Value);
            await c.PostAsync("/role.ivp/save", Form(BrowserFields(form, "role.ivp/save").Where(f => f.Item1 != "Name").Append(("Name", name)).ToArray()));
            using var dc = new AlraNixDataContext();
            var made = dc.Roles.ToList().Single(r => r.Name == name);
            var executor = dc.Roles.ToList().Single(r => r.Name == "Executor");
            Func<Role, string[]> rights = r => r.TaskTypeMainFieldPermissions.Select(p => $"m{p.TaskTypeMainFieldId} {p.CanCreate} {p.CanEdit} {p.IsRequired}")
                .Concat(r.TaskTypeFieldPermissions.Select(p => $"f{p.FieldId} {p.CanEdit} {p.CanInput}")).OrderBy(s => s).ToArray();
            Assert.NotEmpty(rights(executor));
            Assert.Equal(rights(executor), rights(made));
        }
    }
}
