/*
 * AJAX result extended with a status id and an action name.
 */
using AlraNix.Common.ActionResult;

namespace AlraNix.Domain.ViewModels
{
    public class RedirectAfterStatusChangeInfo : AJAXResult
    {
        public int StatusId { get; set; }

        public string Action { get; set; }
    }
}
