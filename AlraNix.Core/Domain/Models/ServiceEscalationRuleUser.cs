using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using System.Linq;

namespace AlraNix.Domain.Models
{
    [Table("ServiceEscalationRuleUser")]
    public class ServiceEscalationRuleUser : EntityBase
    {
        [Key] public int Id { get; set; }
        public int EscalationRuleId { get; set; }
        public int? UserId { get; set; }
        public int? RoleId { get; set; }
        public int? RoleOnTaskId { get; set; }
        public int? FunctionalRoleId { get; set; }
        public bool? IsExecutor { get; set; }
        [ForeignKey("EscalationRuleId"), InverseProperty("ServiceEscalationRuleUsers")] public virtual ServiceEscalationRule ServiceEscalationRules { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
        public string GetMemberName() => User != null ? User.Name : Role != null ? Role.Name
            : RoleOnTaskId.HasValue ? ResourceHelper.GeneralResource("Task", RoleOnTaskId == (int)Task.UserRoleOnTask.Opener ? "Opener" : ((Task.UserRoleOnTask)RoleOnTaskId.Value).ToString()) : string.Empty;
        public Type GetMemberType() => UserId.HasValue ? typeof(User) : RoleId.HasValue ? typeof(Role) : typeof(Task.UserRoleOnTask);
        /// <summary>Functional roles an escalation can address (FunctionalRoleId), with their names.</summary>
        public static Dictionary<int, string> GetEscalationFunctionalRoles() =>
            Enum.GetValues<EscalationFunctionalRole>().ToDictionary(r => (int)r, r => ResourceHelper.GeneralResource("Service", r.ToString()));
    }
}
