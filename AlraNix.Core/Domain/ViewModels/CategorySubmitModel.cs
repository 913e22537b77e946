/*
 * Plain category data that implements ICategory and IEntity, with a nullable ParentId.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class CategorySubmitModel : ICategory, IEntity
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int? ParentId { get; set; }
		public string FullName { get; set; }
	}
}
