using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Фильтры
/// </summary>
public interface IFilterService
{
    /// <summary>
    /// Получить фильтры по <see cref="Filter.ResourceClass"/>
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="resource">Ресурс за которым закрепнен фильтр.</param>
    /// <param name="identity">Идентичность пользователя.</param>
    /// <returns>Список представлений <see cref="FilterView"/> фильтров</returns>
    IEnumerable<FilterView> GetFiltersByResource(AlraNixDataContext dc, string resource, IAlraNixIdentity identity);
}
