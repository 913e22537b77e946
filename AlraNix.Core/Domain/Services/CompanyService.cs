/*
 * Creates and renames companies, and each call opens and disposes its own data context.
 * CreateCompany validates the required fields, adds the company, links it to existing services
 * looked up by code and saves everything in one SubmitChanges, then returns the new Id. Any
 * unknown code throws before anything is saved. UpdateCompany renames the company found by its
 * customer key.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public class CompanyService : ICompanyService
    {
        public int CreateCompany(string customerKey, int defaultRoleId, string name, IEnumerable<string> serviceCodes, string serviceDeskPath)
        {
            if (string.IsNullOrEmpty(customerKey))
            {
                throw new ArgumentException("Поле Код компании не заполнено!");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Поле Название компании не заполнено!");
            }

            if (defaultRoleId <= 0)
            {
                throw new ArgumentException("Поле Роль по умолчанию не заполнено!");
            }

            using (var dc = new AlraNixDataContext())
            {
                var company = new Company
                {
                    Name = name,
                    CustomerKey = customerKey,
                    DefaultRoleId = defaultRoleId,
                    ServiceDeskPath = serviceDeskPath
                };

                dc.Companies.Add(company);

                // Materialises the codes once so that the query and the checks below reuse the
                // same array; a null sequence stays null, and then no services are linked.
                var serviceCodesArray = serviceCodes as string[] ?? serviceCodes?.ToArray();

                if (serviceCodes != null && serviceCodesArray.Any())
                {
                    var services = dc.Services.Where(s => serviceCodesArray.Contains(s.Code));

                    // Fewer matches than codes means some code is unknown, and the message lists
                    // those codes. Duplicate codes also make the counts differ and throw.
                    if (services.Count() != serviceCodesArray.Count())
                    {
                        throw new Exception("Передан неправильный код сервиса. Сервис с таким кодом не существует в базе данных: " +
                            string.Join(",", serviceCodesArray.Where(c => !services.Any(s => s.Code == c)).ToArray()));
                    }

                    foreach (var service in services)
                    {
                        company.ServiceCompanies.Add(new ServiceCompany
                        {
                            Company = company,
                            Service = service
                        });
                    }
                }

                dc.SubmitChanges();

                // The Id is read only after SubmitChanges has saved the company.
                return company.Id;
            }
        }

        public void UpdateCompany(string customerKey, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Поле Название компании не заполнено!");
            }

            using (var dc = new AlraNixDataContext())
            {
                // Single throws when no company, or more than one, has this customer key.
                var company = dc.Companies.Single(c => c.CustomerKey == customerKey);
                company.Name = name;
                dc.SubmitChanges();
            }
        }
    }
}
