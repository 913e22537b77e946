/*
 * Creates a company from a customer key, default role, name, service codes and path, returning an
 * int; UpdateCompany takes a customer key and a name.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.Services;

public interface ICompanyService
{
    int CreateCompany(string customerKey, int defaultRoleId, string name, IEnumerable<string> serviceCodes, string serviceDeskPath);
    void UpdateCompany(string customerKey, string name);
}
