/*
 * A data holder with a single settable Message string.
 */
namespace AlraNix.API.Asterisk
{
    public class Response
    {
		public string Message { get; set; }
    }
}
