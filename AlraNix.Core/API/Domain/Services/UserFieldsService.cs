using AlraNix.API.Domain.Models.Views;
using System.Linq;
using System.Collections.Generic;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services
{
    public class UserFieldsService : BaseService, IUserFieldsService
    {
        /// <summary>
        /// Returns every user field, ordered by SortOrder.
        /// </summary>
        public List<UserFieldView> GetAll(AlraNixDataContext dc)
        {
            return dc.UserFields.OrderBy(x => x.SortOrder).ToList().Select(f => new UserFieldView
            {
                Id = f.Id,
                FieldTypeId = f.FieldTypeId,
                Name = f.Name,
                IsRequired = f.IsRequired,
                Hint = f.Hint,
                FieldSelectValues = f.GetComboboxValuesToStringList()
            }).ToList();
        }
    }
}
