/*
 * Carries a short message string and a longer detail string as two settable properties, with no
 * logic of its own.
 */
namespace AlraNix.Web.API.Controllers.Base
{
    public class Response
    {
        public string Message { get; set; }

        public string MessageDetail { get; set; }

    }
}
