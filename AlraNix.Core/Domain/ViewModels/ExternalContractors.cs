/*
 * Carries one outgoing message: addresses packed into a single Emails string, subject, body,
 * company id, executor ids and files uploaded through an ASP.NET Core form.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class ExternalContractors
    {
        public string Emails { get; set; }
        public string Subject { get; set; }
        public int CompanyId { get; set; }
        public string Message { get; set; }
        public List<int> ExecutorFromEmailId { get; set; }
        public IFormFile[] Files { get; set; }
    }
}
