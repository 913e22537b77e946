/*
 * Contract pairing a service id with a category id, plus a usage date.
 */
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.Models
{
    public interface IServiceCategory
    {
        int Id { get; set; }

        int ServiceId { get; set; }

        int CategoryId { get; set; }

       
        System.DateTime UsageDate { get; set; }
    }
}
