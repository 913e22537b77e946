using System;

namespace AlraNix.Domain.Models
{
    /// <summary>A message of Task.Log.</summary>
    public class TaskLogMessage
    {
        public DateTime Date { get; set; } = DateTime.Now;
        public string Text { get; set; }
    }
}
