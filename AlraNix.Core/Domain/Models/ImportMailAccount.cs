using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using MimeKit;

namespace AlraNix.Domain.Models;

[Table("ImportMailAccount")]
public class ImportMailAccount : EntityBase, IEntity, IOAuthEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public int TypeId { get; set; }
    public string Server { get; set; }
    public int? Port { get; set; }
    public string Account { get; set; }
    public string Password { get; set; }
    public bool Disable { get; set; }
    public bool CreateTask { get; set; }
    public bool CreateTaskCommentFromReply { get; set; }
    public bool CreateUser { get; set; }
    public bool CreateUserByCompany { get; set; }
    public bool CreateFromUnregUsers { get; set; }
    public bool NotifyUser { get; set; }
    public bool IsIdleImap { get; set; }
    public bool IsSetExecutorsFromToField { get; set; }
    public int? MinFileSize { get; set; }
    public int? RoleId { get; set; }
    public int? CompanyId { get; set; }
    public int? DefaultUserId { get; set; }
    public DateTime? LastUpdate { get; set; }
    public DateTime? Changed { get; set; }
    public int AuthenticationMode { get; set; }
    public int AuthorizationMode { get; set; }
    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTime? ExpiresToken { get; set; }
    [ForeignKey("CompanyId")]
    public virtual Company Company { get; set; }
    [ForeignKey("DefaultUserId")]
    public virtual User DefaultUser { get; set; }
    [InverseProperty("ImportMailAccount")]
    public virtual ICollection<IMAccountRule> IMAccountRules { get; set; } = new HashSet<IMAccountRule>();

    /// <summary>The first rule of the account that the mail satisfies, by weight, then context, then most tags; the priority of the mail is not a condition.</summary>
    public async System.Threading.Tasks.Task<IMAccountRule> GetCreateTaskRule(AlraNixDataContext dc, User user, string subject, string body, MessagePriority priority, DateTime? dateReceived)
    {
        var rules = await dc.IMAccountRules.Where(r => r.ImportMailAccountId == Id)
            .OrderByDescending(r => r.Weight).ThenByDescending(r => r.ContextId).ThenByDescending(r => r.IMAccountRuleTags.Count).ToListAsync();
        return rules.FirstOrDefault(r => r.IsSatisfied(user, subject, body, dateReceived));
    }
}
