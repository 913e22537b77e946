using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>A user's own schedule, as the administrator makes it from the user's page and the user's manager confirms it.</summary>
    [Collection("web")]
    public class UserScheduleTests
    {
        private readonly WebFixture web;
        public UserScheduleTests(WebFixture web) => this.web = web;

        private static string Href(string html, string text) => "/" + WebUtility.HtmlDecode(Regex.Match(html, "<a href=\"([^\"]+)\">" + text + "</a>").Groups[1].Value);

        [Fact]
        public async Task Users_schedule_copied_from_a_schedule_is_confirmed_by_the_manager_through_the_mailed_request()
        {
            var c = await web.SignedIn();
            var u = Guid.NewGuid().ToString("N")[..8];
            async Task<int> Client(string login, params (string, string)[] more) => int.Parse(Regex.Match((await PageForms.PostForm(c, await c.GetStringAsync("/user.ivp/create"), "user.ivp/save",
                new[] { ("Name", login), ("Login", login), ("Email", login + "@x.io"), ("CompanyId", "1"), ("RoleId", "3"), ("password", "Pw12345678") }.Concat(more).ToArray())).Headers.Location!.ToString(), @"view/(\d+)").Groups[1].Value);
            var manager = await Client("m" + u);
            var employee = await Client("e" + u, ("ManagerId", manager.ToString()));
            int source;
            using (var dc = new AlraNixDataContext())
            {
                var s = new Schedule { Name = "S" + u, SchedulePeriods = { new SchedulePeriod { Name = "P" + u, DateStart = DateTime.Today, TypeId = 1, ScheduleDays = { new ScheduleDay { Day = 1 } } } } };
                dc.UserSchedules.Add(new UserSchedule { UserId = manager, Schedule = s });
                dc.SaveChanges();
                source = s.Id;
            }

            var form = await c.GetStringAsync(Href(await c.GetStringAsync("/user.ivp/view/" + employee), "Create schedule"));
            Assert.Contains($"<option value=\"{source}\">", form);
            Assert.Equal(HttpStatusCode.Redirect, (await PageForms.PostForm(c, form, "user.ivp/createschedule", ("copyFromScheduleId", source.ToString()))).StatusCode);
            var schedule = await c.GetStringAsync(Href(await c.GetStringAsync("/user.ivp/view/" + employee), "Schedule"));
            var request = await c.GetStringAsync(Href(schedule, "Request confirmation"));
            Assert.Contains("\"IsOK\":true", await (await PageForms.PostForm(c, request, "schedule.ivp/senduserschedulecard")).Content.ReadAsStringAsync());

            string body;
            using (var dc = new AlraNixDataContext())
                body = dc.Notifications.Single(n => n.Recipient == "m" + u + "@x.io").Body;
            var link = Regex.Match(body, "href=\"[^\"]*(/schedule.ivp/ConfirmUserSchedule/\\d+)\"").Groups[1].Value;
            Assert.Contains("is confirmed", await (await web.SignedIn("m" + u, "Pw12345678")).GetStringAsync(link));
            using (var dc = new AlraNixDataContext())
            {
                var us = dc.UserSchedules.Single(x => x.UserId == employee);
                Assert.True(us.IsConfirmed);
                Assert.Equal("m" + u, us.EditorName);
                Assert.Equal(new[] { "P" + u + ":1" }, us.Schedule.SchedulePeriods.Select(p => p.Name + ":" + p.ScheduleDays.Count));
            }
        }
    }
}
