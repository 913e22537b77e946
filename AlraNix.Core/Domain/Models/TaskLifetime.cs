using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Запись журнала заявки: a comment or a change (status, people, files) with the values before it.
    /// </summary>
    [Table("TaskLifetime")]
    public class TaskLifetime : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        public DateTime Date { get; set; }
        public int? EditorId { get; set; }
        public string Comments { get; set; }
        public bool IsPublic { get; set; } = true;
        /// <summary>New status; null when the status did not change.</summary>
        public int? StatusId { get; set; }
        public int? OldStatusId { get; set; }
        /// <summary>When the task entered the old status.</summary>
        public DateTime? OldStatusDate { get; set; }
        public int? CoordinationListId { get; set; }
        /// <summary>New values as shown: creator, executors, executor group, observers, files.</summary>
        public string Creator { get; set; }
        public string Executors { get; set; }
        public string ExecutorsGroup { get; set; }
        public string Participants { get; set; }
        public string Files { get; set; }
        /// <summary>Files added with this record, "id| name,id| name".</summary>
        public string AddedFiles { get; set; }
        /// <summary>Ids before the change, "1, 2".</summary>
        public string OldCreatorId { get; set; }
        public string OldExecutorsIds { get; set; }
        public string OldParticipantsIds { get; set; }
        public string OldCoordinatorsIds { get; set; }
        public string OldExecutorGroupMembersIds { get; set; }
        public string OldExecutorGroupOperatorIds { get; set; }

        [Column("RelatedUsersIdsXml", TypeName = "xml")]
        public string RelatedUsersIdsXmlMapped { get; set; }

        [NotMapped]
        public XElement RelatedUsersIdsXml { get => RelatedUsersIdsXmlMapped.ToXml(); set => RelatedUsersIdsXmlMapped = value?.ToString(); }

        [ForeignKey("TaskId"), InverseProperty("TaskLifetimes")] public virtual Task Task { get; set; }
        [ForeignKey("EditorId")] public virtual User User { get; set; }
        [ForeignKey("StatusId"), InverseProperty("TaskLifetimes")] public virtual Status Status { get; set; }
        [ForeignKey("OldStatusId")] public virtual Status OldStatus { get; set; }
        [ForeignKey("CoordinationListId")] public virtual CoordinationList CoordinationList { get; set; }

        /// <summary>
        /// AddedFiles was cached before the save with predicted ids; puts the ids the files got.
        /// True when it changed.
        /// </summary>
        public bool CheckAddedFiles()
        {
            if (Task == null || string.IsNullOrEmpty(AddedFiles)) return false;
            var names = Models.Task.ParseFiles(AddedFiles);
            var used = new HashSet<int>();
            var fixedNames = names.Select(n =>
            {
                var f = Task.TaskFiles.Where(tf => tf.Name == n.Value && tf.FieldId == null && !used.Contains(tf.Id))
                    .OrderBy(tf => tf.Id == n.Key ? 0 : 1).ThenByDescending(tf => tf.Id).FirstOrDefault();
                if (f == null) return n;
                used.Add(f.Id);
                return new KeyValuePair<int, string>(f.Id, n.Value);
            }).ToList();
            var value = string.Join(",", fixedNames.Select(n => n.Key + "| " + n.Value));
            if (value == AddedFiles) return false;
            AddedFiles = value;
            return true;
        }
    }
}
