/*
 * A bot account entry implementing IBotAccount and IEntity: token, start text, enabled state and
 * defaults for new tasks. It also has display names for the linked user, role and company. Lists
 * of roles, priorities, statuses and task types are included for choosing.
 */
using AlraNix.Common.Domain;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class WhatsappAccountViewModel : IBotAccount, IEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public string StartDescription { get; set; }
        /// <summary>
        /// Nullable ids: null means no default user, role or company is set.
        /// </summary>
        public int? DefaultUserId { get; set; }
        public bool Disabled { get; set; }
        public bool CreateFromUnregUsers { get; set; }
        public int? RoleId { get; set; }
        public int? CompanyId { get; set; }
        public string BotName { get; set; }
        public string DefaultUserName { get; set; }
        public string RoleName { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// These lists are not initialized here and are null until assigned.
        /// </summary>
        public List<IdName> Roles { get; set; }
        public List<IdName> Priorities { get; set; }
        public List<IdName> Statuses { get; set; }
        public List<IdName> TaskTypes { get; set; }
    }
}
