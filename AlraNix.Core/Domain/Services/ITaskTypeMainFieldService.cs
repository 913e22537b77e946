/*
 * Saves one task type main field view using the caller's data context and identity.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
	public interface ITaskTypeMainFieldService
	{
		void SaveMainField(AlraNixDataContext dc, TaskTypeMainFieldView mainfield, IAlraNixIdentity identity);
	}
}
