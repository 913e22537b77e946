namespace AlraNix.API.Domain.Services;

/// <summary>
/// Файлы документов организации
/// </summary>
public interface ICompanyDocumentFileService : IFileService
{
}
