using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace AlraNix.Mvc.MvcControllers
{
    /// <summary>
    /// Options of a designer combo-box field: add or rename an option, remove it with its children.
    /// </summary>
    [PermissionAuthorize]
    public abstract class FieldComboboxBaseController<T> : Controller where T : class, IFieldComboBox, new()
    {
        [HttpPost]
        public virtual JsonResult EditCombo(int id, int fieldId, int parentId, string name)
        {
            using var dc = new AlraNixDataContext();
            var table = dc.Set<T>();
            var entry = table.FirstOrDefault(x => x.Id == id) ?? new T { FieldId = fieldId };
            if (id == 0 && parentId > 0) entry.ParentId = parentId;
            entry.NameXml = LINQHelper.SetCurrentLanguageText(name, entry.NameXml);
            if (id == 0)
            {
                entry.SortOrder = (table.Where(x => x.FieldId == fieldId && x.ParentId == entry.ParentId).Max(x => (int?)x.SortOrder) ?? 0) + 1;
                table.Add(entry);
            }
            EditComboboxBeforeSubmit(dc, entry);
            dc.SubmitChanges();
            return Json(new { reload = id == 0, id = entry.Id });
        }

        protected virtual void EditComboboxBeforeSubmit(AlraNixDataContext dc, T entity) { }

        [HttpPost]
        public virtual void RemoveComboValue(int id, int fieldId)
        {
            using var dc = new AlraNixDataContext();
            var table = dc.Set<T>();
            var entry = table.FirstOrDefault(x => x.Id == id && x.FieldId == fieldId);
            if (entry == null) return;
            table.RemoveRange(entry.Path == null ? new[] { entry } : table.Where(x => x.Path.StartsWith(entry.Path)).ToArray());
            dc.SubmitChanges();
        }
    }
}
