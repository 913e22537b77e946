/*
 * Flat record of one entry in a company document's history. It holds the document's names and
 * type, its validity dates and activity flag, its file and download references, and who created
 * and last edited it.
 */
namespace AlraNix.Domain.ViewModels
{
	using System;

	public class CompanyDocumentHistoryDetails
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public DateTime Created { get; set; }

		public string TypeName { get; set; }

		public DateTime? DateBegin { get; set; }

		public DateTime? DateEnd { get; set; }

		/// <summary>
		/// A null value here is kept apart from an explicit false.
		/// </summary>
		public bool? IsActive { get; set; }

		public int DocumentTypeId { get; set; }

		public string Download { get; set; }

		public int CompanyId { get; set; }

		public string NameFromUser { get; set; }

		public int CompanyDocumentId { get; set; }

		public int FileId { get; set; }

		public DateTime Changed { get; set; }

		public string Creator { get; set; }

		public string Editor { get; set; }
	}
}
