using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tasks = System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// WhatsApp bot on a gateway HTTP API (v3: webhooks, channels, message; AppSettings WhatsappApiUrl, key in BotAccount.Token):
    /// the user is known by the chat's dialog or by the phone of the chat; files go out as links to api/WhatsappFiles.
    /// </summary>
    public class WhatsappService : BotService, IWhatsappService
    {
        private static readonly HttpClient Http = new();

        public WhatsappService(AlraNixDataContext dc, ITaskService taskService) : base(dc, taskService) { }

        private static async Tasks.Task<string> Call(HttpMethod method, string token, string path, object body)
        {
            using var req = new HttpRequestMessage(method, (Setting("WhatsappApiUrl") ?? "https://api.wazzup24.com").TrimEnd('/') + "/v3/" + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                req.Content = new StringContent(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            var s = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode) throw new Exception($"WhatsApp API {path}: {(int)res.StatusCode} {s}");
            return s;
        }

        private static async Tasks.Task Send(string token, string chatId, string text, string contentUri, string channelId = null)
        {
            channelId ??= JArray.Parse(await Call(HttpMethod.Get, token, "channels", null)).Select(c => (string)c["channelId"]).FirstOrDefault();
            await Call(HttpMethod.Post, token, "message", new { channelId, chatType = "whatsapp", chatId, text, contentUri });
        }

        public static Tasks.Task EnableWhatsappBot(AlraNixDataContext dc, BotAccount model, string url) =>
            Call(HttpMethod.Patch, model.Token, "webhooks", new { webhooksUri = $"{url?.TrimEnd('/')}/api/WhatsappMessage/{model.SecretKey}", subscriptions = new { messagesAndStatuses = true } });

        public static async Tasks.Task DisableWhatsappBot(AlraNixDataContext dc, string token)
        {
            if (!string.IsNullOrWhiteSpace(token)) await Call(HttpMethod.Patch, token, "webhooks", new { webhooksUri = "", subscriptions = new { messagesAndStatuses = false } });
        }

        /// <summary>The notification text (tags taken out), then the file link, to the chat of the dialog.</summary>
        public static async Tasks.Task SendCommentAsync(AlraNixDataContext dc, BotDialog conn, string body, string attachmentUrl)
        {
            var account = await dc.BotAccounts.FirstAsync(a => a.Id == conn.BotAccountId);
            await Send(account.Token, conn.ChatId, WebUtility.HtmlDecode(body.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("</p>", "\n").RemoveTags()).Trim(), null);
            if (!string.IsNullOrWhiteSpace(attachmentUrl)) await Send(account.Token, conn.ChatId, null, attachmentUrl);
        }

        /// <summary>One file as it is; several in a zip.</summary>
        public Tuple<string, byte[]> GetTaskFilesByIds(List<int> ids)
        {
            var files = _dc.TaskFiles.Where(f => ids.Contains(f.Id) && !f.IsDeleted).Select(f => new { f.Name, f.Data }).ToList();
            if (files.Count == 1) return Tuple.Create(files[0].Name, files[0].Data);
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files)
                {
                    using var e = zip.CreateEntry(f.Name).Open();
                    e.Write(f.Data ?? new byte[0]);
                }
            return Tuple.Create("files.zip", ms.ToArray());
        }

        public async Tasks.Task WebhookHandle(Guid secretKey, List<WhatsappMessage> messages, CancellationToken cancellationToken)
        {
            var account = await GetAccount(secretKey, BotTypeEnum.Whatsapp);
            foreach (var m in messages.Where(m => !m.IsEcho && !string.IsNullOrEmpty(m.ChatId)))
            {
                var userId = await _dc.BotDialogs.Where(d => d.BotAccountId == account.Id && d.ChatId == m.ChatId)
                    .OrderByDescending(d => d.LastMessageDate).Select(d => (int?)d.UserId).FirstOrDefaultAsync(cancellationToken);
                var user = userId.HasValue ? await _dc.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                    : await FindOrCreateUser(account, m.ChatId, m.Contact?.Name ?? m.AuthorName);
                if (user == null)
                {
                    await Send(account.Token, m.ChatId, Res("UserNotFound"), null, m.ChannelId);
                    continue;
                }
                var files = new List<Tuple<string, byte[]>>();
                if (!string.IsNullOrEmpty(m.ContentUri))
                    files.Add(Tuple.Create(Path.GetFileName(new Uri(m.ContentUri).LocalPath) is { Length: > 0 } n ? n : "file", await Http.GetByteArrayAsync(m.ContentUri, cancellationToken)));
                var answer = await HandleMessage(account, user, m.ChatId, m.Text, files);
                if (!string.IsNullOrWhiteSpace(answer)) await Send(account.Token, m.ChatId, answer, null, m.ChannelId);
            }
        }
    }
}
