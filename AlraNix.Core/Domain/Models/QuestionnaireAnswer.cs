using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("QuestionnaireAnswer")]
public class QuestionnaireAnswer : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int QuestionId { get; set; }
    public int Mark { get; set; }
    public bool IsDefault { get; set; }
    [Column("AnswerXml", TypeName = "xml")]
    public string AnswerXmlMapped { get; set; }
    [NotMapped]
    public XElement AnswerXml { get => AnswerXmlMapped.ToXml(); set => AnswerXmlMapped = value?.ToString(); }
    [NotMapped]
    public string Answer { get; set; }
    public override void OnLoaded() => Answer = AnswerXml.GetCurrentLanguageText();
    [ForeignKey("QuestionId")]
    [InverseProperty("QuestionnaireAnswers")]
    public virtual QuestionnaireQuestion QuestionnaireQuestion { get; set; }
}
