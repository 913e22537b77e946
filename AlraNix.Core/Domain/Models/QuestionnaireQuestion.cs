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

[Table("QuestionnaireQuestion")]
public class QuestionnaireQuestion : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int QuestionnaireId { get; set; }
    [Column("QuestionXml", TypeName = "xml")]
    public string QuestionXmlMapped { get; set; }
    [NotMapped]
    public XElement QuestionXml { get => QuestionXmlMapped.ToXml(); set => QuestionXmlMapped = value?.ToString(); }
    [NotMapped]
    public string Question { get; set; }
    public override void OnLoaded() => Question = QuestionXml.GetCurrentLanguageText();
    [ForeignKey("QuestionnaireId")]
    [InverseProperty("QuestionnaireQuestions")]
    public virtual Questionnaire Questionnaire { get; set; }
    [InverseProperty("QuestionnaireQuestion")]
    public virtual ICollection<QuestionnaireAnswer> QuestionnaireAnswers { get; set; } = new HashSet<QuestionnaireAnswer>();
}
