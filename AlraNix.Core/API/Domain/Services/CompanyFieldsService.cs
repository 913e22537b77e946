/*
 * Loads every company field from the given data context in SortOrder sequence and turns each into
 * a view model, including its select values as a list of strings.
 */
using AlraNix.API.Domain.Models.Views;
using System.Linq;
using System.Collections.Generic;

using AlraNix.Domain.Models;



namespace AlraNix.API.Domain.Services
{
    public class CompanyFieldsService : BaseService, ICompanyFieldsService
    {
        public List<CompanyFieldView> GetAll(AlraNixDataContext dc)
        {
            // Sorting is part of the query, but the earlier ToList loads the rows first, so the
            // Select and GetComboboxValuesToStringList run in memory on each loaded entity; an
            // empty table gives an empty list.
            List<CompanyFieldView> rslt = dc.CompanyFields.OrderBy(x => x.SortOrder).ToList().Select(f => new CompanyFieldView
            {
                Id = f.Id,
                FieldTypeId = f.FieldTypeId,
                Name = f.Name,
                IsRequired = f.IsRequired,
                Hint = f.Hint,
                FieldSelectValues = f.GetComboboxValuesToStringList()
            }).ToList();
            


            return rslt;
        }
    }
}
