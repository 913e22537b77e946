using System;
using System.Threading;
using System.Threading.Tasks;
using Telegram.Bot.Types;

namespace AlraNix.Domain.Services;

/// <summary>
/// Every call is keyed by a Guid secret that selects the bot the request belongs to.
/// </summary>
public interface ITelegramService
{
    /// <summary>
    /// Получение информации об установленном или не установленном вебхуке 
    /// </summary>
    Task<WebhookInfo> GetWebhookInfoAsync(Guid secretKey);

    /// <summary>
    /// Обработка запроса от бота
    /// </summary>
    /// <param name="update">Объект, представляющий входящее обновление.</param>
    /// <param name="cancellationToken">Токен отмены задачи.</param>
    Task WebhookHandle(Guid secretKey, Update update, CancellationToken cancellationToken);
}
