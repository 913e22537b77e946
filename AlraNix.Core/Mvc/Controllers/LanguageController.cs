/*
 * Changes the UI language: the chosen language is stored on the signed-in user's database record,
 * then the base language controller completes the change with the referring page as its target.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Http;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common;

namespace AlraNix.Mvc.Controllers
{
    [global::AlraNix.Security.Security]
    public class LanguageController : global::AlraNix.Web.Infrastructure.Controller.LanguageController
    {
        public override void Change(string lang)
        {
            using (AlraNixDataContext ctx = new AlraNixDataContext())
            {
                if (Identity != null)
                {
                    // The user is loaded through this context so that SubmitChanges saves the new
                    // language.
                    var cu = ctx.Users.FirstOrDefault(x => x.Id == Identity.Id);
                    if (cu != null)
                    {
                        // Only the first letter is uppercased; for example, "en" is stored as
                        // "En".
                        string newLang = lang.First().ToString().ToUpper() + lang.Substring(1);
                        cu.CurrentLanguage = newLang;
                        ctx.SubmitChanges();
                    }
                }
            }
            // The base Change runs only when a Referer header is present, and receives it as the
            // return address.
            if (Request.GetTypedHeaders().Referer != null)
            {
                base.Change(lang, Request.GetTypedHeaders().Referer.ToString());
            }
        }
    }
}
