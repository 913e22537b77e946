using System;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// The link of a category to a service, as edited through ServiceCategoryService.
    /// </summary>
    public class ServiceCategoryViewModel : IServiceCategory, IEntity
    {
        public int Id { get; set; }
        public int ServiceId { get; set; }
        public int CategoryId { get; set; }
        public DateTime UsageDate { get; set; }
    }

    public class ServiceCategorySubmitModel : IServiceCategory, IEntity
    {
        public int Id { get; set; }
        public int ServiceId { get; set; }
        public int CategoryId { get; set; }
        public DateTime UsageDate { get; set; }
    }
}
