using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Cервис категорий	
	/// </summary>
    public interface ICategoryService
    {
		/// <summary>
		/// Создает категорию и добавляет на услугу
		/// </summary>
		/// <param name="serviceId">Идентификатор услуги</param>
		/// <param name="categoryId">Идентификатор категории</param>
		/// <param name="categoryName">Наименование категории</param>
		/// <param name="identity">Сущность идентификации текущего пользователя</param>
		/// <param name="isFromTask">True - прход из заявки; false - из других мест</param>
		/// <returns>Параметры сообщения</returns>
		object CreateCategoryAndAddOnService(
            int serviceId, 
            int? categoryId,
			string categoryName,
            AlraNix.Security.IAlraNixIdentity identity,
			bool isFromTask = true);

        /// <summary>
        /// Поиск категорий
        /// </summary>
        /// <param name="q">Строка поиска</param>
        /// <param name="exceptId">Идентификатор категории которе надо исключить</param>
        /// <returns>Коллекция категорий</returns>
        List<object> FindCategories(string q, int? exceptId = null);

        /// <summary>
        /// Создать представление категории
        /// </summary>
        /// <param name="parentid">Идентификатор родительской записи, для которой нужно создавать категорию запись</param>
        /// <param name="identity">Сущность идентификации текущего пользователя</param>
        /// <returns>Представление категории</returns>
        CategoryViewModel CreateWithParent(int parentid, AlraNix.Security.IAlraNixIdentity identity);

        /// <summary>
        /// Получить услуги
        /// </summary>
        /// <param name="id">Идентификатор категории</param>
        /// <returns>Услуги</returns>
        List<ServiceCategory> GetServices(int id);

        /// <summary>
        /// Добавить услуги
        /// </summary>
        /// <param name="id">Идентификатор категории</param>
        /// <param name="serviceIds">Идентификаторы услуг</param>
        void AddServices(int id, int[] serviceIds);

        /// <summary>
        /// Удалить услуги
        /// </summary>
        /// <param name="id">Идентификатор категории</param>
        /// <param name="serviceIds">Идентификаторы услуг</param>
        void DeleteServices(int id, int[] serviceIds);
    }
}
