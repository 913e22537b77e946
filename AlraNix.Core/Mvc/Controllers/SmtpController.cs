/*
 * Edits the SMTP settings record and tests mail delivery. View opens the first Smtp row, or starts
 * creation when there is none. VerifyEmailServer reads settings from the request and either sends
 * a test message through MSGraphMailClient (mode "1") or connects, greets, logs in and sends
 * through MailBee SMTP with the chosen TLS setup. In both paths a stored secret or password is
 * used when none is sent. The result is JSON: the recipient address on success, or an AJAXResult
 * wrapping the error message.
 */
using System;
using System.Globalization;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Toolkit;
using MailBee;
using MailBee.Mime;
using MailBee.Security;
using MailBee.SmtpMail;
using AlraNix.Domain.Mail;
using System.Threading.Tasks;
using Smtp = AlraNix.Domain.Models.Smtp;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("editsettings")]
	public class SmtpController : EntityListController<Smtp, AlraNixDataContext>
	{
		// constants
		private const string MailBeeLicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

		/// <summary>
		/// readmore is shown only when the query value converts to true; Convert.ToBoolean throws
		/// on text that is not a boolean.
		/// </summary>
		protected override void EntityLoaded(AlraNixDataContext dc, Smtp entity)
		{
			RegisterScript("smtp/smtp.js");

			if (!string.IsNullOrEmpty(Request.QueryForm("readmore")) && Convert.ToBoolean(Request.QueryForm("readmore")))
			{
				ViewData["readmore"] = true;
			}
			base.EntityLoaded(dc, entity);
		}

		public void View()
		{
			using (var dc = new AlraNixDataContext())
			{
				ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
				var smtp = dc.Smtps.FirstOrDefault();
				if (smtp == null)
					Create();
				else
					base.View(smtp.Id.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// All settings come from the request rather than the saved record, so unsaved form values
		/// can be tested.
		/// </summary>
		public void VerifyEmailServer()
		{
			var server = Request.QueryForm("server");
			var port = Request.QueryForm("port");
			var authorizationMode = Request.QueryForm("authorizationmode");
			var account = Request.QueryForm("account");
			var password = Request.QueryForm("password");
			var emailFrom = Request.QueryForm("emailfrom");
			var emailTo = Request.QueryForm("emailto");
			var authorizationModeInt = 0;


			string authentificationMode = Request.QueryForm("authentificationMode");
			string clientId = Request.QueryForm("clientId");
			string clientSecret = Request.QueryForm("clientSecret");
			string tenantId = Request.QueryForm("tenantId");
			
			try
			{
				MailBee.Global.LicenseKey = MailBeeLicenseKey;
			}
			catch (Exception)
			{
				throw new System.Security.SecurityException("Неправильный код компонента mailBee.");
			}
			try
			{
				// Only the exact value "1" selects Graph; any other value, including none, takes
				// the SMTP path.
				if (authentificationMode == "1") // MS Graph authentification
				{
					try
					{
						// The Graph secret is read from the Password column, where BeforeSubmit
						// stores clientSecret.
						if (string.IsNullOrWhiteSpace(clientSecret))
						{	// No password was passed, will get one from the database
							using (var dc = new AlraNixDataContext())
							{
								var passwordSource = dc.Smtps.FirstOrDefault();
								if ((passwordSource != null) && !string.IsNullOrEmpty(passwordSource.Password))
								{
									clientSecret = passwordSource.Password;
								}
							}
						}

						Notification notification = new Notification();
						notification.Subject = HtmlHelper.Resource("Smtp.Subject");
						notification.Body = HtmlHelper.Resource("Smtp.Subject");

						MSGraphMailClient msGraphMailClient = new MSGraphMailClient(tenantId, clientId, clientSecret);
						var graphTask = msGraphMailClient.SendMSGraphMessage(notification, null, emailFrom, emailTo);
						// Blocks until the send completes, so a failure is caught here and
						// rendered as JSON.
						graphTask.GetAwaiter().GetResult();
					}
					catch (Exception e)
					{
						RenderJson(new Common.ActionResult.AJAXResult(new Exception(e.Message)));
						return;
					}
				}
				else // SMTP server key based authentification
				{
					// A mode that does not parse stays 0, meaning no authentication and no TLS
					// settings.
					Int32.TryParse(authorizationMode, out authorizationModeInt);

					// Only an empty string triggers the lookup; an absent parameter does not.
					if (password == "")
					{	// password was not provided, try to get it from DB
						using (var dc = new AlraNixDataContext())
						{
							var smtp = dc.Smtps.FirstOrDefault();
							if ((smtp != null) && (!string.IsNullOrEmpty(smtp.Password)))
							{
								password = smtp.Password;
							}
						}
					}

					// Invalid addresses throw ArgumentException, which the outer catch returns as
					// JSON.
					if (!Domain.Mail.ElvetixSmtpClient.ValidateEmail(emailFrom))
						throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Smtp.WrongEmail"), emailFrom));

					if (!Domain.Mail.ElvetixSmtpClient.ValidateEmail(emailTo))
						throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Smtp.WrongEmail"), emailTo));

					server = !string.IsNullOrEmpty(server) ? server.ClearXXS() : server;

					var mail = new MailBee.SmtpMail.Smtp();
					var smtpServer = new SmtpServer(server);

					// With autodetection off, MailBee uses the Port and SslMode set below as
					// given; the setting is process-wide on MailBee.Global.
					MailBee.Global.AutodetectPortAndSslMode = false;

					// An empty port falls back to 25; non-numeric text throws and is reported
					// through the outer catch.
					smtpServer.Port = !string.IsNullOrEmpty(port) ? Convert.ToInt32(port) : 25;
					smtpServer.AccountName = !string.IsNullOrEmpty(account) ? account.ClearXXS() : account;
					smtpServer.Password = password;
					smtpServer.AuthMethods = authorizationModeInt != 0 ? AuthenticationMethods.All : AuthenticationMethods.None;
					smtpServer.SmtpOptions = ExtendedSmtpOptions.AutoAuth;

					// Mode 1 uses STARTTLS with TLS 1.2 only, mode 2 uses STARTTLS allowing TLS
					// 1.0 to 1.2, and mode 3 starts TLS on connect with automatic protocol; mode 0
					// keeps the defaults.
					switch (authorizationModeInt)
					{
						case 1:
							smtpServer.SslMode = SslStartupMode.UseStartTls;
							smtpServer.SslProtocol = SecurityProtocol.Tls12;
							break;
						case 2:
							smtpServer.SslMode = SslStartupMode.UseStartTls;
							smtpServer.SslProtocol = SecurityProtocol.Tls1|SecurityProtocol.Tls11|SecurityProtocol.Tls12;
							break;
						case 3:
							smtpServer.SslMode = SslStartupMode.OnConnect;
							smtpServer.SslProtocol = SecurityProtocol.Auto;
							break;
					}

					mail.SmtpServers.Add(smtpServer);

					try
					{
						mail.Connect();
					}
					catch (Exception e)
					{
						// Retry using other protocol version if authentication failed :
						if (authorizationModeInt == 1)
						{
							// The retry for mode 1 switches to mode 2's settings, disconnecting
							// first so Connect can run again.
							if (mail.IsConnected)
								mail.Disconnect();
							try
							{
								mail.SmtpServers[0].SslMode = SslStartupMode.UseStartTls;
								mail.SmtpServers[0].SslProtocol = SecurityProtocol.Tls1|SecurityProtocol.Tls11|SecurityProtocol.Tls12;
								mail.Connect();
							}
							catch (Exception ex)
							{
								RenderJson(new Common.ActionResult.AJAXResult(new Exception(ex.Message)));
								return;
							}
						}
						else
						{
							RenderJson(new Common.ActionResult.AJAXResult(new Exception(e.Message)));
							return;
						}
					}

					/// Say Hello to a SMTP server
					mail.Hello();

					/// authorize
					if (authorizationModeInt != 0)
						mail.Login();

					// Subject and body both use the Smtp.Subject resource, and sender and
					// recipient are set on both the Smtp object and its Message.
					mail.Subject = HtmlHelper.Resource("Smtp.Subject");
					mail.BodyPlainText = HtmlHelper.Resource("Smtp.Subject");
					mail.From.AsString = emailFrom;
					mail.To.Add(emailTo);
					mail.Message.From = new EmailAddress(emailFrom);
					mail.Message.To = new EmailAddressCollection(emailTo);

					mail.Send();
				}
			}
			catch (Exception e)
			{
				RenderJson(new Common.ActionResult.AJAXResult(new Exception(e.Message)));
				return;
			}
			// Reached only when sending succeeded.
			RenderJson(emailTo);
		}

		public void SelectGateway()
		{
			LayoutPath = "~/views/layouts/page.haml";
			TemplatePath = "~/views/smtp/selectgateway.haml";
			RenderView();
		}

		/// <summary>
		/// Server and account are cleaned before saving. In Graph mode, Account holds the client id
		/// and Password the client secret. A blank secret keeps the stored one, so the form need
		/// not resend it. UseLocalhost forces AuthorizationMode to 0, so no login is attempted.
		/// </summary>
		protected override void BeforeSubmit(AlraNixDataContext dc, Smtp entity)
		{
			entity.Server = !string.IsNullOrEmpty(entity.Server) ? entity.Server.ClearXXS() : entity.Server;
			entity.Account = !string.IsNullOrEmpty(entity.Account) ? entity.Account.ClearXXS() : entity.Account;


			if (entity.AuthentificationMode == 1)
			{
				string clientId = Request.QueryForm("clientId");
				string clientSecret = Request.QueryForm("clientSecret");
				string tenantId = Request.QueryForm("tenantId");

				entity.Account = clientId;
				entity.TenantId = tenantId;

				if (!string.IsNullOrWhiteSpace(clientSecret))
				{
					entity.Password = clientSecret;
				}
			}

			if (entity.UseLocalhost)
				entity.AuthorizationMode = 0;


			base.BeforeSubmit(dc, entity);
		}
	}
}
