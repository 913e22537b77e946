/*
 * Extends the shared report parameters with a grouping choice and a zero-values switch, both read
 * from the same form collection after the base fields.
 */
using System;
using System.Collections.Specialized;

namespace AlraNix.Domain.ViewModels
{
	public class AnalyticalReportParam : ReportParam
    {
        public enum GroupFieldEnum
        {
            Services,
            Categories,
            TaskType,
            Executors,
			ExecutorsGroup,
            IssuersUser,
            IssuersDepartments,
            Asset,
            AssetType,
            ServiceOwner
        }

        public GroupFieldEnum GroupField { get; set; }

        public bool WithZeroValues { get; set; }

        public string GroupName { get; set; }


        /// <summary>
        /// Base fields are read first; tb_groupfield matches enum names ignoring case, an unknown
        /// value makes Enum.Parse throw, and an unreadable zero-values flag becomes false.
        /// </summary>
        public override void Init(NameValueCollection state)
        {
            base.Init(state);

            string field = state["tb_groupfield"] ?? "Services";
            GroupField = (GroupFieldEnum)Enum.Parse(typeof(GroupFieldEnum), field, true);

            field = state["tb_displayRowsWithZeroValues"] ?? "False";
            bool.TryParse(field, out var bres);
            WithZeroValues = bres;
        }
    }
}
