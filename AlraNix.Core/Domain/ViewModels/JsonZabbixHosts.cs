/*
 * Plain id and name pair used as a JSON item.
 */
namespace AlraNix.Domain.ViewModels
{
	public class JsonZabbixHosts
	{
		public int Id { get; set; }

		public string Name { get; set; }
	}
}
