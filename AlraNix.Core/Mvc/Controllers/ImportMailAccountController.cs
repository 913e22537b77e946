using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	/// <summary>
	/// Почтовые ящики импорта писем
	/// </summary>
	[AllowedRole("editsettings")]
	public class ImportMailAccountController : EntityListController<ImportMailAccount, AlraNixDataContext>
	{
	}
}
