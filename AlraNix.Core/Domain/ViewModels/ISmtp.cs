/*
 * Describes an SMTP account: server, nullable port, sender address and name, authorization mode,
 * archive and default flags, SMTP type, and tenant and client ids.
 */
namespace AlraNix.Domain.ViewModels;

public interface ISmtp
{
    int Id { get; set; }
    string Name { get; set; }
    string Account { get; set; }
    string Server { get; set; }
    int? Port { get; set; }
    string EmailFrom { get; set; }
    string EmailFromName { get; set; }
    int AuthorizationMode { get; set; }
    bool IsArchive { get; set; }
    bool IsDefault { get; set; }
    int SmtpTypeId { get; set; }
    string TenantId { get; set; }
    string ClientId { get; set; }
}
