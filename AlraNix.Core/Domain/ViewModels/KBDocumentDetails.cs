/*
 * Flat detail record of a KB document: identity and tree position, texts, creator and editor ids
 * with names, dates, and publication and edit flags. PublishDate and SortOrder may be null,
 * ParentId may not.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class KBDocumentDetails
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int? SortOrder { get; set; }
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Description { get; set; }
        public string CreatorName { get; set; }
        public string EditorName { get; set; }
        public int CreatorId { get; set; }
        public int EditorId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ChamgeDate { get; set; }
        public DateTime? PublishDate { get; set; }
        public bool IsPublished { get; set; }
        public bool CanBeEdited { get; set; }
    }
}
