using Microsoft.AspNetCore.Http;

namespace AlraNix.API.Domain.Models.Edits
{
    public class NotificationEdit
    {
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public IFormFileCollection Files { get; set; }
    }
}
