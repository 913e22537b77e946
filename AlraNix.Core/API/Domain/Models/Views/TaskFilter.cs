/*
 * Query criteria for task lists. Each date criterion comes as a plain field plus LessThan and
 * MoreThan companions, and all of them are nullable. Id criteria arrive as strings. Each ArrayOf
 * property turns its string into an int array through RequestHelper.GetIdsFromString at the moment
 * it is read.
 */
using System;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskFilter
    {
        /// <summary>
        /// Every date criterion is nullable, so a filter that sets none of them leaves all of them
        /// null.
        /// </summary>
        public DateTime? ChangedLessThan { get; set; }

        public DateTime? ChangedMoreThan { get; set; }

        public DateTime? Changed { get; set; }

        public DateTime? CreatedLessThan { get; set; }

        public DateTime? CreatedMoreThan { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? ClosedLessThan { get; set; }

        public DateTime? ClosedMoreThan { get; set; }

        public DateTime? Closed { get; set; }

        public DateTime? DeadlineLessThan { get; set; }

        public DateTime? DeadlineMoreThan { get; set; }

        public DateTime? Deadline { get; set; }

        public DateTime? ReactionDateLessThan { get; set; }

        public DateTime? ReactionDateMoreThan { get; set; }

        public DateTime? ReactionDate { get; set; }

        public DateTime? ReactionDateFactLessThan { get; set; }

        public DateTime? ReactionDateFactMoreThan { get; set; }

        public DateTime? ReactionDateFact { get; set; }

        public DateTime? ResolutionDateFactLessThan { get; set; }

        public DateTime? ResolutionDateFactMoreThan { get; set; }

        public DateTime? ResolutionDateFact { get; set; }

        /// <summary>
        /// These flags have three states: null, true and false. The nullable type keeps an unset
        /// flag apart from an explicit false.
        /// </summary>
        public bool? ResolutionOverdue { get; set; }

        public bool? ReactionOverdue { get; set; }

        /// <summary>
        /// Id lists are kept as raw strings. The ArrayOf properties below parse them and are never
        /// stored.
        /// </summary>
        public string TypeIds { get; set; }

        public string StatusIds { get; set; }

        public string PriorityIds { get; set; }

        public string ServiceIds { get; set; }

        public string EditorIds { get; set; }

        public string CreatorIds { get; set; }

        public string ExecutorIds { get; set; }

        public string ExecutorGroupIds { get; set; }

        public string ObserverIds { get; set; }

        public string CategoryIds { get; set; }

        public string AssetIds { get; set; }

        public string ParentIds { get; set; }

        /// <summary>
        /// This value is computed, not stored. Every read calls GetIdsFromString again on the
        /// current ParentIds, so the array follows later changes to the string. A caller that reads
        /// it in a loop pays for a parse on each read.
        /// </summary>
        public int[] ArrayOfParentIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.ParentIds);
            }
        }
        
        /// <summary>
        /// This follows the same pattern for TypeIds. There is no setter, so the result can change
        /// only through the string.
        /// </summary>
        public int[] ArrayOfTypeIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.TypeIds);
            }
        }

        /// <summary>
        /// Each read parses the current StatusIds.
        /// </summary>
        public int[] ArrayOfStatusIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.StatusIds);
            }
        }

        public int[] ArrayOfPriorityIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.PriorityIds);
            }
        }

        public int[] ArrayOfServiceIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.ServiceIds);
            }
        }

        public int[] ArrayOfEditorIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.EditorIds);
            }
        }

        public int[] ArrayOfCreatorIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.CreatorIds);
            }
        }

        /// <summary>
        /// Each read parses the current ExecutorIds. ArrayOfExecutorGroupIds below reads a separate
        /// string.
        /// </summary>
        public int[] ArrayOfExecutorIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.ExecutorIds);
            }
        }

        public int[] ArrayOfExecutorGroupIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.ExecutorGroupIds);
            }
        }

        public int[] ArrayOfObserverIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.ObserverIds);
            }
        }

        public int[] ArrayOfCategoryIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.CategoryIds);
            }
        }

        /// <summary>
        /// This is the last parsed list. Like the others, it reads AssetIds at call time.
        /// </summary>
        public int[] ArrayOfAssetIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.AssetIds);
            }
        }
    }
}
