namespace AlraNix.API.Domain.Models.Edits
{
    public class EditExpense
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public int Minutes { get; set; }
        public decimal? Rate { get; set; }
        public string Comments { get; set; }
    }
}
