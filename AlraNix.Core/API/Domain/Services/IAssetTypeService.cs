using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Порталы обслуживания / Активы / Активы аналитики
/// </summary>
public interface IAssetTypeService
{
    /// <summary>
    /// Получить все <see cref="AssetType"/> доступные текущему пользователю
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="identity">Пользователь, который выполняет запрос.</param>
    /// <param name="include">Доступные объекты: <see cref="IncludeAssetType"/>.</param>
    /// <param name="fields">Перечень полей, которые будут возвращены.</param>
    /// <param name="archive">Запрос списка архивных записей.</param>
    /// <param name="pagesize">Количество записей.</param>
    /// <param name="page">Номер страницы.</param>
    /// <returns>Список <see cref="AssetType"/></returns>
    AssetTypeListView GetAll(AlraNixDataContext dc, IAlraNixIdentity identity,
        string include = null, string fields = null, bool archive = false, int pagesize = 25, int page = 1);

    /// <summary>
    /// Получить <see cref="AssetType"/> по ID
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="id">ID <see cref="AssetType"/></param>
    /// <param name="identity">Пользователь, который выполняет запрос.</param>
    /// <returns><see cref="AssetType"/></returns>
    AssetTypeView Get(AlraNixDataContext dc, int id, IAlraNixIdentity identity);
}
