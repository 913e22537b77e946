using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Sets of the asset, knowledge base, mail import, notification, filter and integration entities.
    /// </summary>
    public partial class AlraNixDataContext
    {
        public virtual DbSet<ApiLogging> ApiLogging { get; set; }
        public virtual DbSet<ApiTempFile> ApiTempFiles { get; set; }
        public virtual DbSet<Asset> Assets { get; set; }
        public virtual DbSet<AssetFieldValue> AssetFieldValues { get; set; }
        public virtual DbSet<AssetFile> AssetFiles { get; set; }
        public virtual DbSet<AssetHistory> AssetHistories { get; set; }
        public virtual DbSet<AssetLinkType> AssetLinkTypes { get; set; }
        public virtual DbSet<AssetType> AssetTypes { get; set; }
        public virtual DbSet<AssetTypeField> AssetTypeFields { get; set; }
        public virtual DbSet<AssetTypeFieldComboBox> AssetTypeFieldComboBoxes { get; set; }
        public virtual DbSet<AssetZabbixProfile> AssetZabbixProfiles { get; set; }
        public virtual DbSet<AssetZabbixProfileSoftware> AssetZabbixProfileSoftwares { get; set; }
        public virtual DbSet<AssetZabbixProfileTemplate> AssetZabbixProfileTemplates { get; set; }
        public virtual DbSet<Asterisk> Asterisks { get; set; }
        public virtual DbSet<AsteriskRoute> AsteriskRoutes { get; set; }
        public virtual DbSet<EventLog> EventLog { get; set; }
        public virtual DbSet<ExportTemplate> ExportTemplates { get; set; }
        public virtual DbSet<ExportTemplateType> ExportTemplateTypes { get; set; }
        public virtual DbSet<Extension> Extensions { get; set; }
        public virtual DbSet<ExtensionsData> ExtensionsData { get; set; }
        public virtual DbSet<Filter> Filter { get; set; }
        public virtual DbSet<FilterNotificationRule> FilterNotificationRule { get; set; }
        public virtual DbSet<FilterPermission> FilterPermissions { get; set; }
        public virtual DbSet<Gauge> Gauges { get; set; }
        public virtual DbSet<IMAccountRule> IMAccountRules { get; set; }
        public virtual DbSet<IMAccountRuleCategory> IMAccountRuleCategories { get; set; }
        public virtual DbSet<IMAccountRuleCompany> IMAccountRuleCompanies { get; set; }
        public virtual DbSet<IMAccountRuleTag> IMAccountRuleTags { get; set; }
        public virtual DbSet<IMAccountRuleUser> IMAccountRuleUsers { get; set; }
        public virtual DbSet<IMTag> IMTags { get; set; }
        public virtual DbSet<ImportMail> ImportMails { get; set; }
        public virtual DbSet<ImportMailAccount> ImportMailAccounts { get; set; }
        public virtual DbSet<ImportMailMessageFile> ImportMailMessageFiles { get; set; }
        public virtual DbSet<KBDocument> KBDocuments { get; set; }
        public virtual DbSet<KBDocumentFile> KBDocumentFiles { get; set; }
        public virtual DbSet<KBDocumentTag> KBDocumentTags { get; set; }
        public virtual DbSet<KBFolder> KBFolders { get; set; }
        public virtual DbSet<KBFolderPermission> KBFolderPermissions { get; set; }
        public virtual DbSet<KBPermission> KBPermissions { get; set; }
        public virtual DbSet<KBTag> KBTags { get; set; }
        public virtual DbSet<KBTagSynonym> KBTagSynonyms { get; set; }
        public virtual DbSet<Notification> Notifications { get; set; }
        public virtual DbSet<NotificationAttachment> NotificationAttachments { get; set; }
        public virtual DbSet<NotificationRepetition> NotificationRepetitions { get; set; }
        public virtual DbSet<NotificationRule> NotificationRules { get; set; }
        public virtual DbSet<NotificationRuleTemplate> NotificationRuleTemplates { get; set; }
        public virtual DbSet<NotificationTemplate> NotificationTemplates { get; set; }
        public virtual DbSet<PushNotification> PushNotifications { get; set; }
        public virtual DbSet<PushNotificationDevice> PushNotificationDevices { get; set; }
        public virtual DbSet<Questionnaire> Questionnaires { get; set; }
        public virtual DbSet<QuestionnaireAnswer> QuestionnaireAnswers { get; set; }
        public virtual DbSet<QuestionnaireQuestion> QuestionnaireQuestions { get; set; }
        public virtual DbSet<Screenshot> Screenshots { get; set; }

        /// <summary>Second name of <see cref="Filter"/> used by some screens.</summary>
        public IQueryable<Filter> Filters => Filter;
    }
}
