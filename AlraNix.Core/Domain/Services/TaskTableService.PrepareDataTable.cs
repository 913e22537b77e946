/*
 * Rewrites task table cells before display or export: for each row it reads the task id and
 * replaces chosen column values with data queried from the data context. The columns are checked
 * once up front, so columns that are absent are skipped for every row. Excel output gets plain
 * text, while web output gets HTML anchors. Each present column costs a query per row.
 */
using AutoMapper;

using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;

using System;
using System.Data;
using System.Linq;
using System.Net;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        #region Private methods

        /// <summary>
        /// Rewrites cells of dt in place; each cell must hold an ElvetixTableColumnData, since every
        /// access goes through cast. Excel mode yields plain text and link prefixes, web mode
        /// yields HTML anchors with RSA-encoded company ids.
        /// </summary>
        private void PrepareDataTable(AlraNixDataContext dc, TableState tableState, IAlraNixIdentity identity, bool excel, ref DataTable dt)
        {
            bool hasName = dt.Columns.Contains("Name");
            // The user is loaded only when an Excel Name link is needed; First throws if no user
            // matches the identity id.
            User identityUser = excel && hasName ? dc.Users.First(u => u.Id == identity.Id) : null;
            bool hasFiles = dt.Columns.Contains("Files");
            bool hasExecutorCompany = dt.Columns.Contains("ExecutorCompany");
            bool hasCreatorDepartment = dt.Columns.Contains("CreatorDepartment");

            Func<object, ElvetixTableColumnData> cast = (o) => (ElvetixTableColumnData)o;

            foreach (DataRow row in dt.Rows)
            {
                // Every row must have an Id cell whose Value converts to an int.
                int taskId = Convert.ToInt32(cast(row["Id"]).Value);

                if (excel)
                {
                    // With a service desk path of "base/" and task 42, the slash is trimmed,
                    // giving "base/redirect.htm?page=task/view/42 " followed by the name, or a
                    // fixed title when the name is blank.
                    if (hasName)
                        cast(row["Name"]).Value = string.Format(
                            "{0}/redirect.htm?page=task/view/{1} {2}",
                            identityUser.GetServiceDeskPath().TrimEnd('/'),
                            taskId,
                            (string.IsNullOrWhiteSpace(row["Name"].ToString()) ? "Без наименования" : row["Name"]));

                    // Deleted files are excluded, and names are listed in creation order.
                    if (hasFiles)
                        cast(row["Files"]).Value = string.Join(", ",
                            (from tf in dc.TaskFiles where tf.TaskId == taskId && tf.IsDeleted == false
                                    orderby tf.Created
                                    select tf.Name).ToArray());

                    // Executors are ordered by user name, and each adds its company's full name,
                    // so a shared company repeats.
                    if (hasExecutorCompany)
                        cast(row["ExecutorCompany"]).Value = string.Join(", ",
                            (from t in dc.TaskExecutors
                                where t.TaskId == taskId
                                orderby t.User.Name
                                select  t.User.Company.FullName).ToArray());
                }
                else
                {
                    // Names are HTML-encoded before they go into the markup, and the company id is
                    // RSA-encoded for the click handler.
                    if (hasExecutorCompany)
                        cast(row["ExecutorCompany"]).Value = string.Join(", ",
                         (from te in dc.TaskExecutors where te.TaskId == taskId
                                orderby te.User.Name
                                select string.Format("<a title=\"{1}\" href=\"#\" onclick=\"return companyDetailsHash('{2}');\">{0}</a>", WebUtility.HtmlEncode(te.User.Company.Name), WebUtility.HtmlEncode(te.User.Company.FullName), FormatHelper.EncodeRsa(te.User.CompanyId))).ToArray());

                    // The filter on the task id yields at most one anchor; with no match, the join
                    // gives an empty string.
                    if (hasCreatorDepartment)
                        cast(row["CreatorDepartment"]).Value = string.Join(", ", (from t in dc.Tasks where t.Id == taskId
                               select string.Format("<a href=\"#\" onclick=\"return companyDetailsHash('{1}');\">{0}</a>", WebUtility.HtmlEncode(t.Creator.Company.FullName), FormatHelper.EncodeRsa(t.Creator.CompanyId))).ToArray());
                }
            }
        }
    }
}
#endregion
