/*
 * Declares notifications for task creation, update and deletion, passing Task snapshots or task
 * ids.
 */
using AlraNix.Events.Model;



namespace AlraNix.Events
{
    public interface ITaskEventService
    {
        void OnTaskCreated(Task task);
        void OnTaskUpdated(Task oridinalTask, Task updatedTask);
        void OnTaskDeleted(int[] taskIds);
    }
}
