/*
 * One expense entry: an optional user, date and rate, a comment and a time in minutes.
 */
using AlraNix.Common.Domain;
using System;

namespace AlraNix.Domain.ViewModels
{
	public class ExpensesView : IEntity
	{
		public int Id { get; set; }
		public int? UserId { get; set; }

		public DateTime? Date { get; set; }

		public decimal? Rate { get; set; }

		public string Comments { get; set; }
		public int Minutes { get; set; }
	}
}
