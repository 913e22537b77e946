/*
 * Builds the cached text and XML fields that a Task keeps alongside its related records: file
 * names with ids, category, participant, asset, executor and coordinator names, and the executor
 * group id. CacheFiles runs three steps in order: plain files go into Files, field-bound files
 * into AdditionalFiles, and then into the matching field elements of the task's Data XML. Every
 * public method returns at once when the task is null. Several name lists are cut to their first
 * 495 characters plus "...", so the stored string is at most 498 characters long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Helpers
{
    public static class TaskCacheHelper
    {
        /// <summary>
        /// Кэширует имена Файлов у переданной в параметрах заявки
        /// </summary>
        /// <param name="task">Заявка</param>
        /// <param name="dc">Контекст БД</param>
        public static void CacheFiles(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }

            // Only files not bound to a field and not deleted reach Files here; field-bound files
            // are handled by the two steps below.
            AddIDsToNamesOfFiles(dc, task);

            // Заполняем кэш, содержащий файлы дополнительных полей
            task.AdditionalFiles = string.Join(",", task.TaskFiles.Where(tf => !tf.IsDeleted && tf.FieldId != null).Select(tf => $"{tf.FieldId}|{tf.Name}"));

            // Runs after AdditionalFiles is set, but builds the XML straight from TaskFiles rather
            // than from that string.
            CacheAdditionalFilesToXml(task);
        }

        /// <summary>
        /// Кеширует строку с категориями заявки
        /// </summary>
        /// <param name="task">Заявка</param>
        /// <param name="dc">Контекст БД</param>
        public static void CacheCategories(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }
            // Ids are taken from the task's own links, and matching categories are loaded before
            // being sorted by Id, so the order is by category id, not by name.
            task.Categories = string.Join(", ", dc.Categories.Where(c => task.TaskCategories.Select(tc => tc.CategoryId).ToArray().Contains(c.Id)).ToList().OrderBy(c => c.Id).Select(c => c.Name).ToArray());
        }

        /// <summary>
        /// <para>Кэширует список участников задачи</para>
        /// <para>Вызывать после сохранения задачи</para>
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="dc">Контекст БД</param>
        public static void CacheParticipants(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }
            // Names come from users whose Id appears among the task's participant links, sorted
            // alphabetically.
            var participants = string.Join(", ", dc.Users.Where(u => task.TaskParticipants.Select(tp => tp.UserId).ToArray().Contains(u.Id)).OrderBy(u => u.Name).Select(u => u.Name));
            // Example: a joined string of 620 characters becomes its first 495 characters followed
            // by "...", 498 in all; a string of exactly 500 is also cut.
            if (participants.Length >= 500)
            {
                participants = participants.Substring(0, 495);
                participants += "...";
            }

            task.Participants = participants;
        }

        /// <summary>
        /// <para>Кэширует список программных активов, связанных с задачей</para>
        /// <para>Вызывать после сохранения задачи</para>
        /// </summary>
        /// <param name="task">
        /// <para>Задача</para>
        /// Если параметр равен Null, то метод отработает с минимальными затратами времени, т.к. не будет обращаться к БД
        /// </param>
        /// <param name="dc">Контекст БД</param>
        public static void CacheAssets(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }
            var assetIds = task.TaskAssets.Select(s => s.AssetId).ToList();
            // Assets are ordered by Path, but only their Name values appear in the cached string.
            task.Assets = string.Join(", ", dc.Assets.Where(s => assetIds.Contains(s.Id)).OrderBy(a => a.Path).Select(a => a.Name));

            if (task.Assets.Length >= 500)
            {
                task.Assets = task.Assets.Substring(0, 495);
                task.Assets += "...";
            }
        }

        public static void CacheExecutors(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }

            // Names come from each executor's User navigation in collection order, with no
            // sorting, and the context is not queried.
            var participants = string.Join(", ", task.TaskExecutors.Select(x => x.User.Name));

            if (participants.Length >= 500)
            {
                participants = participants.Substring(0, 495);
                participants += "...";
            }

            task.Executors = participants;
        }

        public static void CacheExecutorGroup(this Task task, AlraNixDataContext dc)
        {
            if (task == null)
            {
                return;
            }

            // Заполняем кэш, содержащий ID группы исполнителей
            var executorGroupId = task.ExecutorGroup.Id;
            // Copies the id from the loaded ExecutorGroup navigation into the scalar
            // ExecutorGroupId column.
            task.ExecutorGroupId = executorGroupId;
        }

        /// <summary>
        /// <para>Кэширует список координаторов, связанных с задачей</para>
        /// <para>Вызывать после сохранения задачи</para>
        /// </summary>
        /// <param name="task">
        /// <para>Задача</para>
        /// Если параметр равен Null, то метод отработает с минимальными затратами времени, т.к. не будет обращаться к БД
        /// </param>
        public static void CacheCoordinators(this Task task)
        {
            if (task == null)
            {
                return;
            }

            // When there is no active coordination list, the cache is cleared to null instead of
            // keeping an old value.
            if (task.ActiveCoordinationList != null)
            {
                var coordinators = task.ActiveCoordinationList.Coordinators.OrderBy(tc => tc.User.Name).ToArray();
                var coordinatorsString = string.Join(", ", coordinators.Select(tc => tc.User.Name + " - " + (tc.IsCoordinated ? ResourceHelper.GeneralResource("Task.Yes") : ResourceHelper.GeneralResource("Task.No"))));
                // Unlike the other caches, this check is strictly greater than 500, so a string of
                // exactly 500 characters is stored uncut.
                if (coordinatorsString.Length > 500)
                {
                    coordinatorsString = coordinatorsString.Substring(0, 495) + "...";
                }

                task.Coordinators = coordinatorsString;
            }
            else
            {
                task.Coordinators = null;
            }
        }

        #region Вспомогательные методы CacheFiles
        /// <summary>
        /// Builds Files as "id| name" entries. Files that are not yet saved (Id 0) get a predicted
        /// id that follows the current highest id in TaskFiles.
        /// </summary>
        private static void AddIDsToNamesOfFiles(AlraNixDataContext dc, Task task)
        {
            if (task == null)
            {
                return;
            }

            var fileNames = new List<string>();
            var lastFileName = 0;
            var iteration = 0;

            // Определяем последний ID от файла
            int lastFieldID;
            if (dc.TaskFiles.Any())
            {
                lastFieldID = dc.TaskFiles.Max(tf => tf.Id);
            }
            else
            {
                // With no file rows left, the id sequence is restarted at 1, so the predicted ids
                // for new files, which start from lastFieldID 0, match what the database will
                // assign.
                dc.ExecuteCommand("ALTER SEQUENCE \"TaskFile_Id_sec\" RESTART WITH 1");
                lastFieldID = 0;
            }

            // Заполняем кэш, содержащий имя файла
            var fileNameCache = string.Empty;

            // Обрабатываем имена, чтобы получить склейку с ID
            foreach (var fieldFile in task.TaskFiles.Where(tf => !tf.IsDeleted && tf.FieldId == null).Select(tf => new { tf.Id, tf.Name }))
            {
                if (fieldFile.Id == 0)
                {
                    iteration++;
                    // Example: the highest stored id is 40 and the task has two new files; they
                    // are listed as "41| a.txt" and "42| b.png", in enumeration order.
                    fileNames.Add(string.Concat((lastFieldID + iteration).ToString(), "| ", fieldFile.Name));
                }
                else
                {
                    fileNames.Add(string.Concat(fieldFile.Id.ToString(), "| ", fieldFile.Name));
                }
            }

            GenerateStringFromFileNamesAndIDs(fileNames, ref lastFileName, ref fileNameCache);

            // Removes leading and trailing spaces that the "| " separator or file names could
            // leave on the joined string.
            task.Files = fileNameCache.TrimStart(' ').TrimEnd(' ');
        }

        /// <summary>
        /// Joins the entries with commas. The ref counter tracks how many have been appended so the
        /// last entry gets no trailing comma. Example: ["5| a.txt", "41| b.png"] gives "5|
        /// a.txt,41| b.png".
        /// </summary>
        private static void GenerateStringFromFileNamesAndIDs(List<string> fileNames, ref int lastFilename, ref string resultNameString)
        {
            // Склеивание имен файлов относительно их ID
            foreach (var fileName in fileNames)
            {
                // The limit is 2^31 - 1, the largest int. Once the next entry would reach it, a
                // trailing comma is dropped, "..." is appended and the remaining entries are
                // skipped.
                if (resultNameString.Length + fileName.Length < Math.Pow(2, 31) - 1)
                {
                    lastFilename++;
                    if (lastFilename == fileNames.Count())
                    {
                        resultNameString += fileName;
                    }
                    else
                    {
                        resultNameString += fileName + ",";
                    }
                }
                else
                {
                    if (resultNameString.Substring(resultNameString.Length - 1, 1) == ",")
                    {
                        resultNameString = resultNameString.Substring(0, resultNameString.Length - 1);
                    }

                    resultNameString = resultNameString + "...";
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the names of each field's files into the matching field element of task.Data. It
        /// returns early when the task has no type or no live field-bound files.
        /// </summary>
        private static void CacheAdditionalFilesToXml(Task task)
        {
            // проверяем что в задачи есть дополнительные файлы в полях
            if (task.TaskType == null || !task.TaskFiles.Any(tf => tf.FieldId != null && !tf.IsDeleted))
            {
                return;
            }

            // в кэшировании участвуют только поля прошедшие валидацию, поля которых нет на форме пропускаем
            var ttfs = task.TaskType.TaskTypeFields.ToList();

            var data = task.Data;

            foreach (var tf in task.TaskFiles.GroupBy(tf => tf.FieldId))
            {
                // A group is skipped when its key is not the Id of any field of the task type,
                // which also covers files with no field.
                if (ttfs.All(ttf => ttf.Id != tf.Key))
                {
                    continue;
                }

                string fieldId = tf.Key.ToString();

                if (data == null)
                {
                    // When the task has no Data yet, a fresh "data" element is built with one
                    // field per type field, holding that field's default value where one is set.
                    data = new XElement("data", ttfs.Select(ttf => !string.IsNullOrEmpty(ttf.DefaultValue) ? new XElement("field", new XAttribute("id", ttf.Id), new XText(ttf.DefaultValue)) : new XElement("field", new XAttribute("id", ttf.Id))));
                }

                if (!data.Elements("field").Any(e => (string)e.Attribute("id") == fieldId))
                {
                    data.Add(new XElement("field", new XAttribute("id", fieldId)));
                }

                XElement field = data.Elements("field").First(e => (string)e.Attribute("id") == fieldId);

                string fileNames = string.Join(",", tf.Where(f => !f.IsDeleted).Select(f => f.Name).ToArray());

                // SetValue replaces any existing content, such as a default value, with the
                // comma-joined names of the group's non-deleted files; a group whose files are all
                // deleted gets an empty value.
                field.SetValue(fileNames);
            }

            // Assigning back is needed so a newly built element is stored when Data was null at
            // the start.
            task.Data = data;
        }
        #endregion
    }
}
