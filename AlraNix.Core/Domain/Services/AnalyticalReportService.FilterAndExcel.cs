/*
 * Builds the analytical report's task filter and its Excel export. For the filter, all task types
 * are loaded in SortOrder order, reduced to view models with their fields, and handed to the task
 * service. For the export, the view model's table data, which is already prepared, is turned into
 * a spreadsheet stream together with its total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Сервис для отчета
    /// </summary>
    public partial class AnalyticalReportService : BaseReportService<Task, AnalyticalReportParam>
    {
        public override Filter<Task> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal)
        {
            // ToList runs the query once, and each field's numeric FieldTypeId is cast to the
            // FieldType enum.
            List<TaskTypeView> taskTypesView = dc.TaskTypes.AsQueryable().OrderBy(s => s.SortOrder).Select(t => new TaskTypeView
            {
                Id = t.Id,
                NameXml = t.NameXml,
                TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView
                {
                    Id = ttf.Id,
                    FieldType = (FieldType)ttf.FieldTypeId,
                    NameXml = ttf.NameXml,
                    ShowAdditionalFields = ttf.ShowAdditionalFields,
                })
            }).ToList();

            // The principal and the render flag pass through unchanged to the task service, which
            // builds the filter.
            return _taskService.GetTaskFilter(dc, null, taskTypesView, principal, render);
        }

        public override  async Task<MemoryStream> Excel(AlraNixDataContext dc, ReportViewModel<AnalyticalReportParam> vm, IAlraNixPrincipal principal)
        {
            var regionalData = vm.TableData;
            // Each DataTable column becomes an export column with the same name, caption and width
            // 120, and the Total is passed along with the rows.
            return _excelService.ExportTable(regionalData.Data,
                regionalData.Data.Columns.OfType<DataColumn>().Select(s => new Common.Table.Column(s.ColumnName, s.Caption, 120)).ToArray(),
                regionalData.Total);
        }
    }
}
