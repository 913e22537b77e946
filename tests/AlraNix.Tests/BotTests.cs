using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Tests
{
    /// <summary>The bots against their stand-ins, which keep what is sent and post the incoming messages to the webhooks.</summary>
    [Collection("web")]
    public class BotTests
    {
        private readonly WebFixture web;
        private readonly string u = Guid.NewGuid().ToString("N")[..8];
        private readonly HttpClient http = new();

        public BotTests(WebFixture web) => this.web = web;

        /// <summary>An account saved on its screen (with the default rule it makes), and a client user with this phone.</summary>
        private async Task<BotAccount> Account(string screen, string token, string phone)
        {
            var site = await web.SignedIn();
            var form = new Dictionary<string, string> { ["Id"] = "0", ["Name"] = "b" + u, ["Token"] = token, ["ServiceId"] = "1", ["TaskTypeId"] = "1", ["PriorityId"] = "2", ["StatusId"] = "1" };
            var saved = await (await site.PostAsync($"/{screen}/Save", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
            Assert.True(saved.Contains("\"success\":true"), saved);
            await Stub.Read(await web.Api().PostAsync("/api/User", Stub.Json(new { Name = "b" + u, Login = "b" + u, Password = "p1", Email = $"b{u}@x.local", CompanyId = 1, RoleId = 3, MobilePhone = phone })), HttpStatusCode.Created);
            using var dc = new AlraNixDataContext();
            var account = dc.BotAccounts.Single(a => a.Token == token);
            // The rule screen: a heavier rule for messages with this tag, high priority.
            Assert.Contains("\"success\":true", await (await site.PostAsync("/BotRule/Save", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["Id"] = "0", ["Weight"] = "300", ["ServiceId"] = "1", ["TaskTypeId"] = "1", ["StatusId"] = "1", ["PriorityId"] = "3", ["BotAccountIds"] = account.Id.ToString(), ["TagIds"] = "tag" + u }))).Content.ReadAsStringAsync());
            return account;
        }

        /// <summary>
        /// Hands what the stand-ins post to SystemPath (the webhooks) on to the test server, which has no socket of its own;
        /// SystemPath points at it while it lives.
        /// </summary>
        private sealed class Relay : IDisposable
        {
            private readonly HttpListener listener = new();
            private readonly string path;

            public Relay(HttpClient app)
            {
                listener.Prefixes.Add("http://127.0.0.1:18185/");
                listener.Start();
                using (var dc = new AlraNixDataContext())
                {
                    path = dc.Settings.Single(s => s.Key == "SystemPath").Value;
                    dc.Settings.Where(s => s.Key == "SystemPath").ExecuteUpdate(s => s.SetProperty(x => x.Value, "http://127.0.0.1:18185"));
                }
                _ = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var c = await listener.GetContextAsync();
                        var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                        var r = await app.PostAsync(c.Request.RawUrl, new StringContent(body, Encoding.UTF8, "application/json"));
                        c.Response.StatusCode = (int)r.StatusCode;
                        c.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                listener.Close();
                using var dc = new AlraNixDataContext();
                dc.Settings.Where(s => s.Key == "SystemPath").ExecuteUpdate(s => s.SetProperty(x => x.Value, path));
            }
        }

        private static int PriorityOf(int task) { using var dc = new AlraNixDataContext(); return dc.Tasks.Single(t => t.Id == task).PriorityId; }

        [Fact]
        public async Task TelegramMessagesMakeATaskThenACommentByTheRules()
        {
            using var stub = new Stub(18182, "stubs/hosts/telegram_stub.py");
            using var relay = new Relay(web.Client());
            web.Services.GetRequiredService<IConfiguration>()["AppSettings:TelegramApiUrl"] = "http://127.0.0.1:18182";
            var token = $"{Random.Shared.Next(100000, 999999)}:T{u}";
            var phone = "+7901" + Random.Shared.Next(1000000, 9999999);
            var account = await Account("TelegramAccount", token, phone);
            var from = Random.Shared.Next(100000, 99999999);
            async Task<string> Say(object message)
            {
                Assert.Equal(200, (await Stub.Read(await http.PostAsync($"http://127.0.0.1:18182/update/{token}", Stub.Json(message)))).GetProperty("status").GetInt32());
                var sent = await Stub.Read(await http.GetAsync($"http://127.0.0.1:18182/sent?token={Uri.EscapeDataString(token)}"));
                return sent.EnumerateArray().Last(s => s.GetProperty("method").GetString() == "sendMessage").GetProperty("args").GetProperty("text").GetString();
            }
            Assert.Contains(JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:18182/sent?token={Uri.EscapeDataString(token)}")).RootElement.EnumerateArray(),
                s => s.GetProperty("method").GetString() == "setWebhook" && s.GetProperty("args").GetProperty("url").GetString().EndsWith("/api/TelegramMessage/" + account.SecretKey));
            await Say(new { from_id = from, contact = new { phone_number = phone } });
            var created = await Say(new { from_id = from, text = $"tag{u}: printer is down" });
            var task = int.Parse(Regex.Match(created, @"#(\d+)").Groups[1].Value);
            Assert.Equal(3, PriorityOf(task));
            Assert.Equal($"#{task}: ", (await Say(new { from_id = from, text = "still down" }))[..($"#{task}: ".Length)]);
            using (var dc = new AlraNixDataContext())
                Assert.Contains(dc.TaskLifetimes.Where(l => l.TaskId == task).Select(l => l.Comments).ToList(), c => c != null && c.Contains("still down"));
            Assert.Equal(HttpStatusCode.Forbidden, (await web.Client().PostAsync($"/api/TelegramMessage/{Guid.NewGuid()}", new StringContent(
                JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:18182/sent?token={Uri.EscapeDataString(token)}")).RootElement.EnumerateArray()
                    .Last(s => s.GetProperty("method").GetString() == "#update").GetProperty("args").GetRawText(), Encoding.UTF8, "application/json"))).StatusCode);
        }

        [Fact]
        public async Task WhatsappMessagesMakeATaskThenACommentAndTheFileDownloads()
        {
            using var stub = new Stub(18183, "stubs/hosts/whatsapp_stub.py");
            using var relay = new Relay(web.Client());
            web.Services.GetRequiredService<IConfiguration>()["AppSettings:WhatsappApiUrl"] = "http://127.0.0.1:18183";
            var token = "w" + u;
            var chat = "7902" + Random.Shared.Next(1000000, 9999999);
            var account = await Account("WhatsappAccount", token, "+" + chat);
            async Task<string> Say(object message)
            {
                Assert.Equal(200, (await Stub.Read(await http.PostAsync($"http://127.0.0.1:18183/update/{token}", Stub.Json(message)))).GetProperty("status").GetInt32());
                var sent = await Stub.Read(await http.GetAsync($"http://127.0.0.1:18183/sent?token={token}"));
                return sent.EnumerateArray().Last(s => s.GetProperty("method").GetString() == "POST /v3/message").GetProperty("args").GetProperty("text").GetString();
            }
            var created = await Say(new { chatId = chat, text = $"tag{u} no network", authorName = "W" });
            var task = int.Parse(Regex.Match(created, @"#(\d+)").Groups[1].Value);
            Assert.Equal(3, PriorityOf(task));
            Assert.StartsWith($"#{task}: ", await Say(new { chatId = chat, text = "see file", file = new { name = "shot.txt", content_b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("file " + u)) } }));
            int file;
            using (var dc = new AlraNixDataContext())
                file = dc.TaskFiles.Single(f => f.TaskId == task && f.Name == "shot.txt").Id;
            var link = $"/api/WhatsappFiles?token={Uri.EscapeDataString(FormatHelper.EncodeRsa($"{DateTime.Now}||{file}"))}";
            Assert.Equal("file " + u, await web.Client().GetStringAsync(link));
            Assert.Equal(HttpStatusCode.NoContent, (await web.Client().GetAsync($"/api/WhatsappFiles?token={Uri.EscapeDataString(FormatHelper.EncodeRsa($"{DateTime.Now.AddMinutes(-5)}||{file}"))}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await web.Client().PostAsync($"/api/WhatsappMessage/{Guid.NewGuid()}", Stub.Json(new { messages = new[] { new { chatId = chat, text = "x" } } }))).StatusCode);
        }
    }
}
