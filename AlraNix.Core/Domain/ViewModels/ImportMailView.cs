/*
 * Entity-shaped row for an imported mail message; the file id and the date may be null.
 */
using System;
using AlraNix.Common.Domain;

namespace AlraNix.Domain.ViewModels
{
    public class ImportMailView : IEntity
    {
        public int Id { get; set; }
        public int? MailFileId { get; set; }
        public string ImportMailMessageFileName { get; set; }
        public DateTime? Date { get; set; }
    }
}
