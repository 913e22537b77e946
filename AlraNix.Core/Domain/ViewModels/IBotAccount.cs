/*
 * Describes a bot account: name, token, disabled flag, start text, and optional default user, role
 * and company ids.
 */
namespace AlraNix.Domain.ViewModels;

public interface IBotAccount
{
    int Id { get; set; }
    string Name { get; set; }
    string Token { get; set; }
    int? DefaultUserId { get; set; }
    bool Disabled { get; set; }
    bool CreateFromUnregUsers { get; set; }
    int? RoleId { get; set; }
    int? CompanyId { get; set; }
    string StartDescription { get; set; }
    string BotName { get; set; }
}
