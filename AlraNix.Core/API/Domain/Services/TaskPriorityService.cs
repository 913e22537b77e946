using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.API.Toolkit.Helpers;


namespace AlraNix.API.Domain.Services
{
	/// <summary>
	/// Сервис, содержащий логику работы приоритетов заявок.
	/// </summary>
	public class TaskPriorityService : BaseService, ITaskPriorityService
	{
		/// <summary>
		/// Получает список приоритетов.
		/// </summary>
		/// <param name="alraNixDataContext">Контекст данных для работы с базой данных.</param>
		/// <returns>Список приоритетов.</returns>
		public IEnumerable<TaskPriorityView> GetAll(AlraNixDataContext alraNixDataContext)
		{
			// Each image link is the priorities folder URL plus the stored Image16 file name.
			string baseUrl = ApiUrlHelper.GetBaseUrl();
			string prioritiesImageFolder = ApiUrlHelper.GetPrioritiesImageFolderUrl(baseUrl);

			// The query is deferred: it runs against the context when the caller enumerates it, so
			// the context must still be open then.
			return alraNixDataContext.Priorities.OrderBy(p => p.SortOrder).Select(p => new TaskPriorityView
			{
				Id = p.Id,
				Name = p.Name,
				Description = p.Description,
				Image16Url = prioritiesImageFolder + p.Image16,
			});
		}
	}
}
