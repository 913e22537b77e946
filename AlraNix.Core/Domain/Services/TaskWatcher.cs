/*
 * Exposes static StartWatching and StopWatching entry points, each taking a task id.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System.Data.SqlTypes;

namespace AlraNix.Domain.Services
{
    public class TaskWatcher
    {
        public static void StartWatching(int TaskId)
        {
            
        }

        public static void StopWatching(int TaskId)
        {

        }
    }
}
