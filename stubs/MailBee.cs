// Stand-in for the unserved package MailBee.NET: the called SMTP members (Global, Smtp, SmtpServer, MailMessage, addresses), handing on to MailKit/MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using MailBee.Mime;
using MailBee.Security;
using MailKit.Security;
using MimeKit;

namespace MailBee
{
    public static class Global
    {
        public static string LicenseKey { get; set; }
        public static bool AutodetectPortAndSslMode { get; set; } = true;
    }

    [Flags]
    public enum AuthenticationMethods { None = 0, Regular = 1, SaslLogin = 2, SaslPlain = 4, SaslCramMD5 = 8, SaslNtlm = 16, SaslOAuth2 = 32, Auto = 1 << 20, All = 63 }
}

namespace MailBee.Security
{
    public enum SslStartupMode { OnConnect, UseStartTls, UseStartTlsIfSupported, Manual }

    [Flags]
    public enum SecurityProtocol { Auto = 0, Ssl2 = 1, Ssl3 = 2, Tls1 = 4, Tls11 = 8, Tls12 = 16 }
}

namespace MailBee.Mime
{
    public class EmailAddress
    {
        public EmailAddress() { }
        public EmailAddress(string address) { AsString = address; }
        public string AsString { get; set; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public EmailAddressCollection() { }
        public EmailAddressCollection(string addresses) { AsString = addresses; }
        public void Add(string address) => Add(new EmailAddress(address));
        public string AsString
        {
            get => string.Join(", ", this.Select(a => a.AsString));
            set { Clear(); if (!string.IsNullOrWhiteSpace(value)) AddRange(InternetAddressList.Parse(value).Select(a => new EmailAddress(a.ToString()))); }
        }
    }

    public class MailMessage
    {
        public EmailAddress From { get; set; } = new EmailAddress();
        public EmailAddressCollection To { get; set; } = new EmailAddressCollection();
        public string Subject { get; set; }
        public string BodyPlainText { get; set; }
        public string BodyHtmlText { get; set; }

        internal MimeMessage ToMime()
        {
            var m = new MimeMessage { Subject = Subject ?? "" };
            m.From.Add(InternetAddress.Parse(From.AsString));
            m.To.AddRange(To.Select(a => InternetAddress.Parse(a.AsString)));
            m.Body = new BodyBuilder { TextBody = BodyPlainText, HtmlBody = BodyHtmlText }.ToMessageBody();
            return m;
        }
    }
}

namespace MailBee.SmtpMail
{
    [Flags]
    public enum ExtendedSmtpOptions { NoChunking = 0, AutoAuth = 1, ClassicSmtpMode = 2 }

    public class SmtpServer
    {
        public SmtpServer(string name) { Name = name; }
        public string Name { get; set; }
        public int Port { get; set; } = 25;
        public string AccountName { get; set; }
        public string Password { get; set; }
        public AuthenticationMethods AuthMethods { get; set; } = AuthenticationMethods.Auto;
        public ExtendedSmtpOptions SmtpOptions { get; set; }
        public SslStartupMode SslMode { get; set; } = SslStartupMode.Manual;
        public SecurityProtocol SslProtocol { get; set; }
    }

    public class Smtp : IDisposable
    {
        private MailKit.Net.Smtp.SmtpClient _client;

        public List<SmtpServer> SmtpServers { get; } = new List<SmtpServer>();
        public MailMessage Message { get; set; } = new MailMessage();
        public EmailAddress From { get => Message.From; set => Message.From = value; }
        public EmailAddressCollection To { get => Message.To; set => Message.To = value; }
        public string Subject { get => Message.Subject; set => Message.Subject = value; }
        public string BodyPlainText { get => Message.BodyPlainText; set => Message.BodyPlainText = value; }
        public string BodyHtmlText { get => Message.BodyHtmlText; set => Message.BodyHtmlText = value; }
        public bool IsConnected => _client?.IsConnected == true;

        public bool Connect()
        {
            var s = SmtpServers[0];
            _client?.Dispose();
            _client = new MailKit.Net.Smtp.SmtpClient();
            // SSL 2/3 are not available in .NET; they and Auto take the system default.
            var p = s.SslProtocol;
            _client.SslProtocols = (p.HasFlag(SecurityProtocol.Tls1) ? SslProtocols.Tls : 0) | (p.HasFlag(SecurityProtocol.Tls11) ? SslProtocols.Tls11 : 0)
                | (p.HasFlag(SecurityProtocol.Tls12) ? SslProtocols.Tls12 | SslProtocols.Tls13 : 0);
            var options = s.SslMode switch
            {
                SslStartupMode.OnConnect => SecureSocketOptions.SslOnConnect,
                SslStartupMode.UseStartTls => SecureSocketOptions.StartTls,
                SslStartupMode.UseStartTlsIfSupported => SecureSocketOptions.StartTlsWhenAvailable,
                _ => SecureSocketOptions.None
            };
            _client.Connect(s.Name, s.Port, options);
            return true;
        }

        // MailKit greets the server (EHLO) inside Connect.
        public bool Hello() => IsConnected ? true : throw new InvalidOperationException("Not connected");

        public bool Login()
        {
            var s = SmtpServers[0];
            if (s.AuthMethods != AuthenticationMethods.None && !string.IsNullOrEmpty(s.AccountName))
                _client.Authenticate(s.AccountName, s.Password ?? "");
            return true;
        }

        public bool Send()
        {
            if (!IsConnected) { Connect(); Login(); }
            _client.Send(Message.ToMime());
            return true;
        }

        public void Disconnect()
        {
            if (IsConnected) _client.Disconnect(true);
        }

        public void Dispose() => _client?.Dispose();
    }
}
