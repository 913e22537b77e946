/*
 * Fetches new mail for one import account, either over IMAP through an ElvetixImapClient opened in
 * the constructor, or through Microsoft Graph with an app-only token built from the account's
 * tenant, client id and secret. The public GetEmailBundle(date, dc) is the entry point: it loads
 * ids of processed ImportMails for this account from the day before `date` onward, then takes the
 * IMAP or Graph path. Each path skips those ids and returns MimeMessages whose MessageId holds the
 * IMAP UID or the Graph id. Other public helpers serialize a message, list its CC addresses,
 * extract attachment files, build a length-capped text body and flag service mail by configured
 * regexes. Dispose closes the IMAP connection and clears the account, so every other call must
 * come before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MimeKit;
using System.Threading.Tasks;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using MailKit;
using MailKit.Search;
using System.Globalization;
using AlraNix.Helpers;
using System.Text.RegularExpressions;
using Microsoft.Identity.Client;
using AlraNix.Domain.Mail;
using AlraNix.Agent.Services;

namespace AlraNix.Agent
{
    public class EmailReader : IDisposable
    {
        /// <summary>
        /// Null for Graph accounts and after Dispose. It is opened once in the constructor and
        /// reused by every IMAP call.
        /// </summary>
        private ElvetixImapClient _imap;
        private readonly bool _useMSG;
        /// <summary>
        /// Read by both fetch paths to pick the transport and filter stored mails. Dispose sets it
        /// to null.
        /// </summary>
        private ImportMailAccount _account;
        /// <summary>
        /// Set only for Graph accounts. The client secret is taken from the account's Password
        /// field.
        /// </summary>
        private string _tenantId;
        private string _clientId;
        private string _clientSecret;
        /// <summary>
        /// Set only by the IMAP path, from the inbox count before searching. It stays 0 for Graph
        /// accounts.
        /// </summary>
        public int InboxMessageCount { get; private set; }

        /// <summary>
        /// Gets a client-credentials token, lists inbox ids received on or after `date` (a
        /// yyyy-MM-dd string placed unquoted in the $filter), and then fetches each unseen id in
        /// full. Each one becomes a MimeMessage with From, Cc, subject, HTML body and file
        /// attachments.
        /// </summary>
        public async Task<IList<MimeMessage>> GetEmailBundleMSGraph(int maxEmailsInBundle, IEnumerable<string> existentUidls, string date)
        {
            IList<MimeMessage> mailResults = new List<MimeMessage>();
            var officeUser = _account.Account;
            // The .default scope requests whatever application permissions the app registration
            // was granted.
            string[] scopes = new string[] { "https://graph.microsoft.com/.default" };
            var confidentialClientApplication = ConfidentialClientApplicationBuilder
                                                                             .Create(_clientId)
                                                                             .WithClientSecret(_clientSecret)
                                                                             .WithAuthority(new Uri("https://login.microsoftonline.com/" + _tenantId + "/v2.0"))
                                                                             .Build();

            AuthenticationResult result = await confidentialClientApplication.AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);

            string token = result.AccessToken;

            // One client and token serve every request in this call, and the client is disposed on
            // return.
            using var graphServiceClient = new System.Net.Http.HttpClient();
            graphServiceClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            List<string> mailIds = await MsGraphMailIdsAsync(graphServiceClient, officeUser, date, maxEmailsInBundle);

            // Stored ids may be wrapped in angle brackets. The union adds the unwrapped form, so
            // "<abc>" gives both "<abc>" and "abc" and a bare Graph id still matches.
            var existentAndCutSymbolsOuidls = existentUidls.Union(existentUidls.Select(s => s.TrimStart('<').TrimEnd('>'))).ToList();

            foreach (var xMailId in mailIds.Where(x => !existentAndCutSymbolsOuidls.Contains(x)).Select(x => x))
            {
                // $expand=attachments returns attachment content in the same response, so each
                // message costs one request.
                var xMail = Newtonsoft.Json.Linq.JObject.Parse(await graphServiceClient.GetStringAsync($"{GraphUrl}/users/{officeUser}/messages/{xMailId}?$expand=attachments"));

                var message = new MimeMessage();

                var body = new BodyBuilder();
                // The body content is always stored as the HTML part, and no plain-text part is
                // added.
                body.HtmlBody = (string)xMail["body"]?["content"];

                message.Subject = (string)xMail["subject"];
                message.From.Add(new MailboxAddress((string)xMail["from"]?["emailAddress"]?["name"], (string)xMail["from"]?["emailAddress"]?["address"]));

                // Only From and Cc are copied. To recipients are not put on the MimeMessage.
                if (xMail["ccRecipients"] is Newtonsoft.Json.Linq.JArray ccRecipients && ccRecipients.Any())
                {
                    foreach (var cc in ccRecipients)
                    {
                        message.Cc.Add(new MailboxAddress((string)cc["emailAddress"]?["name"], (string)cc["emailAddress"]?["address"]));
                    }
                }

                // Only fileAttachment entries carry contentBytes. Item and reference attachments
                // are dropped, and a missing attachments array counts as empty.
                var xmailAttachments = (xMail["attachments"] as Newtonsoft.Json.Linq.JArray ?? new()).Where(a => (string)a["@odata.type"] == "#microsoft.graph.fileAttachment").ToList();
                if (xmailAttachments.Any())
                {
                    foreach (var file in xmailAttachments)
                    {
                        // A missing contentBytes value decodes to an empty byte array instead of
                        // failing.
                        body.Attachments.Add((string)file["name"], Convert.FromBase64String((string)file["contentBytes"] ?? ""));
                    }
                }

                message.Body = body.ToMessageBody();

                // Holds the Graph id, so the caller can record this message and exclude it on the
                // next run.
                message.MessageId = xMailId;

                mailResults.Add(message);
            }

            return mailResults;
        }

        private const string GraphUrl = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Pages through the inbox listing and collects message ids only ($select=id).
        /// </summary>
        private async Task<List<string>> MsGraphMailIdsAsync(System.Net.Http.HttpClient graphServiceClient, string officeUser, string date, int maxEmailsInBundle)
        {
            List<string> res = new();

            // Top only sets the page size. Every next link is followed, so more than
            // maxEmailsInBundle ids can come back when the filter matches more messages.
            var url = $"{GraphUrl}/users/{officeUser}/mailFolders/inbox/messages?$filter=ReceivedDateTime ge {date}&$select=id&$top={maxEmailsInBundle}";
            // Loops until a page has no @odata.nextLink, which marks the last page.
            while (url != null)
            {
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                // Asks Graph for immutable ids, which keep the same value when a message moves
                // between folders, so they stay comparable with ids stored earlier.
                request.Headers.TryAddWithoutValidation("Prefer", "IdType=\"ImmutableId\"");
                using var response = await graphServiceClient.SendAsync(request);
                // Any non-success status throws HttpRequestException, and this ends the whole
                // bundle with no partial result.
                var page = Newtonsoft.Json.Linq.JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
                res.AddRange(page["value"].Select(m => (string)m["id"]));
                url = (string)page["@odata.nextLink"];
            }

            return res;
        }

        /// <summary>
        /// For Graph accounts it only stores credentials and opens no connection. For other types
        /// it opens the IMAP inbox synchronously in ReadWrite mode, which the later Seen flagging
        /// needs.
        /// </summary>
        public EmailReader(ImportMailAccount account, bool useMSG, int timeout)
        {
            _account = account;

            if (_account.TypeId == (int)MailConnectType.MSGraph)
            {
                _tenantId = account.TenantId;
                _clientId = account.ClientId;
                _clientSecret = account.Password;
            }
            else
            {
                try
                {
                    _imap = new ElvetixImapClient(timeout);
                    _imap.OpenAsync(FolderAccess.ReadWrite, account).GetAwaiter().GetResult();
                    _useMSG = useMSG;
                }
                catch
                {
                    // Releases the half-opened client before rethrowing, because a constructor
                    // that throws leaves the caller nothing to dispose.
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// IMAP path. It searches the inbox by delivery day, drops UIDs already stored, and fetches
        /// at most maxEmailsInBundle messages, marking each one Seen.
        /// </summary>
        private EmailOperationsResult GetEmailBundle(int maxEmailsInBundle, IEnumerable<string> existentUids, DateTime date)
        {
            var result = new EmailOperationsResult();

            // Zero or a negative value falls back to 100.
            if (maxEmailsInBundle <= 0)
            {
                maxEmailsInBundle = 100;
            }

            InboxMessageCount = _imap.Inbox.Count;
            // Take is applied after the known UIDs are removed. For example, 150 matches with 30
            // known leave 120, and the first 100 of those are fetched. UIDs are compared as
            // invariant decimal strings, the same format written into MessageId below.
            var newUids = _imap.Inbox.Search(SearchQuery.DeliveredAfter(date.Date)).ToArray()
                .Where(u => !existentUids.Contains(u.Id.ToString(CultureInfo.InvariantCulture)))
                .Take(maxEmailsInBundle)
                .ToArray();

            // With nothing new, the result is empty and no flags are touched.
            if (!newUids.Any())
            {
                return result;
            }

            foreach (var uid in newUids)
            {
                try
                {
                    // A failed fetch is recorded in Errors under its UID and the loop goes on. The
                    // Seen flag below is still attempted for that UID.
                    var msg = _imap.Inbox.GetMessage(uid);

                    msg.MessageId = uid.Id.ToString(CultureInfo.InvariantCulture);

                    result.Queue.Enqueue(msg);
                }
                catch (Exception ex)
                {
                    result.Errors.Add(uid.Id, ex);
                }
                try
                {
                    // Silent flag update. Any failure is ignored so that the remaining messages
                    // are still fetched.
                    _imap.Inbox.AddFlags(uid, MessageFlags.Seen, true);
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Builds the exclusion list from processed ImportMails of this account, then delegates to
        /// the Graph or IMAP fetch with a fixed bundle size of 100.
        /// </summary>
        public EmailOperationsResult GetEmailBundle(DateTime date, AlraNixDataContext dc)
        {
            var result = new EmailOperationsResult();

            // Looks back one extra day. For a `date` at 10:30, lookbackDate.Date is midnight of
            // the previous day, so mails stored from then on are excluded.
            var lookbackDate = date.AddDays(-1);

            string[] existentEmails;

            if (_account.TypeId == (int)MailConnectType.MSGraph)
            {
                // For Graph only the stored MSGraphMailId is compared, so rows without it are
                // ignored.
                existentEmails = dc.ImportMails.
                 Where(m => (m.Processed ?? false) && m.MailAccountId == _account.Id
                                && m.MSGraphMailId != null && m.Date != null && m.Date.Value >= lookbackDate.Date).Select(m => m.MSGraphMailId).ToArray();
            }
            else
            {
                existentEmails = dc.ImportMails.
                   Where(m => (m.Processed ?? false) && m.MailAccountId == _account.Id
                                    && (_imap != null && m.ImapMailId != null) && m.Date != null && m.Date.Value >= lookbackDate.Date).Select(m => _imap != null ? m.ImapMailId : m.Serial).ToArray();
            }

            if (_account.TypeId == (int)MailConnectType.MSGraph)
            {
                // Only the day is sent, so Graph returns everything received from midnight of that
                // day.
                var datestr = date.ToString("yyyy-MM-dd");
                var emailMsg = GetEmailBundleMSGraph(100, existentEmails, datestr);
                // Blocks until the Graph fetch finishes. Any failure surfaces here as an
                // AggregateException.
                System.Threading.Tasks.Task.WaitAll(emailMsg);
                foreach (var item in emailMsg.Result)
                {
                    result.Queue.Enqueue(item);
                }
                return result;
            }
            else
            {
                // The full DateTime is passed, and the IMAP search then reduces it to its date
                // part.
                return GetEmailBundle(100, existentEmails, date);
            }
        }

        /// <summary>
        /// Serializes the whole message with CRLF line endings. The default options are cloned so
        /// the shared FormatOptions.Default is left unchanged.
        /// </summary>
        public byte[] GetEmailAsAttachment(MimeMessage email)
        {
            var clonedFormatOptions = FormatOptions.Default.Clone();
            clonedFormatOptions.NewLineFormat = NewLineFormat.Dos;
            using (var ms = new MemoryStream())
            {
                email.WriteTo(clonedFormatOptions, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only mailbox entries are returned, so group addresses in Cc are skipped.
        /// </summary>
        public IEnumerable<string> GetCCAddresses(MimeMessage email)
        {
            return (from cc in email.Cc.OfType<MailboxAddress>()
                    select cc.Address).ToList();
        }

        /// <summary>
        /// Gathers the entities to save from three groups of body parts: parts marked as
        /// attachments, Apple Mail parts carrying an x-apple-part-url parameter, and plain
        /// MimeParts with a file name but no Content-Id. Inline images referenced in the text body
        /// are added after those. Each entity is then turned into a FileDescription.
        /// </summary>
        public async Task<List<FileDescription>> GetEmailAttachments(MimeMessage message, bool isReply = false)
        {
            var result = new List<FileDescription>();

            var htmlBody = message.HtmlBody?.Trim().ToLowerInvariant();
            if (message.BodyParts != null && message.BodyParts.Any())
            {
                var attachments = message.BodyParts.Where(x => x.IsAttachment).ToList();
                var appleMailMessageAttachments = message.BodyParts.Where(x => !x.IsAttachment && x.ContentType is not null && x.ContentType.Parameters is not null && x.ContentType.Parameters.Count > 0 && x.ContentType.Parameters["x-apple-part-url"] is not null).ToList();
                // The exact-type check keeps only MimePart itself, so subclasses such as TextPart
                // are excluded.
                var additionalAttachments = message.BodyParts.Where(x => !x.IsAttachment && x.ContentType is not null && string.IsNullOrWhiteSpace(x.ContentId) && x.GetType() == typeof(MimePart)).Select(x => (MimePart)x).Where(m => !string.IsNullOrWhiteSpace(m.FileName)).ToList();
                attachments.AddRange(appleMailMessageAttachments);
                attachments.AddRange(additionalAttachments);
                if (!string.IsNullOrEmpty(htmlBody))
                {
                    // isReply is set to true before use whenever an HTML body exists, so the
                    // caller's value has no effect on this conversion.
                    isReply = true;
                    htmlBody = await ReplaceImgTagWithSrc(htmlBody).GetTextBody(message.TextBody, isReply);

                    // The HTML is lowercased, so `<img src="cid:Img1@x">` becomes
                    // `\[cid:img1@x\]`. The part whose ContentId is "Img1@x" matches after
                    // ToLowerInvariant, provided the text conversion keeps that marker.
                    var images = message.BodyParts.Where(x => x.ContentId is not null).Where(x => htmlBody.Contains("\\[cid:" + x.ContentId.ToLowerInvariant())).ToList();
                    // Images already in the list with the same ContentId are not added twice.
                    attachments.AddRange(images.Where(s => !attachments.Any(x => x.ContentId is not null && x.ContentId == s.ContentId)));
                }

                foreach (var mimeEntity in attachments)
                {
                    // Entities are processed in list order. A null result is skipped, and an
                    // exception ends the whole call.
                    var fileData = await UploadMimeEntity(mimeEntity);
                    if (fileData != null)
                    {
                        result.Add(fileData);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces each img tag with its src wrapped in brackets. A backslash is literal in a .NET
        /// replacement string, so `&lt;img alt="x" src="a.png"&gt;` becomes `\[a.png\]`.
        /// </summary>
        public static string ReplaceImgTagWithSrc(string text)
        {
            const string regex = "(?i)<img\\s+[^>]*?src=[\"'](.*?)[\"'][^>]*>";
            return Regex.Replace(text, regex, "\\[$1\\]");
        }

        private List<string> FindImageSources(string input)
        {
            // Group 1 captures either a double-quoted value or an unquoted run up to whitespace.
            var regex = new Regex(@"src\s*=\s*(?:""(?<1>[^""]*)""|(?<1>\S+))", RegexOptions.IgnoreCase);
            var match = regex.Match(input);
            var result = new List<string>();

            while (match.Success)
            {
                result.Add(match.Groups[1].ToString());
                match = match.NextMatch();
            }

            return result;
        }

        /// <summary>
        /// Turns one body part into a named byte array. An attached message is serialized whole and
        /// named after its subject, while other parts have their content transfer-decoded. The file
        /// name then has any UTF-8 Base64 encoded words decoded.
        /// </summary>
        private async Task<FileDescription> UploadMimeEntity(MimeEntity mimeEntity)
        {
            try
            {
                using var stream = new MemoryStream();
                var fileContentType = string.Empty;
                var fileName = string.Empty;

                if (mimeEntity is MessagePart)
                {
                    var mimeMessage = (MessagePart)mimeEntity;
                    fileContentType = mimeMessage.ContentType.MimeType;
                    var subject = mimeMessage.Message != null ? mimeMessage.Message.Subject : null;
                    fileName = GenerateRandomFileNameByContentType(mimeMessage.ContentType.MimeType, subject);
                    await mimeMessage.Message.WriteToAsync(stream);
                }
                else
                {
                    var part = (MimePart)mimeEntity;
                    fileContentType = part.ContentType.MimeType;
                    // A generic octet-stream type is replaced by the type registered for the file
                    // name's extension, when it has one.
                    if (fileContentType == "application/octet-stream" && !String.IsNullOrWhiteSpace(part.FileName))
                    {
                        string extension = Path.GetExtension(part.FileName);
                        fileContentType = !String.IsNullOrWhiteSpace(Path.GetExtension(part.FileName)) ? MimeTypes.GetMimeType(extension) : fileContentType;
                    }
                    // A part without a file name gets a generated name built from its MIME type.
                    fileName = part.FileName != null ? part.FileName : GenerateRandomFileNameByContentType(part.ContentType.MimeType);
                    await part.Content.DecodeToAsync(stream);
                }
                return new FileDescription
                {
                    Name = DecodeMimeEncodedString(fileName),
                    Data = stream.ToArray()
                };
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes only UTF-8 Base64 encoded words, so "=?UTF-8?B?SGVsbG8=?=" becomes "Hello". Q
        /// encoding, other charsets and invalid Base64 are left as written.
        /// </summary>
        public static string DecodeMimeEncodedString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }
            string pattern = @"=\?(?<charset>.*?)\?(?<encoding>.*?)\?(?<data>.*?)\?=";
            return Regex.Replace(input, pattern, match =>
            {
                string charset = match.Groups["charset"].Value;
                string encoding = match.Groups["encoding"].Value;
                string data = match.Groups["data"].Value;

                if (encoding.Equals("B", StringComparison.OrdinalIgnoreCase) && charset.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Декодируем Base64
                        byte[] bytes = Convert.FromBase64String(data);
                        return Encoding.UTF8.GetString(bytes);
                    }
                    catch
                    {
                        // Если что-то пошло не так, возвращаем оригинальную строку
                        return match.Value;
                    }
                }

                return match.Value; // Возвращаем оригинал, если не UTF-8 или Base64
            }, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>
        /// Uses the given name, or "Mail attachment" when it is blank, and appends the extension
        /// MimeKit maps to the content type. If there is no mapping, the name has no extension.
        /// </summary>
        private string GenerateRandomFileNameByContentType(string contentType, string fileName = null)
        {
            var filename = !string.IsNullOrWhiteSpace(fileName) ? fileName : "Mail attachment";
            try
            {
                MimeTypes.TryGetExtension(contentType, out var fileExtension);
                if (!string.IsNullOrWhiteSpace(fileExtension))
                {
                    filename = filename + fileExtension;
                }
            }
            catch { }
            return filename;
        }

        public static bool IsOAuthByType(int typeId) => ElvetixImapClient.IsOAuthByType(typeId);

        /// <summary>
        /// Flattens HTML into text in four passes run in insertion order: it removes style blocks,
        /// turns ul items into bullets, numbers ol items, and then strips every remaining tag. `.`
        /// in these patterns does not match newlines, so lists that span lines are left to the
        /// final tag strip.
        /// </summary>
        private static string ParseHtmlBody(string taskBody)
        {
            var dict = new Dictionary<int, string>();
            //Removing style tags
            dict.Add(1, "<style>[^<]*</style>");
            //Processing ul tags
            dict.Add(2, @"<(ul)[^>]*>((?:(?!</\1>).)*)</\1>");
            //Processing ol tags
            dict.Add(3, @"<(ol)[^>]*>((?:(?!</\1>).)*)</\1>");
            //Removing tags
            dict.Add(4, "<[^>]*>");
            foreach (var dictionary in dict)
            {
                var regexp = new System.Text.RegularExpressions.Regex(dictionary.Value, RegexOptions.IgnoreCase);
                if (regexp.IsMatch(taskBody))
                {
                    foreach (var match in regexp.Matches(taskBody))
                    {
                        switch (dictionary.Key)
                        {
                            case 2:
                                var newString = match.ToString();
                                //Removing li styles
                                var liOpenTagRegex = new System.Text.RegularExpressions.Regex(@"<li[^>]*>");
                                if (liOpenTagRegex.IsMatch(match.ToString()))
                                {
                                    // Each opening li tag becomes a tab, a bullet entity and two
                                    // non-breaking spaces. Each closing tag then becomes CRLF.
                                    newString = liOpenTagRegex.Matches(match.ToString()).Cast<object>().Aggregate(newString, (current, style) => current.Replace(style.ToString(), "\t&#149;&nbsp;&nbsp;"));
                                }
                                taskBody = taskBody.Replace(match.ToString(), newString.Replace("</li>", "\r\n"));
                                break;
                            case 3:
                                // Numbering restarts for each ol element.
                                var series = 0;
                                var liElementRegex = new System.Text.RegularExpressions.Regex(@"<(li)[^>]*>((?:(?!</\1>).)*)</\1>", RegexOptions.IgnoreCase);
                                if (liElementRegex.IsMatch(match.ToString()))
                                {
                                    var matches2 = liElementRegex.Matches(match.ToString());
                                    var newString2 = "";
                                    foreach (var match2 in matches2)
                                    {
                                        // Splitting on "<li" removes the tag start, and "<" is put
                                        // back before each piece. For
                                        // `<ol><li>a</li><li>b</li></ol>` this gives
                                        // "\t1.&nbsp;&nbsp;<>a\r\n\t2.&nbsp;&nbsp;<>b\r\n". The
                                        // final pass then strips the leftover "<>".
                                        foreach (var li in match2.ToString().Split(new[] { "<li" }, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            series++;
                                            newString2 = newString2 + "\t" + series + ".&nbsp;&nbsp;<" + li + "";
                                        }
                                    }
                                    taskBody = taskBody.Replace(match.ToString(), newString2.Replace("</li>", "\r\n"));
                                }
                                break;
                            default:
                                // Passes 1 and 4 delete the matched text.
                                taskBody = taskBody.Replace(match.ToString(), "");
                                break;
                        }
                    }
                }
            }
            return taskBody;
        }

        /// <summary>
        /// Rewrites each anchor whose href contains drive.google.com and whose text is non-empty
        /// after tag stripping. The anchor becomes its inner HTML followed by the href in
        /// parentheses, for example `Doc ( &lt;href value&gt; )`. Other anchors are left as they
        /// are.
        /// </summary>
        private static string ParseGoogleDriveLinkHtmlBody(string taskBody)
        {
            if (!string.IsNullOrWhiteSpace(taskBody))
            {
                const string pattern = @"<(a)([^>]*)>((?:(?!</\1>).)*)</\1>";
                var regexp = new System.Text.RegularExpressions.Regex(pattern, RegexOptions.IgnoreCase);
                if (regexp.IsMatch(taskBody))
                {
                    foreach (Match match in regexp.Matches(taskBody))
                    {
                        if (match.Groups != null && match.Groups.Count >= 4 && !string.IsNullOrWhiteSpace(ParseHtmlBody(match.Groups[3].Value)))
                        {
                            var newBody = match.Groups[3].Value;
                            var regexpGoogleDrive = new System.Text.RegularExpressions.Regex("href=\"([^\"]*)\"");
                            if (regexpGoogleDrive.IsMatch(match.Groups[2].Value) && match.Groups[2].Value.ToLower().Contains("drive.google.com"))
                            {
                                foreach (Match match2 in regexpGoogleDrive.Matches(match.ToString()))
                                {
                                    newBody = $"{newBody} ( {match2.Groups[1].Value} )";
                                }
                                taskBody = taskBody.Replace(match.ToString(), newBody);
                            }
                        }
                    }
                }
            }
            return taskBody;
        }

        /// <summary>
        /// Collects the text between the hide start and end marker comments, flattened by
        /// ParseHtmlBody. It returns an empty string when the markers are absent.
        /// </summary>
        private static string ParseMailRuLinkHtmlBody(string taskBody)
        {
            var newTaskBody = "";

            if (!string.IsNullOrWhiteSpace(taskBody))
            {
                // Inside a character class, \1 is the character U+0001, so [^\1] matches any other
                // character, newlines included. Being greedy, one match spans from the first start
                // marker to the last end marker.
                const string pattern = @"(<!-- _mr_hide_start cloudstock -->)([^\1]*)(<!-- _mr_hide_end cloudstock -->)";
                var regex = new System.Text.RegularExpressions.Regex(pattern, RegexOptions.IgnoreCase);
                if (regex.IsMatch(taskBody))
                {
                    foreach (Match match in regex.Matches(taskBody))
                    {
                        if (match.Groups != null && match.Groups.Count >= 4)
                        {
                            newTaskBody += ParseHtmlBody(match.Groups[2].Value);
                        }
                    }
                }
            }
            // One Replace pass, so three newlines in a row leave two.
            return newTaskBody.Replace("\n\n", "\n");
        }

        public async Task<string> GetBodyFromEmail(MimeMessage email, bool isReply)
        {
            return await GetBodyFromEmail(email, isReply, "RU");
        }

        /// <summary>
        /// Produces the task text from the message. It expands Drive links, removes alt attributes,
        /// converts to text, appends the marker block text for replies, and caps the length.
        /// </summary>
        public async Task<string> GetBodyFromEmail(MimeMessage email, bool isReply, string language)
        {
            // A footer that names the original (or the reply and its timestamp) as an attached
            // eml. It is used only when the text is cut.
            var msg = "\r\n__________________________________\r\n" + string.Format(ResourceHelper.GeneralResource("Notificationrule.FullDescriptionText"), isReply ? string.Format(ResourceHelper.GeneralResource("Notificationrule.CommentFrom"), email.Date.ToString("dd.MM.yyyy HH:mm")) : ResourceHelper.GeneralResource("Notificationrule.MessageOriginal"), "eml");

            var html = ParseGoogleDriveLinkHtmlBody(email.HtmlBody) ?? "";
            // Taken from the HTML after the Drive rewrite and before alt attributes are removed.
            var mailRuLink = ParseMailRuLinkHtmlBody(html);
            var altAttributeRegex = new System.Text.RegularExpressions.Regex(@"alt=""[^""]+""");
            if (altAttributeRegex.IsMatch(html))
            {
                html = altAttributeRegex.Replace(html, "");
            }
            var taskBody = await html.GetTextBody(email.TextBody, isReply);
            // Line breaks are ignored in this check, so the block is not appended twice when the
            // converted body already contains it.
            if (isReply && !string.IsNullOrWhiteSpace(mailRuLink) && !taskBody.Replace("\n", "").Replace("\r", "").Contains(mailRuLink.Replace("\n", "").Replace("\r", "")))
            {
                taskBody += "\r\n" + mailRuLink;
            }
            // Keeps at most 6000 characters. A 6500-character body becomes its first 6000
            // characters plus the footer, while a body of exactly 6000 is kept as it is with no
            // footer.
            taskBody = taskBody.Length > 6000 ? taskBody.Substring(0, 6000) + msg : taskBody;

            return taskBody;
        }

        /// <summary>
        /// Checks the first From mailbox and the subject against three optional patterns from the
        /// ServiceEmailRegEx configuration section. The patterns are read and compiled on every
        /// call.
        /// </summary>
        public bool IsServiceEmail(MimeMessage email)
        {
            var senderEmail = email.From.OfType<MailboxAddress>().FirstOrDefault()?.Address;
            var senderName = email.From.OfType<MailboxAddress>().FirstOrDefault()?.Name;
            var subject = email.Subject;

            var senderEmailRegExString = ConfigurationHelper.Configuration.GetSection("ServiceEmailRegEx:SenderEmail").Value;
            var senderNameRegExString = ConfigurationHelper.Configuration.GetSection("ServiceEmailRegEx:SenderName").Value;
            var subjectRegExString = ConfigurationHelper.Configuration.GetSection("ServiceEmailRegEx:Subject").Value;

            Regex senderEmailRegEx = null;
            if (!string.IsNullOrEmpty(senderEmailRegExString))
            {
                senderEmailRegEx = new Regex(senderEmailRegExString, RegexOptions.IgnoreCase);
            }

            Regex senderNameRegEx = null;
            if (!string.IsNullOrEmpty(senderNameRegExString))
            {
                senderNameRegEx = new Regex(senderNameRegExString, RegexOptions.IgnoreCase);
            }

            Regex subjectRegEx = null;
            if (!string.IsNullOrEmpty(subjectRegExString))
            {
                subjectRegEx = new Regex(subjectRegExString, RegexOptions.IgnoreCase);
            }

            // With no pattern configured, no message counts as a service email.
            if (senderEmailRegEx is null && senderNameRegEx is null && subjectRegEx is null)
            {
                return false;
            }

            // Any one configured pattern that matches is enough. An empty From or Subject does not
            // match its pattern.
            return
                (senderEmailRegEx is not null && senderEmail is not null && senderEmailRegEx.IsMatch(senderEmail)) ||
                (senderNameRegEx is not null && senderName is not null && senderNameRegEx.IsMatch(senderName)) ||
                (subjectRegEx is not null && subject is not null && subjectRegEx.IsMatch(subject));
        }

        public string GetLog()
        {
            return "no log";
        }

        /// <summary>
        /// Disconnects cleanly when connected and swallows any error, so disposal does not throw.
        /// Setting the fields to null makes a repeat call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_imap != null)
            {
                try
                {
                    if (_imap.IsConnected)
                        _imap.Disconnect(true);
                    _imap.Dispose();
                }
                catch { }
                _imap = null;
            }
            _account = null;
        }
    }
}
