// Stands in for the Android head's FileDownload_Android (src/Android/FileDownload_Android.cs),
// which hands downloads to the phone's download manager: here each request is a real HTTP
// download, retried once on failure, with progress while the bytes grow, the file copied to
// destinationPath/filename, then the completion callback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit.Host
{
    public class FileDownloadService : FileDownload
    {
        class Job
        {
            public DownloadRequest request;
            public CancellationTokenSource cancel = new CancellationTokenSource();
            public DownloadState state = DownloadState.Pending;
            public long bytesSoFar;
            public long totalBytes;
        }

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        readonly string tempFolder;
        readonly List<Job> jobs = new List<Job>();

        public FileDownloadService(string dataFolder)
        {
            tempFolder = Path.Combine(dataFolder, "Downloads");
            Directory.CreateDirectory(tempFolder);
        }

        public bool DownloadFiles(List<DownloadRequest> filePaths)
        {
            foreach (DownloadRequest request in filePaths)
            {
                Job found = Find(request);
                if (found != null)
                    CancelDownload(found.request);
                if (request.subsystemId == SubsystemId.NotSet)
                    return false;
                var job = new Job { request = request };
                lock (jobs)
                    jobs.Add(job);
                Task.Run(() => Run(job));
            }
            return true;
        }

        async Task Run(Job job)
        {
            DownloadState result = DownloadState.Failed;
            for (int attempt = 0; attempt < 2 && result != DownloadState.Successful && !job.cancel.IsCancellationRequested; attempt++)
                result = await Download(job);
            if (job.cancel.IsCancellationRequested)
                return;
            Finish(job, result, job.bytesSoFar, job.totalBytes);
        }

        async Task<DownloadState> Download(Job job)
        {
            string temp = Path.Combine(tempFolder, Guid.NewGuid().ToString("N"));
            try
            {
                string url = Path.Combine(job.request.sourcePath, job.request.filename);
                job.bytesSoFar = 0;
                using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, job.cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                        return DownloadState.Failed;
                    job.totalBytes = response.Content.Headers.ContentLength ?? -1;
                    job.state = DownloadState.Running;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(temp))
                    {
                        var buffer = new byte[81920];
                        int read;
                        var lastProgress = DateTime.MinValue;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, job.cancel.Token)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, job.cancel.Token);
                            job.bytesSoFar += read;
                            // The phone's monitor looks once a second.
                            if ((DateTime.Now - lastProgress).TotalSeconds >= 1 && job.request.downloadProgressAction != null)
                            {
                                lastProgress = DateTime.Now;
                                job.request.downloadProgressAction(Status(job, DownloadState.Running, job.bytesSoFar, job.totalBytes));
                            }
                        }
                    }
                }
                if (job.totalBytes < 0)
                    job.totalBytes = job.bytesSoFar;
                Directory.CreateDirectory(job.request.destinationPath);
                File.Copy(temp, Path.Combine(job.request.destinationPath, job.request.filename), true);
                return DownloadState.Successful;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Host FileDownload: " + job.request.filename + " failed: " + e.Message);
                return DownloadState.Failed;
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }

        void Finish(Job job, DownloadState state, long bytesSoFar, long totalBytes)
        {
            lock (jobs)
            {
                if (!jobs.Remove(job))
                    return;
            }
            job.state = state;
            job.request.downloadCompleteAction?.Invoke(Status(job, state, bytesSoFar, totalBytes));
        }

        static DownloadStatus Status(Job job, DownloadState state, long bytesSoFar, long totalBytes) =>
            new DownloadStatus { dnldRequest = job.request, dnldState = state, bytesSoFar = bytesSoFar, totalBytes = totalBytes };

        public DownloadStatus GetDownloadState(DownloadRequest dnldRequestToCheck)
        {
            Job job = Find(dnldRequestToCheck);
            if (job == null)
                return new DownloadStatus { dnldRequest = dnldRequestToCheck, dnldState = DownloadState.NotFound };
            return Status(job, job.state, job.bytesSoFar, job.totalBytes);
        }

        public bool CancelDownload(DownloadRequest dnldRequestToCancel)
        {
            Job job = Find(dnldRequestToCancel);
            if (job == null)
                return false;
            lock (jobs)
                jobs.Remove(job);
            job.cancel.Cancel();
            return true;
        }

        public void ClearAllToolkitDownloads()
        {
            List<Job> all;
            lock (jobs)
            {
                all = jobs.ToList();
                jobs.Clear();
            }
            all.ForEach(j => j.cancel.Cancel());
        }

        public void ClearSubsystemDownloads(SubsystemId subsystemId)
        {
            Task.Run(() =>
            {
                List<Job> removed;
                lock (jobs)
                {
                    removed = jobs.Where(j => j.request.subsystemId == subsystemId).ToList();
                    removed.ForEach(j => jobs.Remove(j));
                }
                removed.ForEach(j => j.cancel.Cancel());
            });
        }

        public void CancelSubsystemDownloads(SubsystemId subsystemId)
        {
            Task.Run(() =>
            {
                List<Job> canceled;
                lock (jobs)
                    canceled = jobs.Where(j => j.request.subsystemId == subsystemId).ToList();
                foreach (Job job in canceled)
                {
                    job.cancel.Cancel();
                    Finish(job, DownloadState.Canceled, 0, 0);
                }
            });
        }

        Job Find(DownloadRequest request)
        {
            lock (jobs)
                return jobs.FirstOrDefault(j => j.request.filename.Equals(request.filename) && j.request.sourcePath.Equals(request.sourcePath));
        }
    }
}
