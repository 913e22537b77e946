/*
 * Updates a meeting task asynchronously and returns an UpdateTaskResult. The caller passes the
 * submit source, the submitted model and the principal. The optional flags default to oldBrowser
 * true and the other three false.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Enums;
using AlraNix.Domain.ViewModels;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AlraNix.Domain.Models.FunctonalRoles;
using AlraNix.Security;
using AlraNix.Domain.Notifications;

namespace AlraNix.Domain.Services
{
    public interface IMeetingTaskService
    {
        Task<UpdateTaskResult> UpdateTask(AlraNixDataContext dc, Models.Task task, TaskSubmitEnums.SubmitFrom submitFrom, ITaskSubmitModel submitModel, 
            IAlraNixPrincipal principal, bool oldBrowser = true, bool recalculateFromApi = false, bool isFromApi = false, bool tryMainFiled=false);
    }
}
