/*
 * Manages the one Asterisk integration settings record and renders a call-centre operator menu.
 * The load, save and after-save hooks each re-check whether the system field "IncludeAsteriskAPI"
 * equals "True" and AND it into the entity's IsEnabled, so the record is never shown or stored as
 * enabled while that field is off. After a save, the combined flag goes into a cookie.
 * OperatorMenu fills view data from the signed-in user's phones, status and role, then renders a
 * template without a layout.
 */
using System.Linq;
using AlraNix.Common;
using System.Globalization;
using AlraNix.Security;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    public class AsteriskController : EntityListController<Asterisk, AlraNixDataContext>
    {
        protected override void EntityLoaded(AlraNixDataContext dc, Asterisk entity)
        {
            RegisterScript(new[] { "asterisk/asterisk.js" });

            var include = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

            ViewData["IntegrationEnabled"] = include;
            // The &= can only switch IsEnabled off: true & false gives false, and a disabled
            // entity stays disabled whatever the system field says.
            entity.IsEnabled &= include;

            ViewData["Base"] = string.Format("{0}://{1}{2}/", this.Context.Request.Scheme, this.Context.Request.Host, this.Context.Request.PathBase);

            base.EntityLoaded(dc, entity);
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, Asterisk entity)
        {
            var include = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

            var path = entity.Path;

            // Only one trailing slash is removed, so "calls//" becomes "calls/" and "calls" is
            // kept as it is.
            if (path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            entity.Path = path;
            entity.IsEnabled &= include;

            base.BeforeSubmit(dc, entity);
        }

        protected override void AfterSubmit(AlraNixDataContext dc, Asterisk entity)
        {
            var include = dc.SystemFields.Any(x => x.Key == "IncludeAsteriskAPI" && x.Value == "True");

            // Uses the same AND as the load and save hooks, so the cookie is true only when both
            // the entity and the system field are enabled.
            this.SetAsteriskIntergrationCookie(entity.IsEnabled & include);

            base.AfterSubmit(dc, entity);
        }

        [AllowedRole("editsettings")]
        public void View()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Only the first record is used; with none, the create form is shown instead.
                var entity = dc.Asterisks.FirstOrDefault();

                if (entity == null)
                {
                    Create();
                }
                else
                {
                    View(entity.Id.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        [AllowedRole("callcentreoperator")]
        public void OperatorMenu()
        {
            using (var dc = new AlraNixDataContext())
            {
                var user = dc.Users.First(u => u.Id == this.Identity.Id);

                ViewData["Phones"] = user.UserPhones.ToList();
                ViewData["MainPhone"] = user.UserPhones.FirstOrDefault(p => p.IsMain ?? false);
                // This is true when no phone number starts with "ext", which includes a user with
                // no phones at all.
                ViewData["NoExtPhone"] = !user.UserPhones.Any(p => p.Phone.StartsWith("ext"));
                ViewData["OperatorStatus"] = dc.OperatorStatus.Where(s => s.UserId == user.Id).Select(s => s.Status).FirstOrDefault();

                var readOnlyPhone = true;
                var role = dc.Roles.First(x => x.Id == this.Identity.RoleId);
                string currentUserCompanyPath = dc.Companies.SingleOrDefault(c => c.Id == this.Identity.CompanyId).Path;
                string profileCompanyPath = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
                // The phone is editable with "editusers" or "editmyaccount", or with
                // "editowncompanyusers" when the profile's company path starts with the current
                // user's company path.
                if (role.HasPermissionCache("editusers")
                    || role.HasPermission(dc, "editmyaccount")
                    || (role.HasPermissionCache("editowncompanyusers") && profileCompanyPath.StartsWith(currentUserCompanyPath)))
                {
                    readOnlyPhone = false;
                }

                ViewData["ReadOnlyPhone"] = readOnlyPhone;
            }

            TemplatePath = "~/views/asterisk/_operator.haml";
            // "none" disables the layout, so only the operator partial is rendered.
            LayoutPath = "none";
            RenderView();
        }
    }
}
