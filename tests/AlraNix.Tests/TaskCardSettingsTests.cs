using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The task card follows the card's settings, changed on the Settings page as the administrator does.</summary>
    [Collection("web")]
    public class TaskCardSettingsTests
    {
        private readonly WebFixture web;
        public TaskCardSettingsTests(WebFixture web) => this.web = web;

        private static int IdOf(HttpResponseMessage r) => int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value);

        /// <summary>Opens the setting from the Settings list's pages, saves its form with the value given; returns the value it had.</summary>
        private static async System.Threading.Tasks.Task<string> Set(HttpClient c, string key, string value)
        {
            var list = await c.GetStringAsync("/settings.ivp/list");
            foreach (var more in Regex.Matches(list, "href=\"(settings.ivp/list\\?page=\\d+)\"").Select(m => m.Groups[1].Value).ToList())
                list += await c.GetStringAsync("/" + more);
            var page = await c.GetStringAsync("/" + Regex.Match(list, $"href=\"(settings.ivp/view/\\d+)\">Open</a>\\s*</td>\\s*<td>\\d+</td>\\s*<td>{key}</td>").Groups[1].Value);
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.PostForm(c, page, "settings.ivp/save", ("Value", value))).StatusCode);
            return PageForms.Val(page, "Value");
        }

        /// <summary>A new task without an executor; with "Status on executor assignment" set to the status given, the administrator
        /// is assigned on its card as the browser posts it; the setting is set back. Returns the task.</summary>
        private async System.Threading.Tasks.Task<int> AdministratorAssignedOnTheCard(string status)
        {
            var c = await web.SignedIn();
            var id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = "assign " + Guid.NewGuid(), ["ExecutorIds"] = "" }));
            var old = await Set(c, "ChangeStatusWhenAssignExecutor", status);
            try
            {
                var card = await c.GetStringAsync($"/Task/View/{id}");
                var fields = PageForms.BrowserFields(card, $"/Task/Save/{id}").Where(f => f.Item1 != "ExecutorIds").Append(("ExecutorIds", "1"));
                Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync($"/Task/Save/{id}", PageForms.Form(fields.ToArray()))).StatusCode);
            }
            finally
            {
                await Set(c, "ChangeStatusWhenAssignExecutor", old);
            }
            return id;
        }

        /// <summary>A task with two comments: the card shows the text given (if any), and the comments oldest first with LastCommentsOnTop
        /// off and newest first with it on; the setting is set back.</summary>
        private static async System.Threading.Tasks.Task CommentsFollowLastCommentsOnTop(HttpClient c, string shown)
        {
            var n = Guid.NewGuid().ToString("N")[..8];
            var id = IdOf(await PageForms.SaveTask(c, 0, new() { ["Name"] = "order " + n, ["CurrentComment"] = "older " + n }));
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.SaveTask(c, id, new() { ["CurrentComment"] = "newer " + n })).StatusCode);
            var old = await Set(c, "LastCommentsOnTop", "false");
            try
            {
                var card = await c.GetStringAsync($"/Task/View/{id}");
                if (shown != null) Assert.Contains(shown, card);
                Assert.True(card.IndexOf("older " + n) < card.IndexOf("newer " + n));
                await Set(c, "LastCommentsOnTop", "true");
                card = await c.GetStringAsync($"/Task/View/{id}");
                Assert.True(card.IndexOf("newer " + n) < card.IndexOf("older " + n));
            }
            finally
            {
                await Set(c, "LastCommentsOnTop", old);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CommentsShowOldestFirstAndNewestFirstWithLastCommentsOnTop()
        {
            await CommentsFollowLastCommentsOnTop(await web.SignedIn(), null);
        }

        [Fact]
        public async System.Threading.Tasks.Task TheFullLifecycleShowsCommentsInTheOrderSet()
        {
            var c = await web.SignedIn();
            var full = await Set(c, "FullInfoInLifeCycle", "true");
            try
            {
                await CommentsFollowLastCommentsOnTop(c, "<h2>History</h2>");
            }
            finally
            {
                await Set(c, "FullInfoInLifeCycle", full);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ExecutorAssignedIsKeptAndTheTaskStaysNewWhenTheRoleMayNotMoveToTheSetStatus()
        {
            var id = await AdministratorAssignedOnTheCard("5");
            using var scope = web.Services.CreateScope();
            var task = scope.ServiceProvider.GetRequiredService<Domain.Models.AlraNixDataContext>().Tasks.Include(t => t.TaskExecutors).First(t => t.Id == id);
            Assert.Equal(1, task.StatusId);
            Assert.Equal(new[] { 1 }, task.TaskExecutors.Select(e => e.UserId));
        }

        [Fact]
        public async System.Threading.Tasks.Task ExecutorAssignedOnTheCardMovesANewTaskToTheSetStatus()
        {
            var id = await AdministratorAssignedOnTheCard("2");
            using var scope = web.Services.CreateScope();
            Assert.Equal(2, scope.ServiceProvider.GetRequiredService<Domain.Models.AlraNixDataContext>().Tasks.Find(id).StatusId);
        }
    }
}
