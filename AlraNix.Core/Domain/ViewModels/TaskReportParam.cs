/*
 * Extends ReportParam for task reports with a grouping field, a status id list, a date granularity
 * and five include flags. All are read from the same NameValueCollection after base.Init has
 * parsed the shared keys. GetGroupName maps each grouping field to a localized label via
 * ResourceHelper. IsDateGroupField returns true for Deadline, Changed, Closed, ReactionDate and
 * Created.
 */
using System;
using System.Collections.Generic;
using System.Web;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System.Collections.Specialized;

namespace AlraNix.Domain.ViewModels
{
    public class TaskReportParam : ReportParam
    {
        /// <summary>
        /// The numeric values are fixed; Enum.Parse below also accepts them, so tb_group_field "6"
        /// gives Service.
        /// </summary>
        public enum GroupFieldEnum
        {
            None = 0,
            Priority = 1,
            Status = 2,
            Deadline = 3,
            Changed = 4,
            Closed = 5,
            Service = 6,
            TaskType = 7,
            ReactionDate = 8,
            Category = 9,
            ExecutorsCompany = 10,
            Executors = 11,
            Coordinators = 12,
            Evaluation = 13,
            CreatorCompany = 14,
            Creator = 15,
            Editor = 16,
            Created = 17,
        }

        /// <summary>
        /// Starts at 1; Init casts only positive integers, so it never assigns 0.
        /// </summary>
        public enum DateGroupEnum
        {
            Day = 1,
            Week = 2,
            Month = 3,
            Quarter = 4,
            Year = 5
        }

        public override void Init(NameValueCollection state)
        {
            // Shared keys are parsed by ReportParam.Init before the task-specific keys below.
            base.Init(state);

            string sValue = (state["tb_group_field"] ?? GroupFieldEnum.None.ToString());
            // A missing key falls back to None; case is ignored, and an unknown non-numeric name
            // throws ArgumentException.
            GroupField = (GroupFieldEnum)Enum.Parse(typeof(GroupFieldEnum), sValue, true);

            sValue = (state["tb_gr_sid"] ?? "");
            // A fresh list is created on each Init call, so earlier ids are discarded.
            GroupStatusIds = new List<int>();
            int iValue;

            // Each item is trimmed and kept only if numeric: "3, 5,x" gives [3, 5], and a missing
            // key gives an empty list.
            foreach (string item in sValue.Split(','))
            {
                if (int.TryParse(item.Trim(), out iValue))
                    GroupStatusIds.Add(iValue);
            }

            // A missing key parses as 1, which is Day; zero, negative or non-numeric values keep
            // the current value, and any positive integer is cast as is.
            if (int.TryParse(state["tb_date_group"] ?? "1", out iValue) && iValue > 0)
                DateGroupField = (DateGroupEnum)iValue;

            bool boolValue;
            // Each include flag changes only when its key parses as true or false, ignoring case.
            if (bool.TryParse(state["tb_gr_hours"], out boolValue))
                IsGroupHours = boolValue;

            if (bool.TryParse(state["tb_gr_price"], out boolValue))
                IsGroupPrice = boolValue;

            if (bool.TryParse(state["tb_gr_reaction"], out boolValue))
                IsGroupReaction = boolValue;

            if (bool.TryParse(state["tb_gr_resolution"], out boolValue))
                IsGroupResolution = boolValue;

            if (bool.TryParse(state["tb_gr_evolution"], out boolValue))
                IsGroupEvolution = boolValue;
        }

        public GroupFieldEnum GroupField { get; set; }

        public List<int> GroupStatusIds { get; set; }

        /// <summary>
        /// Stays Day unless Init finds a positive tb_date_group.
        /// </summary>
        public DateGroupEnum DateGroupField { get; set; } = DateGroupEnum.Day;
        public bool IsGroupHours { get; set; }
        public bool IsGroupPrice { get; set; }
        public bool IsGroupReaction { get; set; }

        public bool IsGroupResolution { get; set; }

        public bool IsGroupEvolution { get; set; }

        /// <summary>
        /// Returns the GeneralResource text for the field's key; None and any value outside the
        /// listed cases return an empty string.
        /// </summary>
        public static string GetGroupName(GroupFieldEnum group)
        {
            switch (group)
            {
                case GroupFieldEnum.Priority: return ResourceHelper.GeneralResource("Task.Priority");
                case GroupFieldEnum.Status: return ResourceHelper.GeneralResource("Task.Status");
                case GroupFieldEnum.Deadline: return ResourceHelper.GeneralResource("Task.Deadline");
                case GroupFieldEnum.Changed: return ResourceHelper.GeneralResource("Task.WasChange");
                case GroupFieldEnum.Closed: return ResourceHelper.GeneralResource("Task.ClosingTime");
                case GroupFieldEnum.Service: return ResourceHelper.GeneralResource("Task.Service");
                case GroupFieldEnum.TaskType: return ResourceHelper.GeneralResource("Task.TaskType");
                case GroupFieldEnum.ReactionDate: return ResourceHelper.GeneralResource("Task.ResponseTimeExpired");
                case GroupFieldEnum.Category: return ResourceHelper.GeneralResource("Task.Categories");
                case GroupFieldEnum.ExecutorsCompany: return ResourceHelper.GeneralResource("Task.DivisionExecutive");
                case GroupFieldEnum.Executors: return ResourceHelper.GeneralResource("Task.Executors");
                case GroupFieldEnum.Coordinators: return ResourceHelper.GeneralResource("Task.Coordinators");
                case GroupFieldEnum.Evaluation: return ResourceHelper.GeneralResource("Task.Evaluation");
                case GroupFieldEnum.CreatorCompany: return ResourceHelper.GeneralResource("Task.UnitApplicant");
                case GroupFieldEnum.Creator: return ResourceHelper.GeneralResource("Task.Opener");
                case GroupFieldEnum.Editor: return ResourceHelper.GeneralResource("Task.Changed");
                case GroupFieldEnum.Created: return ResourceHelper.GeneralResource("Task.Created");
                default: return "";
            }
        }
    }

    public static class TaskReportParamExt
    {
        /// <summary>
        /// An extension method, so callers write field.IsDateGroupField(); it is true only for the
        /// five listed members.
        /// </summary>
        public static bool IsDateGroupField(this TaskReportParam.GroupFieldEnum groupField)
        {
            return groupField == TaskReportParam.GroupFieldEnum.Deadline ||
                groupField == TaskReportParam.GroupFieldEnum.Changed ||
                groupField == TaskReportParam.GroupFieldEnum.Closed ||
                groupField == TaskReportParam.GroupFieldEnum.ReactionDate ||
                groupField == TaskReportParam.GroupFieldEnum.Created;
        }
    }
}
