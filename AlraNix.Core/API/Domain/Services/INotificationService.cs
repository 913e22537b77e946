using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Http;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Notification.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Send notification.
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="httpRequest">Request.</param>
    /// <param name="notificationEdit">Model for notification.</param>
    void Send(AlraNixDataContext dc, HttpRequest httpRequest, NotificationEdit notificationEdit);
}
