using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Порталы обслуживания / Активы
/// </summary>
public interface IAssetService
{
    /// <summary>
    /// Получить все <see cref="Asset"/> доступные текущему пользователю
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь, который выполняет запрос.</param>
    /// <param name="serviceid">Идентификатор порталдля фильтрации <see cref="Asset"/></param>
    /// <param name="fields">Перечень полей, которые будут возвращены.</param>
    /// <param name="search">Запрос для поиска.</param>
    /// <param name="pagesize">Количество записей.</param>
    /// <param name="page">Номер страницы.</param>
    /// <param name="isTaskHintMode">true - при составлении списка выбора активов учитывать список выбранных категорий и услуг в задаче</param>
    /// <returns>Список <see cref="Asset"/></returns>
    AssetListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid, string fields, string search, int pagesize, int page, bool isTaskHintMode);

    /// <summary>
    /// Получить <see cref="Asset"/> по ID
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь, который выполняет запрос.</param>
    /// <param name="id">ID <see cref="Asset"/></param>
    /// <returns><see cref="Asset"/></returns>
    AssetView Get(AlraNixDataContext dc, IAlraNixPrincipal principal, int id);

    /// <summary>
    /// Создать <see cref="Asset"/>
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь, который выполняет запрос.</param>
    /// <param name="assetEdit"></param>
    /// <returns><see cref="Asset"/></returns>
    AssetView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, object assetEdit);

    /// <summary>
    /// Редактировать <see cref="Asset"/>
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь, который выполняет запрос.</param>
    /// <param name="assetEdit">Данные <see cref="Asset"/> для редактирования</param>
    /// <returns>Обновленный <see cref="Asset"/></returns>
    AssetView Update(AlraNixDataContext dc, IAlraNixPrincipal principal, object assetEdit);
}
