/*
 * Links a question id to an optional answer id.
 */
namespace AlraNix.Domain.ViewModels
{
    public class QuestionAnswer
    {
        public int QuestionId { get; set; }
        public int? AnswerId { get; set; }
    }
}
