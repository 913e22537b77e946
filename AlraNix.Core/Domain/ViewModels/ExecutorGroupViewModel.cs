/*
 * Editor model for an executor group, marked with an Editor attribute that names the editusers
 * role. Name is required and Description uses a text area. The executor, observer and client lists
 * each use their own selection template, and labels come from ExecutorGroup resources.
 */
using System.Collections.Generic;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace AlraNix.Domain.ViewModels
{
	[Editor(Role = "editusers")]
	public class ExecutorGroupViewModel : IExecutorGroup, IEntity
	{
		[HiddenInput(DisplayValue = false)]
		public int Id { get; set; }

		[Required]
		[DisplayFromResource("ExecutorGroup", "Name")]
		public string Name { get; set; }

		[UIHint("TextArea")]
		[DisplayFromResource("ExecutorGroup", "Description")]
		public string Description { get; set; }

		[UIHint("SelectExecutors")]
		public List<ExecutorGroupExecutor> ExecutorGroupExecutors { get; set; }

		[UIHint("SelectObservers")]
		public List<ExecutorGroupObserver> ExecutorGroupObservers { get; set; }

		[UIHint("SelectClients")]
		public List<ExecutorGroupCompany> ExecutorGroupCompanies { get; set; }

		/// <summary>
		/// The resource label for the archive flag also provides a description text.
		/// </summary>
		[DisplayFromResource("ExecutorGroup", "IsArchive", HasDescription = true)]
		public bool IsArchive { get; set; }

		/// <summary>
		/// This property is getter-only with no initializer, so it is always null here and model
		/// binding cannot set it.
		/// </summary>
		[HiddenInput(DisplayValue = false)]
		public string HashId { get; }
	}
}
