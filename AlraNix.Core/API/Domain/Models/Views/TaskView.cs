/*
 * Full read model of a task as returned to clients. It holds the task's own fields, flattened
 * creator details (login, contacts, company, role, time zone, IP), and service, status and
 * priority details. Multi-valued relations are paired strings of ids and display names. Name and
 * Description are stored raw in private fields and HTML-decoded on every read; every other
 * property is a plain auto-property.
 */
using System;
using System.Net;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskView
    {
        /// <summary>
        /// The setters store text unchanged, and decoding happens only in the getters.
        /// </summary>
        private string _name;
        private string _description;

        public string AssetIds { get; set; }

        public string Assets { get; set; }

        public string Categories { get; set; }

        public string CategoryIds { get; set; }

        public DateTime? Changed { get; set; }

        public DateTime? Closed { get; set; }

        public int? CompletionStatus { get; set; }

        public string CoordinatorIds { get; set; }

        public string Coordinators { get; set; }

        /// <summary>
        /// This flag is a string, unlike the bool flags such as IsCoordinatedByCurrentUser near the
        /// end.
        /// </summary>
        public string IsCoordinatedForCoordinators { get; set; }

        /// <summary>
        /// Created, CreatorId, CreatorCompanyId, CreatorRoleId, Id, PriorityId, ServiceId, StatusId
        /// and WorkflowId are not nullable. They read 0 or DateTime.MinValue when never set.
        /// Optional links such as ParentId, TypeId and EditorId stay null instead.
        /// </summary>
        public DateTime Created { get; set; }

        public string Creator { get; set; }

        public Guid? CreatorADGuid { get; set; }

        public string CreatorComments { get; set; }

        public int CreatorCompanyId { get; set; }

        public string CreatorCompanyName { get; set; }

        public string CreatorCompanyPath { get; set; }

        public string CreatorCurrentLanguage { get; set; }

        public string CreatorEmail { get; set; }

        public string CreatorIP { get; set; }

        public int CreatorId { get; set; }

        public bool CreatorIsArchive { get; set; }

        public string CreatorLogin { get; set; }

        public string CreatorMobilePhone { get; set; }

        public string CreatorPhone { get; set; }

        public string CreatorPosition { get; set; }

        public int CreatorRoleId { get; set; }

        public string CreatorTimeZone { get; set; }

        public string Data { get; set; }

        public DateTime? Deadline { get; set; }

        public string Description
        {
            // WebUtility.HtmlDecode turns entities back into characters on every read. For
            // example, a stored "Fix &lt;b&gt; &amp; retest" reads as "Fix <b> & retest". Reading
            // the value and writing it back stores the decoded text, so the next read decodes once
            // more.
            get { return WebUtility.HtmlDecode(this._description); }

            set { this._description = value; }
        }

        public int? EditorId { get; set; }

        public bool? Escalated { get; set; }

        public string Evaluation { get; set; }

        public int? EvaluationId { get; set; }

        public string ExecutorGroup { get; set; }

        public int? ExecutorGroupId { get; set; }

        public string ExecutorIds { get; set; }

        public string Executors { get; set; }

        /// <summary>
        /// Files, file names and file ids are each a single string, like the other multi-valued
        /// fields.
        /// </summary>
        public string FieryFields { get; set; }

        public string Files { get; set; }

        public string FileNames { get; set; }

        public string FileIds { get; set; }

        public decimal? Hours { get; set; }

        public int Id { get; set; }

        public bool IsClient { get; set; }

        public bool IsMassIncident { get; set; }

        public string Name
        {
            // This decodes the same way as Description. A stored "A &amp;amp; B" reads as "A &amp;
            // B". If that result is assigned back, the next read gives "A & B".
            get { return WebUtility.HtmlDecode(this._name); }

            set { this._name = value; }
        }

        public string ObserverIds { get; set; }

        public string Observers { get; set; }

        public int? ParentId { get; set; }

        public decimal? Price { get; set; }

        public string PriorityDescription { get; set; }

        public int PriorityId { get; set; }

        public string PriorityImage16Url { get; set; }

        public string PriorityName { get; set; }

        public DateTime? ReactionDate { get; set; }

        public DateTime? ReactionDateFact { get; set; }

        public DateTime? ResolutionDateFact { get; set; }

        public bool? ReactionOverdue { get; set; }

        public bool? ResolutionOverdue { get; set; }

        public string ServiceCode { get; set; }

        public string ServiceDescription { get; set; }

        public int ServiceId { get; set; }

        public bool ServiceIsArchive { get; set; }

        public bool ServiceIsPublic { get; set; }

        public string ServiceName { get; set; }

        public int? ServiceParentId { get; set; }

        public string ServicePath { get; set; }

        public string ServiceStage { get; set; }

        public int? ServiceStageId { get; set; }

        public string StatusDescription { get; set; }

        public int StatusId { get; set; }

        public string StatusImage16Url { get; set; }

        public string StatusImage24Url { get; set; }

        public bool StatusIsCommentRequired { get; set; }

        public bool StatusIsFixed { get; set; }

        public bool StatusIsFinal { get; set; }

        public string StatusName { get; set; }

        public int? TaskRepeatRuleId { get; set; }

        public string Type { get; set; }

        public int? TypeId { get; set; }

        public int WorkflowId { get; set; }

        /// <summary>
        /// IsConcurrence and IsCoordinatedByCurrentUser are plain bools, so they read false when
        /// never set.
        /// </summary>
        public bool IsConcurrence { get; set; }

        public bool IsCoordinatedByCurrentUser { get; set; }
    }
}
