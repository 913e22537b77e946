/*
 * Builds SMS gateway requests from a notification and posts them over HTTP, turning every failure
 * into an SmsException that carries a Russian text, an English text and a log type. There are
 * three pairs of calls: GenerateFromXml fills a per-gateway XML template and PostSmsXml sends it;
 * GeneratePostDataForMts builds a form-urlencoded string and PostSms sends it;
 * GeneratePostDataForMtsMarketolog serialises the DTO classes at the end of the file to JSON and
 * PostSmsAsJson sends it with Basic authentication. Each generator's output is meant for its
 * matching poster. Calls share no state, and each one opens a new request. Each poster reads the
 * gateway's error reply in its own format and maps known codes to fixed messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using Newtonsoft.Json;

namespace AlraNix.Domain.Sms;

/// <summary>
/// Stateless helpers. Every public method catches its own SmsException and rethrows it unchanged,
/// and wraps any other exception, so callers only need to handle SmsException.
/// </summary>
public static class Sms
{
    
    /// <summary>
    /// Loads "{path}/templates/{gateway.Name}.xml" from disk. For example, path "/app" and name
    /// "Gw1" give "/app/templates/Gw1.xml". A missing file and malformed XML are both reported as
    /// SendingSMSWarning rather than SendingSMSError.
    /// </summary>
    private static XmlDocument GetXmlDocument(SmsGateway gateway, string path)
    {
        var xmlDocument = new XmlDocument();
        try
        {
            xmlDocument.Load(String.Format("{1}/templates/{0}.xml", gateway.Name, path));

            return xmlDocument;
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"XML шаблон для SMS gateway {gateway.Name} не найден. Ошибка: {e.Message}",
                $"XML template for SMS gateway {gateway.Name} not found. Error: {e.Message}",
                EventLogType.SendingSMSWarning);
        }
    }

    /// <summary>
    /// Returns a new document on every call because the template is re-read from disk, so filling
    /// it never changes a cached copy. The load happens outside the try block, and the load error
    /// already arrives as an SmsException. A null Recipient, UserName, Password, FromPhone or Body
    /// throws inside the try block and is reported as a generation error.
    /// </summary>
    public static XmlDocument GenerateFromXml(Notification notification, string assemblyPath, SmsGateway gateway)
    {
        var xmlDocument = GetXmlDocument(gateway, assemblyPath);

        try
        {
            // Removes spaces, hyphens and parentheses but keeps "+". For example, "+7 (912)
            // 345-67-89" becomes "+79123456789". Unlike the other generators, this one does not
            // rewrite a leading 8.
            var notString = notification.Recipient.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            var nodeList = xmlDocument.SelectNodes("//*");

            if (nodeList != null)
                foreach (XmlNode node in nodeList)
                {
                    // Setting InnerXml re-parses the element's content from the edited markup. For
                    // that reason every value is XML-escaped first: a message containing "<" or
                    // "&" would otherwise break the parse or add elements. The replacements run in
                    // sequence, so text substituted for an earlier placeholder is also searched by
                    // the later ones.
                    node.InnerXml = node.InnerXml.Replace("@login", EscapeXml(gateway.UserName.Trim()))
                        .Replace("@password", EscapeXml(gateway.Password.Trim()))
                        .Replace("@recipient", EscapeXml(notString.Trim()))
                        .Replace("@sender", EscapeXml(gateway.FromPhone.Trim()))
                        .Replace("@message", EscapeXml(notification.Body.Trim()));
                    if (node.Attributes != null && node.Attributes.Count > 0)
                    {
                        // Only Value is assigned inside this loop. The attribute collection itself
                        // never changes, so the enumerator stays valid.
                        var enumer = node.Attributes.GetEnumerator();
                        while (enumer.MoveNext())
                        {
                            var temp = (XmlAttribute)enumer.Current;
                            // Attribute values are assigned as plain text and the DOM escapes them
                            // itself, so no EscapeXml call is made here; escaping here would
                            // double-encode, for example "&" would be sent as "&amp;amp;".
                            temp.Value = temp.InnerText.Replace("@login", gateway.UserName.Trim())
                                .Replace("@password", gateway.Password.Trim())
                                .Replace("@recipient", notString.Trim())
                                .Replace("@sender", gateway.FromPhone.Trim())
                                .Replace("@message", notification.Body.Trim());
                        }
                    }
                }
        }
        catch (SmsException)
        {
            // Lets an SmsException through unchanged, so the generic handler below does not wrap
            // it a second time.
            throw;
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"Ошибка формирования XML для SMS уведомления №{notification.Id}. Ошибка: {e.Message}",
                $"Error generating XML template for SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }

        return xmlDocument;
    }

    /// <summary>
    /// SecurityElement.Escape turns &lt;, &gt;, ", ' and &amp; into entities, so "A&amp;B" becomes
    /// "A&amp;amp;B". It returns null for null input, and the ?? turns that into an empty string.
    /// </summary>
    private static string EscapeXml(string value)
    {
        return SecurityElement.Escape(value) ?? string.Empty;
    }

    /// <summary>
    /// Produces the JSON body for PostSmsAsJson and uses the single-recipient DTO constructor with
    /// no class value.
    /// </summary>
    public static string GeneratePostDataForMtsMarketolog(Notification notification, SmsGateway gateway)
    {
        try
        {
            // Also strips "+", then rewrites a leading 8 to 7. For example, "8 (912) 345-67-89"
            // becomes "89123456789" and then "79123456789". If nothing is left after stripping,
            // Substring(0, 1) throws and the handler below reports it as a generation error.
            var to = notification.Recipient.Replace("+", "").Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            if (to.Substring(0, 1) == "8")
            {
                to = "7" + to.Substring(1);
            }
            // With class left null, Options has nothing to write and serialises as an empty
            // object. The result looks like
            // {"messages":[{"content":{"short_text":"..."},"from":{"sms_address":"..."},"to":[{"msisdn":"7912..."}]}],"options":{}}.
            return JsonConvert.SerializeObject(new SMSMTSMarketologDto(to,notification.Body.Trim(),gateway.FromPhone.Trim()));
        }
        catch (SmsException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"Ошибка формирования строки для SMS уведомления №{notification.Id}. Ошибка: {e.Message}",
                $"Error generating string template for SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
    }

    /// <summary>
    /// Produces the form body for PostSms. The number is normalised in the same way as in
    /// GeneratePostDataForMtsMarketolog.
    /// </summary>
    public static string GeneratePostDataForMts(Notification notification, SmsGateway gateway)
    {
        try
        {
            var to = notification.Recipient.Replace("+", "").Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            if (to.Substring(0, 1) == "8")
            {
                to = "7" + to.Substring(1);
            }
            // Each value is percent-encoded with Uri.EscapeDataString, so "Hi & bye" is sent as
            // "Hi%20%26%20bye". A "&" or "=" inside the message therefore cannot split or add form
            // fields.
            return $"msid={Uri.EscapeDataString(to)}&message={Uri.EscapeDataString(notification.Body.Trim())}&naming={Uri.EscapeDataString(gateway.FromPhone.Trim())}&login={""}&password={Uri.EscapeDataString(gateway.Password.Trim())}";
        }
        catch (SmsException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"Ошибка формирования строки для SMS уведомления №{notification.Id}. Ошибка: {e.Message}",
                $"Error generating string template for SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
    }
 
    /// <summary>
    /// Sends the filled template as text/xml and checks the XML reply for an error element.
    /// HttpWebRequest throws WebException for 4xx and 5xx statuses, and the generic handler below
    /// reports those with e.Message. The else branch only sees non-200 statuses that do not throw.
    /// </summary>
    public static void PostSmsXml(XmlDocument template, SmsGateway gateway, Notification notification)
    {
        try
        {
            var request = WebRequest.Create(gateway.GatewayURL.Trim());
            request.ContentType = "text/xml";
            request.Method = "POST";

            // ContentLength is the UTF-8 byte count, not the character count, because a Cyrillic
            // character takes two bytes. It must be set before GetRequestStream is called.
            var postBytes = Encoding.UTF8.GetBytes(template.InnerXml);
            request.ContentLength = postBytes.Length;
            var requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            var response = (HttpWebResponse)request.GetResponse();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var responseStream = response.GetResponseStream();
                if (responseStream != null)
                {
                    var textReader = new XmlTextReader(responseStream);
                    // With no resolver, DTDs or external entities referenced by the reply are not
                    // fetched while it is parsed.
                    textReader.XmlResolver = null;
                    var responseDocument = new XmlDocument();
                    // A reply body that is not well-formed XML throws here and is reported as a
                    // sending error.
                    responseDocument.Load(textReader);
                    textReader.Close();

                    // Stays empty when the reply has no /package/error element, and an empty value
                    // matches none of the cases below, so the send counts as successful.
                    var responseStatusCode = string.Empty;
                    var errorNode = responseDocument.SelectSingleNode("/package/error");
                    if (errorNode != null)
                    {
                        responseStatusCode = errorNode.InnerText;
                    }

                    // Only the codes "200", "201" and "202" are treated as failures. Any other
                    // text in the error element falls through, and the method returns normally.
                    switch (responseStatusCode)
                    {
                        case "200":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неизвестная ошибка.",
                                $"Error sending SMS notification №{notification.Id}. Unknown error.",
                                EventLogType.SendingSMSError);
                        case "201":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неправильный формат документа.",
                                $"Error sending SMS notification №{notification.Id}. Неправильный формат документа.",
                                EventLogType.SendingSMSError);
                        case "202":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Ошибка авторизации.",
                                $"Error sending SMS notification №{notification.Id}. Authorization error.",
                                EventLogType.SendingSMSError);
                    }
                }
            }
            else
            {
                throw new SmsException(
                    $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {response.StatusDescription}",
                    $"Error sending SMS notification №{notification.Id}. Error: {response.StatusDescription}",
                    EventLogType.SendingSMSError);
            }

            // Reached when the HTTP status is 200 and the reply's error code, if there was one,
            // matched none of the cases.
            response.Close();
        }
        catch (SmsException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
    }
    /// <summary>
    /// Sends a JSON body, normally the output of GeneratePostDataForMtsMarketolog, with a Basic
    /// Authorization header. The reply body of a successful call is not read.
    /// </summary>
    public static void PostSmsAsJson(string postData, SmsGateway gateway, Notification notification)
    {
        try
        {
            var request = WebRequest.Create(gateway.GatewayURL.Trim());
            request.ContentType = "application/json";
            request.Method = "POST";

            // UserName and Password are used as stored, without Trim, so surrounding spaces become
            // part of the credential. For example, "u:p" is sent as "Basic dTpw".
            var authInfo = gateway.UserName + ":" + gateway.Password;
            var bytes = Encoding.UTF8.GetBytes(authInfo);
            var authInfoBase64 = Convert.ToBase64String(bytes);
            var headerValue = "Basic " + authInfoBase64; 
            request.Headers.Add(HttpRequestHeader.Authorization,headerValue);
            var postBytes = Encoding.UTF8.GetBytes(postData);
            request.ContentLength = postBytes.Length;
            var requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            // A 4xx or 5xx status makes GetResponse throw WebException with Status ProtocolError.
            // The gateway's error body is then read in the handler below.
            var response = (HttpWebResponse)request.GetResponse();
            response.Close();
        }
        catch (SmsException)
        {
            throw;
        }
        catch (WebException e)
        {
            // Only protocol errors carry a gateway body. Timeouts, DNS failures and similar
            // problems are reported at the end of this handler with e.Message.
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                WebResponse? errorResponse = e.Response;
                if (errorResponse != null)
                {
                    // The error body is expected to be JSON with a numeric code and a message. A
                    // body that deserialises to null is reported with the WebException's message.
                    var errorResponseDto = JsonConvert.DeserializeObject<ErrorResponseDto>(new StreamReader(errorResponse.GetResponseStream()).ReadToEnd());
                    if (errorResponseDto == null)
                        throw new SmsException(
                            $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                            $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                            EventLogType.SendingSMSError);
                    // Codes 802 and 803 give the same bad-credentials message. Only 602 adds the
                    // gateway's own message text, and only to the English message. Unlisted codes,
                    // including a missing code that deserialises as 0, fall to default.
                    switch (errorResponseDto.code)
                    {
                        case 806:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Не указан получатель сообщения в соответствующем параметре msisdn/email, либо пустое поле \"to\".",
                                $"Error sending SMS notification №{notification.Id}. Recipient is required.",
                                EventLogType.SendingSMSError);
                        case 807:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Введен некорректный номер получателя (например, начинается с символа \"+\").",
                                $"Error sending SMS notification №{notification.Id}. Msisdn validation failed.",
                                EventLogType.SendingSMSError);
                        case 802:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неверный логин или пароль.",
                                $"Error sending SMS notification №{notification.Id}. Bad credentials.",
                                EventLogType.SendingSMSError);
                        case 803:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неверный логин или пароль.",
                                $"Error sending SMS notification №{notification.Id}. Bad credentials.",
                                EventLogType.SendingSMSError);
                        case 804:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Отсутствует текст сообщения в соответствующем параметре short_text.",
                                $"Error sending SMS notification №{notification.Id}. Content is required.",
                                EventLogType.SendingSMSError);
                        case 805:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Недоступен сервис макетов.",
                                $"Error sending SMS notification №{notification.Id}. Template info unavailable.",
                                EventLogType.SendingSMSError);
                        case 401:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Заголовок авторизации отсутствует, либо нет токена/не валидный формат токена.",
                                $"Error sending SMS notification №{notification.Id}. Unauthenticated for invalid credentials.",
                                EventLogType.SendingSMSError);
                        case 602:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Отсутствует обязательный параметр.",
                                $"Error sending SMS notification №{notification.Id}. {errorResponseDto.message}.",
                                EventLogType.SendingSMSError);
                        default:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неизвестная ошибка.",
                                $"Error sending SMS notification №{notification.Id}. Unknown error.",
                                EventLogType.SendingSMSError);
                    }
                }
            }
            // Reached for failures without a gateway body: a status other than ProtocolError, or a
            // protocol error whose Response is null.
            throw new SmsException(
                $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
        catch (Exception e)
        {
            // Covers failures outside the web layer, such as a malformed or null GatewayURL, which
            // WebRequest.Create rejects.
            throw new SmsException(
                $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
    }
    
    /// <summary>
    /// Sends a form-urlencoded body, normally the output of GeneratePostDataForMts. No
    /// Authorization header is added, so credentials travel only inside postData.
    /// </summary>
    public static void PostSms(string postData, SmsGateway gateway, Notification notification)
    {
        try
        {
            var request = WebRequest.Create(gateway.GatewayURL.Trim());
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            var postBytes = Encoding.UTF8.GetBytes(postData);
            request.ContentLength = postBytes.Length;
            var requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            var response = (HttpWebResponse)request.GetResponse();
            response.Close();
        }
        catch (SmsException)
        {
            throw;
        }
        catch (WebException e)
        {
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                WebResponse? errorResponse = e.Response;
                if (errorResponse != null)
                {
                    // The error body is read as plain text, which the gateway is expected to send
                    // as a single status token.
                    string errorMessage = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                    // Only the platform's Environment.NewLine sequence is removed, for example
                    // "\r\n" on Windows. Other whitespace stays, and the match is exact and
                    // case-sensitive.
                    switch (errorMessage.Replace(System.Environment.NewLine, string.Empty))
                    {
                        case "INCORRECT_PASSWORD":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Ошибка авторизации.",
                                $"Error sending SMS notification №{notification.Id}. Authorization error.",
                                EventLogType.SendingSMSError);
                        case "MSID_FORMAT_ERROR":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неверный формат телефона получателя.",
                                $"Error sending SMS notification №{notification.Id}. Recipient's phone format is wrong.",
                                EventLogType.SendingSMSError);
                        case "MESSAGE_FORMAT_ERROR":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неверный формат сообщения.",
                                $"Error sending SMS notification №{notification.Id}. Message format is wrong.",
                                EventLogType.SendingSMSError);
                        case "WRONG_ID":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Передан неверный идентификатор.",
                                $"Error sending SMS notification №{notification.Id}. Wrong id.",
                                EventLogType.SendingSMSError);
                        case "MESSAGE_HANDLING_ERROR":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Ошибка в обработке сообщения.",
                                $"Error sending SMS notification №{notification.Id}. Message handling error.",
                                EventLogType.SendingSMSError);
                        case "NO_SUCH_SUBSCRIBER":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Абонент не зарегистрирован в Услуге в учетной записи клиента.",
                                $"Error sending SMS notification №{notification.Id}. No such subscriber.",
                                EventLogType.SendingSMSError);
                        case "TEST_LIMIT_EXCEEDED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Превышен лимит по количеству сообщений в тестовой эксплуатации.",
                                $"Error sending SMS notification №{notification.Id}. Exceeded the test limit.",
                                EventLogType.SendingSMSError);
                        case "TRUSTED_LIMIT_EXCEEDED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Превышен лимит по количеству сообщений для абонентов, которые были добавлены без подтверждения.",
                                $"Error sending SMS notification №{notification.Id}. Exceeded the trusted limit.",
                                EventLogType.SendingSMSError);
                        case "IP_NOT_ALLOWED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Доступ к сервису с данного IP невозможен.",
                                $"Error sending SMS notification №{notification.Id}. Ip is not allowed.",
                                EventLogType.SendingSMSError);
                        case "MAX_LENGTH_EXCEEDED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Превышена максимальная длина сообщения (1000 символов).",
                                $"Error sending SMS notification №{notification.Id}. Exceed the maximum length of the message (1000 characters).",
                                EventLogType.SendingSMSError);
                        case "OPERATION_NOT_ALLOWED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Пользователь не имеет прав на выполнение данной операции.",
                                $"Error sending SMS notification №{notification.Id}. Operation is not allowed for this user.",
                                EventLogType.SendingSMSError);
                        case "EMPTY_MESSAGE_NOT_ALLOWED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Отправка пустых сообщений не допускается.",
                                $"Error sending SMS notification №{notification.Id}. Sending empty messages is not allowed.",
                                EventLogType.SendingSMSError);
                        case "ACCOUNT_IS_BLOCKED":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Учетная запись заблокирована, отправка сообщений не возможна.",
                                $"Error sending SMS notification №{notification.Id}. Account blocked, sending messages is not possible.",
                                EventLogType.SendingSMSError);
                        case "OBJECT_ALREADY_EXISTS":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Список рассылки с указанным названием уже существует в рамках компании.",
                                $"Error sending SMS notification №{notification.Id}. Mailing list with the specified name already exists within the company.",
                                EventLogType.SendingSMSError);
                        case "TOO_MANY_PARAMETERS ":
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Превышено максимальное число параметров (1000 параметров).",
                                $"Error sending SMS notification №{notification.Id}. Exceeded the maximum number of parameters (1000 parameters).",
                                EventLogType.SendingSMSError);
                        // Catches every token not listed above, including an empty body.
                        default:
                            throw new SmsException(
                                $"Ошибка отправки SMS уведомления №{notification.Id}. Неизвестная ошибка.",
                                $"Error sending SMS notification №{notification.Id}. Unknown error.",
                                EventLogType.SendingSMSError);
                    }
                }
            }
            throw new SmsException(
                $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
        catch (Exception e)
        {
            throw new SmsException(
                $"Ошибка отправки SMS уведомления №{notification.Id}. ошибка {e.Message}",
                $"Error sending SMS notification №{notification.Id}. Error: {e.Message}",
                EventLogType.SendingSMSError);
        }
    }
}

/// <summary>
/// Json.NET uses property names as JSON keys here because no JsonProperty name is given. The
/// lower-case and snake_case names must therefore stay as they are.
/// </summary>
public class Content
{
    public string short_text { get; set; }
    
    public Content()
    {
        
    }
}

public class From
{
    public string sms_address { get; set; }
    
    public From()
    {
        
    }
}

public class Message
{
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? @class { get; set; }
    public Content content { get; set; }
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public From from { get; set; }
    /// <summary>
    /// Holds one entry per recipient. GeneratePostDataForMtsMarketolog always fills it with exactly
    /// one entry.
    /// </summary>
    public List<To> to { get; set; }
    
    public Message()
    {
        
    }
}

/// <summary>
/// Holds settings for the whole request. Both properties are left out when null, so the JSON shows
/// an empty object when neither is set.
/// </summary>
public class Options
{
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? @class { get; set; }
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public From from { get; set; }
    
    public Options()
    {
        
    }
}

/// <summary>
/// The root of the JSON request body. The parameterless constructor leaves messages and options
/// null. Each of the other constructors builds a complete tree in one step.
/// </summary>
public class SMSMTSMarketologDto
{
    public List<Message> messages { get; set; }
    public Options options { get; set; }
    
    public SMSMTSMarketologDto()
    {
    }
    
    /// <summary>
    /// Builds one message for one recipient and puts the sender on the message itself. Options
    /// carries only the optional class.
    /// </summary>
    public SMSMTSMarketologDto(string recipient, string short_text, string from, int? @class = null)
    {
        options = new Options
        {
            @class = @class
        };
        
        messages = new List<Message>()
        {
            new Message
            {
                content = new Content
                {
                    short_text = short_text
                },
                from = new From
                {
                    sms_address = from
                },
                to = new List<To> 
                {
                    new To
                    {
                        msisdn = recipient
                    }  
                }
            }
        };

    }

    /// <summary>
    /// Builds one message shared by many recipients. The recipients are enumerated once by ToList,
    /// here in the constructor, so later changes to the source do not affect the DTO. An empty
    /// sequence gives an empty "to" list.
    /// </summary>
    public SMSMTSMarketologDto(IEnumerable<string> recipients, string short_text, string from, int? @class = null)
    {
        options = new Options
        {
            @class = @class
        };
        
        messages = new List<Message>()
        {
            new Message
            {
                content = new Content
                {
                    short_text = short_text
                },
                from = new From
                {
                    sms_address = from
                },
                to = recipients.Select(recipient => new To
                {
                    msisdn = recipient
                }).ToList()
            }
        };
    }
    
    /// <summary>
    /// Builds one message per text block, all sent to the same recipient. For example, the blocks
    /// ["a","b"] give two messages. Here the sender moves to options.from, and each message's from
    /// stays null and is left out of the JSON. An empty sequence gives an empty messages list.
    /// </summary>
    public SMSMTSMarketologDto(string recipient, IEnumerable<string> short_text_blocks, string from, int? @class = null)
    {
        options = new Options
        {
            @class = @class,
            from = new From
            {
                sms_address = from
            }
        };

        messages = short_text_blocks.Select(short_text => new Message
        {
            content = new Content
            {
                short_text = short_text
            },
            to = new List<To>
            {
                new To
                {
                    msisdn = recipient
                }
            }
        }).ToList();
    }
}

/// <summary>
/// One recipient entry. The constructors above never set message_id, so it is left out of their
/// JSON.
/// </summary>
public class To
{
    public string msisdn { get; set; }
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string message_id { get; set; }
    
    public To()
    {
        
    }
}
/// <summary>
/// The shape of the JSON error body that PostSmsAsJson reads. A body without a "code" key leaves
/// code at 0, which the switch in PostSmsAsJson sends to its default branch.
/// </summary>
public class ErrorResponseDto
{
    public int code { get; set; }
    public string message { get; set; }
    
    public ErrorResponseDto()
    {
        
    }
}
