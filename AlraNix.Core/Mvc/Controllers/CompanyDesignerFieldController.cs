/*
 * Adapts the generic designer-field permission controller to company extra fields for the
 * editsettings role: it supplies field options, view template paths and a deletion guard run
 * before the base delete.
 */
using System;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер для работы с настройками отображения доп полей компаний
    /// </summary>
    [AllowedRole("editsettings")]
    public class CompanyDesignerFieldController : DesignerFieldPermissionController<CompanyField, CompanyFieldComboBox, CompanyFieldPermission>
    {

        public CompanyDesignerFieldController()
        {
            Options = CompanyField.Options;
        }

        /// <summary>
        /// Each template lives in a view folder named after Name.
        /// </summary>
        protected override string ListTemplatePath => "~/views/" + Name + "/list.haml";
        protected override string AjaxFormTemplatePath => "~/views/" + Name + "/ajaxform.haml";
        protected override string GroupEditorTemplatePath => "~/views/" + Name + "/groupeditor.haml";


        protected override void BeforeDelete(Microsoft.EntityFrameworkCore.DbSet<CompanyField> fieldsTable, int[] ids)
        {
            // One selected id with CustomFieldId set rejects the whole batch before base deletion
            // runs.
            if (fieldsTable.Any(atf => ids.Contains(atf.Id) && atf.CustomFieldId.HasValue))
            {
                throw new ArgumentException("Нельзя удалить стандартное поле");
            }

            base.BeforeDelete(fieldsTable, ids);
        }
    }
}
