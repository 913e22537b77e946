/*
 * Connects to an IMAP server with MailKit, authenticates from an ImportMailAccount's settings and
 * opens its inbox, then can idle until new mail arrives. OpenAsync must run first: it stores the
 * account, picks the socket security and TLS versions, connects, authenticates and opens the
 * inbox, and both MessageCount and ImapIdleAsync depend on that open inbox. ImapIdleAsync and
 * Inbox_CountChanged share doneTokenSource, so a change in message count ends the current idle.
 * Disposal disconnects once, whatever the number of Dispose calls.
 */
using AlraNix.Common;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using AlraNix.Domain.Models;
using System;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Mail;

public class ElvetixImapClient : ImapClient
{
    private ImportMailAccount _account;
    public int MessageCount => Inbox.Count;
    private CancellationTokenSource doneTokenSource;

    public ElvetixImapClient(int timeout) : base()
    {
        // The server certificate is accepted only when TLS reports no policy errors at all.
        ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        };

        CheckCertificateRevocation = false;
        // Values of 10000 ms or less are replaced, so 5000 becomes 30000 while 60000 stays 60000.
        Timeout = timeout > 10000 ? timeout : 30000;
    }

    public async Task<FolderAccess> OpenAsync(FolderAccess access, ImportMailAccount account)
    {
        try
        {
            _account = account;
            var secureSocketOptions = SecureSocketOptions.SslOnConnect;
            // OAuth providers are forced into the TLS1 mode, so they always use implicit TLS with
            // TLS 1.1 to 1.3.
            if (IsOAuthByType(account.TypeId))
            {
                account.AuthorizationMode = (int)SmtpAuthorizationMode.TLS1;
            }

            switch (account.AuthorizationMode)
            {
                case (int)SmtpAuthorizationMode.TLS1:
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
                    break;
                case (int)SmtpAuthorizationMode.STARTTLS:
                    secureSocketOptions = SecureSocketOptions.StartTls;
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
                    break;
                case (int)SmtpAuthorizationMode.None:
                    secureSocketOptions = SecureSocketOptions.None;
                    SslProtocols = System.Security.Authentication.SslProtocols.None;
                    break;
                // An unknown mode keeps implicit TLS and leaves SslProtocols as it was.
                default:
                    break;
            }
            try
            {
                // A missing port falls back to 143 even when implicit TLS was chosen.
                await ConnectAsync(account.Server, account.Port ?? 143, secureSocketOptions);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("imap:" + ex + Environment.NewLine + ex.InnerException?.Message);
            }

            if (IsOAuthByType(account.TypeId))
            {
                var oauth2 = new SaslMechanismOAuth2(account.Account, account.AccessToken);
                await AuthenticateAsync(oauth2);
            }
            else
            {
                // The stored number selects the SASL mechanism, and unknown values are treated as
                // Plain.
                switch (account.AuthenticationMode)
                {
                    case (int)MailAuthenticationMethods.All:
                        await AuthenticateAsync(account.Account, account.Password);
                        break;
                    case (int)MailAuthenticationMethods.None:
                        var anonymous = new SaslMechanismAnonymous(account.Account);
                        await AuthenticateAsync(anonymous);
                        break;
                    case (int)MailAuthenticationMethods.Login:
                        var login = new SaslMechanismLogin(account.Account, account.Password);
                        await AuthenticateAsync(login);
                        break;
                    case (int)MailAuthenticationMethods.Ntlm:
                        var ntlm = new SaslMechanismNtlm(account.Account, account.Password);
                        await AuthenticateAsync(ntlm);
                        break;
                    case (int)MailAuthenticationMethods.Plain:
                    default:
                        var plain = new SaslMechanismPlain(account.Account, account.Password);
                        await AuthenticateAsync(plain);
                        break;
                }

            }
            // The returned access level is that of the inbox, which MessageCount and ImapIdleAsync
            // then read.
            return await Inbox.OpenAsync(access);
        }
        catch (AuthenticationException)
        {
            // Authentication failures pass through unchanged, while every other failure is
            // rethrown as an ArgumentException whose message starts with "imap:".
            throw;
        }
        catch (Exception ex)
        {
            throw new ArgumentException("imap:" + ex + Environment.NewLine + ex.InnerException?.Message);
        }
    }

    public async Task ImapIdleAsync(CancellationToken cancellationToken)
    {
        // The idle ends after nine minutes unless the inbox count changes first.
        doneTokenSource = new CancellationTokenSource(new TimeSpan(0, 9, 0));

        try
        {
            Inbox.CountChanged += Inbox_CountChanged;
            // Idle stops on whichever comes first: the timer or count change through the done
            // token, or the caller's token.
            await IdleAsync(doneTokenSource.Token, cancellationToken);
        }
        finally
        {
            // The handler is detached before the source is disposed, so later count changes are
            // not routed to this idle.
            Inbox.CountChanged -= Inbox_CountChanged;
            doneTokenSource.Dispose();
        }

    }

    private void Inbox_CountChanged(object sender, EventArgs e)
    {
        doneTokenSource?.Cancel();
    }

    public static bool IsOAuthByType(int typeId) => typeId == (int)MailConnectType.Google
        || typeId == (int)MailConnectType.Yandex
        || typeId == (int)MailConnectType.MailRu
        || typeId == (int)MailConnectType.Microsoft365;

    public bool IsDisposed { get; set; }
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            IsDisposed = true;

            if (IsConnected)
            {
                // Passing true sends a logout to the server before the socket closes.
                Disconnect(true);
            }
            base.Dispose(disposing);
        }
    }
}
