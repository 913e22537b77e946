/*
 * Loads per-database settings and application-wide configuration into the shared Application
 * dictionary. Each block fills its key only when that key is absent, so later calls reuse the
 * cached values. Keys for the database settings and the custom controller map carry the database
 * name taken from the request header, giving each database its own entry; configsettings and
 * tariff are shared. InitSettings opens its own data context and passes it to ReadSettings.
 * ClearCookies expires the application's cookies by sending them back with a past expiry.
 */
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Mvc.Infrastructure.Mvc;
using System.Linq.Expressions;

namespace AlraNix.Domain.Helpers
{
	public static class ReinitUserPermission
	{
        /// <summary>
        /// Resolved once from the service provider when the class is first used.
        /// </summary>
        static readonly IUserPersister UserPersister = AppServicesHelper.Services.GetService<IUserPersister>();

        public static void InitSettings()
		{
            var conStr = ConfigurationHelper.Configuration.GetConnectionString("AlraNixConnectionString");
            // Skips loading when no connection string is configured or when it still contains the
            // {@HeaderDbName} placeholder.
            if (conStr != null && !conStr.Contains("{@HeaderDbName}"))
            {
                using (var dc = new AlraNixDataContext()) ReadSettings(dc);
            }
        }

		public static void ReadSettings(AlraNixDataContext dc)
		{
			_ = AppServicesHelper.HttpContext_Current;

			//дата инициализации тарифного плана
			if (!AppServicesHelper.Application.ContainsKey("dbsettings" + AppServicesHelper.GetDbNameFromXHeader()))
			{
				var dbsettings = dc.Settings.ToDictionary(p => p.Key, p => p.Value);

				// When the database settings lack whatsappapi, the value comes from SystemFields
				// by case-insensitive key, and "false" is used if that row is also absent.
				if (!dbsettings.ContainsKey( "whatsappapi" ))
				{
					var envSetting = dc.SystemFields.FirstOrDefault(s => s.Key.ToLower() == "whatsappapi")?.Value ?? "false";
					dbsettings.TryAdd( "whatsappapi", envSetting );
				}

                AppServicesHelper.Application.TryAdd("dbsettings" + AppServicesHelper.GetDbNameFromXHeader(), dbsettings);
            }

			if (!AppServicesHelper.Application.ContainsKey("configsettings") && !string.IsNullOrEmpty(DataBaseHelper.GetConnectionString()))
			{
				Dictionary<string, string> dbconfigsettings = new Dictionary<string, string>();
                if (ConfigurationHelper.Configuration.GetSection("settings") != null)
                {
                    var section = ConfigurationHelper.Configuration.GetSection("settings").GetChildren();
                    if (section != null)
                    {
                        foreach (var setting in section)
                        {
                            dbconfigsettings[setting.Key] = setting.Value;
                        }
                    }
                }
                AppServicesHelper.Application.TryAdd("configsettings", dbconfigsettings);
            }

			if (!AppServicesHelper.Application.ContainsKey("tariff"))
			{
				var etariff = TariffPlan.Standart;
				var tariff = ConfigurationHelper.AppSettings["tariffplan"];
				try
				{
                    // A SystemFields value replaces the appsettings one only when it names a
                    // TariffPlan member, and Enum.IsDefined matches names case-sensitively. Any
                    // exception here keeps the appsettings value.
                    var sysFileldsTariff = dc.SystemFields.FirstOrDefault(x => x.Key.ToLower() == "tariffplan");
					if (sysFileldsTariff != null && Enum.IsDefined(typeof(TariffPlan), sysFileldsTariff.Value))
					{
						tariff = sysFileldsTariff.Value;
					}
				}
				catch
				{
				}

				// Matching is on the upper-cased text, so "saas+" and "SaaSPlus" both give
				// SaaSPlus, and unrecognized text keeps Standart.
				switch (tariff.ToUpper())
				{
					case "SAAS":
						etariff = TariffPlan.SaaS;
						break;
					case "PROFESSIONAL":
						etariff = TariffPlan.Professional;
						break;
					case "ENTERPRISE":
						etariff = TariffPlan.Enterprise;
						break;
					case "FREELANCE":
						etariff = TariffPlan.FreeLance;
						break;
					case "SAASPLUS":
					case "SAAS+":
						etariff = TariffPlan.SaaSPlus;
						break;
					case "STANDART":
						etariff = TariffPlan.Standart;
						break;
					case "FREE":
						etariff = TariffPlan.Free;
						break;
				}
				AppServicesHelper.Application["tariff"] = etariff;
			}

			if (!AppServicesHelper.Application.ContainsKey("customControllerDictionary" + AppServicesHelper.GetDbNameFromXHeader()))
			{
				string dbName = AppServicesHelper.GetDbNameFromXHeader();
				// Maps each task type Id to its controller name, for the types that have one.
				var customDictionary = dc.TaskTypes.Where(x => x.ControllerName != null).ToDictionary(x => x.Id, x => x.ControllerName);
				AppServicesHelper.Application["customControllerDictionary" + dbName] = customDictionary;

				dc.GetPermissionsByRole(0); //для ускорения
				dc.GetSettingByKey(SettingsInitKeys.init.ToString()); //для скорости параметров

				var toUpdate = dc.Status.Where(s => s.Color == null).ToList();

				bool needUpdate = false;
				foreach(var t in toUpdate)
					needUpdate |= t.InitColor();

				if (needUpdate)
					dc.SubmitChanges();
			}
		}

		private static void ClearCookies()
		{
			var appname = ApplicationHelper.GetAppName();
            var keys = AppServicesHelper.HttpContext_Current.Request.Cookies.Keys.Where(c => c.StartsWith(appname));
            foreach (var key in keys)
            {
                var tmpValue = AppServicesHelper.HttpContext_Current.Request.Cookies[key];
				if (tmpValue != null)
                {
                    // Sending a cookie back with yesterday's expiry makes the browser drop it.
                    // Only request cookies whose names start with the application name are
                    // affected.
                    AppServicesHelper.HttpContext_Current.Response.Cookies.Append(key, tmpValue, new Microsoft.AspNetCore.Http.CookieOptions { Expires = DateTime.Now.AddDays(-1d) });
                }
            }

			// The cookie named by the FormsCookieName setting is expired the same way, if the
			// request carries it.
			var cookieName = AppServicesHelper.HttpContext_Current.Request.Cookies[ConfigurationHelper.Configuration["FormsCookieName"]];
			if (cookieName == null)
				return;

			AppServicesHelper.HttpContext_Current.Response.Cookies.Append(ConfigurationHelper.Configuration["FormsCookieName"], cookieName, new Microsoft.AspNetCore.Http.CookieOptions() { Expires = DateTime.Now.AddDays(-1d) });
        }
	}
}
