using AlraNix.Domain;

namespace AlraNix.Agent;

/// <summary>
/// A value type, so assigning copies it; default instances have both messages null.
/// </summary>
public struct TaskStatus
{
    /// <summary>
    /// Сообщение об ошибке на русском языке.
    /// </summary>
    public string ErrorRu { get; set; }
    /// <summary>
    /// Сообщение об ошибке на английском языке.
    /// </summary>
    public string ErrorEn { get; set; }

    /// <summary>
    /// Тип сообщения.
    /// </summary>
    public EventLogType EventLogType { get; set; }
}
