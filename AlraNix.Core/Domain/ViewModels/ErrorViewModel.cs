/*
 * Holds an error identifier, a header message and a body message for display.
 */
namespace AlraNix.Domain.ViewModels
{
	public class ErrorViewModel
	{
		public string ErrorId { get; set; }

		public string HeaderMessage { get; set; }

		public string Message { get; set; }
	}
}
