/*
 * Builds print view models for coordination. One overload takes a coordination list id, a task id
 * and a task lifetime id. The other takes only the task id and returns the plural
 * CoordinationsListViewModel.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
    public interface ICoordinationListService
    {
        CoordinationListViewModel GetPrintViewModel(AlraNixDataContext dc, int coordinationListId, int taskId, int taskLifeTimeId,
            IAlraNixPrincipal principal);

        CoordinationsListViewModel GetPrintViewModel(AlraNixDataContext dc, int taskId, IAlraNixPrincipal principal);
    }
}
