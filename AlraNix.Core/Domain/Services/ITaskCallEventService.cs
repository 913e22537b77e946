/*
 * Reports when tasks are created, updated or deleted, and converts domain tasks to
 * Events.Model.Task. OnTaskUpdated takes a converted model from before the change and one from
 * after it. Enabled is read-only.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Services
{
    public interface ITaskCallEventService
    {
        void OnTaskCreated(Task task, ITaskSubmitModel submitModel);
        void OnTaskUpdated(Events.Model.Task oridinalTaskEventModel, Events.Model.Task updatedTaskEventModel);        
        void OnTaskDeleted(int[] taskIds);
        Events.Model.Task ConvertToEventTask(Task task, ITaskSubmitModel model);
        bool Enabled { get; }
    }
}
