/*
 * Marks the background download directory so that iOS excludes it from device backups, by setting
 * NSUrl.IsExcludedFromBackupKey to true on its file URL. A failure reported through the return
 * value and a thrown exception are both logged and swallowed, so the caller gets no signal either
 * way.
 */
using System;
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Abstractions;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Common;
using Jalnevel.InstallerToolkit.Services;
using Foundation;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class FileService_iOS : IFileService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDirectoryToSkipBackup(string directoryPath)
        {
            // The argument is overwritten, so the directory marked is always
            // MainAppInfo.BackgroundDownloadPath.
            directoryPath = MainAppInfo.BackgroundDownloadPath;

            try
            {
                var fileUrl = NSUrl.FromFilename(directoryPath);

                NSError err = null;

                bool success = fileUrl.SetResource(NSUrl.IsExcludedFromBackupKey, NSNumber.FromBoolean(true), out err);

                if (!success)
                {
                    LogService.Error("ESB: Error excluding " + fileUrl.ToString() + " from backup ");
                    return;
                }
            }
            catch (Exception e)
            {
                LogService.Error(e);
                return;
            }
        }
    }
}
