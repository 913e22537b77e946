/*
 * Editor model for a category. Name is required, Description renders as a text area, and Id,
 * ParentId and FullName travel as hidden inputs. Nested models carry the parent and child data the
 * view needs.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace AlraNix.Domain.ViewModels
{
	public class CategoryViewModel : ICategory, IEntity
	{
		[HiddenInput(DisplayValue = false)]
		public int Id { get; set; }

		public CategoryParentViewModel Parent { get; set; }

		[Required]
		[DisplayFromResource("Common", "Name")]
		public string Name { get; set; }

		[UIHint("TextArea")]
		[DisplayFromResource("Common", "Description")]
		public string Description { get; set; }

		[HiddenInput(DisplayValue = false)]
		public int? ParentId { get; set; }

		[HiddenInput(DisplayValue = false)]
		public string FullName { get; set; }

		public CategoryChildsViewModel CategoryChilds { get; set; }

		/// <summary>
		/// Returns the same fixed label for every instance, whatever its data.
		/// </summary>
		public override string ToString() => "Category";
	}
}
