/*
 * Lightweight company projection with implicit conversions to and from the Company entity.
 */
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
namespace AlraNix.Domain.ViewModels
{
		public class CompanyView : IEntity
    {
			
			
				public int Id { get; set; }
				public string Name { get; set; }
				public string FullName { get; set; }
				public string Path { get; set; }
				public string HashId { get; set; }
					/// <summary>
					/// Copies the id, names, path and HashId from the entity. A null source throws,
					/// because its members are read directly.
					/// </summary>
					public static implicit operator CompanyView(Company c)
				=> new CompanyView
				{
					Id = c.Id,
					Name = c.Name,
					Path = c.Path,
					FullName = c.FullName,
					HashId = c.HashId
				};
			/// <summary>
			/// The reverse conversion builds a new Company and does not set HashId on it.
			/// </summary>
			public static implicit operator Company(CompanyView c)
				=> new Company
				{
						Id = c.Id,
						Name = c.Name,
						Path = c.Path,
						FullName = c.FullName                
				};
    }
}
