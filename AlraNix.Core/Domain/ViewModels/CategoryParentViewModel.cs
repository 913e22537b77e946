/*
 * Builds a view model for a category's parent from a Category entity. It copies the parent's id
 * and full name and turns its breadcrumb pairs into a list of select items.
 */
using System.Collections.Generic;

using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure;

namespace AlraNix.Domain.ViewModels
{
	public class CategoryParentViewModel
	{
		public CategoryParentViewModel(bool isCreate, Category parent)
		{
			this.IsCreate = isCreate;
			this.ParentId = parent.Id;
			this.FullName = parent.FullName;
			// ParentId is assigned first because the predicate compares each key with it. A null
			// breadcrumb list gives an empty list, not null. The parent itself must not be null,
			// since its members are read directly.
			this.FullPathListItem =
				parent.BreadCrumbList == null
				? (IEnumerable<ActionSelectListItem>)new List<ActionSelectListItem>()
				: parent.BreadCrumbList.ToActonSelectList(x => x.Key, x => x.Value, x => x.Key == this.ParentId, null);
		}

		public int? ParentId { get; set; }
		public string FullName { get; set; }
		public bool IsCreate { get; set; }
		public IEnumerable<ActionSelectListItem> FullPathListItem { get; set; }
	}
}
