/*
 * Extension methods that navigate a flat task list whose Path holds '/'-separated ids from the
 * root down to the task.
 */
using AlraNix.Domain.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    public static class TaskTreeViewHelper
    {
        public static List<TaskTreeView> GetChildTasks(this List<TaskTreeView> list, int currentTaskId)
        {
            // Matching on Path + "/" keeps "1/4" from picking up "1/40". It returns the task
            // itself plus every descendant. First throws if no task has the id.
            return list.Where(x => x.Path == list.First(t => t.Id == currentTaskId).Path
                    || x.Path.StartsWith(list.First(t => t.Id == currentTaskId).Path + "/"))
                .Select(x => x).ToList();
        }
        public static List<TaskTreeView> GetParentTasks(this List<TaskTreeView> list, int currentTaskId)
        {
            var split = list.First(t => t.Id == currentTaskId).Path.Split('/').Select(x => Convert.ToInt32(x)).ToList();
            // For path "1/4/9" and id 9, this returns the tasks with ids 1, 4 and 9 in list order.
            // Every segment must be numeric.
            return list.Where(t => split.Take(split.FindIndex(x => x == currentTaskId) + 1).Select(x => x).Contains(t.Id)).ToList();
        }
    }
}
