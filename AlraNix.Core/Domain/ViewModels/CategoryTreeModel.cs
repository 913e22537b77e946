/*
 * Pairs a Category entity with an array of service ids and an optional usage date.
 */
using System;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class CategoryTreeModel
	{
		public Category CategoryModel { get; set; }
		public int[] ServicesArray { get; set; }
		public DateTime? UsageDate { get; set; }
	}
}
