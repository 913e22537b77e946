using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Mail server settings shown in the admin screens; the OAuth fields apply only to the matching
    /// provider.
    /// </summary>
    public class SmtpViewModel : ISmtp, IEntity
    {
        public int Id { get ; set ; }
        public string Name { get; set; }
        public string Account { get ; set ; }
        public string Server { get ; set ; }
        /// <summary>
        /// Null leaves the port unset.
        /// </summary>
        public int? Port { get ; set ; }
        public string EmailFrom { get ; set ; }
        public string EmailFromName { get ; set ; }
        /// <summary>
        /// Stored as a number; the meaning of each value is defined by ISmtp users.
        /// </summary>
        public int AuthorizationMode { get ; set ; }
        public bool IsArchive { get ; set ; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Selects which provider's settings apply.
        /// </summary>
        public int SmtpTypeId { get; set; }

        /// <summary>
        /// Tenant for Microsoft 365 OAuth sign-in.
        /// </summary>
        public string TenantId { get ; set ; }
        /// <summary>
        /// Ресурс для OAuth 2.0 yandex
        /// </summary>
        public string OauthYandexUri { get ; set ; }
        /// <summary>
        /// Id приложения
        /// </summary>
        public string ClientId { get; set; }
        /// <summary>
        /// Ресурс для OAuth 2.0 google
        /// </summary>
        public string OauthGoogleUri { get; set; }
        /// <summary>
        /// Ресурс для OAuth 2.0 mail.ru
        /// </summary>
        public string OauthMailRuUri { get; set; }
        /// <summary>
        /// Ресурс для OAuth 2.0 microsoft365
        /// </summary>
        public string OauthMicrosoft365Uri { get; set; }
    }
}
