/*
 * Attaches uploaded files and screenshots to a task. Both methods take NotificationEvent and
 * UpdatedColumns by ref, so the flags they set reach the caller's variables.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Security;
using System.Collections.Generic;

namespace AlraNix.Domain.Services
{
    public interface ITaskFileService
    {
        /// <summary>
        /// maxFileSize is passed in by the caller. The optional flags default to isFileRequired
        /// false, taskHasFiles false, canEditMainFieldFiles true and oldBrowser true.
        /// </summary>
        void UploadFiles(AlraNixDataContext dc, Task task, int maxFileSize, ref NotificationEvent notificationEvent,
                                            ref UpdatedColumns updatedColumns, IAlraNixIdentity identity, IEnumerable<int> tokens, bool isFileRequired = false, bool taskHasFiles = false, bool canEditMainFieldFiles = true, bool oldBrowser = true);

        void SaveScreenshots(AlraNixDataContext dc, Task task, ref NotificationEvent notificationEvent, ref UpdatedColumns updatedColumns, IAlraNixIdentity identity);
    }
}
