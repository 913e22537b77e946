using System;

namespace AlraNix.Mvc.ViewModels
{
    public class AssetTask
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PriorityName { get; set; }
        public int PriorityId { get; set; }
        public string PriorityImg { get; set; }
        public string StatusImg { get; set; }
        public string StatusName { get; set; }
        public string CreatorName { get; set; }
        public DateTime Created { get; set; }
    }
}
