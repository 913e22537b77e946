/*
 * Builds a spreadsheet of per-service task counts for every object whose default executor is the
 * calling user. It pairs each such object with every service that has no parent, is not hidden,
 * hooked or disabled. Counts come from the object's count record for that service. The query rows,
 * a header list and a key list go to the Excel service, which returns the file as a memory stream.
 */
using AutoMapper;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services.TableService;
using AlraNix.Domain.ViewModels;
using AlraNix.Resources;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        private async Task<MemoryStream> ExportManagerWorkload(IAlraNixIdentity identity)
        {
            // Objects are cross-joined with services, and the object's count record is left-joined
            // with DefaultIfEmpty, so pairs without a record still appear and the ?? 0 turns their
            // missing counts into zeros. For example, an object with three qualifying services but
            // a record for only one yields three rows, two of them all zeros.
            var data = await (from o in _dc.Objects
                              from s in _dc.Services
                              from oc in o.ObjectCounts.Where(r => r.ServiceId == s.Id).DefaultIfEmpty()
                              where o.DefaultExecutorId == identity.Id
                              && !s.ParentServiceId.HasValue
                              && (s.Hidden == null || !s.Hidden.Value)
                              && (!s.Hooked)
                              && (!s.Disabled)
                              select new
                              {
                                  // The manager name is listed first here but is the last column,
                                  // because column order follows the key list below.
                                  ResponsibleUserName = o.DefaultExecutor.Name,
                                  ObjectName = o.Name,
                                  ServiceName = s.Name,
                                  Other = oc.OtherCount ?? 0,
                                  Requests = oc.RequestCount ?? 0,
                                  RequestsAllocated = oc.AllocatedRequestCount ?? 0,
                                  Problems = oc.ProblemCount ?? 0,
                                  ProblemsAllocated = oc.AllocatedProblemCount ?? 0
                              }).AsExportable().ToListAsync();

            // Each header sits at the same position as the key below that names the row property
            // shown under it, so both lists must be reordered together.
            var headers = new List<string>()
            {
                FieldNamesResources.OBJECT,
                FieldNamesResources.SERVICE,
                FieldNamesResources.OTHER_LONG,
                FieldNamesResources.REQUESTS,
                FieldNamesResources.REQUESTS_ALLOCATED,
                FieldNamesResources.PROBLEMS,
                FieldNamesResources.PROBLEMS_ALLOCATED,
                FieldNamesResources.MANAGER
            };

            var keys = new List<string>()
            {
                "ObjectName",
                "ServiceName",
                "Other",
                "Requests",
                "RequestsAllocated",
                "Problems",
                "ProblemsAllocated",
                "ResponsibleUserName"
            };

            return _excelService.Export(headers, data, keys);
        }
    }
}
