/*
 * Builds the system information page from the SystemFields key-value table, matching keys
 * case-insensitively. It shows the database size against a configured limit, the number of active
 * executors, and the executor limit for the current tariff plan. Loading the page may also save a
 * normalized size limit back to the table.
 */
using AlraNix.Common;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Mvc.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace AlraNix.Mvc.MvcControllers
{
    [PermissionAuthorize]
    public class SystemInfoController : Controller
    {
        private Domain.Models.AlraNixDataContext _dc;

        public SystemInfoController(Domain.Models.AlraNixDataContext dc)
        {
            this._dc = dc;
        }



        public ActionResult Index()
        {
            ViewBag.DbSize = _dc.uf_GetDbSize();
            var maxDbSizeKey = _dc.SystemFields.FirstOrDefault(x => x.Key.ToLower() == "maxdbsize");
            // A missing key or value becomes an empty string, which fails parsing and shows the
            // no-limits text.
            var maxDbSize = (maxDbSizeKey?.Value ?? "").ToUpper().Replace(" ", "");
            bool isGb = maxDbSize.Contains("GB") || maxDbSize.Contains("ГБ");
            bool isMb = maxDbSize.Contains("MB") || maxDbSize.Contains("МБ");
            bool isSuccessParse = int.TryParse(maxDbSize.Replace("GB", "").Replace("MB", "").Replace("ГБ", "").Replace("МБ", ""), out int maxDbSizeValue);
            // A bare number is read as megabytes and saved back with a unit: "500" becomes "500
            // MB" and "2048" becomes "2 GB". Later visits then skip this rewrite.
            if (maxDbSizeKey != null && !isGb && !isMb && isSuccessParse && maxDbSizeValue > 0)
            {
                if (maxDbSizeValue < 1024) maxDbSize = $"{maxDbSizeValue} MB";
                else
                {
                    // Integer division drops the remainder, so 1536 becomes 1 GB.
                    maxDbSizeValue /= 1024;
                    maxDbSize = $"{maxDbSizeValue} GB";
                    isGb = true;
                }
                maxDbSizeKey.Value = maxDbSize;
                _dc.SaveChanges();
            }
            ViewBag.MaxDbSize = maxDbSizeKey != null && isSuccessParse && maxDbSizeValue > 0 ? maxDbSizeValue.ToString() + (isGb ? " GB" : " MB") : ResourceHelper.GeneralResource("SystemInfo.NoLimits");


            // Distinct user ids mean a user who appears several times is counted once.
            ViewBag.CountOfExecutors = _dc.ServiceUserSimplyViews.Where(x => x.Role.TypeId == 1 && !x.IsArchive && !x.IsDeleted).Select(x => x.UserId).Distinct().Count();
            var tariffPlan = (TariffPlan)AppServicesHelper.Application["tariff"];
            try
            {
                var tariffPlanKey = _dc.SystemFields.FirstOrDefault(x => x.Key.ToLower() == "tariffplan");
                // IsDefined needs the exact member name, while Parse ignores case. Any exception,
                // such as one from a null value, keeps the application-wide plan.
                if (tariffPlanKey != null && Enum.IsDefined(typeof(TariffPlan), tariffPlanKey.Value))
                    tariffPlan = Enum.Parse<TariffPlan>(tariffPlanKey.Value, true);
            }
            catch { }

            var maxExecutorsKey = _dc.SystemFields.FirstOrDefault(x => x.Key.ToLower() == "maxexecutors");
            string maxExecutorsValue = maxExecutorsKey?.Value;
            // Enterprise and Professional ignore any stored limit. Other plans use the stored
            // value first, then a fixed default for the plan, and an empty string for plans not
            // listed.
            ViewBag.MaxExecutors = tariffPlan == TariffPlan.Enterprise || tariffPlan == TariffPlan.Professional ? ResourceHelper.GeneralResource("SystemInfo.NoLimits")
                : !string.IsNullOrEmpty(maxExecutorsValue) ? maxExecutorsValue
                : tariffPlan == TariffPlan.SaaS ? "5"
                : tariffPlan == TariffPlan.FreeLance ? "1"
                : tariffPlan == TariffPlan.SaaSPlus ? "50"
                : tariffPlan == TariffPlan.Free ? "3"
                : "";

            ViewData["Applicationtariff"] = tariffPlan;
            return View();
        }
    }
}
