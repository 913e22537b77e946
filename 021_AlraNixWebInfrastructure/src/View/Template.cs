using AlraNix.Common;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Web.Infrastructure.View
{
	/// <summary>
	/// Содержит описания свойств и методов, доступных из шаблонов HAML
	/// </summary>
	public class Template : NHaml.Template
	{
		/// <summary>
		/// Replaced by the controller's ViewData in ViewFactory.GetView.
		/// </summary>
		public ViewData ViewData;

		public HttpContext HttpContext;
		/// <summary>
		/// Gives templates a non-null ViewData when created outside the factory.
		/// </summary>
		public Template() =>
			ViewData = new ViewData();

		/// <summary>
		/// Метод, непосредственно запускающий формирование представления
		/// </summary>
		/// <param name="textWriter"></param>
		protected override void CoreRender(System.IO.TextWriter textWriter)
		{
		}
	}
}
