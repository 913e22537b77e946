namespace AlraNix.Domain.ViewModels;

/// <summary>
/// Like ICustomReportModule, but shown as a link and with no image.
/// </summary>
public interface ICustomTaskReportModule
{
    /// <summary>
    /// Название папки где будут храниться кастомные отчеты
    /// </summary>
    string FolderName { get; }
    /// <summary>
    /// Путь до представления, в контроллере где будет это все хранится
    /// </summary>
    string PartialPath { get; }
    /// <summary>
    /// Название ссылки
    /// </summary>
    string LinkName { get; }
}
