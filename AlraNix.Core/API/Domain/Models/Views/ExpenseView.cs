using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class ExpenseView
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int? EditorId { get; set; }
        public string EditorName { get; set; }
        public int Minutes { get; set; }
        public decimal? Rate { get; set; }
        public DateTime Date { get; set; }
        public string Comments { get; set; }
    }
}
