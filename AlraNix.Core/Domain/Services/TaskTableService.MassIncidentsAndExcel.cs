/*
 * Reads the open mass-incident tasks a user may see, and builds an Excel stream from the same
 * table query used for display. GetMassIncidents uses its own context and read-committed
 * transaction. It works out which task types carry the mass-incident setting, keeps only tasks in
 * the user's services, then converts their times to the user's zone. Excel resolves the service
 * and role from the table state and the identity, collects lowercase permission aliases, and hands
 * the fetched rows to the export service.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Сервис для работы с таблицами в заявках
    /// </summary>
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Yields null when the setting row is absent, {false, null} when no type enables the
        /// feature, {true, null} when it is enabled but nothing matches, and otherwise {true,
        /// list}.
        /// </summary>
        private Dictionary<bool, IEnumerable<MassIncidentDetails>> GetMassIncidents(string userTimeZoneId, int userId)
        {
            using var dc = new AlraNixDataContext();
            dc.Database.GetDbConnection().Open();
            using var t = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            var standartMassIncident = dc.TaskTypeSettings.FirstOrDefault(x => x.Key == "MassIncident");
            if (standartMassIncident == null)
                return null;
            var isStandart = standartMassIncident.BitValue;
            // With the standard bit set, every standard type qualifies. Non-standard types qualify
            // only through their own value for this setting with the bit on. The query stays
            // unmaterialized and is reused as a subquery below.
            var typesWithMassincident = dc.TaskTypes.Where(t => isStandart && t.IsStandart ||
                                                                !t.IsStandart && t.TaskTypeSettingsValues.Any(x => x.SettingId == standartMassIncident.Id && x.BitValue))
                                                    .Select(x => x.Id);
            if (!isStandart && !typesWithMassincident.Any())
                return new Dictionary<bool, IEnumerable<MassIncidentDetails>>() { { false, null } };
            // Materialized to an array, so the later Contains filters against a fixed list of
            // service ids.
            var allowServices = dc.ServiceUserSimplyViews.Where(x => x.UserId == userId).Select(x => x.ServiceId).ToArray();
            var massIncidents = dc.Tasks.Where(t => !t.Status.IsFinal)
                .Where(t => typesWithMassincident.Contains(t.TypeId))
                .Where(t => t.MassIncidents)
                .Select(t => new MassIncidentDetails()
                {
                    Id = t.Id,
                    PriorityNameXml = t.Priority.NameXml,
                    PriorityIcon = t.Priority.Image16,
                    StatusIcon = t.Status.Image16,
                    StatusNameXml = t.Status.NameXml,
                    StatusId = t.StatusId,
                    Name = t.Name,
                    Executors = t.Executors,
                    ExecutorGroup = t.ExecutorGroup.Name,
                    Deadline = t.Deadline,
                    Created = t.Created,
                    ServiceId = t.ServiceId,
                    Visited = dc.VisitedTasks.Any(vt => vt.UserId == userId && vt.TaskId == t.Id)
                })
                .Where(t => allowServices.Contains(t.ServiceId))
                .OrderByDescending(t => t.Id)
                .ToList();
            // A null list under the true key separates "enabled but none open" from the disabled
            // false case.
            if (!massIncidents.Any())
                return new Dictionary<bool, IEnumerable<MassIncidentDetails>>() { { true, null } };
            foreach (var massIncident in massIncidents)
            {
                // Flagged only when both the executor list and the executor group name are null or
                // empty.
                massIncident.NoExecutors = string.IsNullOrEmpty(massIncident.Executors) && string.IsNullOrEmpty(massIncident.ExecutorGroup);
                // Runs after ToList, so the time-zone conversion works on loaded objects rather
                // than inside the database query.
                massIncident.Created = massIncident.Created.ConvertToTimeZone(userTimeZoneId);
                massIncident.Deadline = massIncident.Deadline.ConvertToTimeZone(userTimeZoneId);
            }
            return new Dictionary<bool, IEnumerable<MassIncidentDetails>>() {
                {  true, massIncidents }
            };
        }

        /// <summary>
        /// Собирает excel файл согласно данным в таблице
        /// </summary>
        public MemoryStream Excel(AlraNixDataContext dc, TableState tableState, IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var serviceId = GetServiceId(dc, tableState.State["tb_serviceid"], false, identity);
            // First throws if a positive id has no service row. A non-positive id becomes an
            // unsaved Service carrying just that id.
            var service = serviceId > 0 ? dc.Services.First(s => s.Id == serviceId) : new Service { Id = serviceId };
            // For a concrete service, the role comes from the user's membership in it; otherwise
            // it is the user's global role.
            var role = serviceId > 0 ? dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == identity.Id).Select(x => x.Role).FirstOrDefault() 
                                     : dc.Roles.FirstOrDefault(r => r.Id == identity.RoleId);
            // A missing role falls back to id 0, so the permission lookup still runs, filtered by
            // that id.
            role ??= new Role { Id = 0 };
            var rolePermissions = dc.RolePermissions.Where(x => x.RoleId == role.Id)
                                                    .Select(x => x.Permission.Alias.ToLower())
                                                    .ToArray();
            // Blocks synchronously on the async query before exporting.
            var taskData = GetTaskTableDataAsync(dc, tableState, identity.TimeZoneId, service, role, rolePermissions, principal, true).Result;
            return _excelService.ExportTable(taskData.Data, tableState.VisibleColumns, taskData.Total);
        }
    }
}
