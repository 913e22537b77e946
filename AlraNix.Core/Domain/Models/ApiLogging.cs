using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("ApiLogging")]
public class ApiLogging : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public DateTime? DateEnd { get; set; }
    public string DbName { get; set; }
    public string HttpMethod { get; set; }
    public string Ip { get; set; }
    public string Query { get; set; }
    public string SitePrefix { get; set; }
    public string StatusCode { get; set; }
    public string UserName { get; set; }
}
