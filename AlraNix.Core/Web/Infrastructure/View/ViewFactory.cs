using AlraNix.Web.Infrastructure.Controller;
using NHaml;
using System.Linq;

namespace AlraNix.Web.Infrastructure.View
{
	public class ViewFactory
	{
		/// <summary>
		/// Возвращает готовое представление, заданное параметрами
		/// </summary>
		/// <param name="controller">Контроллер, на окружении которого будет заполняться шаблон</param>
		/// <param name="viewData">Коллекция элементов страницы</param>
		/// <param name="templatePath">Путь к файлу с шаблоном на диске</param>
		/// <param name="layoutPath">Путь к файлу с макетом (лэйаутом) на диске</param>
		/// <param name="basePath"></param>
		public static NHaml.Template GetView
			(IController controller, AlraNix.Common.ViewData viewData, string templatePath, string layoutPath, string basePath)
		{
			TemplateEngine engine = new();
			// The controller's assembly is referenced so templates can use its types.
			engine.AddReference(controller.GetType().Assembly);

			// 2018-02-09 Загрузка стандартных пространств имен для работы с Linq/Dynamic/dynamicLinq
			engine.AddReference(typeof(IQueryable<>).Assembly);

			// Empty paths become null so the engine treats the layout or base template as absent.
			layoutPath = !string.IsNullOrEmpty(layoutPath) ? controller.MapPath(layoutPath) : null;
			templatePath = !string.IsNullOrEmpty(templatePath) ? controller.MapPath(templatePath) : null;
			basePath = !string.IsNullOrEmpty(basePath) ? controller.MapPath(basePath) : null;

			// Compiled from typeof(Template), so templates see ViewData and HttpContext; a null
			// result is returned as is.
			Template result = engine.Compile(templatePath, layoutPath, basePath, typeof(Template)).CreateInstance() as Template;
			if (result != null)
			{
				// Устанавливаем переменные окружения по-умолчанию (см. свойства Context и ViewData в документации NHaml)
				result.HttpContext = controller.Context;
				result.ViewData = viewData;
			}
			return result;
		}
	}
}
