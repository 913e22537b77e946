using System.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace AlraNix.Web.Infrastructure
{
	/// <summary>
	/// MVC controller discovery without the .ivp controllers: IVPHandler serves those, with its own role checks.
	/// </summary>
	public class IvpControllerFeatureProvider : ControllerFeatureProvider
	{
		protected override bool IsController(TypeInfo typeInfo) =>
			base.IsController(typeInfo) && !typeof(Controller.IController).IsAssignableFrom(typeInfo);
	}
}
