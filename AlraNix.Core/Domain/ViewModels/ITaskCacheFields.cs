/*
 * Holds string caches for a task's categories, assets, files, executors and participants.
 */
namespace AlraNix.Domain.ViewModels;

public interface ITaskCacheFields
{
    string CategoriesCache { get; set; }
    string AssetsCache { get; set; }
    string FilesCache { get; set; }
    string ExecutorsCache { get; set; }
    string ParticipantsCache { get; set; }
}
