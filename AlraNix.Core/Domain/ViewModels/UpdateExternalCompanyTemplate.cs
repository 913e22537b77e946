/*
 * Extends AJAXResult with a subject and message pair.
 */
using AlraNix.Common.ActionResult;

namespace AlraNix.Domain.ViewModels
{
    public class UpdateExternalCompanyTemplate : AJAXResult
    {
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
