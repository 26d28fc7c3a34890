#pragma warning disable 0618

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.IO;
using System.Timers;

using Foundation;
using UIKit;

using Newtonsoft.Json;

using RestSharp;

using Xamarin.Auth;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class FileDownload_iOS : FileDownload {
        /// <summary>
        /// The delegate reaches the job list through this single instance, so every job has to be
        /// registered here.
        /// </summary>
        private static readonly FileDownload_iOS instance = new FileDownload_iOS();

        /// <summary>
        /// The delegate searches this list for jobs in the Start state whose task equals the one in
        /// the callback.
        /// </summary>
        public List<iOSDownloadJob> downloadJobs;
        public Mutex jobMutex;

        private const string BTS_SESSION_IDENTIFIER_BASE = "BtsSessionId";
        private const double BTS_INTRA_FILE_TIMEOUT_SECONDS = 60d;
        private const double BTS_ALL_FILES_TIMEOUT_SECONDS = 3600d;
        private nint BTS_MAX_HTTP_CONNECTIONS;

        public Dictionary<SubsystemId, string> btsSessionIds;
        public Dictionary<SubsystemId, NSUrlSession> btsSessions;

        private iOSDownloadDelegate downloadDelegate;

        public static FileDownload_iOS Instance {
            get {
                return instance;
            }
        }
    }

    /// <summary>
    /// One tracked download: the request whose result fields are filled in at completion, the
    /// native task used to match callbacks, and the state that decides whether callbacks still
    /// apply to it.
    /// </summary>
    public class iOSDownloadJob{
        public DownloadRequest request {
            get; set;
        }
        public NSUrlSessionDownloadTask downloadTask {
            get; set;
        }
        public long bytesSoFar {
            get; set;
        }
        /// <summary>
        /// Copied into request.contentLength when the result is returned.
        /// </summary>
        public long totalBytesExpectedToWrite {
            get; set;
        }

        public DownloadState dnldState {
            get; set;
        }
    }

	public class iOSDownloadDelegate : NSUrlSessionDownloadDelegate{
		public bool isAutoDownload = false; // true only for the auto "pre-download" during first login

		public override void DidWriteData(NSUrlSession session, NSUrlSessionDownloadTask downloadTask, long bytesWritten, long totalBytesWritten, long totalBytesExpectedToWrite) {
			// Update UI to display progress
			// Don't update progress bar for an auto-download
			if (isAutoDownload)
				return;
			
			// Floats avoid integer division: 512 of 2048 bytes gives 0.25 * 100 = 25.
			int percentDone = (int) (((float) totalBytesWritten / (float) totalBytesExpectedToWrite) * 100);
			// A value outside 0 to 100, as when the expected size is unknown and reported as -1,
			// is logged and not passed on.
			if (percentDone >= 0 && percentDone <= 100) { 
				FileDownload_iOS.Instance.downloadProgress(percentDone);
			}
			else {
				System.Diagnostics.Debug.WriteLine("Invalid % Complete");
			}

		}

		public override void DidFinishDownloading(NSUrlSession session, NSUrlSessionDownloadTask downloadTask, NSUrl location) {
			// Execution lands here when the download completes

			System.Diagnostics.Debug.WriteLine("Temp file location: " + location.Path);

			// Jobs are matched by Start state and by task; unless exactly one job matches, the
			// result is not delivered.
			var downloadJobArray = FileDownload_iOS.Instance.downloadJobs.FindAll(x => x.dnldState == DownloadState.Start && Equals(x.downloadTask, downloadTask));
			if (downloadJobArray.Count > 1)
				System.Diagnostics.Debug.WriteLine("Multiple jobs found for url " + downloadTask.CurrentRequest.Url);
			// With zero matches, or more than one, the file is not delivered and the jobs stay in
			// Start.
			if (downloadJobArray.Count != 1)
				return;
			
			var downloadJob = downloadJobArray[0];
			// The system deletes the file at location once this callback returns, so it is copied
			// under the same name into the app's temp folder, overwriting any file already there.
			string keptFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(location.Path));
			File.Copy(location.Path, keptFilePath, true);
			ReturnResultToCaller(downloadJob, keptFilePath);
		}

		/// <summary>
		/// The state leaves Start first, so DidCompleteWithError no longer matches this job.
		/// </summary>
		public void ReturnResultToCaller(iOSDownloadJob downloadJob, string tempFilePathLocation) {
			// Report this file's final status
			downloadJob.dnldState = DownloadState.FinishedNormally;
			downloadJob.request.result = DownloadState.FinishedNormally;
			downloadJob.request.filePath = tempFilePathLocation;
			downloadJob.request.contentLength = downloadJob.totalBytesExpectedToWrite;

			bool updateSuccessful = downloadJob.request.updateRowInDnldTbl();
			if ( downloadJob.request.asyncTask == null) {
				System.Diagnostics.Debug.WriteLine("asyncTask is null");
			}
			else {
				// The result is set on a new thread, so code waiting on asyncTask does not run on
				// the session delegate's callback thread.
				System.Threading.Thread resultThread = new System.Threading.Thread(() => downloadJob.request.asyncTask.SetResult(downloadJob.request));
				resultThread.Start();
			}
		}

		public override void DidCompleteWithError(NSUrlSession session, NSUrlSessionTask downloadTask, NSError error) {
			// Jobs already delivered by DidFinishDownloading are out of Start and are skipped; a
			// match with no error is returned with a null file path.
			var downloadJobArray = FileDownload_iOS.Instance.downloadJobs.FindAll(x => x.dnldState == DownloadState.Start && Equals(x.downloadTask, downloadTask));
			if (downloadJobArray.Count > 1)
				System.Diagnostics.Debug.WriteLine("Multiple jobs found for URL " + downloadTask.CurrentRequest.Url);

			foreach (var download in downloadJobArray) {
				if (error == null) {
					ReturnResultToCaller(download, null);
				}
				else {
					// Report this file's final status
					download.dnldState = DownloadState.FinishedWithError;
					download.request.result = DownloadState.FinishedWithError;
					bool updateSuccessful = download.request.updateRowInDnldTbl();

					System.Diagnostics.Debug.WriteLine("Download failed with error code " + (int) error.Code);
					// Cancels the job's task after the failure has been recorded on the request.
					download.downloadTask.Cancel();

					if (download.request.asyncTask == null) {
						System.Diagnostics.Debug.WriteLine("asyncTask is null");
					} else {
						download.request.asyncTask.SetResult(download.request);
					}
				}
			}
		}
	}
}
