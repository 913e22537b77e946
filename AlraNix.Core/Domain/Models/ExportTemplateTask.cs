/*
 * Links an export template to tasks through pairs of service and task type, and fills Word or
 * Excel exports of one task with its macro values. On save, the id lists posted in the ListService
 * and ListTaskType form fields are expanded into link rows. Stored pairs that are no longer posted
 * are removed and new pairs are added, before the template's own save logic runs. At export time
 * the task is looked up by id, and its macros are substituted into the document body or the shared
 * string table. GetListTemplates collects the templates that a given task may use.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Шаблон для заявок
    /// </summary>
    [Table("ExportTemplateTask")]
    public class ExportTemplateTask : EntityBase, IEntity, IExportTemplate
    {
        public ExportTemplateTask()
        {
        }

        /// <summary>
        /// Code
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Code
        /// </summary>
        public int ExportTemplateId { get; set; }

        /// <summary>
        /// Code
        /// </summary>
        public int? TaskTypeId { get; set; }

        /// <summary>
        /// Code
        /// </summary>
        public int? ServiceId { get; set; }
        
        /// <summary>
        /// ExportTemplate
        /// </summary>
        [ForeignKey("ExportTemplateId")]
        public virtual ExportTemplate ExportTemplate { get; set; }
        
        /// <summary>
        /// Service
        /// </summary>
        [ForeignKey("ServiceId")]
        public virtual Service Service { get; set; }

        /// <summary>
        /// TaskType
        /// </summary>
        [ForeignKey("TaskTypeId")]
        public virtual TaskType TaskType { get; set; }

        public void SetCreateParams(AlraNixDataContext dc, ExportTemplate entity, ViewData viewData,
            bool isCreate)
        {
            // Only sets this view flag; the context, template and create flag are not read here.
            viewData["isTaskTemplate"] = true;
        }

        public void SetSaveParams(AlraNixDataContext dc, ExportTemplate entity, HttpRequest request,
            IFormFile file, string userName, bool isNewFile)
        {
            var listServiceId = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(request, "ListService"));
            var listTaskTypeId = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(request, "ListTaskType"));
            // The link rows are updated first, then the template's own save logic runs with the
            // same request, file and user.
            SetExportTemplateTasks(dc, listServiceId, listTaskTypeId, entity);
            entity.SetSaveParams(dc, entity, request, file, userName, isNewFile);
        }

        public void DeleteRelatedEntities(AlraNixDataContext dc, ExportTemplate exportTemplate)
        {
            // The link rows are only marked as deleted in the context; nothing is saved here.
            dc.ExportTemplateTasks.RemoveRange(exportTemplate.ExportTemplateTasks);
        }

        public void GetExportWordFile(Body body, AlraNixDataContext dc, int entityId, ExportTemplate entity,
            string userTimeZoneId, int id)
        {
            var exportTemplateMacros = SetMacroses(dc, entityId, userTimeZoneId, id);
            // SetMacroses returns null when no task has that id, and the body is then left
            // unchanged.
            exportTemplateMacros?.ReplaceMacroses(body);
        }

        public void GetExportExcelFile(SharedStringTable sharedStringTable, AlraNixDataContext dc, int entityId,
            ExportTemplate template, string userTimeZoneId, int id)
        {
            var exportTemplateMacros = SetMacroses(dc, entityId, userTimeZoneId, id);
            // As with the Word export, a missing task leaves the shared strings unchanged.
            exportTemplateMacros?.ReplaceInnerXml(sharedStringTable);
        }

        private static ExportTemplateMacros SetMacroses(AlraNixDataContext dc, int entityId, string userTimeZoneId,
            int userId)
        {
            var exportTemplateMacros = new ExportTemplateMacros();
            // SingleOrDefault gives null when no task matches, and throws if more than one does.
            var task = dc.Tasks.SingleOrDefault(model => model.Id == entityId);
            if (task == null)
                return null;
            exportTemplateMacros.SetTaskMacroses(dc, task, userTimeZoneId, userId);

            return exportTemplateMacros;
        }

        private void SetExportTemplateTasks(AlraNixDataContext dc, int[] listServiceId, int[] listTaskTypeId,
            ExportTemplate entity)
        {
            // A template with Id 0 has not been stored yet, so the new links are simply assigned.
            if (entity.Id == 0)
            {
                entity.ExportTemplateTasks = GetExportTemplateTask(listServiceId, listTaskTypeId);
            }
            else
            {
                var list = GetExportTemplateTask(listServiceId, listTaskTypeId);

                // Removes stored links whose pair is not in the posted list. For example, stored
                // (1,null),(2,null) and posted services [2,3] remove (1,null), keep (2,null) and
                // add (3,null).
                dc.ExportTemplateTasks.RemoveRange(entity.ExportTemplateTasks.Where(t =>
                    list.All(m => m.ServiceId != t.ServiceId || m.TaskTypeId != t.TaskTypeId)));
                // Rows removed above still sit in the in-memory collection, but they never match a
                // posted pair, so they do not block an add.
                entity.ExportTemplateTasks.AddRange(list.Where(t =>
                    entity.ExportTemplateTasks.All(at => at.ServiceId != t.ServiceId || at.TaskTypeId != t.TaskTypeId)));
            }
        }

        private static ICollection<ExportTemplateTask> GetExportTemplateTask(int[] listServiceId, int[] listTaskTypeId)
        {
            // With both lists filled, every service is paired with every task type, so services
            // [1,2] and type [5] give (1,5),(2,5). With one list empty, that side stays null. With
            // both empty, the result is empty, so an update removes every link.
            var list = new List<ExportTemplateTask>();
            if (listServiceId.Length != 0)
            {
                if (listTaskTypeId.Length != 0)
                {
                    foreach (var serviceId in listServiceId)
                    {
                        list.AddRange(listTaskTypeId.Select(t1 => new ExportTemplateTask
                            { ServiceId = serviceId, TaskTypeId = t1 }));
                    }
                }
                else
                {
                    list.AddRange(listServiceId.Select(t => new ExportTemplateTask { ServiceId = t }));
                }
            }
            else
            {
                if (listTaskTypeId.Length != 0)
                {
                    list.AddRange(listTaskTypeId.Select(t => new ExportTemplateTask { TaskTypeId = t }));
                }
            }

            return list;
        }

        internal static Dictionary<int, string> GetListTemplates(AlraNixDataContext dc, Task entity, int typeId)
        {
            // Maps template id to description. When an id turns up more than once, the first
            // description found is kept.
            var data = new Dictionary<int, string>();
            if (entity != null)
            {
                if (entity.TaskType != null)
                {
                    // Uses the task type's links that either match the task's service or have no
                    // service.
                    foreach (var model in entity.TaskType.ExportTemplateTasks.Where(model =>
                                 model.ServiceId == entity.ServiceId || model.ServiceId == null))
                        if (!data.ContainsKey(model.ExportTemplateId))
                            data.Add(model.ExportTemplateId, model.ExportTemplate.Description);
                }

                // Adds the service's links that have no task type.
                foreach (var model in entity.Service.ExportTemplateTasks.Where(model => model.TaskTypeId == null))
                {
                    if (!data.ContainsKey(model.ExportTemplateId))
                        data.Add(model.ExportTemplateId, model.ExportTemplate.Description);
                }
            }

            // Templates of the given type that are not default (IsDefault false or null) and have
            // no task links at all are added for every task, even when entity is null.
            foreach (var model in dc.ExportTemplates.Where(model => model.ExportTemplateTypeId == typeId && model.IsDefault != true)
               .Where(item => !dc.ExportTemplateTasks.Any(model => model.ExportTemplateId == item.Id)))
                if (!data.ContainsKey(model.Id))
                    data.Add(model.Id, model.Description);

            return data;
        }
    }
}
