/*
 * Registers, for several task form fields, a function that turns a stored task into the value sent
 * back for that field. Each AddAction call pairs a TaskSubmitEnums key with a lambda. The lambda
 * receives the data context, the submitted form data, the task, its history entries and the
 * submitting identity, but none here use the form data, the history or the identity. The results
 * are anonymous objects, lists of them, null or plain strings, so each value's shape is set only
 * by what its lambda builds.
 */
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace AlraNix.Domain.Hubs
{
    /// <summary>
    /// Пример конфигурации для таска (модели TaskForm).
    /// </summary>
    public class TaskFormSubmitedDataExample : ITaskFormSubmitedData
    {
        /// <summary>
        /// Пример задания действий для полей формы.
        /// </summary>
        [TaskFormSubmitedData.CustomAction]
        public static void InitCustomExample()
        {
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.taskparticipants,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    // Observer rules for the task's service that name both a category and an
                    // observer are loaded once with ToList. The per-participant lookup below then
                    // filters this in-memory list instead of querying again.
                    var usersByRules = dc.ServiceExecutorRules
                    .Where(x => x.ServiceId == t.ServiceId && x.CategoryId != null && x.ObserverId != null)
                    .Select(x => new { UserId = x.ObserverId, x.CategoryId }).ToList();

                    // Each participant becomes an object with user and company fields.
                    // ParticipantCategoriesIds joins the category ids of the matching rules with
                    // semicolons: rules for categories 3 and 7 give "3;7", and a participant with
                    // no rule gets an empty string.
                    return t.TaskParticipants
                    .Select(s => new
                    {
                        Id = s.UserId.ToString(),
                        Name = s.User.Name,
                        IsArchive = s.User.IsArchive,
                        HashId = s.User.HashId,
                        CompanyName = s.User.Company.FullName,
                        CompanyId = s.User.Company.Id.ToString(),
                        CompanyHashId = s.User.Company.HashId,
                        CompanyShotName = s.User.Company.Name,
                        ParticipantCategoriesIds = string.Join(";", usersByRules.Where(x => x.UserId == s.UserId).Select(x => x.CategoryId))
                    })
                    .ToList();
                }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.taskexecutors,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    // Works like the participants entry but over executor rules and task
                    // executors, and here IsArchive is sent as a string.
                    var usersByRules = dc.ServiceExecutorRules
                    .Where(x => x.ServiceId == t.ServiceId && x.CategoryId != null && x.ExecutorId != null)
                    .Select(x => new { UserId = x.ExecutorId, x.CategoryId }).ToList();

                    return t.TaskExecutors
                    .Select(s => new
                    {
                        Id = s.UserId.ToString(),
                        Name = s.User.Name,
                        IsArchive = s.User.IsArchive.ToString(),
                        HashId = s.User.HashId,
                        CompanyName = s.User.Company.FullName,
                        CompanyId = s.User.Company.Id.ToString(),
                        CompanyHashId = s.User.Company.HashId.ToString(),
                        CompanyShotName = s.User.Company.Name,
                        ExecutorCategoriesIds = string.Join(";", usersByRules.Where(x => x.UserId == s.UserId).Select(x => x.CategoryId))
                    })
                    .ToList();

                }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.taskexecutorgroup,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                { 
                    var usersByRules = dc.ServiceExecutorRules
                   .Where(x => x.ServiceId == t.ServiceId && x.CategoryId != null && x.ExecutorGroupId != null)
                   .Select(x => new { UserId = x.ExecutorGroupId, x.CategoryId }).ToList();

                    // A task without an executor group yields null; otherwise only the group's
                    // name, description and id are returned.
                    var et = t.ExecutorGroup;
                    if (et == null)
                    {
                        return null;
                    }
                    return new
                    {
                        Name = et.Name,
                        Description = et.Description,
                        Id = et.Id
                    };

                }
            );
            // The comment and expenses fields always return an empty string rather than data from
            // the task.
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.comment,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                { return ""; }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.taskexpenses,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                { return ""; }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.categoryids,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    // Categories are returned as id and name pairs, with the id as a string.
                    return t.TaskCategories.Select(s => new
                    {
                        Id = s.CategoryId.ToString(),
                        Name = s.Category.Name
                    }).ToList();
                }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.assetids,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    var res = new List<dynamic>();
                    // Each asset's name first gets its inventory-number prefix when its asset type
                    // asks for it. The outer GenerateAssetName call gets no inventory number, so
                    // it only drops blank names and applies the 1000-character cap.
                    foreach (var a in t.TaskAssets.Select(s => s.Asset))
                    {
                        var AssetName = Helpers.AssetFormatHelpers.GenerateAssetName(
                                AssetFormatHelpers.GenerateAssetFullName(a.AssetType.InventoryNumberInName, a.Name, a.InventoryNumber));

                        // Name is an HTML fragment: an img tag with class icon16 from img/assets
                        // followed by the asset name. Both the image file name and the asset name
                        // are HTML-encoded before being placed in the markup.
                        res.Add(new
                        {
                            Name = $"<img src=\"img/assets/{ WebUtility.HtmlEncode(a.AssetType.Image16) }\" class=\"icon16\"/> { WebUtility.HtmlEncode(AssetName) }",
                            Id = a.Id.ToString()
                        });
                    }
                    return res;
                });
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.mainfilelist,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    // Only files not bound to a form field and not marked deleted are listed. The
                    // query is returned without ToList, so it runs when the caller enumerates it.
                    return t.TaskFiles.Where(p => p.FieldId == null && !p.IsDeleted).Select(s => new
                    {
                        Id = s.Id,
                        Name = s.Name,
                        UploadUserName = s.User.Name
                    });
                }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.serviceid,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    // The service and type fields return the string "true" instead of task data.
                    return "true";
                }
            );
            TaskFormSubmitedData.AddAction(
                TaskSubmitEnums.typeid,
                (AlraNixDataContext dc, TaskFormSubmitedData tfsd, Task t, IEnumerable<TaskHistory> ths, IAlraNixIdentity submitIdentity) =>
                {
                    return "true";
                }
            );

        }
    }
}
