using System;
using System.Collections.Generic;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskTypeView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image16Url { get; set; }
        public bool IsArchive { get; set; }
        public DateTime? Changed { get; set; }
        public List<MainFieldView> MainFields { get; set; }
        public List<TaskTypeFieldView> TaskTypeFields { get; set; }
    }
}
