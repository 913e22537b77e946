/*
 * Updates one task type main field from a view model and saves it. It loads the entity by id,
 * writes the current-language text of its name, hint and default value into their XML, and stamps
 * the editor and time. It then merges the submitted permission rows. The owning task type is
 * stamped and the context submitted only when the change set holds any insert, update or delete.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public class TaskTypeMainFieldService : ITaskTypeMainFieldService
    {
        public void SaveMainField(AlraNixDataContext dc, TaskTypeMainFieldView mainfieldView, IAlraNixIdentity identity)
        {
            // A missing id throws before any entity is touched, so nothing is stamped or saved.
            var mainfield = dc.TaskTypeMainFields.FirstOrDefault(x => x.Id == mainfieldView.Id);
            if (mainfield == null)
            {
                throw new Exception(ResourceHelper.GeneralResource("TaskType.TypeMainFieldNotFind"));
            }

            mainfield.NameXml = mainfieldView.Name.SetOnlyCurrentLanguageText(mainfield.NameXml);
            mainfield.HintXml = mainfieldView.Hint.SetOnlyCurrentLanguageText(mainfield.HintXml);
            // Only the IsCommentHiddenForClient field goes through SetCurrentLanguageText; every
            // other main field uses SetOnlyCurrentLanguageText, as name and hint do.
            mainfield.DefaultValueXml = mainfield.MainField != (int)TaskMainFieldsEnum.IsCommentHiddenForClient
                ? mainfieldView.DefaultValue.SetOnlyCurrentLanguageText(mainfield.DefaultValueXml)
                : mainfieldView.DefaultValue.SetCurrentLanguageText(mainfield.DefaultValueXml);

            mainfield.Changed = DateTime.Now;
            mainfield.EditorId = identity.Id;

            // A null permission list leaves the stored permissions as they are.
            if (mainfieldView.MainFieldPermissions != null) //Делаем строго какие правила требуют или изменяют в гриде
            {
                // With no stored permissions, every submitted row is attached as given, whatever
                // its Id.
                if (!mainfield.TaskTypeMainFieldPermissions.Any())
                {
                    mainfield.TaskTypeMainFieldPermissions.AddRange(mainfieldView.MainFieldPermissions);
                }
                else
                {
                    foreach (var permission in mainfieldView.MainFieldPermissions)
                    {
                        // Stored rows missing from the submitted list are neither removed nor
                        // changed.
                        if (permission.Id == 0) //Новых добавляем
                        {
                            dc.TaskTypeMainFieldPermissions.Add(
                                new TaskTypeMainFieldPermission
                                {
                                    TaskTypeMainFieldId = mainfieldView.Id,
                                    RoleId = permission.RoleId,
                                    CanCreate = permission.CanCreate,
                                    CanEdit = permission.CanEdit,
                                    IsRequired = permission.IsRequired
                                }
                            );
                        }
                        else //Изменяем
                        {
                            // A nonzero Id must match a stored permission of this field, or First
                            // throws InvalidOperationException; RoleId of an existing row is never
                            // changed.
                            var permissionOld = mainfield.TaskTypeMainFieldPermissions.First(x => x.Id == permission.Id);
                            permissionOld.CanCreate = permission.CanCreate;
                            permissionOld.CanEdit = permission.CanEdit;
                            permissionOld.IsRequired = permission.IsRequired;
                        }
                    }
                }
            }

            var changes = dc.GetChangeSet();
            if (changes.Updates.Count > 0 || changes.Inserts.Count > 0 || changes.Deletes.Count > 0)
            {
                mainfield.TaskType.Changed = DateTime.Now;
                mainfield.TaskType.EditorId = identity.Id;
                dc.SubmitChanges();
            }
        }
    }
}
