/*
 * Returns settings as views whose name and description follow the current thread culture,
 * optionally limited to a comma-separated key list. Every settings row is loaded into memory once,
 * and keys are then matched against that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services;

public class SettingsService : BaseService, ISettingsService
{
    public List<SettingsView> GetAll(AlraNixDataContext dc, string keys = null)
    {
        List<SettingsView> settings = new List<SettingsView>();
        // A null or empty keys string means all settings; parts are not trimmed, so "a, b" looks
        // up " b".
        string[] keysList = !string.IsNullOrEmpty(keys) ? keys.Split(',') : new string[0];

        var fulldbsettings = dc.Settings
            .Select(s => new SettingsViewCache
            {
                DescriptionEn = s.SettingDescriptionEN,
                DescriptionRu = s.SettingDescriptionRU,
                FieldTypeId = s.FieldTypeId,
                Key = s.Key,
                NameEn = s.DescriptionEN,
                NameRu = s.DescriptionRU,
                Value = s.Value
            })
            .ToList();

        // With keys, results follow the key order, unknown keys are dropped and repeated keys give
        // repeated entries.
        var neededdbsettings = keysList.Length == 0
            ? fulldbsettings
            : keysList.Select(key => fulldbsettings.FirstOrDefault(x => x.Key == key)).Where(setting => setting != null);

        // Only "RU" picks the Russian texts; any other language gets English.
        var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToUpper();

        settings.AddRange(neededdbsettings.Select(s => new SettingsView
        {
            Description = language == "RU" ? s.DescriptionRu : s.DescriptionEn,
            FieldTypeId = s.FieldTypeId,
            Key = s.Key,
            Name = language == "RU" ? s.NameRu : s.NameEn,
            Value = s.Value
        }));

        return settings;
    }
}
