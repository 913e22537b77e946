/*
 * Reads task-type settings. Each setting has a global default row in TaskTypeSettings, and a
 * non-standard task type may hold its own override in TaskTypeSettingsValues. The bool and int
 * getters first resolve a TaskType from an id when none is passed, then return the override if one
 * exists and the default otherwise. Custom settings become ICustomSetting objects: a type is
 * created by name through reflection and filled from the stored string value. The file also builds
 * dropdown options for two int settings.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.TaskTypeCustomSettings;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Вспомогательный класс для с настройками услуг
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Получение списка значений для выпадающих списков настроек
        /// </summary>
        /// <param name="list"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static List<SelectListItem> GetListOfValuesForSetting(this List<SelectListItem> list, string key, int value)
        {
            // Keys match in any letter case. Unknown keys leave the list unchanged, and the same
            // list is returned for chaining. The value marks the selected item, so for example 2
            // selects the CreateDate option.
            switch (key.ToLower())
            {
                case "resetreactionresolutiononservicechange":
                    list.Add(new SelectListItem { Value = 0.ToString(), Text = ResourceHelper.GeneralResource("Settings.No"), Selected = value == 0 });
                    list.Add(new SelectListItem { Value = 1.ToString(), Text = ResourceHelper.GeneralResource("Settings.CurrentDate"), Selected = value == 1 });
                    list.Add(new SelectListItem { Value = 2.ToString(), Text = ResourceHelper.GeneralResource("Settings.CreateDate"), Selected = value == 2 });
                    break;
                case "canchangestatusotherthaninitial":
                    list.Add(new SelectListItem { Value = 0.ToString(), Text = ResourceHelper.GeneralResource("Settings.No"), Selected = (value == 0) });
                    list.Add(new SelectListItem { Value = 1.ToString(), Text = ResourceHelper.GeneralResource("Settings.AssignedExecutor"), Selected = value == 1 });
                    list.Add(new SelectListItem { Value = 2.ToString(), Text = ResourceHelper.GeneralResource("Settings.AssignedExecutorOrGroup"), Selected = value == 2 });
                    break;
            }
            return list;
        }

        /// <summary>
        /// Получение текущего значения настройки типа bool
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="key"></param>
        /// <param name="typeid"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool GetCurrentBoolSetting(AlraNixDataContext dc, string key, int typeid, TaskType type)
        {
            if (type == null)
            {
                // The type is looked up by id first.
                var t = dc.TaskTypes.FirstOrDefault(x => x.Id == typeid);
                if (t == null)
                {
                    // When no type has that id, the standard type with an empty or null
                    // ControllerName is used.
                    t = dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == "" || x.ControllerName == null));
                }

                type = t;
            }
            // If the fallback also finds nothing, type stays null and the overload returns the
            // global default.
            return GetCurrentBoolSetting(dc, key, type);
        }

        /// <summary>
        /// Получение текущего значения настройки типа int
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="key"></param>
        /// <param name="typeid"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static int GetCurrentIntSetting(AlraNixDataContext dc, string key, int typeid, TaskType type)
        {
            if (type == null)
            {
                var t = dc.TaskTypes.FirstOrDefault(x => x.Id == typeid);
                if (t == null)
                {
                    t = dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == "" || x.ControllerName == null));
                }

                type = t;
            }
            return GetCurrentIntSetting(dc, key, type);
        }

        /// <summary>
        /// Получение текущего значения настройки типа bool
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool GetCurrentBoolSetting(AlraNixDataContext dc, string key, TaskType type)
        {
            // First throws when no setting has this key, so callers must pass a key that exists.
            var setting = dc.TaskTypeSettings.First(x => x.Key == key);
            // Null types, unsaved types (Id 0) and standard types always use the global default.
            if (type == null || type.Id == 0 || type.IsStandart)
            {
                return setting.BitValue;
            }

            var value = dc.TaskTypeSettingsValues.FirstOrDefault(x => x.SettingId == setting.Id && x.TypeId == type.Id);
            // A type without its own value row falls back to the global default.
            if (value == null)
            {
                return setting.BitValue;
            }

            return value.BitValue;
        }

        /// <summary>
        /// Получение текущего значения настройки типа int
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static int GetCurrentIntSetting(AlraNixDataContext dc, string key, TaskType type)
        {
            // Same lookup as the bool overload, but it returns IntValue.
            var setting = dc.TaskTypeSettings.First(x => x.Key == key);
            if (type == null || type.Id == 0 || type.IsStandart)
            {
                return setting.IntValue;
            }

            var value = dc.TaskTypeSettingsValues.FirstOrDefault(x => x.SettingId == setting.Id && x.TypeId == type.Id);
            if (value == null)
            {
                return setting.IntValue;
            }

            return value.IntValue;
        }

        /// <summary>
        /// Получение модели настройки
        /// </summary>
        /// <param name="ttsv"></param>
        /// <returns></returns>
        public static ICustomSetting GetCustomSettingModel(this TaskTypeSettingsView ttsv)
        {
            // Builds the model from the view's CustomName and stored Value.
            return initCustomSettingModel(ttsv.CustomName, ttsv.Value);
        }

        /// <summary>
        /// Получение модели настройки
        /// </summary>
        /// <param name="tt"></param>
        /// <param name="dc"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ICustomSetting GetCustomSettingModel(this TaskType tt, AlraNixDataContext dc, string key)
        {
            // Standard types take the global setting row.
            if (tt.IsStandart)
            {
                var settings = dc.TaskTypeSettings.FirstOrDefault(p => p.Key == key);
                return initCustomSettingModel(settings.CustomName, settings.Value);
            }

            // Non-standard types search their own TaskTypeSettingsValues collection, matched by
            // the related setting's key.
            var setval = tt.TaskTypeSettingsValues.FirstOrDefault(p => p.TaskTypeSetting.Key == key);
            return initCustomSettingModel(setval.TaskTypeSetting.CustomName, setval.Value);
        }

        private static ICustomSetting initCustomSettingModel(string customName, string value)
        {
            try
            {
                // The class name is formed by appending customName to the TaskTypeCustomSettings
                // namespace. Type.GetType with a name that has no assembly looks only in the
                // calling assembly and the core library.
                var type = Type.GetType("AlraNix.Domain.Models.TaskTypeCustomSettings." + customName);
                ICustomSetting model = (ICustomSetting)Activator.CreateInstance(type);
                model.InitByString(value);
                return model;
            }
            catch
            {
                // Any failure returns null: an unknown name gives a null type that CreateInstance
                // rejects, a type that is not an ICustomSetting fails the cast, or InitByString
                // throws. Callers must expect null.
                return null;
            }
        }
    }
}
