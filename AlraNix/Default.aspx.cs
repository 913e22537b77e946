/*
 * Routes the site root. A signed-in user goes to the task list, unless they lack the startpagetask
 * permission, in which case they go to the dashboard if allowed. Anyone not signed in goes to the
 * dashboard.
 */
namespace AlraNix
{
    using System;
    using System.Linq;

    using MyResources;

    using Security;

    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Null when the current user is not an IAlraNixPrincipal; Page_Load treats that case as
        /// not signed in.
        /// </summary>
        public IAlraNixPrincipal Principal
        {
            get
            {
                return this.Context.User as IAlraNixPrincipal;
            }
        }

        /// <summary>
        /// Dereferences Principal, so read it only after Principal has been checked for null.
        /// </summary>
        protected IAlraNixIdentity Identity
        {
            get
            {
                return this.Principal.Identity as IAlraNixIdentity;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            using (var context = new Domain.Models.AlraNixDataContext())
            {
                if (this.Principal != null)
                {
                    var user = context.Users.SingleOrDefault(u => u.Id == this.Identity.Id);
                    var hasStartPageTaskPermission = user != null &&
                                                     context.RolePermissions.Any(
                                                         rp => rp.Permission.Alias == "startpagetask" && rp.RoleId
                                                               == user.RoleId);
                    // A signed-in user with no matching database row skips this branch and goes to
                    // the task list.
                    if (user != null &&
                        !hasStartPageTaskPermission)
                    {
                        var canOpenDashboard = context.RolePermissions.Any(rp => rp.Permission.Alias == "showdashboard" && rp.RoleId == user.RoleId);
                        // A user with the showdashboard permission lands on the dashboard,
                        // otherwise on the task list.
                        Response.Redirect(canOpenDashboard ? "~/dashboard.ivp" : "~/Task/Index");
                        Response.Redirect("~/dashboard.ivp");
                        return;
                    }

                    Response.Redirect("~/Task/Index");
                    return;
                }
                Response.Redirect("~/dashboard.ivp");
            }
        }
    }
}
