using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNixDataContext = AlraNix.Domain.Models.AlraNixDataContext;
using User = AlraNix.Domain.Models.User;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The mails to a user opened from the user's page: the user card with a new password, the mobile application link.</summary>
    [Collection("web")]
    public class UserMailsTests
    {
        private readonly WebFixture web;
        public UserMailsTests(WebFixture web) => this.web = web;

        /// <summary>A client (role 3) made for the test.</summary>
        private static User Client()
        {
            var tag = Guid.NewGuid().ToString("N")[..8];
            var user = new User { Name = "M" + tag, Login = "m" + tag, Email = tag + "@example.com", RoleId = 3, CompanyId = 1, Password = RequestHelper.MD5Encode("Old12345") };
            using var dc = new AlraNixDataContext();
            dc.Users.Add(user);
            dc.SaveChanges();
            return user;
        }

        /// <summary>The screen that the user's page opens with the link of the given text.</summary>
        private static async Task<string> Open(HttpClient c, User user, string text) =>
            await c.GetStringAsync("/" + WebUtility.HtmlDecode(Regex.Match(await c.GetStringAsync("/user.ivp/view/" + user.Id), "href=\"([^\"]+)\">" + Regex.Escape(text) + "<").Groups[1].Value));

        [Fact]
        public async Task UserCardSetsTheNewPasswordAndIsMailedAndAWeakPasswordIsRefusedWithStrongPasswords()
        {
            var c = await web.SignedIn();
            var user = Client();
            var card = $"user.ivp/getusercard/{user.Id}";
            var preview = await (await PageForms.PostForm(c, await Open(c, user, "User card"), card, ("password", "New12345"))).Content.ReadAsStringAsync();
            await PageForms.PostForm(c, preview, "user.ivp/sendusercard");
            using (var dc = new AlraNixDataContext())
                Assert.Contains(dc.Notifications.Where(n => n.Recipient == user.Email).Select(n => n.Body), b => b.Contains("password: New12345"));
            await web.SignedIn(user.Login, "New12345");

            int setting;
            using (var dc = new AlraNixDataContext()) setting = dc.Settings.Single(s => s.Key == "UseStrongPasswords").Id;
            var off = await c.GetStringAsync("/settings.ivp/view/" + setting);
            try
            {
                await PageForms.PostForm(c, off, "settings.ivp/save", ("Value", "true"));
                var refused = await (await PageForms.PostForm(c, await Open(c, user, "User card"), card, ("password", "weak1"))).Content.ReadAsStringAsync();
                Assert.Contains("Password too weak", refused);
                Assert.DoesNotContain("sendusercard", refused);
                using var dc = new AlraNixDataContext();
                Assert.Equal(RequestHelper.MD5Encode("New12345"), dc.Users.Single(u => u.Id == user.Id).Password);
            }
            finally
            {
                await PageForms.PostForm(c, off, "settings.ivp/save");
            }
        }

        [Fact]
        public async Task UserCardMailsSubjectHasNoPlaceholderLeft()
        {
            var c = await web.SignedIn();
            var user = Client();
            var preview = await (await PageForms.PostForm(c, await Open(c, user, "User card"), $"user.ivp/getusercard/{user.Id}", ("password", "New12345"))).Content.ReadAsStringAsync();
            await PageForms.PostForm(c, preview, "user.ivp/sendusercard");
            using var dc = new AlraNixDataContext();
            Assert.DoesNotContain("%", dc.Notifications.Single(n => n.Recipient == user.Email).Subject);
        }

        [Fact]
        public async Task MobileApplicationMailIsQueuedToTheUserWithItsLinkText()
        {
            var c = await web.SignedIn();
            var user = Client();
            var form = await Open(c, user, "Mobile application mail (Android)");
            await PageForms.PostForm(c, form, "user.ivp/sendmobileappemailform");
            using var dc = new AlraNixDataContext();
            Assert.Contains(dc.Notifications.Where(n => n.Recipient == user.Email).Select(n => n.Body), b => b.Contains("mobile application for Android"));
        }

        [Fact]
        public async Task AClientQueuesNoUserCardMail()
        {
            var login = "mc" + Guid.NewGuid().ToString("N")[..8];
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = login, Login = login, Password = "p1", Email = login + "@x.io", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var c = await web.SignedIn(login, "p1");
            await c.PostAsync("/user.ivp/sendusercard", PageForms.Form("Recipient", "to" + login + "@x.io", "Subject", "s", "Body", "b"));
            using var dc = new AlraNixDataContext();
            Assert.False(dc.Notifications.Any(n => n.Recipient == "to" + login + "@x.io"));
        }
    }
}
