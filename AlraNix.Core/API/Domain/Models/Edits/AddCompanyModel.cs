/*
 * Request body that pairs one service id with a string of company ids.
 */
namespace AlraNix.API.Domain.Models.Edits
{
    public class AddCompanyModel
    {
        public int ServiceId { get; set; }

        public string CompanyIds { get; set; }
    }
}
