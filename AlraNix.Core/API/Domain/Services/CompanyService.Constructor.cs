/*
 * Declares the parameterless constructor for the partial CompanyService class, which takes no
 * dependencies and sets no state.
 */
using AlraNix.API.Domain.Models;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Xml.XPath;

namespace AlraNix.API.Domain.Services
{
    public partial class CompanyService : BaseService, ICompanyService
    {
        public CompanyService()
        {
        }
    }
}
