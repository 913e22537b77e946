/*
 * Serves role permissions, settings and task-type field permissions from the in-process memory
 * cache, and loads each whole table from the database the first time its key is requested. The
 * task-type methods filter the cached list on every call and project it into new view objects.
 * Callers therefore get fresh copies, not the cached instances.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using System.Linq;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, ISubmitChanges
    {
        
        #region Методы заполнения контенst

        /// <summary>
        /// Получить разрешения ролей для доступа до операций
        /// </summary>
        /// <returns></returns>
        private Dictionary<int, string[]> _getPermissionsRole()
        {
            // Entry lives as long as it is read at least once a day; a change to role permissions
            // in the database is not seen until it expires.
            return memoryCache.GetOrCreate("permissions_roles", entry =>
            {
                //Добавляем одни сутки кэширования в памяти
                entry.SlidingExpiration = TimeSpan.FromDays(1);

                // Rows are materialised before grouping, so the grouping runs in memory; e.g. rows
                // (1,"Read"), (1,"Edit"), (2,"Read") give {1:["read","edit"], 2:["read"]}, and a
                // role with no rows has no key at all.
                return RolePermissions.Select(s => new
                {
                    s.RoleId,
                    Permission = s.Permission.Alias.ToLower()
                })
                .ToList()
                .GroupBy(s => s.RoleId)
                .ToDictionary(s => s.Key, s => s.Select(a => a.Permission).ToArray());
            });
        }

        private List<SettingView> _getSettings() =>
            memoryCache.GetOrCreate("settings", entry =>
            {
                //Добавляем одни сутки кэширования в памяти
                entry.SlidingExpiration = TimeSpan.FromDays(1);

                // Keys are stored lower-cased so that GetSetting can match them regardless of
                // case.
                return Settings.Select(s => new SettingView { Key = s.Key.ToLower(), Value = s.Value }).ToList();
            });

        internal SettingView GetSetting(string key)
        {
            // Returns null when no key matches, throws if two stored keys are equal after
            // lower-casing, and throws on a null key because ToLower is called on it.
            return _getSettings().SingleOrDefault(s => s.Key == key.ToLower());
        }

        /// <summary>
        /// The entry expires one hour after creation at most, or sooner if it goes unread for ten
        /// minutes; FiedlRolePermision is null when serviceRoleId has no row for that field.
        /// </summary>
        internal List<TaskMainFieldsPermissionView> _getTaskTypeMainFieldPermission(int taskTypeId, int serviceRoleId)
        {
            // The cache holds main fields for all task types under one key per language (their names,
            // hints and defaults are read in it); taskTypeId and serviceRoleId only filter the copy
            // returned, so they must not be part of the key.
            return memoryCache.GetOrCreate("taskTypeMainFieldPermission" + System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName, entry =>
            {
                // Храним 1 час начиная от первоначальной записи в кеш
                entry.AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(1);

                // Добавляем 10 минут кэширования в памяти, если в течение 10 минут не будет вызван GetOrCreate().
                entry.SlidingExpiration = TimeSpan.FromMinutes(10);

                // Each field's permission rows for every role are loaded in the same query, so any
                // role can be picked later without another database call.
                return TaskTypeMainFields.Select(x => new TaskMainFieldsPermissionView
                {
                    Field = (TaskMainFieldsEnum)x.MainField,
                    DefaultValue = x.DefaultValue,
                    Hint = x.Hint,
                    Name = x.Name,
                    TaskTypeId = x.TaskTypeId,
                    AllFiedlRolePermisions = x.TaskTypeMainFieldPermissions.Select(s => new TaskTypeMainFieldPermissionView
                    {
                        CanCreate = s.CanCreate,
                        CanEdit = s.CanEdit,
                        IsRequired = s.IsRequired,
                        RoleId = s.RoleId
                    }).ToList()
                })                
                .ToList();
            })
            .Where(x => x.TaskTypeId == taskTypeId)
            .Select(x => new TaskMainFieldsPermissionView
            {
                Field = x.Field,
                DefaultValue = x.DefaultValue,
                Hint = x.Hint,
                Name = x.Name,
                TaskTypeId = x.TaskTypeId,
                FiedlRolePermision = x.AllFiedlRolePermisions.FirstOrDefault(c => c.RoleId == serviceRoleId)
            }).ToList();
        }

        /// <summary>
        /// An empty taskTypeFieldIds gives an empty list; a field id with rows for several roles
        /// yields one entry per role.
        /// </summary>
        internal List<TaskTypeFieldPermissionView> _getTaskTypeFieldPermission(IEnumerable<int> taskTypeFieldIds)
        {
            // The key ignores taskTypeFieldIds because the whole permission table is cached, and
            // the ids only filter it afterwards.
            return memoryCache.GetOrCreate("taskTypeFieldPermission", entry =>
            {
                //Добавляем одни сутки кэширования в памяти
                entry.SlidingExpiration = TimeSpan.FromDays(1);

                return TaskTypeFieldPermissions.Select(s => new TaskTypeFieldPermissionView
                {
                    FieldId = s.FieldId,
                    RoleId = s.RoleId,
                    CanInput = s.CanInput,
                    CanEdit = s.CanEdit
                })
                .ToList();
            })
            .Where(x => taskTypeFieldIds.Contains(x.FieldId))
            .Select(s => new TaskTypeFieldPermissionView { FieldId = s.FieldId, RoleId = s.RoleId, CanInput = s.CanInput, CanEdit = s.CanEdit }).ToList();
        }

        #endregion
    }
}
