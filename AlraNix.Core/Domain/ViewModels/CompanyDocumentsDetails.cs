/*
 * Flat record describing one company document for a listing. It holds the name and type, the
 * creation time and user name, the validity dates, a nullable activity flag, a download reference
 * and the owning company id.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;

	public class CompanyDocumentsDetails
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public DateTime Created { get; set; }

		public string UserName { get; set; }

		public string TypeName { get; set; }

		public DateTime? DateBegin { get; set; }

		public DateTime? DateEnd { get; set; }

		public bool? IsActive { get; set; }

		public int DocumentTypeId { get; set; }

		public string Download { get; set; }

		public int CompanyId { get; set; }
	}
}
