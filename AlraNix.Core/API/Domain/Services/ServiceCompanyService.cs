/*
 * Links companies to one service by inserting ServiceCompany rows, after validating input and
 * reading which companies still lack the link. Changes are saved once, at the end, only when there
 * are new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

public class ServiceCompanyService : IServiceCompanyService
{
    public void Add(AlraNixDataContext dc, IAlraNixPrincipal principal, AddCompanyModel model)
    {
        var serviceCompanies = new List<ServiceCompany>();

        if (model.ServiceId == 0)
        {
            throw new Exception("Не задан сервис");
        }

        // Distinct stops a repeated id in the string from producing two identical link rows.
        var ids = RequestHelper.GetIdsFromString(model.CompanyIds).Distinct().ToArray();

        if (ids.Length == 0)
        {
            throw new Exception("Нет значений для добавления");
        }

        // The query drops ids with no matching company and companies already linked to this
        // service, so repeating a call with the same ids adds nothing.
        var newServices = dc.Companies
            .Where(x => ids.Contains(x.Id) && x.ServiceCompanies.Any(sc => sc.ServiceId == model.ServiceId) == false)
            .Select(x => x.Id)
            .ToArray();

        foreach (var newId in newServices)
        {
            serviceCompanies.Add(new ServiceCompany
            {
                ServiceId = model.ServiceId,
                CompanyId = newId
            });
        }

        // Returning here skips SubmitChanges when every id was unknown or already linked.
        if (serviceCompanies.Count == 0)
        {
            return;
        }

        dc.ServiceCompanies.AddRange(serviceCompanies);
        dc.SubmitChanges();
    }
}
