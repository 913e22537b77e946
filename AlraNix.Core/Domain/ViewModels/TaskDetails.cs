/*
 * Holds one task's data in flat form for display. Three text properties are HTML-encoded each time
 * they are read. Custom field values are looked up by id, first in a comma-and-pipe list and then
 * in XML text. A static table of expression bindings copies members of Models.Task into the
 * matching TaskDetails properties. That table is built once when the type is initialized, and
 * every caller shares it.
 */
using System;
using AlraNix.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
using System.Dynamic;
using System.Xml;
using System.Net;
using AlraNix.Domain.Helpers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Most members are plain auto-properties that something outside this class fills in. Only
    /// Name, Description and Comment change the value on the way out, and only UnshowFields ignores
    /// what is assigned. The binding table sets only the properties it has a key for. Others, such
    /// as Comment, Executors, Data, CreatorData and TaskTypeFields, keep their defaults until other
    /// code assigns them.
    /// </summary>
    public class TaskDetails
    {
        public int Id { get; set; }
        public int PriorityId { get; set; }
        public int StatusId { get; set; }
        public int ServiceId { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Holds the raw, unencoded text. Encoding is applied only by the getter, so code inside
        /// this class that reads the field directly sees the original characters.
        /// </summary>
        private string _name;
        public string Name
        {
            // Every read HTML-encodes the stored text, and null passes through unchanged. The
            // setter stores the value as given, so assigning a read value back encodes it twice.
            // For example, "a<b" reads as "a&lt;b", and after a set and another read it becomes
            // "a&amp;lt;b".
            get => _name is null ? _name : WebUtility.HtmlEncode(_name);
            set => _name = value;
        }


        private string _description;
        /// <summary>
        /// Description works like Name: null stays null, and any other value is encoded on every
        /// read. For example, "x &amp; y" reads back as "x &amp;amp; y".
        /// </summary>
        public string Description
        {
            get => _description is null ? _description : WebUtility.HtmlEncode(_description);
            set => _description = value;
        }

        private string _comment;
        /// <summary>
        /// Comment follows the same read-encoding rule as Name and Description. The setter stores
        /// whatever it is given.
        /// </summary>
        public string Comment
        {
            get => _comment is null ? _comment : WebUtility.HtmlEncode(_comment);
            set => _comment = value;
        }
        /// <summary>
        /// Unlike Comment, UserComment is returned exactly as stored, with no HTML encoding.
        /// </summary>
        public string UserComment { get; set; }
        public DateTime? DateComment { get; set; }
        public DateTime? Deadline { get; set; }
        public double? ResolutionTimeLeft { get; set; }
        public string LeftOrDead { get; set; }
        public DateTime? ReactionDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Changed { get; set; }
        public DateTime? Closed { get; set; }
        public int CreatorId { get; set; }
        public string CreatorDepartment { get; set; }
        public int? EditorId { get; set; }
        public string Executors { get; set; }
        public string TaskTree { get; set; }
        public string CacheExecutors { get; set; }
        public string ExecutorGroup { get; set; }
        public int? ExecutorGroupId { get; set; }
        public string ExecutorCompany { get; set; }
        public string Coordinators { get; set; }
        public string Participants { get; set; }
        public string Files { get; set; }
        public string Assets { get; set; }
        public string AssetsCache { get; set; }
        public string ActualAssets { get; set; }
        public string Categories { get; set; }
        public string CategoriesCache { get; set; }
        public string ActualCategories { get; set; }
        public string HoursMinutes { get; set; }
        public decimal? Hours { get; set; }
        public decimal? Price { get; set; }
        public bool? ReactionOverdue { get; set; }
        public bool? ResolutionOverdue { get; set; }
        public bool? Escalated { get; set; }
        public bool StatusIsFinal { get; set; }
        public bool StatusIsFixed { get; set; }
        public bool StatusIsPaused { get; set; }
        public string RowClass { get; set; }
        public bool HasChildren { get; set; }
        public bool HasAttachment { get; set; }
        public bool NoExecutors { get; set; }
        public bool Visited { get; set; }
        public string AttachmentIcon { get; set; }
        public string PriorityName { get; set; }
        public string StatusName { get; set; }
        public string StatusIcon { get; set; }
        public string PriorityIcon { get; set; }
        public string ServiceName { get; set; }
        public string ServiceNamePath { get; set; }
        public string TypeName { get; set; }
        public int TypeId { get; set; }
        public string TypeIcon { get; set; }
        public string CreatorName { get; set; }
        public string CreatorPhone { get; set; }
        public string CreatorEmail { get; set; }
        public string CreatorData { get; set; }
        public string CustomerKey { get; set; }
        public string EditorName { get; set; }
        public string Lifetime { get; set; }
        public bool LifetimeNotShow { get; set; }
        public string Data { get; set; }
        public string FileLinks { get; set; }
        public string EvaluationName { get; set; }
        public int? EvaluationId { get; set; }
        public int? CompletionStatus { get; set; }
        public DateTime? LastStatusChangedDate { get; set; }
        public DateTime? ReactionDateFact { get; set; }
        public DateTime? ResolutionDate { get; set; }
        public DateTime? ResolutionDateFact { get; set; }
        public string ResolutionTimePlan { get; set; }
        public string AdditionalFiles { get; set; }
        public int? IssuerId { get; set; }
        public string IssuerName { get; set; }
        public string ResolutionTimeFact { get; set; }
        public string ReactionTimePlan { get; set; }
        public string ReactionTimeFact { get; set; }
        public string ClientReactionTimeFact { get; set; }
        public string ClearResolutionTimeFact { get; set; }
        public string DeviceName { get; set; }
        public string DeviceVersion { get; set; }
        public string Workflow { get; set; }
        public string ServiceLevel { get; set; }
        public string StringData { get; set; }
        public bool MassIncidents { get; set; }
        /// <summary>
        /// Each read returns the shared empty int array, and the setter throws away the assigned
        /// value. As a result, this property never carries any field ids.
        /// </summary>
        public int[] UnshowFields { get => Array.Empty<int>(); set { } }
        public string JsonData { get; set; }

        /// <summary>
        /// Looks up a custom field's value by numeric id. AdditionalFiles is searched first, and
        /// its match wins. If there is no match there, the first XML element in Data whose "id"
        /// attribute matches supplies the value. It returns an empty string when neither source has
        /// the id or Data is null.
        /// </summary>
        public string GetAttribute(int id)
        {
            // A null or empty AdditionalFiles skips the list search and goes straight to the XML
            // lookup.
            if (!string.IsNullOrEmpty(AdditionalFiles))
            {
                // The list is split on commas, and each entry is split on '|'. Only entries with
                // exactly two parts are kept, so "5|a|b" and an empty entry are skipped. For
                // example, with "3|a.pdf,7|b.doc", id 7 returns "b.doc" and id 5 falls through to
                // Data. The query is lazy and stops at the first match. So a non-numeric id part
                // throws FormatException only if it is reached before the match.
                var el = AdditionalFiles.Split(',').Select(x => x.Split('|')).Where(x => x.Length == 2).Select(x => new { FieldId = int.Parse(x[0]), Name = x[1] }).FirstOrDefault(f => f.FieldId == id);
                if (el != null) return el.Name;
            }
            // Only null stops here. An empty but non-null Data is still passed to ToXElement.
            if (Data == null) return string.Empty;
            // This walks every descendant element in document order and takes the first one whose
            // "id" attribute equals the id. The id is formatted with the invariant culture so the
            // text does not depend on the current locale. Elements without an "id" attribute are
            // skipped.
            var node = Data.ToXElement().DescendantNodes().Select(n => new { n, xElement = n as XElement }).Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString(CultureInfo.InvariantCulture)).Select(a => a.n).FirstOrDefault() as XElement;
            if (node is null) return string.Empty;
            // XElement.Value joins the text of the element and all its descendants. An element
            // with no text gives an empty string, not null.
            return node.Value;
        }

        /// <summary>
        /// Does the same id-based XML lookup as the second half of GetAttribute, but over
        /// CreatorData. It never consults AdditionalFiles. Null CreatorData returns an empty
        /// string.
        /// </summary>
        public string GetUserAttribute(int id)
        {
            if (CreatorData == null) return string.Empty;
            // The same rule applies here: elements without an "id" attribute are
            // skipped.
            var node = CreatorData.ToXElement().DescendantNodes().Select(n => new { n, xElement = n as XElement }).Where(a => a.xElement != null && a.n.NodeType == XmlNodeType.Element && (string)a.xElement.Attribute("id") == id.ToString(CultureInfo.InvariantCulture)).Select(a => a.n).FirstOrDefault() as XElement;
            if (node is null) return string.Empty;
            return node.Value;
        }

        /// <summary>
        /// Builds a fresh dictionary on each call. The keys are TaskDetails property names. Each
        /// value is a MemberBinding that assigns that property the result of invoking a small
        /// lambda on one shared Task parameter. The bindings can go into a member-initialization
        /// expression, and keying them by name lets a caller choose a subset.
        /// </summary>
        public static IDictionary<string, MemberBinding> GetTaskToTaskDetailsBindings()
        {
            var taskType = typeof(Models.Task);
            // Type.GetProperties() with no flags returns public instance and static properties, so
            // the static TaskToTaskDetailsBindings is also in this map. A key used below that is
            // not a property name throws KeyNotFoundException. Because the static field calls this
            // method, that error surfaces as a TypeInitializationException the first time the type
            // is used.
            var props = typeof(TaskDetails).GetProperties().ToDictionary(x => x.Name, x => x);
            // Every Invoke below applies its lambda to this one ParameterExpression. An expression
            // that uses these bindings must therefore take this same parameter object as its
            // input.
            var task = Expression.Parameter(taskType, "task");

            // Простые
            var id = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.Id), task);
            var priorityId = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.PriorityId), task);
            var statusId = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.StatusId), task);
            var serviceId = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.ServiceId), task);
            var parentId = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.ParentId), task);
            var path = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Path), task);
            var name = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Name), task);
            var description = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Description), task);
            var deadline = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.Deadline), task);
            var resolutionTimeLeft = Expression.Invoke((Expression<Func<Models.Task, double?>>)(t => t.ResolutionTimeLeft), task);
            var reactionDate = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.ReactionDate), task);
            var reactionDateFact = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.ReactionDateFact), task);
            var resolutionDateFact = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.ResolutionDateFact), task);
            var created = Expression.Invoke((Expression<Func<Models.Task, DateTime>>)(t => t.Created), task);
            var changed = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.Changed), task);
            var closed = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.Closed), task);
            var lastdate = Expression.Invoke((Expression<Func<Models.Task, DateTime?>>)(t => t.LastStatusChangedDate), task);
            var creatorId = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.CreatorId), task);
            // This value follows Creator, then Company, before reading FullName. If the expression
            // is compiled and run in memory, a null Creator or Company throws.
            var creatorDepartment = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Creator.Company.FullName), task);
            // When EditorId is null, the creator's id is used instead. For example, EditorId null
            // with CreatorId 12 yields 12. Since CreatorId is a non-nullable int, this binding
            // never produces null.
            var editorId = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.EditorId ?? t.CreatorId), task);
            var coordinators = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Coordinators), task);
            var participants = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Participants), task);
            var files = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Files), task);
            var hours = Expression.Invoke((Expression<Func<Models.Task, decimal?>>)(t => t.Hours), task);
            var price = Expression.Invoke((Expression<Func<Models.Task, decimal?>>)(t => t.Price), task);
            var reactionOverdue = Expression.Invoke((Expression<Func<Models.Task, bool?>>)(t => t.ReactionOverdue), task);
            var resolutionOverdue = Expression.Invoke((Expression<Func<Models.Task, bool?>>)(t => t.ResolutionOverdue), task);
            var escalated = Expression.Invoke((Expression<Func<Models.Task, bool?>>)(t => t.Escalated), task);
            // True when the task's Tasks collection holds at least one element.
            var hasChildren = Expression.Invoke((Expression<Func<Models.Task, bool>>)(t => t.Tasks.Any()), task);
            var priorityName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Priority.Name), task);
            var statusName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Status.Name), task);
            var statusIsFinal = Expression.Invoke((Expression<Func<Models.Task, bool>>)(t => t.Status.IsFinal), task);
            var statusIsFixed = Expression.Invoke((Expression<Func<Models.Task, bool>>)(t => t.Status.IsFixed), task);
            // The source flag is the status's IsDeadlineAccountingPaused, even though the target
            // property is named StatusIsPaused.
            var statusIsPaused = Expression.Invoke((Expression<Func<Models.Task, bool>>)(t => t.Status.IsDeadlineAccountingPaused), task);
            var statusIcon = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Status.Image16), task);
            var priorityIcon = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Priority.Image16), task);
            var serviceName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Service.Name), task);
            var serviceNamePath = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Service.BreadCrumbs), task);
            var typeId = Expression.Invoke((Expression<Func<Models.Task, int>>)(t => t.TypeId), task);
            var typeIcon = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.TaskType.Image16), task);
            var creatorName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Creator.Name), task);
            // Unlike EditorId, this has no creator fallback. A task with no editor therefore gets
            // EditorId equal to the creator's id but an empty EditorName.
            var editorName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.EditorId != null ? t.Editor.Name : string.Empty), task);
            var evaluationId = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.EvaluationId), task);
            var completionStatus = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.CompletionStatus), task);
            // A task with no executor group gets an empty string rather than null. ExecutorGroupId
            // is bound separately and can still be null.
            var executorGroup = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.ExecutorGroup != null ? t.ExecutorGroup.Name : string.Empty), task);
            var executorGroupId = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.ExecutorGroupId), task);
            var additionalFiles = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.AdditionalFiles), task);
            // The id is read through the Issuer navigation, not from a key column on Task. The int
            // result is widened to int? to fit the property.
            var issuerId = Expression.Invoke((Expression<Func<Models.Task, int?>>)(t => t.Issuer.Id), task);
            var issuerName = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Issuer.Name), task);
            // Task.Categories feeds CategoriesCache, not Categories. The same pattern applies
            // below: Assets feeds AssetsCache, and Executors feeds CacheExecutors. The like-named
            // TaskDetails properties Categories, Assets and Executors stay unbound.
            var cacheCategories = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Categories), task);
            var cacheAssets = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Assets), task);
            var cacheExecutors = Expression.Invoke((Expression<Func<Models.Task, string>>)(t => t.Executors), task);

            // Each key is the same string used to look up the property in props. Keeping the two
            // in step makes the key name exactly the property that the binding assigns.
            var res = new Dictionary<string, MemberBinding>
            {
                { "Id", Expression.Bind(props["Id"], id) },
                { "PriorityId", Expression.Bind(props["PriorityId"], priorityId) },
                { "StatusId", Expression.Bind(props["StatusId"], statusId) },
                { "ServiceId", Expression.Bind(props["ServiceId"], serviceId) },
                { "ParentId", Expression.Bind(props["ParentId"], parentId) },
                { "Path", Expression.Bind(props["Path"], path) },
                { "Name", Expression.Bind(props["Name"], name) },
                { "Description", Expression.Bind(props["Description"], description) },
                { "Deadline", Expression.Bind(props["Deadline"], deadline) },
                { "ResolutionTimeLeft", Expression.Bind(props["ResolutionTimeLeft"], resolutionTimeLeft) },
                { "ReactionDate", Expression.Bind(props["ReactionDate"], reactionDate) },
                { "ReactionDateFact", Expression.Bind(props["ReactionDateFact"], reactionDateFact) },
                { "ResolutionDateFact", Expression.Bind(props["ResolutionDateFact"], resolutionDateFact) },
                { "Created", Expression.Bind(props["Created"], created) },
                { "Changed", Expression.Bind(props["Changed"], changed) },
                { "Closed", Expression.Bind(props["Closed"], closed) },
                { "LastStatusChangedDate", Expression.Bind(props["LastStatusChangedDate"], lastdate) },
                { "CreatorId", Expression.Bind(props["CreatorId"], creatorId) },
                { "CreatorDepartment", Expression.Bind(props["CreatorDepartment"], creatorDepartment) },
                { "EditorId", Expression.Bind(props["EditorId"], editorId) },
                { "Coordinators", Expression.Bind(props["Coordinators"], coordinators) },
                { "Participants", Expression.Bind(props["Participants"], participants) },
                { "Files", Expression.Bind(props["Files"], files) },
                { "Hours", Expression.Bind(props["Hours"], hours) },
                { "Price", Expression.Bind(props["Price"], price) },
                { "ReactionOverdue", Expression.Bind(props["ReactionOverdue"], reactionOverdue) },
                { "ResolutionOverdue", Expression.Bind(props["ResolutionOverdue"], resolutionOverdue) },
                { "Escalated", Expression.Bind(props["Escalated"], escalated) },
                { "HasChildren", Expression.Bind(props["HasChildren"], hasChildren) },
                { "PriorityName", Expression.Bind(props["PriorityName"], priorityName) },
                { "StatusName", Expression.Bind(props["StatusName"], statusName) },
                { "StatusIsFinal", Expression.Bind(props["StatusIsFinal"], statusIsFinal) },
                { "StatusIsFixed", Expression.Bind(props["StatusIsFixed"], statusIsFixed) },
                { "StatusIsPaused", Expression.Bind(props["StatusIsPaused"], statusIsPaused) },
                { "StatusIcon", Expression.Bind(props["StatusIcon"], statusIcon) },
                { "PriorityIcon", Expression.Bind(props["PriorityIcon"], priorityIcon) },
                { "ServiceName", Expression.Bind(props["ServiceName"], serviceName) },
                { "ServiceNamePath", Expression.Bind(props["ServiceNamePath"], serviceNamePath) },
                { "TypeId", Expression.Bind(props["TypeId"], typeId) },
                { "TypeIcon", Expression.Bind(props["TypeIcon"], typeIcon) },
                { "CreatorName", Expression.Bind(props["CreatorName"], creatorName) },
                { "EditorName", Expression.Bind(props["EditorName"], editorName) },
                { "AdditionalFiles", Expression.Bind(props["AdditionalFiles"], additionalFiles) },
                { "EvaluationId", Expression.Bind(props["EvaluationId"], evaluationId) },
                { "CompletionStatus", Expression.Bind(props["CompletionStatus"], completionStatus) },
                { "ExecutorGroup", Expression.Bind(props["ExecutorGroup"], executorGroup) },
                { "ExecutorGroupId", Expression.Bind(props["ExecutorGroupId"], executorGroupId) },
                { "IssuerId", Expression.Bind(props["IssuerId"], issuerId) },
                { "IssuerName", Expression.Bind(props["IssuerName"], issuerName) },
                { "CategoriesCache", Expression.Bind(props["CategoriesCache"], cacheCategories) },
                { "AssetsCache", Expression.Bind(props["AssetsCache"], cacheAssets) },
                { "CacheExecutors", Expression.Bind(props["CacheExecutors"], cacheExecutors) }
            };
            return res;
        }

        /// <summary>
        /// Built once during type initialization, so every caller shares this one Dictionary
        /// instance. It is exposed through a mutable interface, so adding or removing entries
        /// changes the table for all later users; treat it as read-only.
        /// </summary>
        private static readonly IDictionary<string, MemberBinding> TaskDetailsBinding = GetTaskToTaskDetailsBindings();
        /// <summary>
        /// Returns the cached instance, not a new copy. Call GetTaskToTaskDetailsBindings instead
        /// when an independent dictionary is needed.
        /// </summary>
        public static IDictionary<string, MemberBinding> TaskToTaskDetailsBindings { get => TaskDetailsBinding; }
        public TaskDetailsTypeField[] TaskTypeFields { get; set; }
    }
}
