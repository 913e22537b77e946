/*
 * Carries a Telegram bot account: token, start description, default user, role and company ids
 * with their names, a Disabled flag, a CreateFromUnregUsers flag, and id-name lists for roles,
 * priorities, statuses and task types. TelegramAccountSubmitModel adds nullable service, task
 * type, status and priority ids on top of every base member.
 */
using System.Collections.Generic;

using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    public class TelegramAccountViewModel : IBotAccount, IEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public string StartDescription { get; set; }
        public int? DefaultUserId { get; set; }
        public bool Disabled { get; set; }
        public bool CreateFromUnregUsers { get; set; }
        public int? RoleId { get; set; }
        public int? CompanyId { get; set; }

        public string BotName { get; set; }
        public string DefaultUserName { get; set; }
        public string RoleName { get; set; }
        public string CompanyName { get; set; }

        public List<IdName> Roles { get; set; }
        public List<IdName> Priorities { get; set; }
        public List<IdName> Statuses { get; set; }
        public List<IdName> TaskTypes { get; set; }
    }

    public class TelegramAccountSubmitModel : TelegramAccountViewModel
    {
        public int? ServiceId { get; set; }
        public int? TaskTypeId { get; set; }
        public int? StatusId { get; set; }
        public int? PriorityId { get; set; }
    }
}
