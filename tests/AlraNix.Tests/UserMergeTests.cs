using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Task = System.Threading.Tasks.Task;
using Xunit;
using static AlraNix.Tests.PageForms;

namespace AlraNix.Tests
{
    /// <summary>Merging users, as the administrator does it from the user list.</summary>
    [Collection("web")]
    public class UserMergeTests
    {
        private readonly WebFixture web;
        public UserMergeTests(WebFixture web) => this.web = web;

        [Fact]
        public async Task Two_users_ticked_in_the_user_list_are_merged_and_the_kept_one_holds_both_tasks()
        {
            var c = await web.SignedIn();
            var tag = "mg" + Guid.NewGuid().ToString("N")[..8];
            var ids = new int[2];
            for (var i = 0; i < 2; i++)
            {
                var form = await c.GetStringAsync("/" + Regex.Match(await c.GetStringAsync("/user.ivp/list"), "href=\"([^\"]*)\">Create</a>").Groups[1].Value);
                var filled = new[] { ("Name", tag + i), ("Login", tag + i), ("Email", tag + i + "@x.io"), ("CompanyId", "1"), ("RoleId", "3"), ("password", "Pw12345678") };
                var saved = await c.PostAsync("/user.ivp/save", Form(BrowserFields(form, "user.ivp/save").Where(f => !filled.Any(x => x.Item1 == f.Item1)).Concat(filled).ToArray()));
                ids[i] = int.Parse(Regex.Match(saved.Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);
            }
            using (var dc = new AlraNixDataContext())
            {
                dc.Tasks.AddRange(ids.Select(id => new AlraNix.Domain.Models.Task { Name = tag, CreatorId = id, PriorityId = dc.Priorities.Min(p => p.Id), StatusId = dc.Status.Single(x => x.IsInitial).Id, ServiceId = dc.Services.Min(x => x.Id), TypeId = 1, Created = DateTime.Now, Version = 1 }));
                dc.SaveChanges();
            }

            var list = await c.GetStringAsync("/user.ivp/list?tb_search=" + tag);
            // The list keeps its search for the user: the other tests see the whole list.
            await c.GetStringAsync("/user.ivp/list?tb_search=");
            Assert.All(ids, id => Assert.Contains("name=\"id\" value=\"" + id + "\"", list));
            var merge = await c.GetStringAsync("/" + Regex.Match(list, "formaction=\"([^\"]*)\"[^>]*>Merge selected").Groups[1].Value + "?id=" + ids[0] + "&id=" + ids[1]);
            var answer = await c.PostAsync("/user.ivp/mergeusersformsubmit", Form(BrowserFields(merge, "user.ivp/mergeusersformsubmit").Append(("selectedUserId", ids[1].ToString())).ToArray()));
            Assert.Contains("\"IsOK\":true", await answer.Content.ReadAsStringAsync());
            using (var dc = new AlraNixDataContext())
            {
                Assert.Equal(2, dc.Tasks.Count(t => t.Name == tag && t.CreatorId == ids[1]));
                Assert.False(dc.Users.Any(u => u.Id == ids[0]));
            }
        }
    }
}
