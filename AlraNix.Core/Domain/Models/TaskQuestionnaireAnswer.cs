using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Ответ анкеты, выбранный для заявки</summary>
    [Table("TaskQuestionnaireAnswer")]
    [PrimaryKey(nameof(TaskId), nameof(AnswerId))]
    public class TaskQuestionnaireAnswer : EntityBase
    {
        public int TaskId { get; set; }
        public int AnswerId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskQuestionnaireAnswers")] public virtual Task Task { get; set; }
        [ForeignKey("AnswerId")] public virtual QuestionnaireAnswer QuestionnaireAnswer { get; set; }
    }
}
