/*
 * Returns the filters for a named resource by passing the resource name and an identity straight
 * through to the filter service.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class FilterController : BaseController<IFilterService>
    {
        public FilterController(IFilterService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet]
        public IEnumerable<FilterView> GetFiltersByResource(String resource, IAlraNixIdentity identity)
        {
            // There is no try/catch here, so service exceptions propagate unchanged instead of
            // becoming the 400 responses the other controllers build.
            return Service.GetFiltersByResource(DataContext, resource, identity);
        }
    }
}
