/*
 * Action filter that limits a controller's actions by tariff: when IsOk passes, the next delegate
 * runs, otherwise the request ends with a 404 result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace AlraNix.Security;

[AttributeUsage(AttributeTargets.Class)]
public class AllowedTariffAttribute : Attribute, IAsyncActionFilter
{
    private readonly string _currentTariff;
    public string[] ValidTariff { get; set; }

    public AllowedTariffAttribute(params string[] tariff)
    {
        ValidTariff = tariff;
        _currentTariff = "ENTERPRISE";
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var canGo = true;
        // Without a controller the check is skipped and the action proceeds.
        if (context is { Controller: { } })
        {
            canGo = false;
            var ok = IsOk();
            if (ok)
            {
                canGo = true;
            }
        }
        if (canGo)
        {
            await next();
            return;
        }
        // Setting Result without calling next short-circuits the pipeline.
        context.Result = new NotFoundResult();
    }

    public bool IsOk()
    {
        // Only ValidTariff entries are upper-cased, so listed tariffs match in any case.
        return _currentTariff == "ENTERPRISE" || ValidTariff.Any(s => s.ToUpper() == _currentTariff);
    }
}
