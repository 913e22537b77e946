/*
 * Sends notification emails either over SMTP through MailKit or through an MSGraphMailClient,
 * choosing and configuring the transport from an Smtp row loaded from AlraNixDataContext.
 * SendAsync calls the protected Init(int?), which reuses a cached MailerClient or loads the row
 * and passes it to Init(dc, smtp). That method builds the client, refreshes OAuth tokens, connects
 * and authenticates. Both Init methods share the Clients dictionary, so one instance keeps its
 * connections open across sends until Dispose disconnects them. Every connect, login or refresh
 * failure raises the row's CountFailedConnection and saves it; when the configured threshold is
 * reached, the counter resets and the thrown exception is flagged.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;

using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LZMA;
using System.IO;
using System.Text;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Mail;

public class ElvetixSmtpClient : IDisposable
{
    /// <summary>
    /// Case-insensitive. The local part is dot-separated runs of word characters and listed
    /// symbols. The domain is either dot-separated labels ending in a top-level part of two or more
    /// letters, or a dotted four-number address with an optional port.
    /// </summary>
    public static readonly Regex EmailValidationRegex = new("^([\\w\\!\\#$\\%\\&\\'\\*\\+\\-\\/\\=\\?\\^\\`{\\|\\}\\~]+\\.)*[\\w\\!\\#$\\%\\&\\'\\*\\+\\-\\/\\=\\?\\^\\`{\\|\\}\\~]+@((((([a-z0-9]{1}[a-z0-9\\-]{0,62}[a-z0-9]{1})|[a-z])\\.)+[a-z]{2,})|(\\d{1,3}\\.){3}\\d{1,3}(\\:\\d{1,5})?)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// An empty value makes Init create the data context with its parameterless constructor instead
    /// of this string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The failure count at which a connection error is thrown with its flag set and the row's
    /// counter is reset; null turns that check off.
    /// </summary>
    private readonly int? _countFailedConnection;

    /// <summary>
    /// Keyed by Smtp id. A default client can also sit under key 0 or under a requested id whose
    /// row was missing, so one MailerClient may appear under two keys.
    /// </summary>
    protected Dictionary<int, MailerClient> Clients { get; private set; } = new();

    /// <summary>
    /// One configured transport: IsMSGraph clients use only MSGraphClient and leave Mailer null,
    /// while the other clients use Mailer and the socket and auth settings.
    /// </summary>
    public class MailerClient
    {
        public bool IsDefault { get; set; }
        public bool IsMSGraph { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
        public SmtpAuthorizationMode AuthorizationMode { get; set; }
        public SecureSocketOptions SecureSocketOptions { get; set; }
        public string EmailFrom { get; set; }
        public int SmtpId { get; set; }
        public string EmailFromName { get; set; }
        public MSGraphMailClient MSGraphClient { get; set; }
        public SmtpClient Mailer { get; set; }
    }

    /// <summary>
    /// Carries the same error in Russian and English; the base Exception message is the English
    /// text.
    /// </summary>
    public class RuEnException : Exception
    {
        public string MessageRu { get; private set; }

        public string MessageEn { get; private set; }

        public RuEnException(string ru, string en) : base(en) { MessageEn = en; MessageRu = ru; }

        public RuEnException(string ru, string en, Exception ex) : base(en, ex) { MessageEn = en; MessageRu = ru; }
    }

    public class SmtpNotDefineException : RuEnException
    {
        private const string _ru = "Не задан smtp с которого отправляются уведомления";
        private const string _en = "Smtp from which notifications are sent is not specified";

        public SmtpNotDefineException() : base(_ru, _en) { }
    }

    public class InvalideEmailException : RuEnException
    {
        private const string _ru = "Неправильный формат email";
        private const string _en = "Invalid email format";

        public InvalideEmailException() : base(_ru, _en) { }

        public InvalideEmailException(string ru, string en) : base(ru, en) { }

        public static InvalideEmailException NewEmailFrom()
        {
            return new InvalideEmailException("Ошибка Smtp, поле from задано неверно", "Smtp error, field 'from' is incorrect");
        }
    }

    public class MailerConnectException : RuEnException
    {
        /// <summary>
        /// Set when this failure brought the row's failure counter up to the configured threshold.
        /// </summary>
        public bool IsCountFailedConnectionDetected { get; set; }

        public MailerConnectException(string ru, string en, bool isCountFailedConnectionDetected = false) : base(ru, en)
        {
            IsCountFailedConnectionDetected = isCountFailedConnectionDetected;
        }

        public static MailerConnectException NewSsl(Exception e, bool isCountFailedConnectionDetected = false)
        {
            return new MailerConnectException($"Подключиться по текущему smtp с использованием SSL не удалось. Текст ошибки: {e.Message}", $"Connect the current smtp using SSL failed. Error message: {e.Message}", isCountFailedConnectionDetected);
        }

        public static MailerConnectException NewDefault(Exception e, string SmtpName, bool isCountFailedConnectionDetected = false)
        {
            return new MailerConnectException($"Подключиться на smtp \"{SmtpName}\" не удалось. Текст ошибки: {e.Message}", $"Connect the current smtp failed. Error message: {e.Message}", isCountFailedConnectionDetected);
        }
    }

    public class MailerLoginException : RuEnException
    {
        /// <summary>
        /// Same meaning as in MailerConnectException, for login and token-refresh failures.
        /// </summary>
        public bool IsCountFailedConnectionDetected { get; set; }

        public MailerLoginException(string ru, string en, bool isCountFailedConnectionDetected = false) : base(ru, en)
        {
            IsCountFailedConnectionDetected = isCountFailedConnectionDetected;
        }

        public static MailerLoginException NewDefault(Exception e, bool isCountFailedConnectionDetected = false)
        {
            return new MailerLoginException($"Авторизоваться на текущему smtp не удалось. Текст ошибки: {e.Message}", $"Login on current smtp failed. Error message: {e.Message}", isCountFailedConnectionDetected);
        }

        public static MailerLoginException NewDefault(Exception e, string SmtpName, bool isCountFailedConnectionDetected = false)
        {
            return new MailerLoginException($"Авторизоваться на smtp \"{SmtpName}\" не удалось. Текст ошибки: {e.Message}", $"Login on current smtp failed. Error message: {e.Message}", isCountFailedConnectionDetected);
        }

        public static MailerLoginException RefreshToken(Exception e, string SmtpName, bool isCountFailedConnectionDetected = false)
        {
            return new MailerLoginException($"Обновить токен на smtp \"{SmtpName}\" не удалось. Текст ошибки: {e.Message}", $"Login on current smtp failed. Error message: {e.Message}", isCountFailedConnectionDetected);
        }
    }

    public static bool ValidateEmail(string email) => EmailValidationRegex.IsMatch(email);

    public ElvetixSmtpClient(string connectionString = "", int? countFailedConnection = null)
    {
        _connectionString = connectionString;
        _countFailedConnection = countFailedConnection;
    }

    /// <summary>
    /// A null smtpId asks for the default client, and key 0 stores the client that answered such a
    /// request.
    /// </summary>
    protected async Task<MailerClient> Init(int? smtpId = null)
    {
        // With a null smtpId, this matches either the entry under key 0 or any cached client
        // marked IsDefault.
        var client = Clients.Where(s => s.Key == (smtpId ?? 0) || (smtpId == null && s.Value.IsDefault)).Select(s => s.Value).FirstOrDefault();
        // A disconnected SMTP client is not reused. Graph clients have no Mailer, so they always
        // pass this check.
        if (client != null && client.Mailer != null && !client.Mailer.IsConnected) client = null;
        if (client == null)
        {
            using AlraNixDataContext dc = string.IsNullOrEmpty(_connectionString) ? new() : new(_connectionString);

            // Takes the row with the requested id, or the default row when the id is null or 0,
            // skipping archived rows. A positive id with no live row falls back to the default
            // row, and otherwise smtp stays null and Init throws.
            var smtp = await dc.Smtps.FirstOrDefaultAsync(s => ((smtpId != null && s.Id == smtpId) || ((smtpId == null || smtpId == 0) && s.IsDefault)) && !s.IsArchive) ??
                (smtpId > 0 ? await dc.Smtps.FirstOrDefaultAsync(s => s.IsDefault && !s.IsArchive) : null);

            var c = await Init(dc, smtp);
            // Adds an alias so later lookups by the requested key hit the cache. For example, a
            // null request served by default row 5 is stored under 5 by Init and also under 0
            // here.
            if (c != null && c.SmtpId != smtpId && !Clients.ContainsKey(smtpId ?? 0))
            {
                Clients[smtpId ?? 0] = c;
            }
            return c;
        }
        return client;
    }

    /// <summary>
    /// The returned client is already connected and authenticated, or is a ready Graph client.
    /// Errors are raised as exceptions and never returned as null.
    /// </summary>
    public async Task<MailerClient> Init(AlraNixDataContext dc, Smtp smtp)
    {
        if (smtp == null) throw new SmtpNotDefineException();

        if (Clients.ContainsKey(smtp.Id))
        {
            var clnt = Clients[smtp.Id];
            // A cached entry is reused only while its SMTP connection is open, or if it is a Graph
            // client. Otherwise it is disposed and rebuilt below.
            if ((clnt.Mailer != null && clnt.Mailer.IsConnected) || clnt.MSGraphClient != null)
            {
                return clnt;
            }
            else
            {
                if (clnt.Mailer != null)
                {
                    clnt.Mailer.Dispose();
                }
                Clients.Remove(smtp.Id);
            }
        }

        var client = new MailerClient();
        // Registered before connecting, so on a connect failure an unconnected entry stays cached,
        // and the next Init for this id disposes and replaces it.
        Clients.Add(smtp.Id, client);

        client.SmtpId = smtp.Id;
        client.EmailFromName = ToSafeEmailName(smtp.EmailFromName);
        client.Server = smtp.Server;
        client.Port = smtp.Port ?? 25;
        client.IsMSGraph = smtp.SmtpTypeId == (int)Enums.SmtpTypeEnum.MSGraph;
        client.IsDefault = smtp.IsDefault;

        client.AccountName = !string.IsNullOrEmpty(smtp.Account) ? smtp.Account : null;
        // Password is null when there is no account and an empty string when the account has no
        // stored password.
        client.Password = string.IsNullOrEmpty(smtp.Account) ? null : (smtp.Password ?? "");

        if (client.IsMSGraph)
        {
            // The row's Password field is passed to the Graph client as its third credential.
            client.MSGraphClient = new MSGraphMailClient(smtp.TenantId, smtp.ClientId, smtp.Password);
            client.EmailFrom = smtp.EmailFrom;
            return client;
        }

        client.AuthorizationMode = (SmtpAuthorizationMode)smtp.AuthorizationMode;
        // Default socket choice, which the OAuth branch and the STARTTLS and TLS1 modes below
        // replace.
        client.SecureSocketOptions = client.AuthorizationMode == SmtpAuthorizationMode.None ? SecureSocketOptions.None : SecureSocketOptions.Auto;
        client.EmailFrom = smtp.EmailFrom;
        // A From address that fails the regex removes the just-added cache entry before throwing,
        // so no half-built client stays cached.
        if (!ValidateEmail(client.EmailFrom))
        {
            Clients.Remove(smtp.Id);
            throw InvalideEmailException.NewEmailFrom();
        }

        client.Mailer = new();

        // Fallback mechanism that is used only when the authorization mode is not None and no
        // password or OAuth branch replaced it.
        SaslMechanism mechanism = new SaslMechanismAnonymous(smtp.EmailFrom);

        if (smtp.SmtpTypeId == (int)Enums.SmtpTypeEnum.Yandex || smtp.SmtpTypeId == (int)Enums.SmtpTypeEnum.Google || smtp.SmtpTypeId == (int)Enums.SmtpTypeEnum.MailRu || smtp.SmtpTypeId == (int)Enums.SmtpTypeEnum.Microsoft365)
        {
            // Refreshes when the token expires within five minutes, for example an expiry at 12:04
            // checked at 12:00. A row without a refresh token or expiry skips this and uses the
            // stored access token.
            if (smtp.RefreshToken != null && smtp.ExpiresToken != null &&
                smtp.ExpiresToken.Value.AddMinutes(-5) < DateTime.Now)
            {
                var oAuthService = new OAuthAuthorizationService();
                try
                {
                    await oAuthService.RefreshToken(smtp);
                    // Saves the refreshed token fields that RefreshToken wrote onto the tracked
                    // smtp entity.
                    await dc.SubmitChangesAsync();
                }
                catch (Exception e)
                {
                    var ex = e;
                    smtp.CountFailedConnection = (smtp.CountFailedConnection == null ? 1 : (smtp.CountFailedConnection == null ? null : smtp.CountFailedConnection + 1));
                    await dc.SubmitChangesAsync();

                    // With a threshold of 3, a counter going from 2 to 3 resets it to null, saves,
                    // and throws with the flag set. The next failure starts counting again from 1.
                    if (_countFailedConnection != null && smtp.CountFailedConnection >= _countFailedConnection)
                    {
                        smtp.CountFailedConnection = null;
                        await dc.SubmitChangesAsync();
                        throw MailerLoginException.RefreshToken(ex, smtp.Name, true);
                    }
                    throw MailerLoginException.RefreshToken(ex, smtp.Name);
                }
            }

            // Port 587 upgrades with STARTTLS, and any other port uses TLS from the first byte.
            client.SecureSocketOptions = client.Port == 587 ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.SslOnConnect;
            mechanism = new SaslMechanismOAuth2(smtp.Account, smtp.AccessToken);
        }
        else
        {
            string smtpDomain = null;
            if (!string.IsNullOrEmpty(client.AccountName))
            {
                string[] login_splitter = client.AccountName.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (login_splitter.Length > 1)
                    smtpDomain = login_splitter[0];
                else
                {
                    // Otherwise, for an account of the form name@host, the host part is used. A
                    // plain name leaves LocalDomain unset.
                    login_splitter = client.AccountName.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    if (login_splitter.Length > 1)
                        smtpDomain = login_splitter[1];
                }
            }
            if (!string.IsNullOrEmpty(smtpDomain)) client.Mailer.LocalDomain = smtpDomain;

            if (!string.IsNullOrWhiteSpace(client.Password))
            {
                mechanism = new SaslMechanismLogin(client.AccountName, client.Password);
            }
            // Modes other than STARTTLS and TLS1 keep the Auto or None choice made above and
            // MailKit's default protocols.
            switch (client.AuthorizationMode)
            {
                case SmtpAuthorizationMode.STARTTLS:
                    client.SecureSocketOptions = SecureSocketOptions.StartTlsWhenAvailable;
                    client.Mailer.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
                    break;
                case SmtpAuthorizationMode.TLS1:
                    client.SecureSocketOptions = SecureSocketOptions.SslOnConnect;
                    client.Mailer.SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
                    break;
            }
        }

        try
        {
            await client.Mailer.ConnectAsync(client.Server, client.Port, client.SecureSocketOptions);
        }
        catch (Exception e)
        {
            var ex = e;
            smtp.CountFailedConnection = (smtp.CountFailedConnection == null ? 1 : (smtp.CountFailedConnection == null ? null : smtp.CountFailedConnection + 1));
            await dc.SubmitChangesAsync();

            if (_countFailedConnection != null && smtp.CountFailedConnection >= _countFailedConnection)
            {
                smtp.CountFailedConnection = null;
                await dc.SubmitChangesAsync();
                throw MailerConnectException.NewDefault(ex, smtp.Name, true);
            }
            throw MailerConnectException.NewDefault(ex, smtp.Name);
        }

        try
        {
            // With mode None the connection is used without logging in, so the mechanism chosen
            // above is ignored.
            if (client.AuthorizationMode != SmtpAuthorizationMode.None)
            {
                await client.Mailer.AuthenticateAsync(mechanism);
            }

            // A successful login clears any earlier failure count, so only consecutive failures
            // reach the threshold.
            if (smtp.CountFailedConnection != null)
            {
                smtp.CountFailedConnection = null;
                await dc.SubmitChangesAsync();
            }
        }
        catch (Exception e)
        {
            var ex = e;
            // Unlike the connect failure, a login failure drops the entry and disposes the
            // connected Mailer at once.
            Clients.Remove(smtp.Id);
            client.Mailer.Dispose();
            smtp.CountFailedConnection = (smtp.CountFailedConnection == null ? 1 : (smtp.CountFailedConnection == null ? null : smtp.CountFailedConnection + 1));
            await dc.SubmitChangesAsync();

            if (_countFailedConnection != null && smtp.CountFailedConnection >= _countFailedConnection)
            {
                smtp.CountFailedConnection = null;
                await dc.SubmitChangesAsync();
                throw MailerLoginException.NewDefault(ex, true);
            }
            throw MailerLoginException.NewDefault(ex);
        }

        return client;
    }

    public async Task SendAsync(Notification n)
    {
        // Throws if no usable Smtp row exists or if connecting or logging in fails. Nothing is
        // sent in that case.
        var client = await Init(n.SmtpId);
        if (client.IsMSGraph)
        {
            // The sender is the notification's own EmailFrom when set, otherwise the account
            // address.
            await client.MSGraphClient.SendMSGraphMessage(n, null, n.EmailFrom ?? client.EmailFrom, n.Recipient);
        }
        else
        {
            var msg = GetMessageByNotification(n);
            // GetMessageByNotification adds From only for a valid EmailFrom, so the account
            // address and its cleaned display name fill the gap.
            if (msg.From.Count() == 0)
            {
                msg.From.Add(new MailboxAddress(client.EmailFromName, client.EmailFrom));
            }
            await client.Mailer.SendAsync(msg);
        }
    }

    public MimeMessage GetMessageByNotification(Notification n)
    {
        var msg = new MimeMessage();
        // Prefixes MimeKit's generated id with the UTC date, for example 20240131.<generated id>.
        msg.MessageId = $"{DateTime.UtcNow:yyyyMMdd}.{msg.MessageId}";
        // The subject is passed through GetFirstSubstring with a limit of 249 before being set.
        msg.Subject = Common.Helpers.FormatHelper.GetFirstSubstring(n.Subject, 249);

        // The HTML body is Base64-encoded. Without attachments it is the whole message body;
        // otherwise it becomes the first part of a multipart/mixed.
        MimeEntity bodyPart = new TextPart("html")
        {
            Text = n.Body,
            ContentTransferEncoding = ContentEncoding.Base64
        };

        var attachments = n.NotificationAttachments.ToList();
        var sts = new List<MemoryStream>();
        if (attachments.Count > 0)
        {
            var multipart = new Multipart("mixed");
            multipart.Add(bodyPart);
            foreach (var item in attachments)
            {
                var data = item.Data.ToArray();
                byte[] attachmentData;
                try
                {
                    // Stored attachment data may be compressed. When ExtractBytes throws, the
                    // bytes are attached exactly as stored.
                    attachmentData = Extractor.ExtractBytes(data);
                }
                catch
                {
                    attachmentData = data;
                }
                // The streams must stay open until the message is written, because MimeContent
                // reads from them at send time.
                var st = new MemoryStream(attachmentData);
                sts.Add(st);
                var attactmentDisplayName = Encoding.UTF8.GetString(Encoding.Default.GetBytes(item.FileName));
                var attachment = new MimePart()
                {
                    Content = new MimeContent(st, ContentEncoding.Default),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attactmentDisplayName
                };
                multipart.Add(attachment);
            }
            bodyPart = multipart;
        }
        msg.Body = bodyPart;

        if (!string.IsNullOrWhiteSpace(n.EmailFrom))
        {
            var (name, mail) = ExtractEmailFrom(n.EmailFrom);
            // An EmailFrom that does not pass the regex is dropped without error, and SendAsync
            // then uses the account address.
            if (!string.IsNullOrWhiteSpace(mail) && ValidateEmail(mail))
                msg.From.Add(new MailboxAddress(name, mail));                }
        // Recipients are comma-separated entries, each optionally in the Name <mail> form. Invalid
        // entries are skipped without error, so the message may end up with no To address.
        foreach (var email in n.Recipient.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
        {
            var (name, mail) = ExtractEmailFrom(email);
            if (!string.IsNullOrWhiteSpace(mail) && ValidateEmail(mail))
                msg.To.Add(new MailboxAddress(name, mail));

        }
        return msg;
    }

    /// <summary>
    /// A string without '&lt;' returns an empty name and the whole string as the address. "Name
    /// &lt;mail&gt;" gives ("Name", "mail"), with surrounding spaces and the closing bracket
    /// removed.
    /// </summary>
    public static (string name, string mail) ExtractEmailFrom(string emailString)
    {
        if (string.IsNullOrEmpty(emailString) || !emailString.Contains('<'))
        {
            return ("", emailString);
        }

        // The first group is the lazy text before optional spaces and '<'. The second group is
        // what follows, with a final '>' left out of the group.
        var regex = new Regex(@"^(?:(.*?)\s*<)?(.*?)(?:>)?$");
        var match = regex.Match(emailString);

        if (match.Success)
        {
            string name = string.Empty;
            string email = string.Empty;
            if (string.IsNullOrEmpty(match.Groups[1].Value))
            {
                email = match.Groups[2].Value.Trim();
            }
            else
            {
                name = match.Groups[1].Value.Trim();
                email = match.Groups[2].Value.Trim();
            }
            return (name, email);
        }
        else
        {
            return ("", emailString.Split('<').Last().TrimEnd('>'));
        }
    }

    /// <summary>
    /// Every run of characters other than Latin or Cyrillic letters, digits, underscore, hyphen,
    /// dot and space becomes one underscore. Then edge spaces, underscores and dots are trimmed and
    /// repeated underscores or spaces are collapsed. For example, "Acme #1 Team!" becomes "Acme _1
    /// Team", and null or blank gives "".
    /// </summary>
    public static string ToSafeEmailName(string emailName)
    {
        if (!string.IsNullOrWhiteSpace(emailName))
        {
            emailName = Regex.Replace(emailName, "[^a-zA-Z0-9_\\-\\.а-яА-Я ]+", "_");
            emailName = emailName.Trim(' ');
            emailName = emailName.Trim('_');
            emailName = emailName.Trim('.');
            emailName = emailName.Trim(' ');
            emailName = Regex.Replace(emailName, "_{2,}", "_");
            emailName = Regex.Replace(emailName, " {2,}", " ");
        }
        return emailName ?? "";
    }

    /// <summary>
    /// Disconnects each open SMTP connection with QUIT before disposing it, and ignores errors so
    /// one failing client does not stop the rest. Graph clients have no Mailer and are only dropped
    /// with the dictionary.
    /// </summary>
    public void Dispose()
    {
        if (Clients != null)
        {
            foreach (var client in Clients)
            {
                try
                {
                    if (client.Value.Mailer != null)
                    {
                        if (client.Value.Mailer.IsConnected)
                        {
                            client.Value.Mailer.Disconnect(true);
                        }
                        client.Value.Mailer.Dispose();
                        client.Value.Mailer = null;
                    }
                }
                catch { }
            }
            Clients.Clear();
            // Clients is null after this, so Init and SendAsync are not meant to be called on a
            // disposed instance.
            Clients = null;
        }
    }
}
