namespace AlraNix.Domain.ViewModels;

/// <summary>
/// Привязанная настройка
/// </summary>
public interface ITypeSettingsView
{
    /// <summary>
    /// Id привязанной настройки
    /// </summary>
    int Id { get; set; }
    /// <summary>
    /// Имя настройки
    /// </summary>
    string Name { get; set; }
    /// <summary>
    /// Описание настройки
    /// </summary>
    string Description { get; set; }
    /// <summary>
    /// Ключ
    /// </summary>
    string Key { get; set; }
    /// <summary>
    /// Значение
    /// </summary>
    string Value { get; set; }
    /// <summary>
    /// Числовое значение
    /// </summary>
    int IntValue { get; set; }
    /// <summary>
    /// Битовое значение
    /// </summary>
    bool BitValue { get; set; }
    /// <summary>
    /// Цвет фона
    /// </summary>
    string BackGroundColor { get; set; }
    /// <summary>
    /// Порядок отображения
    /// </summary>
    int? SortOrder { get; set; }
    /// <summary>
    /// Id типа настройки
    /// </summary>
    int FieldTypeId { get; set; }
    /// <summary>
    /// Имя группы ответов
    /// </summary>
    string CustomName { get; set; }
    }
