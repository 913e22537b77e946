/*
 * Holds a category id and an id-to-name map of categories for a view.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
	public class CategoryChildsViewModel
	{
		public CategoryChildsViewModel(int currentId, Dictionary<int, string> categories)
		{
			// An id of 0 means there is no existing category, so the model is in create mode.
			this.IsCreate = currentId == 0;
			this.CurrentId = currentId;
			this.Categories = categories;
		}

		public bool IsCreate { get; set; }
		public int CurrentId { get; set; }
		public Dictionary<int, string> Categories { get; set; }
	}
}
