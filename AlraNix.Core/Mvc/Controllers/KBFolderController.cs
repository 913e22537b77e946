using System;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	/// <summary>
	/// Папки базы знаний
	/// </summary>
	[AllowedRole("editkb")]
	[AllowedTariff("SaaS", "SaaSPlus", "Professional")]
	public class KBFolderController : EntityListController<KBFolder, AlraNixDataContext>
	{
		protected override void EntityLoaded(AlraNixDataContext dc, KBFolder entity)
		{
			// A new folder is created inside the folder given by parentid.
			if (entity.Id == 0 && !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "parentid")))
			{
				entity.ParentId = Convert.ToInt32(RequestHelper.QueryForm(Request, "parentid"));
			}
		}
	}
}
