/*
 * Parses the same keys as ServiceReportParam.Init into the shared ReportParam fields, also without
 * calling base.Init. Dates are cut to midnight with .Date, and unparsable dates become today.
 * FromToday and FromTodayPeriod are read first, and they replace the report start date and the end
 * date with today.
 */
using System;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using System.Collections.Specialized;

namespace AlraNix.Domain.ViewModels
{
    public class StatusTimeSpentReportParam : ReportParam
    {
        public Filter<Task> TaskFilter { get; set; }


        public override void Init(NameValueCollection state)
        {
            // Kept as the default when tb_quantity is absent or non-numeric.
            Quantity = 3;
            DateTime queryCreatedStartDate;
            DateTime queryCreatedEndDate;
            int togroup;
            int top;

            bool queryFromToday;
            if (bool.TryParse(state["tb_fromtoday"], out queryFromToday))
                FromToday = queryFromToday;

            if (bool.TryParse(state["tb_fromtodayperiod"], out queryFromToday))
                FromTodayPeriod = queryFromToday;

            if (bool.TryParse(state["tb_fromtodaystage"], out queryFromToday))
                FromTodayStage = queryFromToday;

            if (!DateTime.TryParse(state["tb_startdate"], out queryCreatedStartDate))
                queryCreatedStartDate = DateTime.Now;

            // Time of day is dropped, so StartDate is midnight of the parsed or current day.
            StartDate = queryCreatedStartDate.Date;

            if (!DateTime.TryParse(state["tb_enddate"], out queryCreatedEndDate) || FromTodayPeriod)
                queryCreatedEndDate = DateTime.Now;

            EndDate = queryCreatedEndDate.Date;

            string sValue = state["tb_period_type"] ?? "Period";

            // A missing tb_period_type means "Period"; unknown names throw from Enum.Parse.
            PeriodType = (ReportPeriodType)Enum.Parse(typeof(ReportPeriodType), sValue, true);

            sValue = (state["tb_report_type"] ?? "0");
            if (int.TryParse(sValue, out top))
                ReportType = top;

            if (int.TryParse(state["tb_withgroup"], out togroup))
                GroupType = togroup;
            // The top variable is reused here after holding the report type.
            if (int.TryParse(state["tb_quantity"], out top))
                Quantity = top;
            if (!DateTime.TryParse(state["tb_startreportdate"], out queryCreatedStartDate))
                queryCreatedStartDate = DateTime.Now;

            // FromToday wins over any parsed tb_startreportdate.
            if (FromToday)
                queryCreatedStartDate = DateTime.Now;

            ReportPeriodStartDate = queryCreatedStartDate.Date;                      
        }       
    }
}
