/*
 * Controller for designer-side editing of user fields, limited to the editusers role, with field
 * options taken from the user field options list.
 */
using AlraNix.Domain.Models;
using AlraNix.Mvc.Controllers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editusers")]
    public class UserDesignerFieldController : DesignerFieldPermissionController<UserField, UserFieldComboBox, UserFieldPermission>
    {
        public UserDesignerFieldController()
        {
            this.Options = UserField.Options;
        }
    }
}
