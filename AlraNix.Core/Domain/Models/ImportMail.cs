using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("ImportMails")]
public class ImportMail : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int MailAccountId { get; set; }
    public string Serial { get; set; }
    public string ImapMailId { get; set; }
    public string MSGraphMailId { get; set; }
    public string From_Mail { get; set; }
    public string Subject { get; set; }
    public DateTime? Date { get; set; }
    public bool? Processed { get; set; }
    public int? Status { get; set; }
    public int? TaskId { get; set; }
    public int? MailFileId { get; set; }
    public int? LogId { get; set; }
    [ForeignKey("LogId")]
    public virtual EventLog EventLog { get; set; }
    [ForeignKey("TaskId")]
    public virtual Task Task { get; set; }
    [ForeignKey("MailFileId")]
    public virtual ImportMailMessageFile ImportMailMessageFile { get; set; }
}
