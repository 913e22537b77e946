namespace AlraNix.Domain.ViewModels;

/// <summary>
/// Describes one custom report entry shown in the report list.
/// </summary>
public interface ICustomReportModule
{
    /// <summary>
    /// Название папки где будут храниться кастомные отчеты
    /// </summary>
    string FolderName { get; }
    /// <summary>
    /// Картинка, которая видна в списке кастомных отчетов 
    /// </summary>
    string ReportImageName { get; }
    /// <summary>
    /// Заголовок кастомного отчета
    /// </summary>
    string ReportName { get; }
    /// <summary>
    /// Путь до представления, в контроллере где будет это все хранится
    /// </summary>
    string PartialPath { get; }
}
