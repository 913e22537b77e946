/*
 * A Company subclass that exposes its inherited Id again under the read-only name CompanyId.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class CompanyDetails : Company
	{
		public int CompanyId => Id;
	}
}
