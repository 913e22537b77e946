/*
 * Extends TelegramAccountViewModel with optional service, task type, status and priority ids.
 */
namespace AlraNix.Domain.ViewModels
{
    public class WhatsappAccountSubmitModel : TelegramAccountViewModel
    {
        public int? ServiceId { get; set; }
        public int? TaskTypeId { get; set; }

        public int? StatusId { get; set; }

        public int? PriorityId { get; set; }
    }
}
