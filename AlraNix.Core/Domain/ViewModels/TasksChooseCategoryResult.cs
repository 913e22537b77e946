/*
 * Collects the outcome of setting or unsetting a category on a batch of tasks. The factory methods
 * fix the action and the task count. Callers then add ids to TaskSuccess and ErrorData entries to
 * TaskErrors: the setters are private, but the lists themselves are open. ErrorCategoryData
 * extends an error with success and error lists of int and string pairs.
 */
using System;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TasksChooseCategoryResult
    {
        public enum ActionType
        {
            Set,
            Unset
        }

        public enum ErrorDataType
        {
            /// <summary>
            /// Numbering starts at 1, so the default value 0 matches no named member.
            /// </summary>
            Exception = 1,
            TaskTypeNoPermissions = 2,
            CustomError = 3
        }

        public class ErrorData
        {
            public int TaskId { get; private set; }
            public ErrorDataType ErrorType { get; private set; }
            public string ErrorMessage { get; private set; }

            /// <summary>
            /// The message defaults to an empty string when omitted.
            /// </summary>
            public ErrorData(int taskId, ErrorDataType errorType, string errorMessage = "")
            {
                ErrorType = errorType;
                TaskId = taskId;
                ErrorMessage = errorMessage;
            }
        }

        public class ErrorCategoryData : ErrorData
        {
            public List<Tuple<int, string>> CSuccess { get; private set; }
            public List<Tuple<int, string>> CErrors { get; private set; }

            /// <summary>
            /// Keeps the given lists themselves, so later changes to them show here.
            /// </summary>
            public ErrorCategoryData(int taskId, ErrorDataType errorType, string errorMessage, List<Tuple<int, string>> cSuccess, List<Tuple<int, string>> cErrors) 
                : base(taskId, errorType, errorMessage)
            {
                CSuccess = cSuccess;
                CErrors = cErrors;
            }
        }

        public ActionType Type { get; private set; }
        public int TasksCount { get; private set; }
        public List<int> TaskSuccess { get; private set; } = new List<int>();
        public List<ErrorData> TaskErrors { get; private set; } = new List<ErrorData>();
        /// <summary>
        /// Depends on TaskErrors alone: a count of 5 with 3 successes and no errors is still valid.
        /// </summary>
        public bool Valid => TaskErrors.Count == 0;

        public TasksChooseCategoryResult(ActionType type, int count)
        {
            Type = type;
            TasksCount = count;
        }

        public static TasksChooseCategoryResult NewUnsetInstance(int count)
        {
            return new TasksChooseCategoryResult(ActionType.Unset, count);
        }

        public static TasksChooseCategoryResult NewSetInstance(int count)
        {
            return new TasksChooseCategoryResult(ActionType.Set, count);
        }
    }
}
