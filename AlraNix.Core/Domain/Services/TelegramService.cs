using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using Tasks = System.Threading.Tasks;
using User = AlraNix.Domain.Models.User;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Telegram bot: webhook set and unset on the Bot API (AppSettings TelegramApiUrl, else api.telegram.org), the
    /// incoming updates (a user is known by TelegramId, by the chat's dialog or by the contact they share) and the messages sent.
    /// </summary>
    public class TelegramService : BotService, ITelegramService
    {
        public TelegramService(AlraNixDataContext dc, ITaskService taskService) : base(dc, taskService) { }

        public static TelegramBotClient Client(string token) => new(new TelegramBotClientOptions(token, Setting("TelegramApiUrl")));

        public static async Tasks.Task EnableTelegramBot(AlraNixDataContext dc, BotAccount model, string path, string certificate)
        {
            await using var cert = string.IsNullOrWhiteSpace(certificate) || !System.IO.File.Exists(certificate) ? null : System.IO.File.OpenRead(certificate);
            await Client(model.Token).SetWebhook($"{path?.TrimEnd('/')}/api/TelegramMessage/{model.SecretKey}", cert == null ? null : InputFile.FromStream(cert, Path.GetFileName(certificate)));
        }

        public static async Tasks.Task DisableTelegramBot(string token)
        {
            if (!string.IsNullOrWhiteSpace(token)) await Client(token).DeleteWebhook();
        }

        public static async Tasks.Task<string> GetTelegramBotName(string token) => (await Client(token).GetMe()).Username;

        /// <summary>The notification text (tags taken out) and the files, to the chat of the dialog.</summary>
        public static async Tasks.Task SendCommentAsync(AlraNixDataContext dc, BotDialog conn, string body, ICollection<Tuple<string, byte[]>> files)
        {
            var account = await dc.BotAccounts.FirstAsync(a => a.Id == conn.BotAccountId);
            var client = Client(account.Token);
            await client.SendMessage(conn.ChatId, WebUtility.HtmlDecode(body.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("</p>", "\n").RemoveTags()).Trim());
            foreach (var f in files ?? new List<Tuple<string, byte[]>>())
                await client.SendDocument(conn.ChatId, InputFile.FromStream(new MemoryStream(f.Item2), f.Item1));
        }

        public async Tasks.Task<WebhookInfo> GetWebhookInfoAsync(Guid secretKey) => await Client((await GetAccount(secretKey, BotTypeEnum.Telegram)).Token).GetWebhookInfo();

        public async Tasks.Task WebhookHandle(Guid secretKey, Update update, CancellationToken cancellationToken)
        {
            var account = await GetAccount(secretKey, BotTypeEnum.Telegram);
            var msg = update?.Message;
            if (msg?.From == null) return;
            var client = Client(account.Token);
            var chatId = msg.Chat.Id.ToString();
            var text = msg.Text ?? msg.Caption;
            var user = await _dc.Users.FirstOrDefaultAsync(u => u.TelegramId == msg.From.Id && !u.IsArchive, cancellationToken);
            var dialogUserId = await _dc.BotDialogs.Where(d => d.BotAccountId == account.Id && d.ChatId == chatId)
                .OrderByDescending(d => d.LastMessageDate).Select(d => (int?)d.UserId).FirstOrDefaultAsync(cancellationToken);
            user ??= dialogUserId == null ? null : await _dc.Users.FirstOrDefaultAsync(u => u.Id == dialogUserId, cancellationToken);
            if (user == null && msg.Contact != null && (msg.Contact.UserId == null || msg.Contact.UserId == msg.From.Id))
            {
                user = await FindOrCreateUser(account, msg.Contact.PhoneNumber, $"{msg.Contact.FirstName} {msg.Contact.LastName}".Trim());
                if (user == null)
                {
                    await client.SendMessage(msg.Chat.Id, Res("UserNotFound"), cancellationToken: cancellationToken);
                    return;
                }
                if (user.Id != account.DefaultUserId) user.TelegramId = msg.From.Id;
                var cached = await _dc.BotCacheMessages.Where(c => c.BotAccountId == account.Id && c.ChatId == chatId).OrderBy(c => c.Id).ToListAsync(cancellationToken);
                _dc.BotCacheMessages.RemoveRange(cached);
                await _dc.SubmitChangesAsync();
                await client.SendMessage(msg.Chat.Id, Res("Welcome"), replyMarkup: new ReplyKeyboardRemove(), cancellationToken: cancellationToken);
                foreach (var c in cached)
                    await Reply(client, msg.Chat.Id, await HandleMessage(account, user, chatId, c.Message, null), cancellationToken);
                return;
            }
            if (user == null)
            {
                if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("/"))
                {
                    _dc.BotCacheMessages.Add(new BotCacheMessage { BotAccountId = account.Id, ChatId = chatId, Message = text, Created = DateTime.Now });
                    await _dc.SubmitChangesAsync();
                }
                await client.SendMessage(msg.Chat.Id, string.IsNullOrWhiteSpace(account.StartDescription) ? Res("UserNotFoundAuth") : account.StartDescription,
                    replyMarkup: new ReplyKeyboardMarkup(KeyboardButton.WithRequestContact(Res("SendContact"))) { ResizeKeyboard = true, OneTimeKeyboard = true }, cancellationToken: cancellationToken);
                return;
            }
            var files = new List<Tuple<string, byte[]>>();
            FileBase file = (FileBase)msg.Document ?? msg.Photo?.LastOrDefault();
            if (file != null)
            {
                using var ms = new MemoryStream();
                await client.GetInfoAndDownloadFile(file.FileId, ms, cancellationToken);
                files.Add(Tuple.Create(msg.Document?.FileName ?? $"photo_{msg.MessageId}.jpg", ms.ToArray()));
            }
            await Reply(client, msg.Chat.Id, await HandleMessage(account, user, chatId, text, files), cancellationToken);
        }

        private static async Tasks.Task Reply(TelegramBotClient client, long chatId, string text, CancellationToken ct)
        {
            if (!string.IsNullOrWhiteSpace(text)) await client.SendMessage(chatId, text, cancellationToken: ct);
        }
    }
}
