/*
 * Builds provider consent links, exchanges authorization codes for tokens and keeps stored tokens
 * fresh for mail accounts that use OAuth with Google, Yandex, Mail.ru or Microsoft 365, for both
 * IMAP import accounts and SMTP senders. The usual order is GetAuthorizeUrl or GetSmtpAuthorizeUrl
 * to send the user to the provider, then AuthorizeUrlCallback with the returned code. Next,
 * UpdateImportMailAccount or UpdateSmtp copies the tokens, mailbox address, server and port onto
 * the entity. Later, RefreshToken is called before use; it posts the stored refresh token to the
 * provider and rewrites the entity in place. The client secret travels on the entity's Password
 * field, which is where the refresh helpers read it from.
 */
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Common.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Has no fields; every method works only on its arguments and builds its own HttpClient for
    /// each request, so one instance can serve any number of accounts.
    /// </summary>
    public class OAuthAuthorizationService
    {
        public OAuthAuthorizationService()
        { }

        /// <summary>
        /// Returns true only for type ids 4, 5, 6 and 7, and false for any other value, including
        /// zero and negatives; the ids are compared as plain integers, not through MailConnectType.
        /// </summary>
        public bool IsOAuthByType(int typeId)
        {
            switch (typeId)
            {
                case 4: return true;
                case 5: return true;
                case 6: return true;
                case 7: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns the provider consent URL for an import mailbox. It returns an empty string when
        /// redirectUri is null, empty or whitespace, or when type is none of the four providers.
        /// clientId, redirectUri and baseUrl are placed into the query exactly as passed.
        /// </summary>
        public string GetAuthorizeUrl(MailConnectType type, string clientId, string redirectUri, string baseUrl)
        {
            var uri = "";
            if (!string.IsNullOrWhiteSpace(redirectUri))
            {
                switch (type)
                {
                    case MailConnectType.Google:
                        // access_type=offline together with the forced approval prompt asks Google
                        // for a refresh token; state is the provider name, an underscore and
                        // baseUrl, so baseUrl abc gives state=Google_abc.
                        uri = $"https://accounts.google.com/o/oauth2/auth?response_type=code&client_id={clientId}&approval_prompt=force&redirect_uri={redirectUri}&access_type=offline&force_confirm=true&scope=openid%20profile%20email%20https://mail.google.com/&state=Google_{baseUrl}";
                        break;
                    case MailConnectType.Yandex:
                        // Read-only IMAP scope plus login:email, which covers the account info
                        // request that AuthorizeUrlCallback makes afterwards to fetch the mailbox
                        // address.
                        uri = $"https://oauth.yandex.ru/authorize?response_type=code&client_id={clientId}&redirect_uri={redirectUri}&scope=login:email%20mail:imap_ro&force_confirm=true&state=Yandex_{baseUrl}";
                        break;
                    case MailConnectType.MailRu:
                        // Mail.ru is asked for both IMAP and SMTP plus userinfo; userinfo is what
                        // the later address lookup reads.
                        uri = $"https://o2.mail.ru/login?client_id={clientId}&response_type=code&scope=userinfo%20mail.imap%20mail.smtp&redirect_uri={redirectUri}&prompt_force=1&state=MailRu_{baseUrl}";
                        break;
                    case MailConnectType.Microsoft365:
                        // Uses the common tenant endpoint; offline_access is what makes the token
                        // response carry a refresh token, and the same scope list is sent again on
                        // code exchange and on refresh.
                        uri = $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id={clientId}&response_type=code&prompt=select_account&scope=profile%20openid%20offline_access%20email%20https://outlook.office.com/IMAP.AccessAsUser.All%20https://outlook.office.com/SMTP.Send&redirect_uri={redirectUri}&state=Microsoft365_{baseUrl}";
                        break;
                }
            }
            return uri;
        }

        /// <summary>
        /// Same shape as GetAuthorizeUrl but keyed by SmtpTypeEnum, with send-oriented scopes for
        /// Yandex and Mail.ru. The Google and Microsoft 365 links are identical to the import ones,
        /// and every state prefix matches, so state alone does not show which of the two methods
        /// built the link.
        /// </summary>
        public string GetSmtpAuthorizeUrl(SmtpTypeEnum type, string clientId, string redirectUri, string baseUrl)
        {
            var uri = "";
            if (!string.IsNullOrWhiteSpace(redirectUri))
            {
                switch (type)
                {
                    case SmtpTypeEnum.Google:
                        uri = $"https://accounts.google.com/o/oauth2/auth?response_type=code&client_id={clientId}&approval_prompt=force&redirect_uri={redirectUri}&access_type=offline&force_confirm=true&scope=openid%20profile%20email%20https://mail.google.com/&state=Google_{baseUrl}";
                        break;
                    case SmtpTypeEnum.Yandex:
                        // Unlike the import link, Yandex gets mail:smtp instead of mail:imap_ro.
                        uri = $"https://oauth.yandex.ru/authorize?response_type=code&client_id={clientId}&redirect_uri={redirectUri}&scope=login:email%20mail:smtp&force_confirm=true&state=Yandex_{baseUrl}";
                        break;
                    case SmtpTypeEnum.MailRu:
                        // Mail.ru drops mail.imap here and keeps only userinfo and mail.smtp.
                        uri = $"https://o2.mail.ru/login?client_id={clientId}&response_type=code&scope=userinfo%20mail.smtp&redirect_uri={redirectUri}&prompt_force=1&state=MailRu_{baseUrl}";
                        break;
                    case SmtpTypeEnum.Microsoft365:
                        uri = $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id={clientId}&response_type=code&prompt=select_account&scope=profile%20openid%20offline_access%20email%20https://outlook.office.com/IMAP.AccessAsUser.All%20https://outlook.office.com/SMTP.Send&redirect_uri={redirectUri}&state=Microsoft365_{baseUrl}";
                        break;
                }
            }
            return uri;
        }

        /// <summary>
        /// Прямая форма получения токенов доступа
        /// </summary>
        /// <param name="clientId">Идентификатор приложения</param>
        /// <param name="clientSecret">Секрет приложения</param>
        /// <param name="code">Результат прямой формы получения токенов доступа</param>
        /// <param name="redirectUri">Адрес редиректа в этом сервисе</param>
        /// <returns>результат получения</returns>
        public async Task<OAuthTokenDto> AuthorizeUrlCallback(MailConnectType type, string clientId, string clientSecret, string code, string redirectUri = "")
        {
            // Stays null, and is returned as null, when clientId is blank or type is not one of
            // the four providers; UpdateImportMailAccount and UpdateSmtp accept a null result and
            // then only run their final token check.
            OAuthTokenDto res = null;
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                switch (type)
                {
                    case MailConnectType.Yandex:
                        // Client id and secret are sent as HTTP Basic credentials, joined by a
                        // colon, taken as ASCII bytes and Base64-encoded; the Yandex body carries
                        // only grant_type and code, without redirect_uri.
                        var ymHttpClient = new System.Net.Http.HttpClient();
                        ymHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(clientId + ":" + clientSecret)));
                        // kv and content are declared in this section, but a switch block is a
                        // single scope, so the later sections reuse them by assignment.
                        Dictionary<string, string> kv = new Dictionary<string, string>{
                        { "grant_type", "authorization_code" },{ "code", code }
                        };
                        var content = new System.Net.Http.FormUrlEncodedContent(kv);
                        using (var yandexResponse = await ymHttpClient.PostAsync("https://oauth.yandex.ru/token", content))
                        {
                            // The token response does not hold the address, so a second request
                            // made with the fresh access token fetches it into default_email.
                            res = await yandexResponse.Content.ReadFromJsonAsync<OAuthTokenDto>();
                            res.default_email = await OAuthGetEmailNameYandex(res.access_token);
                        }
                        break;
                    case MailConnectType.Google:
                        var gHttpClient = new System.Net.Http.HttpClient();
                        gHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(clientId + ":" + clientSecret)));
                        kv = new Dictionary<string, string>{
                        { "grant_type", "authorization_code" },
                        { "code", code }, { "redirect_uri", redirectUri }};
                        content = new System.Net.Http.FormUrlEncodedContent(kv);
                        using (var googleResponse = await gHttpClient.PostAsync("https://oauth2.googleapis.com/token", content))
                        {
                            // The raw text is kept because it is parsed twice: once into
                            // OAuthTokenDto and once by GetPayloadByIdToken, which takes the email
                            // claim from the id_token granted by the openid and email scopes.
                            var googleResponseContent = await googleResponse.Content.ReadAsStringAsync();
                            res = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthTokenDto>(googleResponseContent);
                            res.default_email = GetPayloadByIdToken(googleResponseContent).Value<string>("email");
                        }
                        break;
                    case MailConnectType.MailRu:
                        var mailruHttpClient = new System.Net.Http.HttpClient();
                        mailruHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(clientId + ":" + clientSecret)));
                        // Mail.ru requests carry a fixed User-Agent header, set here and again in
                        // RefreshTokenMailRu.
                        mailruHttpClient.DefaultRequestHeaders.Add("User-Agent", "AlraNix User Agent");
                        kv = new Dictionary<string, string>{
                        { "grant_type", "authorization_code" },{ "code", code },{ "redirect_uri", redirectUri }
                        };
                        content = new System.Net.Http.FormUrlEncodedContent(kv);
                        using (var mailruResponse = await mailruHttpClient.PostAsync("https://o2.mail.ru/token", content))
                        {
                            var mailruResponseContent = await mailruResponse.Content.ReadAsStringAsync();
                            res = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthTokenDto>(mailruResponseContent);
                            // The address comes from the Mail.ru userinfo endpoint, queried with
                            // the new access token.
                            res.default_email = await OAuthGetEmailNameMailRu(res.access_token);
                        }
                        break;
                    case MailConnectType.Microsoft365:
                        var mHttpClient = new System.Net.Http.HttpClient();
                        mHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(clientId + ":" + clientSecret)));
                        mHttpClient.DefaultRequestHeaders.Add("User-Agent", "AlraNix User Agent");
                        // The v2.0 token endpoint is given the scope again; it matches the consent
                        // URL's list, written with spaces instead of %20, which
                        // FormUrlEncodedContent encodes for the form body.
                        var scope = "profile openid offline_access email https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send";
                        kv = new Dictionary<string, string>{
                        { "grant_type", "authorization_code" },{ "code", code },{ "redirect_uri", redirectUri },{ "scope", scope }
                        };
                        content = new System.Net.Http.FormUrlEncodedContent(kv);
                        using (var mResponse = await mHttpClient.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token", content))
                        {
                            var mResponseContent = await mResponse.Content.ReadAsStringAsync();
                            res = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthTokenDto>(mResponseContent);
                            // As with Google, the mailbox address is read from the email claim
                            // inside id_token rather than from a separate request.
                            res.default_email = GetPayloadByIdToken(mResponseContent).Value<string>("email");
                        }
                        break;
                }

            }
            return res;
        }

        /// <summary>
        /// Maps each SmtpTypeEnum provider to the MailConnectType of the same name and delegates,
        /// so the token exchange is identical for IMAP and SMTP and the differing scopes come only
        /// from the consent URL. It returns null for a blank clientId or any other type.
        /// </summary>
        public async Task<OAuthTokenDto> AuthorizeUrlCallback(SmtpTypeEnum type, string clientId, string clientSecret, string code, string redirectUri = "")
        {
            OAuthTokenDto res = null;
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                switch (type)
                {
                    case SmtpTypeEnum.Yandex:
                        return await AuthorizeUrlCallback(MailConnectType.Yandex, clientId, clientSecret, code, redirectUri);
                    case SmtpTypeEnum.Google:
                        return await AuthorizeUrlCallback(MailConnectType.Google, clientId, clientSecret, code, redirectUri);
                    case SmtpTypeEnum.MailRu:
                        return await AuthorizeUrlCallback(MailConnectType.MailRu, clientId, clientSecret, code, redirectUri);
                    case SmtpTypeEnum.Microsoft365:
                        return await AuthorizeUrlCallback(MailConnectType.Microsoft365, clientId, clientSecret, code, redirectUri);
                }

            }
            return res;
        }

        /// <summary>
        /// Calls the Yandex account info endpoint with the token in an OAuth authorization header,
        /// and reads the JSON into OAuthTokenDto only to take its default_email member.
        /// </summary>
        async Task<string> OAuthGetEmailNameYandex(string token)
        {
            string requestUri = "https://login.yandex.ru/info?format=json";
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("OAuth", token);
            string email = "";
            using (var response = await httpClient.GetAsync(requestUri))
            {
                email = (await response.Content.ReadFromJsonAsync<OAuthTokenDto>()).default_email;
            }
            return email;
        }

        /// <summary>
        /// Fetches the Mail.ru user profile with the access token passed in the query string and
        /// returns its email field; the anonymous object below only serves as the type template for
        /// DeserializeAnonymousType.
        /// </summary>
        async Task<string> OAuthGetEmailNameMailRu(string token)
        {
            string requestUri = "https://o2.mail.ru/userinfo?access_token=" + token;
            var httpClient = new System.Net.Http.HttpClient();
            string email = "";
            using (var response = await httpClient.GetAsync(requestUri))
            {
                var oAuthToken = new { email = "" };
                email = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(await response.Content.ReadAsStringAsync(), oAuthToken).email;

            }
            return email;
        }


        /// <summary>
        /// Parses a token response, takes its id_token, splits it on dots and decodes the second
        /// segment, the JWT claims, into a JObject. Only that middle segment is read; the header
        /// and signature segments are not used.
        /// </summary>
        JObject GetPayloadByIdToken(string response)
        {
            var jObject = JObject.Parse(response);
            var payload = jObject.Value<string>("id_token").Split('.')[1].Replace("-", "+").Replace("_", "/");
            // Base64url drops the trailing '=' padding that Convert.FromBase64String needs, so it
            // is restored from the length. 10 characters leave remainder 2 and get "==" to reach
            // 12, 11 leave 3 and get "=", and a multiple of 4 is left as is; remainder 1 matches
            // no case and gets nothing.
            switch (payload.Length % 4)
            {
                case 0: break;
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var bytes = Convert.FromBase64String(payload);
            // The claims are JSON text in UTF-8, so the bytes are decoded as UTF-8 before parsing.
            string result = System.Text.Encoding.UTF8.GetString(bytes);
            return JObject.Parse(result);
        }
        /// <summary>
        /// Applies a token response to an import account of one of the four OAuth types, then
        /// requires the account to end up with a live token; accounts of any other TypeId pass
        /// through untouched.
        /// </summary>
        public void UpdateImportMailAccount(ImportMailAccount account, OAuthTokenDto oauthtoken, string clientId, string clientSecret)
        {
            switch (account.TypeId)
            {
                case (int)MailConnectType.Yandex:
                case (int)MailConnectType.Google:
                case (int)MailConnectType.MailRu:
                case (int)MailConnectType.Microsoft365:
                    {
                        // With a null token or a blank clientId nothing is copied, and the account
                        // is judged only by the check below on what it already holds.
                        if (oauthtoken != null && !string.IsNullOrWhiteSpace(clientId))
                        {
                            account.Account = oauthtoken.default_email;
                            account.AccessToken = oauthtoken.access_token;
                            // A response without refresh_token keeps the stored refresh token
                            // instead of erasing it.
                            account.RefreshToken = oauthtoken.refresh_token ?? account.RefreshToken;
                            // Caps the lifetime at 648000 seconds: expires_in 3600 gives an expiry
                            // one hour from now, while 1000000 is cut to 648000. The cap is
                            // written back into oauthtoken itself, so the caller's object changes
                            // too.
                            if (oauthtoken.expires_in > 648000)
                            {
                                oauthtoken.expires_in = 648000;
                            }
                            // Uses local DateTime.Now, the same clock that RefreshToken compares
                            // against.
                            account.ExpiresToken = DateTime.Now.AddSeconds(oauthtoken.expires_in);
                            account.ClientId = clientId;
                            // The client secret is stored in Password; the refresh helpers later
                            // build their Basic credentials from ClientId and Password.
                            account.Password = clientSecret;
                            // Picks the IMAP host by provider; a type that is not Yandex, Google
                            // or Mail.ru can here only be Microsoft 365 and gets the Outlook host.
                            // All four use port 993.
                            account.Server = account.TypeId == (int)MailConnectType.Yandex ? "imap.yandex.ru" :
                                            account.TypeId == (int)MailConnectType.Google ? "imap.gmail.com" :
                                            account.TypeId == (int)MailConnectType.MailRu ? "imap.mail.ru" :
                                            "outlook.office365.com";
                            account.Port = 993;
                            account.AuthorizationMode = (int)SmtpAuthorizationMode.TLS1;
                        }
                        // Runs for every OAuth type whether or not the copy above happened. It
                        // throws when the token is missing, the expiry is missing or the expiry is
                        // already past, so on return the account holds a token that is still valid
                        // at this moment.
                        if (account.AccessToken == null || account.ExpiresToken == null || account.ExpiresToken < DateTime.Now) throw new Exception("Ошибка OAuth");

                        break;
                    }

            }
        }

        /// <summary>
        /// SMTP counterpart of UpdateImportMailAccount, with the same copy, null handling, cap and
        /// final check; only the host and port differ.
        /// </summary>
        public void UpdateSmtp(Smtp smtp, OAuthTokenDto oauthtoken, string clientId, string clientSecret)
        {
            switch (smtp.SmtpTypeId)
            {
                case (int)SmtpTypeEnum.Yandex:
                case (int)SmtpTypeEnum.Google:
                case (int)SmtpTypeEnum.MailRu:
                case (int)SmtpTypeEnum.Microsoft365:
                    {
                        if (oauthtoken != null && !string.IsNullOrWhiteSpace(clientId))
                        {
                            smtp.Account = oauthtoken.default_email;
                            smtp.AccessToken = oauthtoken.access_token;
                            smtp.RefreshToken = oauthtoken.refresh_token ?? smtp.RefreshToken;
                            if (oauthtoken.expires_in > 648000)
                            {
                                oauthtoken.expires_in = 648000;
                            }
                            smtp.ExpiresToken = DateTime.Now.AddSeconds(oauthtoken.expires_in);
                            smtp.ClientId = clientId;
                            smtp.Password = clientSecret;
                            smtp.Server = smtp.SmtpTypeId == (int)SmtpTypeEnum.Yandex ? "smtp.yandex.ru" :
                                            smtp.SmtpTypeId == (int)SmtpTypeEnum.Google ? "smtp.gmail.com" :
                                            smtp.SmtpTypeId == (int)SmtpTypeEnum.MailRu ? "smtp.mail.ru" :
                                            "smtp-mail.outlook.com";
                            // Microsoft 365 submits on 587; the other three use 465.
                            smtp.Port = smtp.SmtpTypeId == (int)SmtpTypeEnum.Microsoft365 ? 587 : 465;
                            smtp.AuthorizationMode = (int)SmtpAuthorizationMode.TLS1;
                        }
                        // Same rule as for import accounts: after this line the Smtp holds a token
                        // whose expiry is still ahead, or an exception has been thrown.
                        if (smtp.AccessToken == null || smtp.ExpiresToken == null || smtp.ExpiresToken < DateTime.Now) throw new Exception("Ошибка OAuth");

                        break;
                    }

            }
        }
        /// <summary>
        /// Refreshes an import account's tokens when its expiry is less than five minutes away or
        /// already past, and writes the results into the account object; nothing is saved here.
        /// </summary>
        public async Task<bool> RefreshToken(ImportMailAccount account)
        {
            bool res = false;
            // An account with no expiry at all is never refreshed, and false is returned.
            if (account.ExpiresToken.HasValue)
            {
                // Example: with an expiry of 12:00 and a current time of 11:56, 11:55 is earlier
                // than now, so a refresh runs; at 11:54 it does not, and false is returned.
                if (account.ExpiresToken.Value.AddMinutes(-5) < DateTime.Now)
                {
                    switch (account.TypeId)
                    {
                        case (int)MailConnectType.Yandex:
                            var yxRes = await RefreshTokenYandex(account);
                            if (yxRes != null)
                            {
                                // Each field is merged with ??, so a value missing from the
                                // response keeps the stored one; only the expiry is always
                                // replaced. Unlike the Update methods, the lifetime is not capped
                                // here, and an expires_in of zero makes the new expiry the current
                                // time.
                                account.Account = yxRes.default_email ?? account.Account;
                                account.AccessToken = yxRes.access_token ?? account.AccessToken;
                                account.RefreshToken = yxRes.refresh_token ?? account.RefreshToken;
                                account.ExpiresToken = DateTime.Now.AddSeconds(yxRes.expires_in);
                            }
                            break;
                        case (int)MailConnectType.MailRu:
                            var mRes = await RefreshTokenMailRu(account);
                            if (mRes != null)
                            {
                                account.Account = mRes.default_email ?? account.Account;
                                account.AccessToken = mRes.access_token ?? account.AccessToken;
                                account.RefreshToken = mRes.refresh_token ?? account.RefreshToken;
                                account.ExpiresToken = DateTime.Now.AddSeconds(mRes.expires_in);
                            }
                            break;
                        case (int)MailConnectType.Google:
                            var gRes = await RefreshTokenGoogle(account);
                            if (gRes != null)
                            {
                                // The Google refresh looks up no address, so default_email is null
                                // and the stored Account is kept; the same holds for Microsoft 365
                                // below.
                                account.Account = gRes.default_email ?? account.Account;
                                account.AccessToken = gRes.access_token ?? account.AccessToken;
                                account.RefreshToken = gRes.refresh_token ?? account.RefreshToken;
                                account.ExpiresToken = DateTime.Now.AddSeconds(gRes.expires_in);
                            }
                            break;
                        case (int)MailConnectType.Microsoft365:
                            var m65Res = await RefreshTokenMicrosoft365(account);
                            if (m65Res != null)
                            {
                                account.Account = m65Res.default_email ?? account.Account;
                                account.AccessToken = m65Res.access_token ?? account.AccessToken;
                                account.RefreshToken = m65Res.refresh_token ?? account.RefreshToken;
                                account.ExpiresToken = DateTime.Now.AddSeconds(m65Res.expires_in);
                            }
                            break;
                    }

                    // true means a refresh was due and attempted, not that it succeeded: it is
                    // also returned when the provider result is null or TypeId is none of the
                    // four.
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Same schedule and merge rules as the import overload, applied to an Smtp; both entities
        /// reach the refresh helpers through IOAuthEntity.
        /// </summary>
        public async Task<bool> RefreshToken(Smtp smtp)
        {
            bool res = false;
            if (smtp.ExpiresToken.HasValue)
            {
                if (smtp.ExpiresToken.Value.AddMinutes(-5) < DateTime.Now)
                {
                    switch (smtp.SmtpTypeId)
                    {
                        case (int)SmtpTypeEnum.Yandex:
                            var yxRes = await RefreshTokenYandex(smtp);
                            if (yxRes != null)
                            {
                                smtp.Account = yxRes.default_email ?? smtp.Account;
                                smtp.AccessToken = yxRes.access_token ?? smtp.AccessToken;
                                smtp.RefreshToken = yxRes.refresh_token ?? smtp.RefreshToken;
                                smtp.ExpiresToken = DateTime.Now.AddSeconds(yxRes.expires_in);
                            }
                            break;
                        case (int)SmtpTypeEnum.MailRu:
                            var mRes = await RefreshTokenMailRu(smtp);
                            if (mRes != null)
                            {
                                smtp.Account = mRes.default_email ?? smtp.Account;
                                smtp.AccessToken = mRes.access_token ?? smtp.AccessToken;
                                smtp.RefreshToken = mRes.refresh_token ?? smtp.RefreshToken;
                                smtp.ExpiresToken = DateTime.Now.AddSeconds(mRes.expires_in);
                            }
                            break;
                        case (int)SmtpTypeEnum.Google:
                            var gRes = await RefreshTokenGoogle(smtp);
                            if (gRes != null)
                            {
                                smtp.Account = gRes.default_email ?? smtp.Account;
                                smtp.AccessToken = gRes.access_token ?? smtp.AccessToken;
                                smtp.RefreshToken = gRes.refresh_token ?? smtp.RefreshToken;
                                smtp.ExpiresToken = DateTime.Now.AddSeconds(gRes.expires_in);
                            }
                            break;
                        case (int)SmtpTypeEnum.Microsoft365:
                            var m65Res = await RefreshTokenMicrosoft365(smtp);
                            if (m65Res != null)
                            {
                                smtp.Account = m65Res.default_email ?? smtp.Account;
                                smtp.AccessToken = m65Res.access_token ?? smtp.AccessToken;
                                smtp.RefreshToken = m65Res.refresh_token ?? smtp.RefreshToken;
                                smtp.ExpiresToken = DateTime.Now.AddSeconds(m65Res.expires_in);
                            }
                            break;
                    }

                    res = true;
                }
            }
            return res;
        }
        /// <summary>
        /// Posts grant_type=refresh_token with the stored refresh token, using ClientId and
        /// Password as Basic credentials, then fetches the address with the new access token, so a
        /// Yandex refresh also updates Account.
        /// </summary>
        private async Task<OAuthTokenDto> RefreshTokenYandex(IOAuthEntity account)
        {
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(account.ClientId + ":" + account.Password)));
            Dictionary<string, string> kv = new Dictionary<string, string>{
                        { "grant_type", "refresh_token" }, { "refresh_token", account.RefreshToken }
                        };
            var content = new System.Net.Http.FormUrlEncodedContent(kv);
            using (var response = await httpClient.PostAsync("https://oauth.yandex.ru/token", content))
            {
                var res = await response.Content.ReadFromJsonAsync<OAuthTokenDto>();
                res.default_email = await OAuthGetEmailNameYandex(res.access_token);
                return res;
            }
        }

        /// <summary>
        /// Same request as the Yandex refresh, sent to the Mail.ru token endpoint with the fixed
        /// User-Agent and followed by the userinfo lookup for the address.
        /// </summary>
        private async Task<OAuthTokenDto> RefreshTokenMailRu(IOAuthEntity account)
        {
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(account.ClientId + ":" + account.Password)));
            httpClient.DefaultRequestHeaders.Add("User-Agent", "AlraNix User Agent");
            Dictionary<string, string> kv = new Dictionary<string, string>{
                        { "grant_type", "refresh_token" }, { "refresh_token", account.RefreshToken }
                        };
            var content = new System.Net.Http.FormUrlEncodedContent(kv);
            using (var response = await httpClient.PostAsync("https://o2.mail.ru/token", content))
            {
                var res = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthTokenDto>(await response.Content.ReadAsStringAsync());
                res.default_email = await OAuthGetEmailNameMailRu(res.access_token);
                return res;
            }
        }

        /// <summary>
        /// Sends the same scope list as the consent URL and the code exchange; the response is
        /// returned without an address lookup, so default_email is not filled here.
        /// </summary>
        private async Task<OAuthTokenDto> RefreshTokenMicrosoft365(IOAuthEntity account)
        {
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(account.ClientId + ":" + account.Password)));
            var scope = "profile openid offline_access email https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send";
            Dictionary<string, string> kv = new Dictionary<string, string>{
                        { "grant_type", "refresh_token" }, { "refresh_token", account.RefreshToken },{ "scope", scope }
                        };
            var content = new System.Net.Http.FormUrlEncodedContent(kv);
            using (var response = await httpClient.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token", content))
            {
                return await response.Content.ReadFromJsonAsync<OAuthTokenDto>();
            }
        }

        /// <summary>
        /// A plain refresh_token grant: no redirect_uri or scope is sent, and no address is looked
        /// up.
        /// </summary>
        private async Task<OAuthTokenDto> RefreshTokenGoogle(IOAuthEntity account)
        {
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(account.ClientId + ":" + account.Password)));
            Dictionary<string, string> kv = new Dictionary<string, string>{
                        { "grant_type", "refresh_token" }, { "refresh_token", account.RefreshToken }
                        };
            var content = new System.Net.Http.FormUrlEncodedContent(kv);
            using (var response = await httpClient.PostAsync("https://oauth2.googleapis.com/token", content))
            {
                return await response.Content.ReadFromJsonAsync<OAuthTokenDto>();
            }
        }
    }
}
