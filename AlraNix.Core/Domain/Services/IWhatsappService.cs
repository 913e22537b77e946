using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Services;

/// <summary>
/// Webhook calls take a Guid secret and a batch of messages.
/// </summary>
public interface IWhatsappService
{
    /// <summary>
    /// Returns a name paired with the raw bytes for the requested file ids.
    /// </summary>
    Tuple<string, byte[]> GetTaskFilesByIds(List<int> ids);

    /// <summary>
    /// Обработка запроса от бота
    /// </summary>
    /// <param name="messages">Входящие сообщения.</param>
    /// <param name="cancellationToken">Токен отмены задачи.</param>
    Task WebhookHandle(Guid secretKey, List<WhatsappMessage> messages, CancellationToken cancellationToken);
}
