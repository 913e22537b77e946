using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext
    {
        public virtual DbSet<Status> Status { get; set; }
        public virtual DbSet<ServiceLevelRule> ServiceLevelRules { get; set; }
        public virtual DbSet<ADSyncProfile> ADSyncProfiles { get; set; }
        public virtual DbSet<ADSyncExcludedGroup> ADSyncExcludedGroups { get; set; }
        public virtual DbSet<ADSyncExcludedGroupType> ADSyncExcludedGroupTypes { get; set; }
        public virtual DbSet<SmsGateway> SmsGateways { get; set; }
        public virtual DbSet<ExportTemplateTask> ExportTemplateTasks { get; set; }
        public virtual DbSet<Coordinator> Coordinators { get; set; }
        public virtual DbSet<CoordinationList> CoordinationLists { get; set; }
        public virtual DbSet<TaskListItem> TaskListItems { get; set; }
    }
}
