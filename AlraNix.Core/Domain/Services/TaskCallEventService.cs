/*
 * Loads an optional plug-in assembly once, at type initialization, and forwards task create,
 * update and delete notifications to it. The static constructor looks for
 * AlraNix.Events.Custom.dll in the folder of the running assembly and creates the first type there
 * that implements ITaskEventService. It stores that object in a shared static field, so every
 * instance of the service uses the same handler. ConvertToEventTask maps a domain task and its
 * submit data into the event model. The On methods return quietly when no handler is loaded;
 * otherwise they run it on a background task without waiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Events;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Менеджер внешних событий
    /// </summary>
    public class TaskCallEventService : ITaskCallEventService
    {
        /// <summary>
        /// Сторонняя библиотека, для создания кастомных событий всевозможных
        /// </summary>
        public static ITaskEventService CustomTaskEventService = null;

        /// <summary>
        /// Set only by the static constructor, after a handler was created; it stays false when the
        /// file is missing, has no matching type, or loading throws.
        /// </summary>
        private static readonly bool Activated;

        /// <summary>
        /// Инициализация кастомных событий
        /// </summary>
        static TaskCallEventService()
        {
            try
            {
                var objName = typeof(ITaskEventService);
                string fileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(fileDir))
                {
                    fileDir = Path.Combine(fileDir, "AlraNix.Events.Custom.dll");
                    if (File.Exists(fileDir))
                    {
                        // The first type in the assembly that is assignable to ITaskEventService
                        // wins, so a second implementation in the same file is ignored;
                        // CreateInstance needs a parameterless constructor, and if it throws the
                        // catch below handles it.
                        var type = Assembly.LoadFile(fileDir).GetTypes().FirstOrDefault(objName.IsAssignableFrom);
                        if (type != null)
                        {
                            CustomTaskEventService = Activator.CreateInstance(type) as ITaskEventService;
                            Activated = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the handler stays null and Enabled false, so every
                // On method becomes a no-op.
                WriteToLogHelper.Log("Ошибка AlraNix.Events.Custom.dll", "Error AlraNix.Events.Custom.dll", ex.Message, ex.Message);
            }
        }

        public Events.Model.Task ConvertToEventTask(Models.Task task, ITaskSubmitModel submitModel)
        {
            // A missing submit model is replaced by a default one, so Comment and CommentIsPublic
            // take its default values instead of throwing.
            submitModel = submitModel ?? new TaskSubmitModel();
            if (task == null)
            {
                return null;
            }

            // The mapping dereferences Creator and the four link collections; if any of them is
            // null, the exception is caught, logged with the task id, and null is returned.
            try
            {
                return new Events.Model.Task
                {
                    Id = task.Id,
                    AssetIds = task.TaskAssets.Select(x => x.AssetId).ToArray(),
                    CategoryIds = task.TaskCategories.Select(x => x.CategoryId).ToArray(),
                    Closed = task.Closed,
                    Comment = submitModel.CurrentComment,
                    CommentIsPublic = !submitModel.PrivateComment,
                    Creator = task.Creator.Name,
                    Name = task.Name,
                    CreatorId = task.CreatorId,
                    Deadline = task.Deadline,
                    Description = task.Description,
                    ExecutorGroupId = task.ExecutorGroupId,
                    ExecutorIds = task.TaskExecutors.Select(x => x.UserId).ToArray(),
                    Hours = task.Hours,
                    ObserverIds = task.TaskParticipants.Select(x => x.UserId).ToArray(),
                    ParentId = task.ParentId,
                    Price = task.Price,
                    PriorityId = task.PriorityId,
                    ReactionDate = task.ReactionDate,
                    StatusId = task.StatusId,
                    TypeId = task.TypeId,
                };
            }
            catch (Exception ex)
            {
                WriteToLogHelper.Log(
                    "Ошибка AlraNix.Events.Custom.dll",
                    "Error AlraNix.Events.Custom.dll",
                    $"{"Заявка №"}{task.Id}{"Ошибка преобразования объекта: "}{ex.Message}",
                    $"{"Task #"}{task.Id}{"Map object error: "}{ex.Message}"
                );
            }

            return null;
        }

        public void OnTaskCreated(Models.Task task, ITaskSubmitModel submitModel)
        {
            if (CustomTaskEventService == null || task == null)
            {
                return;
            }

            // A failed conversion yields null, and the event is then dropped without notice.
            var model = ConvertToEventTask(task, submitModel);

            if (model != null)
            {
                // Started on the thread pool and not awaited, so the caller returns at once while
                // the handler runs in the background.
                var callCreateEvevntTask = new System.Threading.Tasks.Task(() => { CustomTaskEventService.OnTaskCreated(model); });
                callCreateEvevntTask.Start();
            }
        }

        public void OnTaskUpdated(Events.Model.Task oridinalTaskEventModel, Events.Model.Task updatedTaskEventModel)
        {
            // Both snapshots must be present; the handler receives the two models exactly as
            // given, with no conversion.
            if (CustomTaskEventService == null || oridinalTaskEventModel == null || updatedTaskEventModel == null)
            {
                return;
            }

            var callUpdateEvevntTask = new System.Threading.Tasks.Task(() => { CustomTaskEventService.OnTaskUpdated(oridinalTaskEventModel, updatedTaskEventModel); });
            callUpdateEvevntTask.Start();
        }
        
        public void OnTaskDeleted(int[] taskIds)
        {
            if (CustomTaskEventService == null)
            {
                return;
            }

            // taskIds is passed on unchecked, so a null or empty array reaches the handler as is.
            var callUpdateEvevntTask = new System.Threading.Tasks.Task(() => { CustomTaskEventService.OnTaskDeleted(taskIds); });
            callUpdateEvevntTask.Start();
        }
        
        /// <summary>
        /// Reflects only the static constructor's result; assigning CustomTaskEventService later
        /// does not change it, while the On methods check the field itself.
        /// </summary>
        public bool Enabled
        {
            get { return Activated; }
        }
    }
}
