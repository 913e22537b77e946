/*
 * Exposes the application's entity sets (tasks, users, workflows, bots, watermarks and related
 * lookup data) on one EF Core context and adds a computed query over asset links. The
 * vw_AssetLinkView property does not map a stored view. Each access composes a LINQ projection
 * over AssetLinks. That projection flattens each link's second endpoint into one id, display name
 * and type code. The result stays composable, so callers can add filters or paging before any SQL
 * is sent.
 */
using System.Linq;
using AlraNix.Common.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, ISubmitChanges
    {
        /// <summary>
        /// Entity sets exposed by this half of the partial context; virtual so they can be replaced
        /// in tests or by proxies.
        /// </summary>
        public virtual DbSet<AssetLink> AssetLinks { get; set; }
        /// <summary>
        /// EF Core discovers every DbSet property on the context and adds its element type to the
        /// model, so adding or removing a property here changes which entities the context tracks
        /// and queries.
        /// </summary>
        public virtual DbSet<SystemFields> SystemFields { get; set; }
        public virtual DbSet<Task> Tasks { get; set; }
        public virtual DbSet<TaskAsset> TaskAssets { get; set; }
        public virtual DbSet<TaskCategory> TaskCategories { get; set; }
        public virtual DbSet<TaskEscalations> TaskEscalations { get; set; }
        public virtual DbSet<TaskExecutor> TaskExecutors { get; set; }
        public virtual DbSet<TaskExpense> TaskExpenses { get; set; }
        public virtual DbSet<TaskFieldValues> TaskFieldValues { get; set; }
        public virtual DbSet<TaskFile> TaskFiles { get; set; }
        public virtual DbSet<TaskHistory> TaskHistories { get; set; }
        public virtual DbSet<TaskLifetime> TaskLifetimes { get; set; }
        public virtual DbSet<TaskParticipant> TaskParticipants { get; set; }
        public virtual DbSet<TaskQuestionnaireAnswer> TaskQuestionnaireAnswers { get; set; }
        public virtual DbSet<TaskRemind> TaskRemind { get; set; }
        public virtual DbSet<TaskRepeatRule> TaskRepeatRule { get; set; }
        public virtual DbSet<TaskType> TaskTypes { get; set; }
        public virtual DbSet<TaskTypeComboBox> TaskTypeComboBoxes { get; set; }
        public virtual DbSet<TaskTypeComplexOrderTemplate> TaskTypeComplexOrderTemplate { get; set; }
        public virtual DbSet<TaskTypeField> TaskTypeFields { get; set; }
        public virtual DbSet<TaskTypeFieldPermission> TaskTypeFieldPermissions { get; set; }
        public virtual DbSet<TaskTypeMainField> TaskTypeMainFields { get; set; }
        public virtual DbSet<TaskTypeMainFieldPermission> TaskTypeMainFieldPermissions { get; set; }
        public virtual DbSet<TaskTypeSetting> TaskTypeSettings { get; set; }
        public virtual DbSet<TaskTypeSettingsValue> TaskTypeSettingsValues { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<UserData> UserDatas { get; set; }
        public virtual DbSet<UserDevice> UserDevices { get; set; }
        public virtual DbSet<UserField> UserFields { get; set; }
        public virtual DbSet<UserFieldComboBox> UserFieldComboBoxes { get; set; }
        public virtual DbSet<UserFieldPermission> UserFieldPermissions { get; set; }
        public virtual DbSet<UserFile> UserFiles { get; set; }
        public virtual DbSet<UserPhone> UserPhones { get; set; }
        public virtual DbSet<UserSchedule> UserSchedules { get; set; }
        public virtual DbSet<VisitedTask> VisitedTasks { get; set; }
        public virtual DbSet<Watermark> Watermarks { get; set; }
        public virtual DbSet<WatermarkLocation> WatermarkLocations { get; set; }
        public virtual DbSet<Workflow> Workflows { get; set; }
        public virtual DbSet<WorkflowAdditionalCondition> WorkflowAdditionalConditions { get; set; }
        public virtual DbSet<WorkflowRole> WorkflowRoles { get; set; }
        public virtual DbSet<WorkflowRule> WorkflowRules { get; set; }
        public virtual DbSet<WorkflowRuleAssetType> WorkflowRuleAssetTypes { get; set; }
        public virtual DbSet<WorkflowRuleCategory> WorkflowRuleCategories { get; set; }
        public virtual DbSet<WorkflowRuleService> WorkflowRuleServices { get; set; }
        public virtual DbSet<WorkflowRuleTaskType> WorkflowRuleTaskTypes { get; set; }
        public virtual DbSet<WorkflowStatus> WorkflowStatus { get; set; }
        public virtual DbSet<WorkflowStatusMatrix> WorkflowStatusMatrixes { get; set; }
        public virtual DbSet<WorkflowStatusRecommendedAction> WorkflowStatusRecommendedActions { get; set; }
        public virtual DbSet<WorkflowTransitionRequiredMainField> WorkflowTransitionRequiredMainFields { get; set; }
        public virtual DbSet<WorkflowTransitionRequiredTaskTypeField> WorkflowTransitionRequiredTaskTypeFields { get; set; }
        public virtual DbSet<AssetAdditionalFieldView> AssetAdditionalFieldViews { get; set; }
        public virtual DbSet<BotAccount> BotAccounts { get; set; }
        public virtual DbSet<BotDialog> BotDialogs { get; set; }
        public virtual DbSet<BotRule> BotRules { get; set; }
        public virtual DbSet<BotRuleCategory> BotRuleCategories { get; set; }
        public virtual DbSet<BotRuleCompany> BotRuleCompanies { get; set; }
        public virtual DbSet<BotRuleTag> BotRuleTags { get; set; }
        public virtual DbSet<BotRuleBotAccount> BotRuleBotAccounts { get; set; }
        public virtual DbSet<BotRuleUser> BotRuleUsers { get; set; }
        public virtual DbSet<BotCacheMessage> BotCacheMessages { get; set; }
        /// <summary>
        /// Its element type is queried through the same context as the tables above. Renaming the
        /// property changes the name every caller uses, but not the name of the mapped object in
        /// the database.
        /// </summary>
        public virtual DbSet<vw_Category> vw_Categories { get; set; }

        /// <summary>
        /// Read-only projection of AssetLinks as a query; nothing is loaded until enumerated, and
        /// the whole expression must stay translatable by EF Core into SQL, so only member access,
        /// comparisons and conditionals are used here.
        /// </summary>
        public virtual IQueryable<vw_AssetLinkView> vw_AssetLinkView
        {
            // Nothing is cached. Each read returns a fresh, unexecuted IQueryable, and the
            // database is hit only when the caller enumerates it or calls a terminal operator such
            // as ToList or Count.
            get
            {
                // Navigations used inside the projection, such as s.FirstAsset.AssetType, are
                // turned into joins by EF Core, so no Include is needed. The second endpoint is
                // picked by precedence: asset before user before department. The type code is 1, 2
                // or 3 to match, and 0 with a null id and an empty name when no endpoint is set.
                // For example, with SecondAssetId null and SecondUserId 5, the result has id 5,
                // type 2 and the user's Name. The department branch reads its name from the
                // SecondCompany navigation.
                return from s in AssetLinks
                       select new vw_AssetLinkView
                       {
                           // Display names put the inventory number first only when the asset's
                           // type asks for it and the number is neither null nor empty. For
                           // example, with InventoryNumberInName true, InventoryNumber "INV-7" and
                           // Name "Pump", the name is "INV-7 Pump". An empty InventoryNumber gives
                           // just "Pump". The same rule is repeated for the second asset. The raw
                           // navigation entities are also copied into the result, so consumers can
                           // read related data without another query.
                           Id = s.Id,
                           FirstAssetId = s.FirstAssetId,
                           FirstAssetFullName = s.FirstAsset.AssetType.InventoryNumberInName && s.FirstAsset.InventoryNumber != null && s.FirstAsset.InventoryNumber != ""
                                                    ? s.FirstAsset.InventoryNumber + " " + s.FirstAsset.Name
                                                    : s.FirstAsset.Name,
                           LinkTypeId = s.LinkTypeId,
                           LinkDescription = s.Description,
                           SecondObjectId = s.SecondAssetId != null ? s.SecondAssetId : (s.SecondUserId != null ? s.SecondUserId : (s.SecondDepartmentId != null ? s.SecondDepartmentId : null)),
                           SecondObjectFullName = (s.SecondAssetId != null) ? (s.SecondAsset.AssetType.InventoryNumberInName && s.SecondAsset.InventoryNumber != null && s.SecondAsset.InventoryNumber != ""
                                                    ? s.SecondAsset.InventoryNumber + " " + s.SecondAsset.Name
                                                    : s.SecondAsset.Name) : (s.SecondUserId != null ? s.SecondUser.Name : (s.SecondDepartmentId != null ? s.SecondCompany.Name : "")),
                           SecondObjectType = s.SecondAssetId != null ? 1 : s.SecondUserId != null ? 2 : s.SecondDepartmentId != null ? 3 : 0,
                           SecondAssetId = s.SecondAssetId,
                           SecondUserId = s.SecondUserId,
                           SecondDepartmentId = s.SecondDepartmentId,
                           CreatorId = s.CreatorId,
                           Created = s.Created,
                           EditorId = s.EditorId,
                           Changed = s.Changed,
                           FirstAsset = s.FirstAsset,
                           SecondAsset = s.SecondAsset,
                           SecondCompany = s.SecondCompany,
                           SecondUser = s.SecondUser,
                           Creator = s.Creator,
                           AssetLinkType = s.AssetLinkType,
                           Editor = s.Editor
                       };
            }
        }
    }
}
