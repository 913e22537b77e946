/*
 * Builds the task report query by projecting each task into a flat TaskReportViewModel row. Names
 * come from the related author, responsible person, executor, status, priority, order type and
 * project. A label for the task's derived type is added. The result stays an IQueryable, so the
 * projection is composed into the query rather than run here.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AlraNix.Common;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Task, TaskReportParam>
    {
        public override async System.Threading.Tasks.Task<IQueryable> GetQueryAsync(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IQueryable<Task> query, Security.IAlraNixPrincipal principal)
        {
            // Only AccessType and AccessLevel are null-checked and fall back to an empty string.
            // TaskType tests RequestTask, then ProgramChangeTask, then Problem, and gives any
            // other task the last label.
            var extQuery = from task in query
                select new TaskReportViewModel()
                {
                    Id = task.Id,
                    StartDate = task.StartDate,
                    EndDate = task.EndDate,
                    Number = task.Number,
                    Name = task.Name,
                    Description = task.Description,
                    AssetsDescription = task.AssetsDescription,
                    AuthorName = task.Author.Name,
                    ResponsiblePersonName = task.ResponsiblePerson.Name,
                    ExecutorName = task.TaskExecutor.Name,
                    TaskStatusName = task.Status.Name,
                    TaskPriorityName = task.Priority.Name,
                    TaskOrderTypeName = task.OrderType.Name,
                    TaskOrderDate = task.OrderDate,
                    TaskOrderNumber = task.OrderNumber,
                    TaskProjectName = task.Project.Name,
                    TaskProjectPriorityName = task.Project.Priority.Name,
                    AccessType = task.AccessType != null ? task.AccessType.Name : "",
                    AccessLevel = task.AccessLevel != null ? task.AccessLevel.Name : "",
                    TaskType = task is RequestTask ? "Заявка" : task is ProgramChangeTask ? "Заявка на изменение" : task is Problem ? "Проблема" : "Задача"
                };

            // Nothing executes here; the database query runs only when the result is enumerated.
            return extQuery;
        }
    
    }
}
