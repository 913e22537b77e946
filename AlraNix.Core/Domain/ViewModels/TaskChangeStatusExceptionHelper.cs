/*
 * Reports a failed status change on one task: the message, flags that tell the exception kind, and
 * whether a task type field is required.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskChangeStatusExceptionHelper
    {
        public int TaskId { get; set; }

        public string ExceptionMessage { get; set; }

        public bool IsCategoryException { get; set; }

        public bool IsArgumentException { get; set; }

        public bool IsOtherException { get; set; }

        public bool IsTaskTypeFieldRequired { get; set; }
    }
}
