/*
 * Sends mail and counts inbox messages through Microsoft Graph using app-only credentials. Each
 * public operation first gets an access token through the MSAL client-credentials flow, against
 * the tenant's v2.0 authority with the Graph .default scope. It wraps that token in
 * BearerTokenProvider and builds a new GraphServiceClient, so nothing is cached between calls.
 * Sending posts a Message to the sendMail endpoint of the sender's mailbox, which must be one the
 * app registration may send as. The Smtp constructor uses the password as the client secret and
 * supplies a default sender.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Mail
{
    public class MSGraphMailClient
    {
        private string _tenantId;
        private string _clientId;
        private string _clientSecret;
        /// <summary>
        /// This field is set only by the Smtp constructor. It is used only as the fallback sender
        /// in SendMSGraphMessage when the emailFrom argument is null.
        /// </summary>
        private string _emailFrom;
        // Indicates whether this mail client instance is configured to use Microsoft Graph API
        // Always returns true for this MS-specific implementation.
        public bool IsMSGraph => true;

        public MSGraphMailClient(string tenantId, string clientId, string clientSecret)
        {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;

            // This changes a process-wide static setting. The |= adds TLS 1.1 and 1.2 and keeps
            // any protocols that were already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Smtp.Password is passed on as the client secret for the confidential client application.
        /// </summary>
        public MSGraphMailClient(Smtp smtp) : this(smtp.TenantId, smtp.ClientId, smtp.Password)
        {
            _emailFrom = smtp.EmailFrom;
        }

        /// <summary>
        /// When scopes is null, this falls back to the Graph .default scope, which grants the app's
        /// configured application permissions. A new MSAL application object is built on every
        /// call.
        /// </summary>
        public async Task<string> GetTokenAsync(string[] scopes = null)
        {
            scopes = scopes ?? new[] { "https://graph.microsoft.com/.default" };

            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder
                .Create(_clientId)
                .WithClientSecret(_clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + _tenantId + "/v2.0"),true)
                .Build();
            var result = await app.AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);
            return result.AccessToken;
        }

        /// <summary>
        /// Sends mail using Microsoft Graph API.
        /// </summary>
        /// <param name="notification">Notification object to be sent.</param>
        /// <param name="notificationAttachments">Query of notification attachments.</param>
        /// <param name="emailFrom">The email address of sender.</param>
        /// <param name="emailTo">The email address of recipient.</param>
        public async Task SendMSGraphMessage(Notification notification, IQueryable<NotificationAttachment> notificationAttachments, string emailFrom, string emailTo)
        {
            string[] scopes = new[] { "https://graph.microsoft.com/.default" };

            // A null sender falls back to the default set by the Smtp constructor.
            emailFrom = emailFrom ?? _emailFrom;

            var result = await ConfidentialClientApplicationBuilder
                .Create(_clientId).WithClientSecret(_clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + _tenantId + "/v2.0"), true)
                .Build().AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);
            string token = result.AccessToken;

            GraphServiceClient graphServiceClient = new GraphServiceClient(new BearerTokenProvider(token));

            var messageAttachments = new List<Attachment>();

            // A null query means no attachments. Otherwise, enumerating the IQueryable runs it
            // once here and copies each file's bytes into a FileAttachment.
            if (notificationAttachments != null)
            {
                foreach (var attachment in notificationAttachments)
                {
                    messageAttachments.Add(new FileAttachment()
                    {
                        OdataType = "#microsoft.graph.fileAttachment",
                        ContentBytes = attachment.Data,
                        Name = attachment.FileName
                    });
                }
            }

            var message = new Message
            {
                Subject = FormatHelper.GetFirstSubstring(notification.Subject, 249),
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = notification.Body
                },
                ToRecipients = new List<Recipient>()
                {
        new Recipient()
        {
          // The recipient goes through ExtractEmailFromRecipient, so a display-name form is
          // reduced to the bare address.
          EmailAddress = new EmailAddress()
          {
            Address = ExtractEmailFromRecipient(emailTo)
          }
        }
                },
                HasAttachments = messageAttachments.Any(),
                Attachments = messageAttachments.Any() ? messageAttachments : null
            };

            await graphServiceClient.Users[emailFrom].SendMail.PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody { Message = message });
        }

        // Extracts the email address from a recipient string.
        // Handles both plain email addresses and the "Name <email@example.com>" format.
        private static string ExtractEmailFromRecipient(string recipient)
        {
            // Null, empty and strings without '<' come back unchanged. For example, "Name <box>"
            // splits into "Name " and "box>", the last part loses its '>' and is trimmed, giving
            // "box".
            if (string.IsNullOrEmpty(recipient) || !recipient.Contains('<'))
            {
                return recipient;
            }

            return recipient.Split('<').Last().TrimEnd('>').Trim();
        }

        /// <summary>
        /// Unlike SendMSGraphMessage, this passes emailTo as is without extracting the address, has
        /// no fallback for a null emailFrom, and sends no attachments.
        /// </summary>
        public async Task SendMSGraphRemind(TaskRemind remind, string emailFrom, string emailTo)
        {
            var token = await GetTokenAsync();

            GraphServiceClient graphClient = new GraphServiceClient(new BearerTokenProvider(token));

            var message = new Message
            {
                Subject = remind.Subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = remind.Massage
                },

                ToRecipients = new List<Recipient>()
    {
        new Recipient()
        {
          EmailAddress = new EmailAddress()
          {
            Address = emailTo
          }
        }
    }
            };

            await graphClient.Users[emailFrom].SendMail.PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody { Message = message });
        }

        /// <summary>
        /// Succeeds only when a token can be acquired and the mailbox's inbox can be read. It
        /// returns the number of inbox messages, and any failure surfaces as an exception from MSAL
        /// or Graph.
        /// </summary>
        public async Task<int> ValidateMSGraphConnection(string mail)
        {
            string[] scopes = new[] { "https://graph.microsoft.com/.default" };
            var result = await ConfidentialClientApplicationBuilder
                .Create(_clientId).WithClientSecret(_clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + _tenantId + "/v2.0"), true)
                .Build().AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);
            var token = result.AccessToken;

            GraphServiceClient graphServiceClient = new GraphServiceClient(new BearerTokenProvider(token));

            return await mailsAsyncCount(graphServiceClient, mail);
        }
        public async Task<int> mailsAsyncCount(GraphServiceClient graphServiceClient,string mail)
        {
            var count = 0;

            // Only internetMessageId is selected to keep each page small. Top sets the page size
            // to 333 messages.
            var messagePage = await graphServiceClient.Users[mail].MailFolders["inbox"].Messages
                .GetAsync(r => { r.QueryParameters.Select = new[] { "internetMessageId" }; r.QueryParameters.Top = 333; });

            // The page iterator follows the nextLink of each page. The callback runs once per
            // message and counts it, and returning true lets iteration continue to the end.
            var iterator = PageIterator<Message, MessageCollectionResponse>.CreatePageIterator(
              graphServiceClient,
              messagePage, // this is the first page
              item =>
              {
                count++;
                  return true; // this tells the pageiterator to keep going.
              },
              req =>
              {
                // Each next-page request is passed through unchanged. Authentication still comes
                // from the client's BearerTokenProvider.
                return req;
              }
            );

            await iterator.IterateAsync();
            return count;
        }

        /// <summary>
        /// Attaches one fixed token to every request, with no refresh. A client built on it works
        /// only while that token stays valid.
        /// </summary>
        private class BearerTokenProvider : Microsoft.Kiota.Abstractions.Authentication.IAuthenticationProvider
        {
            private readonly string _token;

            public BearerTokenProvider(string token) => _token = token;

            public Task AuthenticateRequestAsync(Microsoft.Kiota.Abstractions.RequestInformation request, Dictionary<string, object> additionalAuthenticationContext = null, System.Threading.CancellationToken cancellationToken = default)
            {
                request.Headers.Add("Authorization", "Bearer " + _token);
                return Task.CompletedTask;
            }
        }
    }
}
