/*
 * Recursive form layout. The details map keeps its integer keys in ascending order, and each key
 * maps to a list of entries. Each entry holds a path, a field and a nested group of the same kind.
 */
using System.Collections.Generic;
using AlraNix.Domain.Models;
namespace AlraNix.Domain.ViewModels
{
	public class EntityFormAttributeGroup
	{
		public class Details
		{
			public string Path { get; set; }
			public IField field { get; set; }
			public EntityFormAttributeGroup childs { get; set; }
		}

		public SortedDictionary<int, List<Details>> details { get; set; }

		public EntityFormAttributeGroup()
		{
			this.details = new SortedDictionary<int, List<Details>>();
		}
	}
}
