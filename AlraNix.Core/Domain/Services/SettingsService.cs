/*
 * Reads settings from the database or the configuration file through the static Settings helper,
 * either as raw strings or converted to a requested type with invariant culture. It also looks up
 * a per-database dictionary of integer ids to controller names kept in application state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using AlraNix.Common;
using AlraNix.Domain;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Domain.Helpers;

namespace AlraNix.Domain.Services
{
  public class SettingsService : ISettingsService
  { 
    private static readonly CultureInfo StaticCulture = CultureInfo.InvariantCulture;
    public string GetFromDatabase(string key)
    {
      return Settings.GetFromDatabase(key);
    }

    /// <summary>
    /// Invariant culture is passed to the converter, so the result does not depend on the server's
    /// culture; if the converted object cannot be cast to TProperty, the exception is swallowed and
    /// default(TProperty) is returned, e.g. 0 for int.
    /// </summary>
    public TProperty GetFromDatabase<TProperty>(string key)
    {
      var value = Settings.GetFromDatabase(key);
      var type = typeof(TProperty);
      var convertedValue = ConvertHelpers.ConvertSimpleType(StaticCulture, value, type);

      try
      {
        return (TProperty)convertedValue;
      }
      catch (Exception)
      {
        return default(TProperty);
      }
    }

    public string GetFromConfiguration(string key)
    {
      return Settings.GetFromWebConfig(key);
    }

    public TProperty GetFromConfiguration<TProperty>(string key)
    {
      var value = Settings.GetFromWebConfig(key);
      var type = typeof(TProperty);
      var convertedValue = ConvertHelpers.ConvertSimpleType(StaticCulture, value, type);

      try
      {
        return (TProperty)convertedValue;
      }
      catch (Exception)
      {
        return default(TProperty);
      }
    }

    /// <summary>
    /// The application-state key is a fixed prefix plus the database name from the request header,
    /// so each database has its own dictionary; with no HTTP context, no such key or a stored value
    /// of another type, a new empty dictionary is returned.
    /// </summary>
    public static IDictionary<int, string> GetTaskTypeControllerDictionary()
    {
      if (AppServicesHelper.HttpContext_Current != null && AppServicesHelper.Application.ContainsKey("customControllerDictionary" + AppServicesHelper.GetDbNameFromXHeader()))
      {
        var dict = AppServicesHelper.Application["customControllerDictionary" + AppServicesHelper.GetDbNameFromXHeader()] as IDictionary<int, string>;
        return dict ?? new Dictionary<int, string>();
      }
      return new Dictionary<int, string>();
    }
  }
}
