namespace AlraNix.Domain.ViewModels;

/// <summary>
/// Абстракция для перенаправления в методы различных контроллеров
/// </summary>
public interface ITaskViewResult
{
    /// <summary>
    /// Контроллер
    /// </summary>
    string Controller { get; set; }

    /// <summary>
    /// Метод контроллера
    /// </summary>
    string Action { get; set; }

    /// <summary>
    /// Параметры
    /// </summary>
    string Parameters { get; set; }
}
