using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("Questionnaire")]
public class Questionnaire : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int? MinimalMark { get; set; }
    public string Emails { get; set; }
    [Column("NameXml", TypeName = "xml")]
    public string NameXmlMapped { get; set; }
    [NotMapped]
    public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
    [NotMapped]
    public string Name { get; set; }
    public override void OnLoaded() => Name = NameXml.GetCurrentLanguageText();
    [InverseProperty("Questionnaire")]
    public virtual ICollection<QuestionnaireQuestion> QuestionnaireQuestions { get; set; } = new HashSet<QuestionnaireQuestion>();
}
