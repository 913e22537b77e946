/*
 * Three company kinds numbered 1 to 3: own company, contractors, clients.
 */
namespace AlraNix.Domain
{
    public enum CompanyType
    {
        MyCompany = 1,
        ExternalContractors = 2,
        Clients = 3
    }
}
