/*
 * Admin controller for Evaluation entities, open only to the editsettings role, built on the
 * generic entity list controller. The list page and the edit form both get the non-system
 * extensions in ViewData. Before saving, the name is passed through the XSS cleaner and stored as
 * the current-language text of the name XML.
 */
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер оценок
    /// </summary>
    [AllowedRole("editsettings")]
    public class EvaluationController : EntityListController<Evaluation, AlraNixDataContext>
    {
        /// <summary>
        /// Вызывается после инициализации сущности во время создания запроса
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, Evaluation entity)
        {
            RegisterScript(new[] { "evaluation/form.js" });

            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            base.EntityLoaded(dc, entity);
        }

        /// <summary>
        /// вызывается перед выполнением запроса на сохранение
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, Evaluation entity)
        {
            entity.Name = XSSHelper.ClearXXS(entity.Name);
            // This must run after the cleaning step so the XML holds the cleaned name, not the raw
            // form value.
            entity.NameXml = entity.Name.SetCurrentLanguageText(entity.NameXml);
        }

        public override void List()
        {
            using (var dc = new AlraNixDataContext())
            {
                // ToArray runs the query before the using block disposes the context, so the view
                // receives objects that are already loaded.
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }
    }
}
