/*
 * Finds possible coordinators for a task and builds the assign-coordination dialog models.
 * GetWorkflowStatusMatrixesForCoordination returns WorkflowStatusMatrix rows for a status and
 * workflow, the same type the dialog method takes as its wfMatrix argument.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public interface ITaskCoordinationService
    {
        /// <summary>
        /// Returns an IQueryable of users, so callers can narrow it further before it runs.
        /// </summary>
        IQueryable<User> GetPossibleCoordinators(AlraNixDataContext dc, Task task, User user, int statusId, int workflowId);

        public AssignCoordinationDialogViewModel[] GetAssignCoordinationDialogViewModel(AlraNixDataContext dc,
            int taskId, int creatorId, int statusId, int workflowId, int serviceId, IAlraNixPrincipal principal, WorkflowStatusMatrix[] wfMatrix);

        WorkflowStatusMatrix[] GetWorkflowStatusMatrixesForCoordination(AlraNixDataContext dc, int statusId, int workflowId);
    }
}
