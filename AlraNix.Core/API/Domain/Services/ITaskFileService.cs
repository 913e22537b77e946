namespace AlraNix.API.Domain.Services;

/// <summary>
/// Файлы заявок
/// </summary>
public interface ITaskFileService : IFileService
{
}
