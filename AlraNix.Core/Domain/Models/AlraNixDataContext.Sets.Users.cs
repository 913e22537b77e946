using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext
    {
        public virtual DbSet<Service> Services { get; set; }
        public virtual DbSet<Company> Companies { get; set; }
        public virtual DbSet<Smtp> Smtps { get; set; }
        public virtual DbSet<Role> Roles { get; set; }
        public virtual DbSet<Permission> Permissions { get; set; }
        public virtual DbSet<PermissionGroup> PermissionGroups { get; set; }
        public virtual DbSet<RolePermission> RolePermissions { get; set; }
        public virtual DbSet<CompanyDocument> CompanyDocuments { get; set; }
        public virtual DbSet<CompanyDocumentType> CompanyDocumentTypes { get; set; }
        public virtual DbSet<CompanyDocumentFile> CompanyDocumentFiles { get; set; }
        public virtual DbSet<CompanyDocumentHistory> CompanyDocumentHistories { get; set; }
        public virtual DbSet<CompanyDocumentRule> CompanyDocumentRules { get; set; }
        public virtual DbSet<CompanyDocumentRuleService> CompanyDocumentRuleServices { get; set; }
        public virtual DbSet<CompanyDocumentRuleTaskType> CompanyDocumentRuleTaskTypes { get; set; }
        public virtual DbSet<CompanyField> CompanyFields { get; set; }
        public virtual DbSet<CompanyFieldComboBox> CompanyFieldComboBoxes { get; set; }
        public virtual DbSet<CompanyFieldPermission> CompanyFieldPermissions { get; set; }
        public virtual DbSet<CompanyFieldValue> CompanyFieldValues { get; set; }
        public virtual DbSet<CompanyManager> CompanyManagers { get; set; }
        public virtual DbSet<CompanyQueryTemplate> CompanyQueryTemplates { get; set; }
        public virtual DbSet<Schedule> Schedules { get; set; }
        public virtual DbSet<SchedulePeriod> SchedulePeriods { get; set; }
        public virtual DbSet<ScheduleDay> ScheduleDays { get; set; }
        public virtual DbSet<ScheduleDayException> ScheduleDayExceptions { get; set; }
        public virtual DbSet<ExecutorGroup> ExecutorGroups { get; set; }
        public virtual DbSet<ExecutorGroupExecutor> ExecutorGroupExecutors { get; set; }
        public virtual DbSet<ExecutorGroupObserver> ExecutorGroupObservers { get; set; }
        public virtual DbSet<ExecutorGroupCompany> ExecutorGroupCompanies { get; set; }
        public virtual DbSet<ServiceUser> ServiceUsers { get; set; }
        public virtual DbSet<ServiceCompany> ServiceCompanies { get; set; }
        public virtual DbSet<ServiceCategory> ServiceCategories { get; set; }
        public virtual DbSet<ServiceAsset> ServiceAssets { get; set; }
        public virtual DbSet<ServiceOwner> ServiceOwners { get; set; }
        public virtual DbSet<ServiceElected> ServiceElecteds { get; set; }
        public virtual DbSet<ServiceTaskType> ServiceTaskTypes { get; set; }
        public virtual DbSet<ServiceTaskTypeWorkflowRole> ServiceTaskTypeWorkflowRoles { get; set; }
        public virtual DbSet<ServiceExecutorGroup> ServiceExecutorGroups { get; set; }
        public virtual DbSet<ServiceExecutorRule> ServiceExecutorRules { get; set; }
        public virtual DbSet<ServiceStatusRule> ServiceStatusRules { get; set; }
        public virtual DbSet<ServiceStatusRuleExecutor> ServiceStatusRuleExecutors { get; set; }
        public virtual DbSet<ServiceEscalationRule> ServiceEscalationRules { get; set; }
        public virtual DbSet<ServiceEscalationRuleUser> ServiceEscalationRuleUsers { get; set; }
        public virtual DbSet<ServiceLevel> ServiceLevels { get; set; }
        public virtual DbSet<ServiceLevelPriority> ServiceLevelPriorities { get; set; }
        public virtual DbSet<ServiceLevelFile> ServiceLevelFiles { get; set; }
        public virtual DbSet<ServiceLevelRuleService> ServiceLevelRuleServices { get; set; }
        public virtual DbSet<ServiceLevelRuleCategory> ServiceLevelRuleCategories { get; set; }
        public virtual DbSet<ServiceLevelRuleCompany> ServiceLevelRuleCompanies { get; set; }
        public virtual DbSet<ServiceLevelRuleUser> ServiceLevelRuleUsers { get; set; }
        public virtual DbSet<ServiceLevelRuleAssetType> ServiceLevelRuleAssetTypes { get; set; }
        public virtual DbSet<ServiceLevelRuleTaskType> ServiceLevelRuleTaskTypes { get; set; }
        public virtual DbSet<ADSyncUserField> ADSyncUserFields { get; set; }
    }
}
