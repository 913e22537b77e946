/*
 * Display record for a service category, with its names, description, a usage date, and archive
 * and default flags.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;

	public class ServiceCategoryView
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string FullName { get; set; }

		public string Description { get; set; }

		public DateTime UsageDate { get; set; }

		public bool IsArchive { get; set; }

		public bool IsDefault { get; set; }
	}
}
