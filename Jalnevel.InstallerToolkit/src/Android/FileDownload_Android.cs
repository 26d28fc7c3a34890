/*
 * Runs file downloads on Android through the system DownloadManager and reports each result
 * through callbacks on the request. DownloadFiles turns each DownloadRequest into a
 * DownloadManager request, records it as an AndroidDownloadJob in a shared job list, and starts
 * one polling loop that reports progress and cancels everything after a long stall. When the
 * system broadcasts that a download finished, OnReceive finds the job by its ID and, on success,
 * copies the file to its destination in the background; a first failure is retried once.
 * ReturnResultToCaller invokes the completion callback, then drops the job from the list and from
 * DownloadManager. The job list is guarded by one Mutex and reached through the static Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;

using Java.IO;
using Java.Nio.Channels;



[assembly: Xamarin.Forms.Dependency(typeof(Jalnevel.InstallerToolkit.Android.FileDownload_Android))]
namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Registers the class as a receiver of the DownloadManager completion broadcast, which Android
    /// delivers to OnReceive with the finished download's ID.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
    [IntentFilter(new[] { DownloadManager.ActionDownloadComplete })]

    public class FileDownload_Android : BroadcastReceiver, FileDownload
    {
        // Single shared object; methods read and write state through Instance so that every object
        // of this class, including ones the platform creates to deliver broadcasts, works on one
        // job list and one DownloadManager.
        static readonly FileDownload_Android instance = new FileDownload_Android();

        // 10 * 60 = 600 seconds without byte growth on any job before the monitor cancels all jobs
        // with Timeout status.
        const double ActivityTimeoutInSeconds = 10 * 60;
        // Polling interval of the monitor while the job list is empty.
        const int DefaultMonitorPeriodInMs = 5 * 1000;
        // Polling interval while at least one job is tracked.
        const int FastMonitorPeriodInMs = 1 * 1000;


        public static FileDownload_Android Instance
        {
            get
            {
                return instance;
            }
        }

        // Obtained from the application context when the object is built, so it does not depend on
        // the Context passed to OnReceive.
        DownloadManager downloadManager = (DownloadManager)global::Android.App.Application.Context.GetSystemService(Context.DownloadService);

        // Stays null until the first DownloadFiles call; null tells DownloadFiles to clear old
        // downloads and set up the list, and tells the lookup methods to return nothing.
        List<AndroidDownloadJob> downloadJobs   = null;
        // Guards downloadJobs. System.Threading.Mutex lets the owning thread wait on it again, so
        // nested calls such as CancelAllDownloads into ReturnResultToCaller, or the monitor into
        // GetDownloadState, do not block themselves; each WaitOne is paired with a ReleaseMutex.
        Mutex jobMutex = new Mutex();

        // Non-null once the polling loop has been started, which keeps later requests from
        // starting a second one.
        Task monitorJobsTask = null;
        // Last time progress was seen or the monitor was idle; the stall timeout is measured from
        // here.
        DateTime monitorActivityTime;



        // Parameterless so Android and the dependency service can create the object without
        // arguments.
        public FileDownload_Android()
        {
        }


        // Returns false as soon as one request is rejected or cannot be enqueued; requests earlier
        // in the list stay enqueued and tracked. Returns true only when every request was
        // enqueued; an empty list still runs the first-call setup and returns true without
        // starting anything.
        public Boolean DownloadFiles(List<DownloadRequest> downloadRequests)
        {
            try
            {
                // setup members - defer resource allocation to first request
                if(Instance.downloadJobs == null)
                {
                    // Removes downloads left in DownloadManager before the job list exists, so IDs
                    // from earlier runs are gone before any tracking starts.
                    ClearAllToolkitDownloads();
                    monitorJobsTask = null;

                    Instance.jobMutex.WaitOne();
                    Instance.downloadJobs = new List<AndroidDownloadJob>();
                    Instance.jobMutex.ReleaseMutex();
                }

                // Request all files be downloaded
                foreach (DownloadRequest request in downloadRequests)
                {
                    // Cancel any matching pending request
                    AndroidDownloadJob foundJob = Instance.GetDownloadJobByDownloadRequest(request);
                    // A request with the same filename and sourcePath as a tracked job replaces
                    // it: the old job is cancelled without a callback. This happens before the
                    // subsystem check, so a matching job is dropped even if the new request is
                    // then rejected.
                    if(foundJob != null)
                    {
                        CancelDownload(foundJob.request);
                    }



                    // Fail if no subsystem ID
                    if (request.subsystemId == SubsystemId.NotSet)
                    {
                        return false;
                    }   


                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.DownloadFiles: Initiating downloadTask for: " + Path.Combine(request.sourcePath, request.filename));


                    // Download the file
                    DownloadManager.Request osRequest = makeDMRequest(request);


                    // Add to job list
                    AndroidDownloadJob downloadJob = new AndroidDownloadJob();
                    downloadJob.request = request;
                    // Enqueue returns the DownloadManager ID that OnReceive, GetDownloadState and
                    // CancelDownload use to reach this download; 0 is treated as failure below.
                    downloadJob.requestId = Instance.downloadManager.Enqueue(osRequest);

                    if(downloadJob.requestId != 0)
                    {
                        Instance.jobMutex.WaitOne();
                        Instance.downloadJobs.Add(downloadJob);
                        Instance.jobMutex.ReleaseMutex();
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.DownloadFiles: Could not make download request?!?");
                        return false;
                    }


                    // Start the progress monitoring jobs (only 1)
                    if (monitorJobsTask == null)
                    {
                        // MonitorForCompletion loops without end; monitorJobsTask being non-null
                        // is what keeps a second loop from starting.
                        monitorJobsTask = new Task(async () => await MonitorForCompletion());
                        monitorJobsTask.Start();

                   }                   
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.DownloadFiles: EXCEPTION - " + e.Message);
                return false;
            }


            return true;
        }

        // Polls every tracked job, sends a progress callback when a job's byte count grew while
        // Running, and cancels all jobs with Timeout once no job has grown for
        // ActivityTimeoutInSeconds. Example: with jobs present it polls every 1 s; if none grows
        // for more than 600 s, every job gets a Timeout completion and the clock restarts.
        async Task<int> MonitorForCompletion()
        {
            monitorActivityTime = DateTime.Now;

            while (true)
            {
                int monitorPeriod      = DefaultMonitorPeriodInMs;

                if((FileDownload_Android.Instance.downloadJobs == null) || (FileDownload_Android.Instance.downloadJobs.Count == 0))
                {
                    // With nothing to watch the stall clock is kept current, so a new job does not
                    // inherit idle time.
                    monitorActivityTime = DateTime.Now;
                }
                else
                {
                    FileDownload_Android.Instance.jobMutex.WaitOne();
                    try
                    {
                        foreach (AndroidDownloadJob job in FileDownload_Android.Instance.downloadJobs)
                        {
                            long lastBytesSoFar = (long)job.lastBytesSoFar;
                            DownloadStatus status;


                            // Any tracked job switches the next wait to the 1 s period.
                            monitorPeriod = FastMonitorPeriodInMs;

                            status = GetDownloadState(job.request);
                            // Only growth counts as activity. Example: last reading 4096, now 8192
                            // gives activity and, if Running, a progress callback; 4096 again
                            // gives neither.
                            if(status.bytesSoFar > lastBytesSoFar)
                            {
                                monitorActivityTime = DateTime.Now;
                                if((job.request.downloadProgressAction != null) && (status.dnldState == DownloadState.Running))
                                {
                                    job.request.downloadProgressAction(status);
                                }
                            }

                            // Stored on every pass so the next comparison is against the latest
                            // reading.
                            job.lastBytesSoFar = status.bytesSoFar;
                        }
                    }
                    finally
                    {
                        FileDownload_Android.Instance.jobMutex.ReleaseMutex();
                    }

                    TimeSpan timeSinceProgress = DateTime.Now - monitorActivityTime;
                    if(timeSinceProgress.TotalSeconds > ActivityTimeoutInSeconds)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "MonitorForCompletion: Timeout! Killing existing jobs.");


                        Boolean giveTimeoutStatus = true;
                        // Runs in the background and reports each job as Timeout before removing
                        // it.
                        CancelAllDownloads(giveTimeoutStatus);

                        // Restarts the clock so the timeout is not hit again on the next pass
                        // while that cancellation is still running.
                        monitorActivityTime = DateTime.Now;
                    }
                }


                await Task.Delay(monitorPeriod);
            }
        }


        // Builds the system request from sourcePath joined to filename with Path.Combine, which
        // puts a '/' between them unless sourcePath already ends with one. Wi-Fi is always
        // allowed, mobile data only when cellularOk is true, and the download shows no
        // notification and is kept out of the system Downloads list.
        public DownloadManager.Request makeDMRequest(DownloadRequest jalnevelRequest)
        {
            DownloadManager.Request request = new DownloadManager.Request(global::Android.Net.Uri.Parse(Path.Combine(jalnevelRequest.sourcePath, jalnevelRequest.filename)));

            // Configure the requested network
            DownloadNetwork allowedNetworks = DownloadNetwork.Wifi;
            if (jalnevelRequest.cellularOk == true)
            {
                allowedNetworks |= DownloadNetwork.Mobile;
            }
            request.SetAllowedNetworkTypes(allowedNetworks);

            // Setup the remaining members
            request.SetNotificationVisibility(DownloadVisibility.Hidden);
            request.SetVisibleInDownloadsUi(false);

            return request;
        }


        // Handles the completion broadcast for any download. A Successful state hands the job to
        // the background copy; any other state restarts the job while retryCount is 0 and
        // otherwise reports that state to the caller. An exception after the job is found reports
        // Failed for it.
        public override void OnReceive(global::Android.Content.Context context, global::Android.Content.Intent intent)
        {
            monitorActivityTime = DateTime.Now;
            AndroidDownloadJob downloadJob = null;

            try
            {
                // 0 is the default when the extra is missing, and no tracked job has ID 0 because
                // DownloadFiles does not track that value.
                long downloadedID = intent.Extras.GetLong(DownloadManager.ExtraDownloadId, 0);
                if(downloadedID == 0)
                {
                    return;
                }

                // Downloads this object did not start, or jobs already reported and removed, have
                // no entry and end here.
                downloadJob = GetDownloadJobByRequestId(downloadedID);
                if(downloadJob == null)
                {
                    return;
                }

                DownloadManager.Query query = new DownloadManager.Query();
                query.SetFilterById(downloadedID);

                ICursor cursor = Instance.downloadManager.InvokeQuery(query);

                // Stays Failed if the query finds no row, which sends the job to the retry or
                // failure path.
                global::Android.App.DownloadStatus androidDnldStatus = global::Android.App.DownloadStatus.Failed;
                int bytesSoFar               = 0;
                int totalBytes               = 0;

                if (cursor.MoveToFirst())
                {
                    androidDnldStatus = (global::Android.App.DownloadStatus)cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus));
                    bytesSoFar        = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnBytesDownloadedSoFar));
                    totalBytes        = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnTotalSizeBytes));
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "FileDownload_Android.DownloadComplete: failed to find job!");
                }

                cursor.Close();


                DownloadState dnldStatus = AndroidStateToDnldState(androidDnldStatus);

                try
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "FileDownload_Android.DownloadComplete: For File={0} ({1}/{2}) ({3})", downloadJob.request.filename, androidDnldStatus, dnldStatus, bytesSoFar);

                    if (dnldStatus == DownloadState.Successful)
                    {
                        // The copy has to happen before ReturnResultToCaller, because that removes
                        // the DownloadManager entry and DownloadManager.remove also deletes the
                        // downloaded file.
                        CompleteFileProcessingInBackground(downloadJob, bytesSoFar, totalBytes);
                    }
                    else if(downloadJob.retryCount == 0)
                    {
                        // Retry in same context!
                        if(RestartJob(downloadJob))
                        {
                            // After a restart the job stays tracked under its new ID, and its next
                            // broadcast arrives here with retryCount 1.
                            return;
                        }
                    }
                    else
                    {
                        // Other return results
                        ReturnResultToCaller(downloadJob, dnldStatus, bytesSoFar, totalBytes);
                    }
                }
                catch (Exception dx)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.OnReceive: EXCEPTION 1 - " + dx.Message);

                    ReturnResultToCaller(downloadJob, DownloadState.Failed, bytesSoFar, totalBytes);
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.OnReceive: EXCEPTION 2 - " + e.Message);

                if(downloadJob != null)
                {
                    ReturnResultToCaller(downloadJob, DownloadState.Failed, 0, 0);
                }
            }
        }

        // Copies the finished download from DownloadManager's file to destinationPath/filename on
        // a background task, then reports Successful. A copy failure restarts the download while
        // retryCount is 0 and otherwise reports Failed; an exception outside the copy, such as
        // opening either file, also reports Failed.
        void CompleteFileProcessingInBackground(AndroidDownloadJob downloadJob, long bytesSoFar, long totalBytes)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Boolean crossThreadError = false;



                    // First copy to the destination - mainly used as a thread delay to allow download framework to finish up
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CompleteFileProcessingInBackground: - start copy - " + downloadJob.request.filename);

                    // FileOutputStream creates or overwrites this file; the destination directory
                    // is not created here.
                    Java.IO.File destinationFile = new Java.IO.File(downloadJob.request.destinationPath, downloadJob.request.filename);
                    ParcelFileDescriptor sourceDescriptor = Instance.downloadManager.OpenDownloadedFile(downloadJob.requestId);
                    FileInputStream sourceInputStream = new FileInputStream(sourceDescriptor.FileDescriptor);
                    FileOutputStream destinationOutputStream = new FileOutputStream(destinationFile);

                    try
                    {
                        FileChannel src     = sourceInputStream.Channel;
                        FileChannel dest    = destinationOutputStream.Channel;
                        // Copies from position 0 for the full size of the source in one TransferTo
                        // call.
                        src.TransferTo(0, src.Size(), dest);
                    }
                    catch
                    {
                        crossThreadError = true;
                    }

                    // Closed whether or not the copy threw; the descriptor is closed last.
                    sourceInputStream.Close();
                    destinationOutputStream.Close();
                    sourceDescriptor.Close();
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CompleteFileProcessingInBackground: - finish copy - " + downloadJob.request.filename);


                    if ((crossThreadError == true) && (downloadJob.retryCount == 0))
                    {
                        if (RestartJob(downloadJob))
                        {
                            return;
                        }
                    }

                    // Then we can forward to actual caller
                    DownloadState dnldState = crossThreadError ? DownloadState.Failed : DownloadState.Successful;
                    ReturnResultToCaller(downloadJob, dnldState, bytesSoFar, totalBytes);
                }
                catch (Exception e)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CompleteFileProcessingInBackground: EXCEPTION 1 - " + e.Message);

                    ReturnResultToCaller(downloadJob, DownloadState.Failed, bytesSoFar, totalBytes);
                }
            });
        }

        // Counts the retry, drops the old DownloadManager entry and queues the same request again,
        // storing the new ID so OnReceive matches the next broadcast. retryCount rises before
        // enqueuing, so the retryCount == 0 checks allow one restart per job even if this enqueue
        // fails. Returns true only for an ID above 0.
        Boolean RestartJob(AndroidDownloadJob downloadJob)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Retry this download! - " + downloadJob.request.filename);


            // Retry request
            downloadJob.retryCount++;

            // Clear old job
            Instance.downloadManager.Remove(downloadJob.requestId);

            // Make new job
            DownloadManager.Request osRequest = makeDMRequest(downloadJob.request);

            // Update downloadJob
            downloadJob.requestId      = Instance.downloadManager.Enqueue(osRequest);

            if (downloadJob.requestId > 0)
            {
                return true;
            }

            return false;
        }


        // Invokes downloadCompleteAction, when set, with the final state and byte counts, and only
        // afterwards removes the job from the list and from DownloadManager, so the job is still
        // tracked while the callback runs. Completion, failure, timeout and cancel-with-callback
        // paths all end here.
        void ReturnResultToCaller(AndroidDownloadJob downloadJob, DownloadState dnldState, long bytesSoFar, long totalBytes)
        {
            // Need access to original info
            if (downloadJob.request.downloadCompleteAction != null)
            {
                DownloadStatus dnldStatus = new DownloadStatus();
                dnldStatus.dnldRequest = downloadJob.request;
                dnldStatus.dnldState   = dnldState;
                dnldStatus.bytesSoFar  = bytesSoFar;
                dnldStatus.totalBytes  = totalBytes;

                downloadJob.request.downloadCompleteAction(dnldStatus);
            }


            // Clear out the job structure
            Instance.jobMutex.WaitOne();
            Instance.downloadJobs.Remove(downloadJob);
            Instance.jobMutex.ReleaseMutex();
            // Done outside the lock; removing the entry also deletes any downloaded file it still
            // holds.
            Instance.downloadManager.Remove(downloadJob.requestId);
        }


        // Removes every download the unfiltered DownloadManager query returns, then replaces the
        // job list with an empty one without any callbacks. If the query or a removal throws, it
        // returns early and leaves the job list as it was.
        public void ClearAllToolkitDownloads()
        {
            // First remove all downloads known to the download manager
            try
            {
                DownloadManager.Query query = new DownloadManager.Query();
                ICursor cursor = Instance.downloadManager.InvokeQuery(query);

                // IDs are gathered first and removed only after the cursor is closed, so the
                // cursor is not read while entries are being removed.
                var removeQueue = new List<long>();
                if (cursor.MoveToFirst())
                {
                    do
                    {
                        long id  = cursor.GetLong(cursor.GetColumnIndex(DownloadManager.ColumnId));
                        removeQueue.Add(id);
                    }
                    while (cursor.MoveToNext());
                }

                cursor.Close();


                foreach(long id in removeQueue)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.ClearMyDownloads: Removing ID - " + id);
                    Instance.downloadManager.Remove(id);
                }
            }
            catch(Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownload_Android.ClearMyDownloads: EXCEPTION - " + e.Message);
                return;     // no point if can't access downlaods...
            }


            // Now clear out our active job list
            if (Instance.downloadJobs != null)
            {
                Instance.jobMutex.WaitOne();
                Instance.downloadJobs = new List<AndroidDownloadJob>();
                Instance.jobMutex.ReleaseMutex();
            }
        }


        // Runs on a background task: removes each job of the given subsystem from DownloadManager
        // and from the job list without any callback. An error from one removal is ignored so the
        // others still go ahead.
        public void ClearSubsystemDownloads(SubsystemId subsystemId)
        {
            Task.Factory.StartNew(() =>
            {
                if ((Instance.downloadJobs == null) || (Instance.downloadJobs.Count == 0))
                {
                    return;
                }

                // Matches are collected first because downloadJobs cannot be changed while the
                // foreach runs over it.
                List<AndroidDownloadJob> removeDwjs = new List<AndroidDownloadJob>();

                Instance.jobMutex.WaitOne();
                try
                {
                    // remove 'em
                    foreach (AndroidDownloadJob dwj in Instance.downloadJobs)
                    {
                        if (dwj.request.subsystemId == subsystemId)
                        {
                            removeDwjs.Add(dwj);

                            try
                            {
                                Instance.downloadManager.Remove(dwj.requestId);
                            }
                            catch
                            {
                            }
                        }
                    }

                    
                    // Now clean up structure
                    if (removeDwjs.Count > 0)
                    {
                        foreach (AndroidDownloadJob dwj in removeDwjs)
                        {
                            Instance.downloadJobs.Remove(dwj);
                        }

                        return;
                    }
                }
                finally
                {
                    Instance.jobMutex.ReleaseMutex();
                }
            });
        }

        // Background counterpart with callbacks for every tracked job: each is removed from
        // DownloadManager and reported as Timeout when giveTimeoutStatus is true, otherwise
        // Canceled, with 0 bytes. Callbacks run while this task holds jobMutex.
        void CancelAllDownloads(Boolean giveTimeoutStatus = false)
        {
            Task.Factory.StartNew(() =>
            {
                if ((Instance.downloadJobs == null) || (Instance.downloadJobs.Count == 0))
                {
                    return;
                }

                List<AndroidDownloadJob> removeDwjs = new List<AndroidDownloadJob>();
                
                Instance.jobMutex.WaitOne();
                try
                {
                    // remove 'em
                    foreach (AndroidDownloadJob dwj in Instance.downloadJobs)
                    {
                        removeDwjs.Add(dwj);

                        try
                        {
                            Instance.downloadManager.Remove(dwj.requestId);
                        }
                        catch
                        {
                        }
                    }

                    
                    // Now clean up structure
                    if (removeDwjs.Count > 0)
                    {
                        foreach (AndroidDownloadJob dwj in removeDwjs)
                        {
                            DownloadState giveStatus = giveTimeoutStatus ? DownloadState.Timeout : DownloadState.Canceled;

                            // ReturnResultToCaller already takes the job out of the list, so the
                            // Remove below finds nothing and List.Remove just returns false.
                            Instance.ReturnResultToCaller(dwj, giveStatus, 0, 0);
                            Instance.downloadJobs.Remove(dwj);
                        }

                        return;
                    }
                }
                finally
                {
                    Instance.jobMutex.ReleaseMutex();
                }
            });
        }

        // Same steps as CancelAllDownloads limited to one subsystem, always reporting Canceled
        // with 0 bytes; callbacks run with jobMutex held.
        public void CancelSubsystemDownloads(SubsystemId subsystemId)
        {
            Task.Factory.StartNew(() =>
            {
                if ((Instance.downloadJobs == null) || (Instance.downloadJobs.Count == 0))
                {
                    return;
                }

                List<AndroidDownloadJob> removeDwjs = new List<AndroidDownloadJob>();
                
                Instance.jobMutex.WaitOne();
                try
                {
                    // remove 'em
                    foreach (AndroidDownloadJob dwj in Instance.downloadJobs)
                    {
                        if(dwj.request.subsystemId == subsystemId)
                        {
                            removeDwjs.Add(dwj);

                            try
                            {
                                Instance.downloadManager.Remove(dwj.requestId);
                            }
                            catch
                            {
                            }
                        }
                    }

                    
                    // Now clean up structure
                    if (removeDwjs.Count > 0)
                    {
                        foreach (AndroidDownloadJob dwj in removeDwjs)
                        {
                            Instance.ReturnResultToCaller(dwj, DownloadState.Canceled, 0, 0);
                            Instance.downloadJobs.Remove(dwj);
                        }

                        return;
                    }
                }
                finally
                {
                    Instance.jobMutex.ReleaseMutex();
                }
            });
        }


        // Reads the live state of the tracked job with the same filename and sourcePath from
        // DownloadManager. Returns NotFound, with the request set, when no job matches,
        // DownloadManager has no row or the query throws.
        public DownloadStatus GetDownloadState(DownloadRequest dnldRequestToCheck)
        {
            DownloadStatus status      = new DownloadStatus();
            status.dnldRequest      = dnldRequestToCheck;
            status.dnldState    = DownloadState.NotFound;

            AndroidDownloadJob foundJob = GetDownloadJobByDownloadRequest(dnldRequestToCheck);
            if(foundJob == null)
            {
                return status;
            }


            try
            {
                DownloadManager.Query   query   = new DownloadManager.Query();
                query.SetFilterById(foundJob.requestId);
                ICursor                 cursor  = Instance.downloadManager.InvokeQuery(query);

                global::Android.App.DownloadStatus androidDnldStatus = global::Android.App.DownloadStatus.Failed;
                int bytesSoFar                      = 0;
                int totalBytes                      = 0;
                Boolean        gotData                   = false;

                if (cursor.MoveToFirst())
                {
                    androidDnldStatus   = (global::Android.App.DownloadStatus)cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus));
                    bytesSoFar          = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnBytesDownloadedSoFar));
                    totalBytes          = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnTotalSizeBytes));

                    gotData             = true;
                }

                cursor.Close();


                if (gotData)
                {
                    status.dnldState   = AndroidStateToDnldState(androidDnldStatus);

                    status.bytesSoFar  = bytesSoFar;
                    status.totalBytes  = totalBytes;
                }
                else
                {
                    status.dnldState = DownloadState.NotFound;
                }
            }
            catch
            {
            }

            return status;
        }

        // Stops tracking a matching job first, then removes it from DownloadManager only if a row
        // exists; no callback is made. Returns false when no job matches, no row exists or the
        // query throws; in the last two cases the job is already untracked.
        public Boolean CancelDownload(DownloadRequest dnldRequestToCancel)
        {
            AndroidDownloadJob foundJob = GetDownloadJobByDownloadRequest(dnldRequestToCancel);
            if(foundJob == null)
            {
                return false;
            }

            Instance.jobMutex.WaitOne();
            Instance.downloadJobs.Remove(foundJob);
            Instance.jobMutex.ReleaseMutex();


            try
            {
                DownloadManager.Query query = new DownloadManager.Query();
                query.SetFilterById(foundJob.requestId);
                ICursor cursor = Instance.downloadManager.InvokeQuery(query);

                Boolean exists = false;
                exists = cursor.MoveToFirst();

                cursor.Close();

                if (!exists)
                {
                    return false;
                }


                Instance.downloadManager.Remove(foundJob.requestId);
            }
            catch
            {
                return false;
            }

            return true;
        }


        // Maps the five DownloadManager states onto the DownloadState of the same name; any other
        // value becomes NotFound.
        DownloadState AndroidStateToDnldState(global::Android.App.DownloadStatus androidDnldState)
        {
            DownloadState dnldState = DownloadState.NotFound;
            
            if (androidDnldState == global::Android.App.DownloadStatus.Failed)
            {
                dnldState = DownloadState.Failed;
            }
            else if (androidDnldState == global::Android.App.DownloadStatus.Paused)
            {
                dnldState = DownloadState.Paused;
            }
            else if (androidDnldState == global::Android.App.DownloadStatus.Pending)
            {
                dnldState = DownloadState.Pending;
            }
            else if (androidDnldState == global::Android.App.DownloadStatus.Running)
            {
                dnldState = DownloadState.Running;
            }
            else if (androidDnldState == global::Android.App.DownloadStatus.Successful)
            {
                dnldState = DownloadState.Successful;
            }

            return dnldState;
        }

        // Matches on filename and sourcePath only, with ordinal string equality; destination and
        // subsystem are ignored. Returns the first match, or null when the list is not set up;
        // returning inside try still runs finally, which releases the lock.
        AndroidDownloadJob GetDownloadJobByDownloadRequest(DownloadRequest dnldRequestToLocate)
        {
            if(Instance.downloadJobs == null)
            {
                return null;
            }

            Instance.jobMutex.WaitOne();
            try
            {
                // Search for existing job with same filename/path
                foreach (AndroidDownloadJob dwj in Instance.downloadJobs)
                {
                    if (dwj.request.filename.Equals(dnldRequestToLocate.filename) &&
                        dwj.request.sourcePath.Equals(dnldRequestToLocate.sourcePath))
                    {
                        return dwj;
                    }
                }
            }
            finally
            {
                Instance.jobMutex.ReleaseMutex();
            }


            // No matches
            return null;
        }


        // Same search by DownloadManager ID, which OnReceive uses to map a broadcast back to its
        // job.
        AndroidDownloadJob GetDownloadJobByRequestId(long requestId)
        {
            if(Instance.downloadJobs == null)
            {
                return null;
            }

            Instance.jobMutex.WaitOne();
            try
            {
                // Search for existing job with same request ID
                foreach (AndroidDownloadJob dwj in Instance.downloadJobs)
                {
                    if (dwj.requestId == requestId)
                    {
                        return dwj;
                    }
                }
            }
            finally
            {
                Instance.jobMutex.ReleaseMutex();
            }


            // No matches
            return null;
        }
	}



    /// <summary>
    /// Links one DownloadRequest to its current DownloadManager ID. requestId 0 means not yet
    /// enqueued; retryCount is 0 or 1 under the checks in OnReceive and the copy step;
    /// lastBytesSoFar is the monitor's previous reading for progress comparisons.
    /// </summary>
    public class AndroidDownloadJob
    {
        public AndroidDownloadJob()
        {
            request         = new DownloadRequest();
            requestId       = 0;
            retryCount      = 0;
            lastBytesSoFar  = 0;
        }

        public DownloadRequest request { get; set; }
        public long requestId { get; set; }
        public int retryCount { get; set; }
        public long lastBytesSoFar { get; set; }
    }
}
