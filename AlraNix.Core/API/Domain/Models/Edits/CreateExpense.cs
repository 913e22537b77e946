/*
 * Request body that logs minutes spent on one task, with an optional user, rate, comment and date.
 */
using System;

namespace AlraNix.API.Domain.Models.Edits
{
    public class CreateExpense
    {
        public int TaskId { get; set; }

        public int Minutes { get; set; }

        public int? UserId { get; set; }

        public decimal? Rate { get; set; }

        public string Comments { get; set; }

        public DateTime? Date { get; set; }
    }
}
