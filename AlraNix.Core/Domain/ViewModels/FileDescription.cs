/*
 * Pairs a file name with its raw byte content.
 */
namespace AlraNix.Domain.ViewModels
{
	public class FileDescription
	{
		public string Name { get; set; }

		public byte[] Data { get; set; }
	}
}
