/*
 * Exposes company document files over the web API by binding the generic file controller base to
 * the company document file service. The class declares no actions of its own, so every endpoint
 * it serves is inherited.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Common.Helpers;

namespace AlraNix.Web.API.Controllers
{
    public class CompanyDocumentFileController : FileController<ICompanyDocumentFileService>
    {
        /// <summary>
        /// Passes the injected service and data context unchanged to the base constructor and
        /// stores nothing itself.
        /// </summary>
        public CompanyDocumentFileController(ICompanyDocumentFileService service, AlraNixDataContext dc) : base(service, dc) { }
    }
}
