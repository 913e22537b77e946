/*
 * Read and submit models for executor groups. The view carries a name, an optional category id and
 * observers, which start as an empty array. The submit model carries the id arrays eids, oids and
 * cids, plus groupleader and groupoperators.
 */
using System.Collections.Generic;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
namespace AlraNix.Domain.ViewModels
{
	public class ExecutorGroupView : IEntity
	{
		public ExecutorGroupView()
		{
			this.Observers = new UserView[]{};

		}
		public int Id { get; set; }
		public string Name { get; set; }
     
		public int? CategoryId { get; set; }

		public IEnumerable<UserView> Observers { get; set; }
	}

	public class ExecutorGroupSubmitModel : IExecutorGroup, IEntity
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsArchive { get; set; }
		/// <summary>
		/// This getter-only property has no setter or initializer, so it stays null on this type.
		/// </summary>
		public string HashId { get; }
		public int[] eids { get; set; }
		public int[] oids { get; set; }
		public int[] cids { get; set; }

		public int groupleader { get; set; }

		public int[] groupoperators { get; set; }
	}
}
