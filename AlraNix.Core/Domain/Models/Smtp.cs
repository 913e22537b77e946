using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Domain;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Models
{
    [Table("Smtp")]
    public class Smtp : EntityBase, ISmtp, IEntity, IOAuthEntity
    {
        [Key] public int Id { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public int? Port { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string EmailFrom { get; set; }
        public string EmailFromName { get; set; }
        public int AuthorizationMode { get; set; }
        public bool IsArchive { get; set; }
        public bool IsDefault { get; set; }
        public int SmtpTypeId { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? ExpiresToken { get; set; }
        public int? CountFailedConnection { get; set; }
        public int AuthentificationMode { get; set; }
        public bool UseLocalhost { get; set; }
        public bool NotUseSMPT { get; set; }
    }
}
