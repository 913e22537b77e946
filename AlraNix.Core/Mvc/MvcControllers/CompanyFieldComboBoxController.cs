/*
 * Controller for CompanyFieldComboBox entities built on FieldComboboxBaseController; it overrides
 * the pre-submit hook and still runs the base step first.
 */
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace AlraNix.Mvc.MvcControllers
{
    public class CompanyFieldComboBoxController : FieldComboboxBaseController<CompanyFieldComboBox>
    {
        protected override void EditComboboxBeforeSubmit(AlraNixDataContext dc, CompanyFieldComboBox entity)
        {
            base.EditComboboxBeforeSubmit(dc, entity);

            entity.NameXml.Elements().Select(s => s.Value);
        }
    }
}
