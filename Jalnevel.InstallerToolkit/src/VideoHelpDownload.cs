using System;
using System.ComponentModel;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Serialization;
using RestSharp;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace Jalnevel.InstallerToolkit
{
	public sealed class VideoHelpDownload : INotifyPropertyChanged
	{
		private static readonly VideoHelpDownload instance = new VideoHelpDownload();
		public static VideoHelpDownload Instance { get { return instance; } }

		[NonSerialized]
		private PropertyChangedEventHandler _propertyChanged;
		public event PropertyChangedEventHandler PropertyChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _propertyChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _propertyChanged -= value; }
		}

		public void OnPropertyChanged(string propertyName)
		{
			if (null != _propertyChanged)
				_propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public const string VideoId_AssigningMicroinverters = "assigning_microinverters";
		public const string VideoId_InstallerToolkit = "installer_toolkit";
		public const string VideoId_EnvoyApMode = "envoy_ap_mode";

		public static string myPlatform = "ANDROID";

		public enum VideoHelpDownloadError
		{
			NoError,
			ConnectionError,
			DownloadError,
			FileMissingFromServerError
		};
		public enum VideoHelpDownloadState
		{
			Idle,
			CheckingForUpdates,
			DownloadingUpdates
		}

		private VideoHelpDownloadState helpDownloadState;
		/// <summary>
		/// Setting the same value again neither raises PropertyChanged nor refreshes the download
		/// icon.
		/// </summary>
		public VideoHelpDownloadState VideoDownloadState {
			get
			{
				return helpDownloadState;
			}
			set
			{
				if (helpDownloadState == value)
					return;
				helpDownloadState = value;

				OnPropertyChanged("VideoDownloadState");
				EnvoyDownload.Instance.UpdateDownloadIconName ();
			}
		}

		private VideoHelpDownloadError helpDownloadError;
		public VideoHelpDownloadError Error
		{
			get
			{
				return helpDownloadError;
			}
			private set
			{
				if (helpDownloadError == value)
					return;
				helpDownloadError = value;

				OnPropertyChanged("Error");
			}
		}

		private string videoFilesDirPath = "";
		private MyPersonalVideoManfest myPersonalVideoManifest = null;
		public const string SERVER_MANIFEST_FILENAME = "videoHelpManifest.xml";
		private const string CURRENT_MANIFEST_FILENAME = "myPersonalVideoManifest.xml";
		private const string LIBRARY_DIRNAME = "Library";

		//keep track of download tracking individually so we can figure out why something didn't work.

		static VideoHelpDownloadMessage videoHelpDownloadMessage;

		public List<FileDownloadTracking> videoDownloadTracking = null;
		private List<DownloadJob> downloadJobs = null;

		/// <summary>
		/// The constructor runs once for the static instance: it resets state, works out the video
		/// folder beside the app's personal folder, creates it and loads the last saved manifest,
		/// so the library can be shown offline before any server check.
		/// </summary>
		private VideoHelpDownload()
		{
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoHelpDownload.constructor() called.");

			// videoDownloadTracking is still null at this point, so this cancel does nothing on
			// first construction.
			this.CancelDownloadRequestsInProgress ();

			this.VideoDownloadState = VideoHelpDownloadState.Idle;
			this.Error = VideoHelpDownloadError.NoError;

			videoHelpDownloadMessage = new VideoHelpDownloadMessage ();

			// The path goes one level up from Personal into a "Library" folder, and the videos
			// live in its "videos" subfolder.
			string tempDirPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..", LIBRARY_DIRNAME);

			videoFilesDirPath = System.IO.Path.Combine (tempDirPath, "videos");
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoHelpDownload - videoFilesDirPath:     " + videoFilesDirPath);

			this.CreateVideoDirectoryIfNotPresent ();

			this.ReadInCurrentManifestFromDevice();
		}

		/// <summary>
		/// Obtains video info from the downloaded help manifest for a specific video.
		/// <param name="videoId">One of the enumerated id values specifying the video requred.</param>
		/// <param name="meteredMatters">True if the metered config matches the video config. Default false.</param>
		/// <param name="releaseMatters">True if the release of the Envoy matters. Default false.</param>
		/// </summary>
		public static VideoRequestInfo VideoGetSpecificVideoById(string videoId, bool meteredMatters=false, bool metered=false, bool releaseMatters=false, Version envoySwVersion=null)
		{
			// Returns an empty, unsuccessful result unless the id has a local folder and a
			// matching entry whose poster, and for auto-download ids whose video, is on disk.
			VideoRequestInfo res = new VideoRequestInfo ();

			if (null == instance || null == instance.myPersonalVideoManifest || null == instance.myPersonalVideoManifest.videoIds || null == instance.myPersonalVideoManifest.videos)
				return res;

			string videoPath = string.Empty;
			videoPath = Path.Combine (instance.videoFilesDirPath, videoId);
			if (!Directory.Exists (videoPath))
				return res;
			
			foreach (VideoManifestFile vmf in instance.myPersonalVideoManifest.videos) {
				if (vmf.VideoId.Equals (videoId)) {
					if (null != vmf.VideoDefinition && null != vmf.VideoDefinition.Video && vmf.VideoDefinition.Video.Count > 0) {
						foreach (Video v in vmf.VideoDefinition.Video) {
							// With metering or release checks wanted, an entry lacking contextual
							// properties cannot be judged and is skipped.
							if (null == v.ContextualProperties && (meteredMatters || releaseMatters)) {
								// ignore this one, because metering matters.
								continue;
							}
							if (meteredMatters) {
								// Metered devices want EnvoyMeter "METERED" and others "STANDARD";
								// an empty value never matches. Case is ignored.
								if (string.IsNullOrEmpty(v.ContextualProperties.EnvoyMeter) || (metered && !v.ContextualProperties.EnvoyMeter.ToUpper().Equals("METERED")) || (!metered && !v.ContextualProperties.EnvoyMeter.ToUpper().Equals("STANDARD"))) {
									// ignore this one, because metering should affect which to play.
									continue;
								} else {
									DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoGetSpecificVideoById = metering matched.");
								}
							}
							if (releaseMatters) {
								if (string.IsNullOrEmpty(v.ContextualProperties.EnvoyReleaseOldest) || string.IsNullOrEmpty(v.ContextualProperties.EnvoyReleaseNewest)) {
									// ignore this one, because the release range should affect which to play.
									continue;
								} else {
									VersionWithWild envoyVersion = new VersionWithWild (envoySwVersion);
									VersionWithWild minVersion = new VersionWithWild (v.ContextualProperties.EnvoyReleaseOldest);
									VersionWithWild maxVersion = new VersionWithWild (v.ContextualProperties.EnvoyReleaseNewest);
									// The device version must lie within oldest and newest
									// inclusive; both bounds must be present.
									if ((envoyVersion.compareWithVersion (minVersion) < 0) || (envoyVersion.compareWithVersion (maxVersion) > 0)) {
										// ignore this one, because version doesn't match.
										continue;
									} else {
										DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoGetSpecificVideoById = release was in range.");
									}
								}
							}
							string posterFilename = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag(v.PosterFilename, v.posterETag);
							bool ok = System.IO.File.Exists (Path.Combine (videoPath, posterFilename));
							if (!ok) {
								// A missing poster ends the search for this id instead of trying
								// later entries.
								res = new VideoRequestInfo (); // empty it here because the poster is REQUIRED to make it work!
								break;
							}

							res.id = videoId;
							res.pathToPoster = videoPath;
							res.posterFilename = posterFilename;

							res.title = v.LocalizedInfo.Title;
							res.shortDescription = v.LocalizedInfo.ShortDescription;
							res.longDescription = v.LocalizedInfo.LongDescription;
							// AutoDownload is compared case-insensitively with "TRUE"; a null
							// value would throw here.
							if (vmf.AutoDownload.ToUpper().Equals ("TRUE")) {
								// We've downloaded this file, but maybe it's not there any more due to disk management!
								// (The required file is stored as a separate file, including the ETag, to let this work.)
								string videoFilename = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag(v.VideoFilename, v.videoETag);
								ok = System.IO.File.Exists (Path.Combine (videoPath, videoFilename));
								if (!ok) {
									res = new VideoRequestInfo (); // empty it here because the video is REQUIRED to make it work without internet!
									break;
								}

								res.isLocalVideo = true;
								res.videoUrl = "file://" + videoPath + "/" + videoFilename;
							} else {
								// For the non auto downloaded video files, we need to use the aws content location online
								// to get the file--the Directory path is completely ignored here since the server supplies it.
								// We are guaranteed the file only exists if we get a response when we download.
								res.videoUrl = Configuration.Instance.GetVideoHelpManifestUrl () + "/" + v.DirectoryPath + "/" + v.VideoFilename;
							}

							res.requestSuccessful = true;

							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoGetSpecificVideoById = request satisfied {0}={1}.", res.id, res.videoUrl);
							break;
						}
						// Only the first manifest entry with this id is looked at, matching or
						// not.
						break;
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Lists every playable entry for every known id in top-manifest order; one id can give
		/// several items. Entries missing a poster, marked ShowInLibrary "FALSE", or auto-download
		/// entries whose video is missing are left out.
		/// </summary>
		public static List<VideoRequestInfo> VideoLibraryVideos()
		{
			List<VideoRequestInfo> res = new List<VideoRequestInfo>();

			if (null == instance || null == instance.myPersonalVideoManifest || null == instance.myPersonalVideoManifest.videoIds || null == instance.myPersonalVideoManifest.videos)
				return res;

			foreach (string videoId in instance.myPersonalVideoManifest.videoIds) {
				string videoPath = string.Empty;
				videoPath = Path.Combine (instance.videoFilesDirPath, videoId);

				foreach (VideoManifestFile vmf in instance.myPersonalVideoManifest.videos) {
					if (vmf.VideoId.Equals (videoId)) {
						// Unlike the single lookup there is no null check on VideoDefinition here;
						// saved manifests only ever hold entries with at least one video.
						foreach (Video v in vmf.VideoDefinition.Video) {
							string posterFilename = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag(v.PosterFilename, v.posterETag);
							bool ok = System.IO.File.Exists (Path.Combine (videoPath, posterFilename));
							if (!ok)
								continue; // ignore this one if the poster is missing as it won't display right!
							if (!string.IsNullOrEmpty(v.ShowInLibrary) && v.ShowInLibrary.ToUpper().Equals("FALSE")) {
								continue; // ignore if told to ignore it.
							}

							VideoRequestInfo res2 = new VideoRequestInfo ();

							res2.id = videoId;
							res2.requestSuccessful = true;
							res2.pathToPoster = videoPath;
							res2.posterFilename = posterFilename;

							res2.title = v.LocalizedInfo.Title;
							res2.shortDescription = v.LocalizedInfo.ShortDescription;
							res2.longDescription = v.LocalizedInfo.LongDescription;

							if (vmf.AutoDownload.ToUpper().Equals ("TRUE")) {
								string videoFilename = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag(v.VideoFilename, v.videoETag);
								ok = System.IO.File.Exists (Path.Combine (videoPath, videoFilename));
								if (!ok)
									continue; // ignore this one if the video is missing as it won't play right!

								res2.isLocalVideo = true;
								res2.videoUrl = "file://" + videoPath + "/" + videoFilename;
							} else {
								// For the non auto downloaded video files, we need to use the aws content location online
								// to get the file--the Directory path is completely ignored here since the server supplies it.
								// We are guaranteed the file only exists if we get a response when we download.
								res2.videoUrl = Configuration.Instance.GetVideoHelpManifestUrl () + "/" + v.DirectoryPath + "/" + v.VideoFilename;
							}

							res.Add (res2);
						}
					}
				}
			}

			return res;
		}

		private void CreateVideoDirectoryIfNotPresent()
		{
			if (System.IO.Directory.Exists (videoFilesDirPath)) {
				// Directory already exists--do nothing here.
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "VideoHelpDownload.constructor(): video directory already exists.");
			} else {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "VideoHelpDownload.constructor(): video directory does not exist. Creating it.");
				DependencyService.Get<Alerts.IFileService>().DirectoryCreateAndSkipBackup(videoFilesDirPath);
			}
		}

		/// <summary>
		/// Checks to see if there are any new/different files on the server to download, determines the file jobs
		/// to perform and starts the automatic download when allowed.
		/// </summary>
		/// <returns>The video download task.</returns>
		public async Task CheckServerForVideoHelpDownloadAsync()
		{
			// do nothing if we aren't in the current idle state.
			if (Instance.VideoDownloadState != VideoHelpDownloadState.Idle)
				return;	

			this.CreateVideoDirectoryIfNotPresent ();

			this.Error = VideoHelpDownloadError.NoError;
			this.VideoDownloadState = VideoHelpDownloadState.CheckingForUpdates;

			MyPersonalVideoManfest vid = await Instance.DownloadAndProcessVideoInfoFromServer ();
			if (null != vid) {
				this.myPersonalVideoManifest = vid;

				// determine what downloading we need to do, if any.
				this.downloadJobs = Instance.DetermineVideoJobActionsToPerform();
				await this.ProcessFileMaintenanceJobs();

				// write out the manifest as an XML file.
				WriteOutCurrentManifestToDevice ();
			} else {
				this.VideoDownloadState = VideoHelpDownloadState.Idle;
			}

		}

		/// <summary>
		/// This triggers a user sequence if appropriate asking if you want help downloading the help files AND
		/// how much space they will require.
		/// </summary>
		/// <returns>The video files if possible.</returns>
		public static async Task DownloadVideoFilesIfPossible(bool isAutoDownload)
		{
			// double check we aren't in a weird place
			if (Instance.VideoDownloadState == VideoHelpDownloadState.Idle) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesIfPossible: called and being processed");
				long filesSize = Instance.StorageNeededForDownload ();
				// A zero total means everything is already present and nothing is started or
				// shown.
				if (filesSize > 0) {

					long freeBytes = DependencyService.Get<IDeviceInfo>().internalStorageFreeBytes();
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "SettingsView.DownloadIfPossible: Internal storage available: " + (freeBytes / (1024 * 1024)).ToString () + " MB (" + freeBytes.ToString () + " bytes)");

					// Downloading needs strictly more free bytes than the sum of the pending file
					// sizes; temporary copies are not counted.
					if (filesSize < freeBytes) {
						Instance.DownloadVideoFilesFromServer (isAutoDownload);
					} else {
						// Space warnings are shown only for user-started downloads; an automatic
						// run fails silently.
						if (!isAutoDownload) {
							if (DependencyService.Get<IDeviceInfo>().canShowInternalStorageSettings()) {
								int res = await ToolkitAlerts.DisplayAlertWithIdAsync ("CannotDownloadHelp");	
								DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Got answer = " + res.ToString ());
								// The alert answer is an index: 0 is Cancel, 1 opens storage
								// settings; anything else is only logged.
								if (res != 0 /* that means Cancel was selected. */) {
									if (res == 1 /* that means Settings was selected */) {
										DependencyService.Get<IDeviceInfo> ().showInternalStorageSettings ();
									}
									else {
										DebugWrite.WriteLine (DBG_LEVEL.LOW, "SettingsView.DownloadIfPossible - unexpected answer - ", res.ToString ());
									}
								}
							} else {
								// no showing the dialog and no settings available to allow us to show the dialog.
								// Just say oh well, you cannot download without more space, and end it!
								await ToolkitAlerts.DisplayAlertWithIdAsync ("CannotDownloadHelpNoSettings");
							}
						}
					}
				}
			} else {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesIfPossible called and being ignored");
			}
		}

		/**
		 * In certain error situations, we don't write out our current manifest, so that we can read a new one from the
		 * server. Therefore, we often are in a state where we don't know what we have downloaded and can't process anything.
		 * This method attempts to read in a previous download so that we can use it.
		 * 
		 * It doesn't handle the situation where we replace the list of files during the DownloadJobs processing.
		 */
		public void ReadInCurrentManifestFromDevice()
		{
			// A missing or unreadable file leaves the current manifest as it is, so the library
			// may stay empty until a successful server check.
			try {
				string curManifestPath = System.IO.Path.Combine (videoFilesDirPath, CURRENT_MANIFEST_FILENAME);
				if (System.IO.File.Exists (curManifestPath)) {
					using (StreamReader fileReader = new StreamReader (curManifestPath)) {
						XmlSerializer ser = new System.Xml.Serialization.XmlSerializer (typeof(MyPersonalVideoManfest));
						myPersonalVideoManifest = (MyPersonalVideoManfest)ser.Deserialize (fileReader);
					}
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "ReadInCurrentManifestFromDevice done trying to read");
				}
			} catch(Exception e) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "ReadInCurrentManifestFromDevice error reading " + e.ToString());
			}
		}

		public void WriteOutCurrentManifestToDevice()
		{
			if (null != myPersonalVideoManifest) {
				string curManifestPath = System.IO.Path.Combine (videoFilesDirPath, CURRENT_MANIFEST_FILENAME);
				// The old file is removed first and the new one fully rewritten; a failure in
				// between leaves no saved manifest, which the reader treats as none.
				if (System.IO.File.Exists (curManifestPath)) {
					System.IO.File.Delete (curManifestPath);
				}
				using (StreamWriter fileWriter = new StreamWriter (curManifestPath, false)) {
					XmlSerializer ser = new XmlSerializer (typeof(MyPersonalVideoManfest));
					ser.Serialize (fileWriter, myPersonalVideoManifest);
				}					
			}
		}

		/// <summary>
		/// Example: remote "intro.mp4" with ETag "\"abc123\"" becomes "intro_abc123.mp4". Quotes
		/// are stripped because S3 ETags arrive quoted. eTag must not be null.
		/// </summary>
		static public string LocalVideoFilenameFromRemoteNameEtag(string remoteFilename, string eTag)
		{
			// The ETag of the file is included in the local filename, so a changed file on the server
			// gets a new local name and old files that don't match can be deleted.
			string tempFilename = System.IO.Path.GetFileNameWithoutExtension (remoteFilename);
			string fileExt = System.IO.Path.GetExtension (remoteFilename);
			string newFilename = tempFilename + "_" + eTag.Replace("\"", "") + fileExt;

			return newFilename;
		}

		/**
		 * Processes the downloaded manifest to determine what files exist in AWS that we don't
		 * know about or don't have, and what ones we've got locally that should be deleted.
		 * This sets up the object downloadJobs to passs to the next stage.
		 *  This also does not do any checking regarding which master region we are in - it just
		 *  assumes we take everything and worry about it later.
		 */
		public List<DownloadJob> DetermineVideoJobActionsToPerform()
		{
			if (null == this.myPersonalVideoManifest)
				return null;

			this.downloadJobs = new List<DownloadJob> ();
			foreach (VideoManifestFile vmf in myPersonalVideoManifest.videos) {
				bool isAutoDownload = vmf.AutoDownload.ToUpper().Equals ("TRUE");
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Video ID = " + vmf.VideoId + " autoDownload = " + isAutoDownload.ToString());
				string videoPath = System.IO.Path.Combine (videoFilesDirPath, vmf.VideoId);
				bool exists = System.IO.Directory.Exists (videoPath);
				if (exists) {
					// We simply add the directory to the job list. This will prevent later additions of extra jobs to delete 
					// the dir, while still saying keep the files.
					DownloadJob job = new DownloadJob ();
					job.jobAction = JobActions.KeepLocalDirectory;
					job.localDirPath = videoPath;
					this.downloadJobs.Add (job);
				} else {
					// need to create the directory.
					DownloadJob job = new DownloadJob ();
					job.jobAction = JobActions.CreateLocalDirectory;
					job.localDirPath = videoPath;
					this.downloadJobs.Add (job);
				}

				// We don't care about virtual directories here, just filenames as they appear with ListBucketResult.
				foreach (Video v in vmf.VideoDefinition.Video) {
					DownloadJob job = new DownloadJob ();
					job.remoteFileName = v.PosterFilename;
					job.localFileName = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag (v.PosterFilename, v.posterETag);
					job.remoteDirPath = v.DirectoryPath;
					job.localDirPath = videoPath;
					job.fileSize = v.PosterSizeInBytes;
					job.fileEtag = v.posterETag;
					job.videoId = vmf.VideoId;
					// A file is kept only when its ETag-named copy exists; a changed ETag yields a
					// new name, so the old copy is no longer matched and is deleted as stray
					// below.
					if (exists && System.IO.File.Exists (System.IO.Path.Combine (job.localDirPath, job.localFileName))) {
						job.jobAction = JobActions.KeepLocalFile;
					} else {
						job.jobAction = JobActions.DownloadFromAwsServer;
					}

					// Only download jobs are deduplicated, so two videos sharing a poster in the
					// same directory are fetched once and counted once by
					// StorageNeededForDownload.
					bool jobExists = false;
					if (job.jobAction == JobActions.DownloadFromAwsServer) {
						// Avoid two identical add jobs!
						foreach (DownloadJob ajob in downloadJobs) {
							if (ajob.jobAction == JobActions.DownloadFromAwsServer && ajob.localFileName.Equals (job.localFileName) && ajob.localDirPath.Equals (job.localDirPath)) {
								jobExists = true;
								break;
							}
						}
					}
					if (!jobExists) {
						downloadJobs.Add (job);
					}

					// Video files are listed only for auto-download ids; for the others only the
					// poster is stored and the video is streamed.
					if (isAutoDownload) {
						job = new DownloadJob ();
						job.remoteFileName = v.VideoFilename;
						job.localFileName = VideoHelpDownload.LocalVideoFilenameFromRemoteNameEtag (v.VideoFilename, v.videoETag);
						job.remoteDirPath = v.DirectoryPath;
						job.localDirPath = videoPath;
						job.fileSize = v.VideoSizeInBytes;
						job.fileEtag = v.videoETag;
						job.videoId = vmf.VideoId;
						if (exists && System.IO.File.Exists (System.IO.Path.Combine (job.localDirPath, job.localFileName))) {
							job.jobAction = JobActions.KeepLocalFile;
						} else {
							job.jobAction = JobActions.DownloadFromAwsServer;
						}

						jobExists = false;
						if (job.jobAction == JobActions.DownloadFromAwsServer) {
							foreach (DownloadJob ajob in downloadJobs) {
								if (ajob.jobAction == JobActions.DownloadFromAwsServer && ajob.localFileName.Equals (job.localFileName) && ajob.localDirPath.Equals (job.localDirPath)) {
									jobExists = true;
									break;
								}
							}
						}
						if (!jobExists) {
							downloadJobs.Add (job);
						}
					}
				}
			}

			// We now iterate through the directories that we have and see if there are files
			// in them that are not supposed to be there.
			foreach (string dir in System.IO.Directory.EnumerateDirectories(videoFilesDirPath).ToList()) {
				System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo (dir);
				bool found = false;
				foreach (VideoManifestFile vmf in myPersonalVideoManifest.videos) {
					// Directory names are compared to the id as is and in uppercase, but not
					// lowercased, so a lowercase directory for a mixed-case id would count as
					// unknown and be deleted whole.
					if (vmf.VideoId.Equals (dirInfo.Name) || vmf.VideoId.ToUpper().Equals(dirInfo.Name)) {
						found = true;
						foreach (string file in System.IO.Directory.EnumerateFiles(dir).ToList()) {
							bool fileFound = false;
							// A file survives if any keep or download job names it, compared
							// case-insensitively on the full path. Files such as the personal
							// manifest sit in the root folder, which is not enumerated here, so
							// they are never deleted by this pass.
							foreach (DownloadJob job in downloadJobs) {
								if (job.jobAction == JobActions.KeepLocalFile || job.jobAction == JobActions.DownloadFromAwsServer) {
									string localJobFilename = System.IO.Path.Combine (job.localDirPath, job.localFileName).ToLower ();
									if (file.ToLower ().Equals (localJobFilename)) {
										fileFound = true;
										break;
									}
									// Only the break ends the search with true; this reset keeps
									// non-matching jobs from leaving a stale true.
									fileFound = false;
								}
							}
							if (!fileFound) {
								// then we need to delete it.
								DownloadJob job = new DownloadJob ();
								job.jobAction = JobActions.DeleteLocalFile;
								job.localFileName = file;
								job.localDirPath = dir;
								this.downloadJobs.Add (job);
							}
						}
						break;
					}
				}
				if (!found) {
					// then we need to remove the directory, as its files should no longer be there.
					DownloadJob job = new DownloadJob ();
					job.jobAction = JobActions.DeleteLocalDirectory;
					job.localDirPath = dir;
					this.downloadJobs.Add (job);
				}
			}

			return downloadJobs;
		}

		/// <summary>
		/// Order matters: deletions run first, then directory creation, so a stale directory is
		/// gone before anything is put back, and downloads start only after the target directories
		/// exist.
		/// </summary>
		private async Task ProcessFileMaintenanceJobs()
		{
			if (null != this.downloadJobs) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Performing job actions...");
				bool needSomeDownloads = false;
				foreach (DownloadJob job in downloadJobs) {
					try {
						switch(job.jobAction) {
						case JobActions.DeleteLocalDirectory:
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "  Delete directory = " + job.localDirPath);
							System.IO.Directory.Delete (job.localDirPath, true);
							break;
						case JobActions.DeleteLocalFile:
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "  Delete file = " + System.IO.Path.Combine(job.localDirPath, job.localFileName));
							System.IO.File.Delete (System.IO.Path.Combine (job.localDirPath, job.localFileName));
							break;
						case JobActions.DownloadFromAwsServer:
							needSomeDownloads = true;
							// do that elsewhere! Later!
							break;
						}
					} catch {}
				}
				// create directories.
				foreach (DownloadJob job in downloadJobs) {
					try {
						if (job.jobAction == JobActions.CreateLocalDirectory) {
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "  Create directory = " + job.localDirPath);
							DependencyService.Get<Alerts.IFileService>().DirectoryCreateAndSkipBackup(job.localDirPath);
						}
					} catch {}
				}
		
				if (needSomeDownloads) {
					// need to make sure we don't do round two at the same time as round one!
					this.CancelDownloadRequestsInProgress();
					this.VideoDownloadState = VideoHelpDownloadState.Idle;
					// With no usable network, or while on the device's access-point link, the
					// download is skipped and the jobs stay pending until the next check.
					if (this.AllowedToDownload ()) {
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Attempt to start help auto-download of video files.");
						await DownloadVideoFilesIfPossible (true);
					}
				} else {
					this.VideoDownloadState = VideoHelpDownloadState.Idle;
				}
			} else {
				this.VideoDownloadState = VideoHelpDownloadState.Idle;
			}
		}

		public bool AllowedToDownload()
		{
			bool res = false;
			if (!Configuration.Instance.IsConnectedViaAPMode() && Configuration.Instance.IsNetworkAvailable ())
				res = true;
			return res;
		}

		/// <summary>
		/// This will iterate through the downloadJobs to download files. Not protecting with higher level TryXXX stuff, because if you are calling
		/// this directly, most likely you want ot know if it completely fails!
		/// </summary>
		/// <returns>The video files from server.</returns>
		public void DownloadVideoFilesFromServer(bool isAutoDownload)
		{
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesFromServer start.");

			this.Error = VideoHelpDownloadError.NoError;
			this.VideoDownloadState = VideoHelpDownloadState.DownloadingUpdates;

			this.videoDownloadTracking = new List<FileDownloadTracking> ();

			try{
				if (Configuration.Instance.IsNetworkAvailable () && !Configuration.Instance.IsConnectedViaAPMode()) {

					List<DownloadRequest> downloadList = new List<DownloadRequest>();

					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
					foreach (DownloadJob job in downloadJobs) {
						if (job.jobAction == JobActions.DownloadFromAwsServer) {
							string src = Configuration.Instance.GetVideoHelpManifestUrl () + "/" + job.remoteDirPath;   
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Creating download request for file: {0}/{1})", src, job.remoteFileName);

							DownloadRequest request = new DownloadRequest();
							request.subsystemId = SubsystemId.VideoFiles;
							request.sourcePath = src;
							// Files land in the root video folder under their remote name; the
							// finished action moves each into its id folder under the ETag name.
							request.destinationPath = this.videoFilesDirPath;
							request.filename = job.remoteFileName; 
							// Automatic downloads follow the cellular setting; a user-started
							// download is always allowed on cellular.
							request.cellularOk = isAutoDownload ? Configuration.Instance.GetAutoDownloadCellular () : true;
							request.downloadCompleteAction = this.VideoFileDownloadFinishedAction;
							request.downloadProgressAction = null;
							downloadList.Add (request);

							FileDownloadTracking fts = new FileDownloadTracking ();
							fts.request = request;
							fts.okIfFileNotPresent = false;
							// Every file is required (okIfFileNotPresent is false), so any failed
							// or missing file marks the whole run as failed.
							fts.expectedFileSize = 0;

							this.videoDownloadTracking.Add (fts);
						}
					}
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");

					if (!DependencyService.Get<Jalnevel.InstallerToolkit.FileDownload> ().DownloadFiles (downloadList)) {
						this.Error = VideoHelpDownloadError.DownloadError; // this will trigger later failure
					}
				} else {
					// error handling test case
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesFromServer: ERROR - Not connected to internet.");
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			} catch(Exception e){
				// error handling test case
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesFromServer: EXCEPTION: " + e.Message);
				this.Error = VideoHelpDownloadError.ConnectionError;
			}

			// an error above means the download never even started!
			if (this.Error != VideoHelpDownloadError.NoError) {
				this.CancelDownloadRequestsInProgress();
				this.VideoDownloadState = VideoHelpDownloadState.Idle;
				videoHelpDownloadMessage.sendDownloadFinished ();
			}

			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFilesFromServer end.");
		}

		/// <summary>
		/// Called once per file as it finishes or fails; each call recomputes from all tracked
		/// files whether the run is done and whether all succeeded, so the last call finishes the
		/// run.
		/// </summary>
		private void VideoFileDownloadFinishedAction(DownloadStatus dnldStatus)
		{
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: " + dnldStatus.dnldRequest.filename + " status = " + dnldStatus.dnldState.ToString () + " (" + dnldStatus.totalBytes.ToString () + ")");

			FileDownloadTracking aft = null;
			bool allDone = true;
			bool allGood = true;
			bool aCancel = false;
			string aSrcPath = System.IO.Path.Combine (dnldStatus.dnldRequest.sourcePath, dnldStatus.dnldRequest.filename);
			// videoDownloadTracking is null after CancelDownloadRequestsInProgress, which has
			// already ended the run, so a late callback after cancelling is ignored.
			if (this.videoDownloadTracking == null) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: No download is being tracked");
				return;
			}
			foreach (FileDownloadTracking fts in this.videoDownloadTracking) {
				string fSrcPath = System.IO.Path.Combine(fts.request.sourcePath, fts.request.filename);
				// Matching is by source folder plus remote name; a callback for an untracked file
				// is only logged and ignored.
				if (aSrcPath.Equals (fSrcPath)) {
					aft = fts; // since this is a class object, we can update it later without requiring a "put back"
					fts.dnldState = dnldStatus.dnldState;
				}
				switch (fts.dnldState) {
				case DownloadState.Pending:
				case DownloadState.Paused:
				case DownloadState.Running:
					allDone = false;
					break;
				case DownloadState.Canceled:
					allGood = false;
					aCancel = true;
					break;
				case DownloadState.Timeout:
				case DownloadState.Failed:
				case DownloadState.NotFound:
					if (!fts.okIfFileNotPresent) {
						allGood = false;
					}
					break;
				}
			}

			if (null == aft) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: Failed to find this file as one we want");
				return;
			}

			try {
				// change the tmp file here to the correct new file name then once all downloads are complete, determine if we want the files or not.
				bool found = false;
				if (aft.dnldState == DownloadState.Successful) {
					foreach (DownloadJob job in downloadJobs) {
						if (job.jobAction == JobActions.DownloadFromAwsServer) {
							string tstrem = System.IO.Path.Combine (job.remoteDirPath, job.remoteFileName);
							// Contains is used because aSrcPath starts with the server URL and
							// tstrem is only its directory-relative tail. The first download job
							// whose tail matches gets the file.
							if (aSrcPath.Contains (tstrem)) {
								try {
									string savedFn = System.IO.Path.Combine (videoFilesDirPath, job.remoteFileName);
									if (System.IO.File.Exists (savedFn)) {
										DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: Temp saving file: {0}({1})", job.remoteFileName, job.localFileName);
										// We need to MOVE the file from the temp dir to the actual file name
										System.IO.File.Move (savedFn, System.IO.Path.Combine (job.localDirPath, job.localFileName));

										// declare the video as viewed here - just for downloading seems hokey.
										if (System.IO.Path.GetExtension(job.localFileName).Equals (".png")) { // poster file
											DependencyService.Get<IAnalyticsService> ().setVideoName (job.videoId);
											DependencyService.Get<IAnalyticsService> ().setEvent ("Video_View", "Download");
										}
									} else {
										// This doesn't happen any more - because we use the etag in the name, at worst we might miss a file here and there
										// that is in AWS but not in our manifest.
										DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: *** WARNING *** : File does not exist: " + videoFilesDirPath);
									}
									job.downloadComplete = true;
								} catch (Exception e) {
									DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: EXCEPTION: " + e.Message);
								}
								found = true;
								break;
							}
						}
					}
					if (!found) {
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction(): DID NOT FIND MATCHING JOB! " + aSrcPath);
					}
				} else {
					if (aft.okIfFileNotPresent) {
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: File NOT downloaded but OK if not present: " + aft.request.filename);
					}
					else {
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: File NOT successfully downloaded. Deleting file from temp dir: " + aft.request.filename);
						System.IO.File.Delete (System.IO.Path.Combine (videoFilesDirPath, aft.request.filename));
					}
				}

				// The run is done only when no tracked file is pending, paused or running;
				// Successful and every failure state count as done.
				if (allDone) {// The is the successful completion sequence for ALL the files - the caller can now display the updated files
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: \n\n********** All Video File download tasks are complete - process files **********\n\n");

					if (allGood) {
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, " ");
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: All video files downloaded successfully.");
					} else {
						// A cancel is not reported as an error, but any failure or timeout without
						// a cancel sets ConnectionError.
						if (aCancel) {
							// This was a smooth action, not a failure!
						} else {
							this.Error = VideoHelpDownloadError.ConnectionError;
						}
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, " ");
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: *** ERROR *** : Some files were not downloaded successfully.");
						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: The following files did not download successfully:");
						foreach (FileDownloadTracking fttmp in videoDownloadTracking) {
							switch (fttmp.dnldState) {
							case DownloadState.Canceled:
							case DownloadState.Failed:
							case DownloadState.NotFound:
							case DownloadState.Timeout:
								if (!fttmp.okIfFileNotPresent) {
									DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "{0} - {1}", fttmp.request.filename, fttmp.dnldState.ToString ());
								}
								break;
							}
						}
					}
					// State changes raise PropertyChanged and update the UI icon, so they are
					// posted to the main thread because this callback runs on the download thread.
					Device.BeginInvokeOnMainThread (()=>
						{
							// call this to allow outstanding threads to fininsh etc. - gets the actual download code out of it and lets it finish
							CancelDownloadRequestsInProgress ();

							this.VideoDownloadState = VideoHelpDownloadState.Idle;
							videoHelpDownloadMessage.sendDownloadFinished ();
						});
				} else {
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: Waiting for the downloads to complete:");
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "");
				}
			} catch (Exception e) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoFileDownloadFinishedAction: EXCEPTION: " + e.Message);
				// Still assume error.
				Device.BeginInvokeOnMainThread (()=>
				{
					CancelDownloadRequestsInProgress ();
					this.VideoDownloadState = VideoHelpDownloadState.Idle;
				});
			}
		}

		/// <summary>
		/// Cancels every tracked request and drops the tracking list; a null list means nothing is
		/// in flight, so calling this twice is harmless.
		/// </summary>
		public void CancelDownloadRequestsInProgress()
		{
			if (null != this.videoDownloadTracking) {
				foreach (FileDownloadTracking fts in this.videoDownloadTracking) {
					if (null != fts.request)
						DependencyService.Get<Jalnevel.InstallerToolkit.FileDownload> ().CancelDownload (fts.request);
				}
				this.videoDownloadTracking = null;
			}
		}

		/// <summary>
		/// Sums the sizes of all pending download jobs. It throws if downloadJobs is still null,
		/// which is the case before the first server check completes.
		/// </summary>
		public long StorageNeededForDownload()
		{
			long totalBytes = 0;

			foreach (DownloadJob job in this.downloadJobs) {
				if (job.jobAction == JobActions.DownloadFromAwsServer) {
					totalBytes += job.fileSize;
				}
			}

			return totalBytes;
		}
		/// <summary>
		/// Downloads the video top manifest from server.
		/// </summary>
		/// <returns>The video top manifest from server.</returns>
		private async Task<VideoTopManifest> DownloadVideoTopManifestFromServer()
		{
			this.Error = VideoHelpDownloadError.NoError;

			VideoTopManifest videoTopManifest = null; // Stores the manifest read from the server

			// Milliseconds here feed only the elapsed-time log line.
			long startTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;

			try {
				if (Configuration.Instance.IsNetworkAvailable () && !Configuration.Instance.IsConnectedViaAPMode()) {
					videoTopManifest = await EnlightenAPI.GetVideoTopManifest ();
				} else {
					// error handling test case
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoTopManifestFromServer(): ERROR - Not connected to internet.");
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			} catch(Exception e){
				// error handling test case
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoTopManifestFromServer(): EXCEPTION: " + e.Message);
				videoTopManifest = null;
				// A 404 is recognised only from the exception message text; every other failure is
				// reported as ConnectionError.
				if (e.Message.Contains ("404 (Not Found)")) {
					this.Error = VideoHelpDownloadError.FileMissingFromServerError;
				} else {
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			}

			long endTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoTopManifestFromServer(): Download XML files elapsed time: " + (endTime-startTime).ToString () + "ms");

			return videoTopManifest;
		}

		private async Task<ListBucketResult> DownloadVideoFolderInfoFromServer()
		{
			this.Error = VideoHelpDownloadError.NoError;

			ListBucketResult folderData = null; // Stores the data read from the server
			long startTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;

			try {
				if (Configuration.Instance.IsNetworkAvailable () && !Configuration.Instance.IsConnectedViaAPMode()) {
					folderData = await EnlightenAPI.GetVideoFolderContents ();
				} else {
					// error handling test case
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFolderInfoFromServer(): ERROR - Not connected to internet.");
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			} catch(Exception e){
				// error handling test case
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFolderInfoFromServer(): EXCEPTION: " + e.Message);
				folderData = null;
				if (e.Message.Contains ("404 (Not Found)")) {
					this.Error = VideoHelpDownloadError.FileMissingFromServerError;
				} else {
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			}

			long endTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoFolderInfoFromServer(): Download XML files elapsed time: " + (endTime-startTime).ToString () + "ms");

			return folderData;
		}

		private async Task<VideoManifestFile> DownloadVideoManifestFileFromServer(string filePath)
		{
			this.Error = VideoHelpDownloadError.NoError;

			VideoManifestFile videoManifestFile = null; // Stores the data read from the server
			long startTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;

			try {
				if (Configuration.Instance.IsNetworkAvailable () && !Configuration.Instance.IsConnectedViaAPMode()) {
					videoManifestFile = await EnlightenAPI.GetVideoManifestFileFromServer (filePath);
				} else {
					// error handling test case
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoManifestFileFromServer(): ERROR - Not connected to internet.");
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			} catch(Exception e){
				// error handling test case
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoManifestFileFromServer(): EXCEPTION: " + e.Message);
				videoManifestFile = null;
				if (e.Message.Contains ("404 (Not Found)")) {
					this.Error = VideoHelpDownloadError.FileMissingFromServerError;
				} else {
					this.Error = VideoHelpDownloadError.ConnectionError;
				}
			}

			long endTime = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DownloadVideoManifestFileFromServer(): Download XML files elapsed time: " + (endTime-startTime).ToString () + "ms");

			return videoManifestFile;
		}

		/// <summary>
		/// Matches on the exact bucket key "directoryPath/fileName"; on no match size stays 0, the
		/// ETag empty and false is returned.
		/// </summary>
		public bool GetFileInfoFromFromAwsData(ListBucketResult awsBucketData, string directoryPath, string fileName, out int fileSize, out string eTag)
		{
			fileSize = 0;
			eTag = string.Empty;
			if (null != awsBucketData) {
				string searchFor = directoryPath + "/" + fileName;
				foreach (Contents c in awsBucketData.Contents) {
					if (c.Key.Equals (searchFor)) {
						fileSize = c.Size;
						eTag = c.ETag;
						return true;
					}
				}
			}
			return false;
		}

		public async Task<MyPersonalVideoManfest> DownloadAndProcessVideoInfoFromServer()
		{
			MyPersonalVideoManfest myVideoManifest = new MyPersonalVideoManfest ();

			VideoTopManifest videoTopManifest = await this.DownloadVideoTopManifestFromServer ();
			// Both fetches run before either result is checked, and each resets Error to NoError
			// on entry, so a failure of the first is overwritten when the second succeeds.
			ListBucketResult awsBucketData = await this.DownloadVideoFolderInfoFromServer ();

			if (null != videoTopManifest && null != awsBucketData) {
				bool weAreInAStorageMarket = false;
				if (null != videoTopManifest.StorageMarketRegions) {
					foreach (string region in videoTopManifest.StorageMarketRegions.Region) {
						if (region.ToUpper ().Equals (Configuration.Instance.deviceRegionCode.ToUpper())) {
							weAreInAStorageMarket = true;
							break;
						}
					}
				}

				// construct my video manifest from here
				if (null == videoTopManifest.VideoIds) {
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "No video ids found in top manifest! Ignoring everything.");
					return null;
				}
				myVideoManifest.videoIds = new List<string>(videoTopManifest.VideoIds.Id);

				// Reconstruct a list of manifest files by video id, platform and region from the server listing,
				// and then prioritize to select the proper one to download.
				Dictionary<string, List<ServerManifestXmlFileEntry>> manifestFilesInfoByVideoId = new Dictionary<string, List<ServerManifestXmlFileEntry>> ();
				foreach (Contents c in awsBucketData.Contents) {
					ServerManifestXmlFileEntry sm = new ServerManifestXmlFileEntry ();
					Match match;
					if (!string.IsNullOrEmpty(Configuration.Instance.VideoAwsSubdirName())) {
						// With a debug subdirectory configured, keys look like
						// subdir/videoId/platform/region/locale/manifest.xml, e.g.
						// "dbg/envoy_ap_mode/all/world/en/manifest.xml" gives id "envoy_ap_mode",
						// platform "all", region "world", locale "en". Groups are greedy, so extra
						// leading path segments fold into the first group.
						match = Regex.Match (c.Key, @"^(.*)/(.*)/(.*)/(.*)/(.*)/manifest.xml$");
						if (match.Success) {
							string subdir = match.Groups [1].Value.ToString().ToLower();
							// Only manifests under the configured subdirectory are used; the group
							// is lowercased before comparing, so the configured name must be
							// lowercase to ever match.
							if (!subdir.Equals (Configuration.Instance.VideoAwsSubdirName ())) {
								DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Directory " + subdir + " doesn't match debug subdir.");
								continue;
							}
							sm.videoId = match.Groups [2].Value.ToString().ToLower();
							sm.platform = match.Groups [3].Value.ToString().ToLower();
							sm.region = match.Groups [4].Value.ToString().ToLower();
							sm.locale = match.Groups [5].Value.ToString().ToLower();
							sm.filePath = c.Key;
						}
					} else {
						// Without a subdirectory the key is
						// videoId/platform/region/locale/manifest.xml; any key not ending in that
						// shape (posters, videos) leaves match unsuccessful and is skipped
						// silently.
						match = Regex.Match (c.Key, @"^(.*)/(.*)/(.*)/(.*)/manifest.xml$");
						if (match.Success) {
							sm.videoId = match.Groups [1].Value.ToString().ToLower();
							sm.platform = match.Groups [2].Value.ToString().ToLower();
							sm.region = match.Groups [3].Value.ToString().ToLower();
							sm.locale = match.Groups [4].Value.ToString().ToLower();
							sm.filePath = c.Key;
						}
					}
					if (match.Success) {
						// verify the videoID is known to us
						if (!myVideoManifest.videoIds.Contains (sm.videoId)) {
							DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Directory " + sm.videoId + " is not a known video ID. Ignoring.");
							continue;
						}

						// verify the platform & region and locale are acceptable
						if (sm.platform.Equals ("all") || sm.platform.ToUpper().Equals (myPlatform)) {
							// This filter accepts only "world" or the device region, so a manifest
							// with region "all" is dropped before getBestPlatformRegionLocaleMatch
							// could pick it.
							if (sm.region.Equals ("world") || sm.region.Equals (Configuration.Instance.deviceRegionCode.ToLower())) {
								// This one we test also for locale all because we want to filter on that FIRST...
								if (sm.locale.Equals ("all") || sm.locale.Equals (Configuration.Instance.deviceLocaleCode.ToLower())) {
									// keep it.
									if (!manifestFilesInfoByVideoId.ContainsKey (sm.videoId)) {
										manifestFilesInfoByVideoId.Add (sm.videoId, new List<ServerManifestXmlFileEntry> ());
									}
									manifestFilesInfoByVideoId [sm.videoId].Add (sm);
									continue;
								}
							}
						}

						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Rejecting manifest {0} for non-matching platform/region/locale.", c.Key);
					}
				}

				// Now we download the appropriate manifests and select the right ones for inclusion into the personal manifest file.
				foreach (KeyValuePair<string, List<ServerManifestXmlFileEntry>> entry in manifestFilesInfoByVideoId) {
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "For video ID {0}: ", entry.Key);
					foreach (ServerManifestXmlFileEntry sme in entry.Value) {
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Found manifest file: " + sme.filePath + ", id=" + sme.videoId + ", platform=" + sme.platform + ", region=" + sme.region + ", lang=" + sme.locale);
					}

					// select the one we wish to download.
					ServerManifestXmlFileEntry bestfile = VideoHelpDownload.getBestPlatformRegionLocaleMatch (entry.Value);
					if (null != bestfile) {
						string directoryPath = System.IO.Path.GetDirectoryName (bestfile.filePath);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Best Match is " + bestfile.filePath + ", id=" + bestfile.videoId + ", platform=" + bestfile.platform + ", region=" + bestfile.region + ", lang=" + bestfile.locale);
						// download it & process it & add it to our personal manifest file.
						VideoManifestFile videoManifestFile = await this.DownloadVideoManifestFileFromServer(bestfile.filePath);
						if (null != videoManifestFile) {
							// initially filter the video files to include or not include them based on RAW conditions.
							if (null != videoManifestFile.VideoDefinition && null != videoManifestFile.VideoDefinition.Video) {
								VideoManifestFile myVmf = new VideoManifestFile ();
								myVmf.VideoId = videoManifestFile.VideoId;
								myVmf.AutoDownload = videoManifestFile.AutoDownload;
								myVmf.VideoDefinition = new VideoDefinition ();
								myVmf.VideoDefinition.Video = new List<Video>();
								foreach (Video v in videoManifestFile.VideoDefinition.Video) {
									// StorageMarketsOnly "true" keeps the video only inside a
									// storage market, "false" only outside one; any other value,
									// or empty, keeps it everywhere. The comparison is
									// case-sensitive.
									if (!string.IsNullOrEmpty(v.StorageMarketsOnly)) {
										// if this video is not supposed to be shown, then we don't say we have it.
										if ((weAreInAStorageMarket && v.StorageMarketsOnly.Equals ("false")) || (!weAreInAStorageMarket && v.StorageMarketsOnly.Equals ("true"))) {
											DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Ignoring Video = {0} due to storage market mismatch ({1}/{2})", v.VideoFilename, weAreInAStorageMarket.ToString (), v.StorageMarketsOnly);
											continue;
										}
									}
									// don't include it if it violates our tool version limitation!
									if (!string.IsNullOrEmpty(v.ToolkitIgnoreIfOlderThan)) {
										try
										{
											Version maxVersion = new Version(v.ToolkitIgnoreIfOlderThan);
											if (Configuration.Instance.getToolkitVersion() < maxVersion) {
												DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Ignoring Video = {0} due to ignore version ({1} > {2})", v.VideoFilename, v.ToolkitIgnoreIfOlderThan, Configuration.Instance.getToolkitVersion().ToString());
												continue;
											}
										}
										catch {
											DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Ignoring Video = {0} due to unreadable ignore version ({1} / {2})", v.VideoFilename, v.ToolkitIgnoreIfOlderThan, Configuration.Instance.getToolkitVersion().ToString());
											continue;
										}
									}

									int fileSize;
									string eTag;
									// Size and ETag come from the bucket listing, not the
									// manifest, by looking up "directoryPath/filename". Both the
									// video and the poster must be listed or the entry is dropped,
									// even when the video will only be streamed.
									bool v1 = GetFileInfoFromFromAwsData (awsBucketData, directoryPath, v.VideoFilename, out fileSize, out eTag);
									v.VideoSizeInBytes = fileSize;
									v.videoETag = eTag;
									bool p2 = GetFileInfoFromFromAwsData (awsBucketData, directoryPath, v.PosterFilename, out fileSize, out eTag);
									v.PosterSizeInBytes = fileSize;
									v.posterETag = eTag;

									DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Video Filename = " + v.VideoFilename + " size " + v.VideoSizeInBytes.ToString());
									DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Poster Filename = " + v.PosterFilename + " size " + v.PosterSizeInBytes.ToString());

									if (!v1 || !p2) {
										DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Video or poster file zero length or missing (bad name in manifest maybe?) Ignoring.");
										continue; // ignore this one.
									}

									// DirectoryPath is the server folder of the chosen manifest;
									// it later forms both the download source and the streaming
									// URL.
									v.DirectoryPath = directoryPath;

									// keep it!
									myVmf.VideoDefinition.Video.Add (v);
								}
								// A video id whose every entry was filtered out gets no entry at
								// all, so its local directory is treated as stale by
								// DetermineVideoJobActionsToPerform.
								if (myVmf.VideoDefinition.Video.Count > 0) {
									myVideoManifest.videos.Add (myVmf);
								}
							} else {
								DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "No valid videos found for id " + entry.Key);
							}
						} else {
							DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Failed to read manifest file for id " + entry.Key);
						}
					} else {
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "No acceptable match found for id " + entry.Key);
					}
				}
			} else {
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Couldn't read top manifest or aws directory info from server!");
			}

			// An empty result is reported as null, the same as a failed fetch; the caller then
			// keeps the previous manifest and goes back to Idle instead of deleting local files.
			if (myVideoManifest.videos.Count == 0) {
				return null;
			}

			return myVideoManifest;
		}

		/// <summary>
		/// Picks one manifest per video id. Preference order: device-region with device-locale,
		/// then device-region with locale "all", then region "world" with device-locale, then
		/// region "all" or "world" with locale "all"; returns null when none of these four fits. Within a
		/// bucket the last matching entry wins.
		/// </summary>
		private static ServerManifestXmlFileEntry getBestPlatformRegionLocaleMatch(List<ServerManifestXmlFileEntry> manifests)
		{
			bool platformAllFound = false;
			ServerManifestXmlFileEntry regionWorldLang = null;
			ServerManifestXmlFileEntry regionAllLang = null;
			ServerManifestXmlFileEntry regionLang = null;
			ServerManifestXmlFileEntry regionAllAllLang = null;

			foreach (ServerManifestXmlFileEntry sme in manifests) {
				if (string.IsNullOrEmpty (sme.region) || string.IsNullOrEmpty (sme.locale))
					continue;
				// Once an entry with exactly myPlatform has been seen, later entries whose
				// platform differs are skipped, so a platform-specific manifest can displace an
				// "all" one only if it comes later in the list. Entries are lowercased when built,
				// so this equality with "ANDROID" holds only for entries not produced by the
				// listing parser.
				if (platformAllFound && !sme.platform.Equals(myPlatform)) // we don't check platform against the right one as if we didn't find one, we'll return it anyway!
					continue;
				if (sme.locale.Equals ("all")) {
					if (sme.region.Equals ("all") || sme.region.Equals ("world")) {
						regionAllAllLang = sme;
					} else if (sme.region.Equals (Configuration.Instance.deviceRegionCode.ToLower())) {
						regionAllLang = sme;
					}
				} else if (sme.locale.Equals (Configuration.Instance.deviceLocaleCode.ToLower())) {
					if (sme.region.Equals ("world")) {
						regionWorldLang = sme;
					} else if (sme.region.Equals (Configuration.Instance.deviceRegionCode.ToLower())) {
						// The device-region plus device-locale match is returned first.
						regionLang = sme;
					}
				}
				if (sme.platform.Equals (myPlatform)) {
					platformAllFound = true;
				}
			}

			// Device region outranks "world", and a specific locale outranks "all" within the
			// device region; "world" with locale "all" shares the last bucket with region "all"
			// and is chosen only when nothing else fits.
			if (null != regionLang) {
				return regionLang;
			} else if (null != regionAllLang) {
				return regionAllLang;
			} else if (null != regionWorldLang) {
				return regionWorldLang;
			} else if (null != regionAllAllLang) {
				return regionAllAllLang;
			}

			// didn't match anything! The caller needs to choose something else!
			return null;
		}

		private List<string> GetAllFilesInDir(string dirPath)
		{
			List<string> resfns = new List<string> ();
			try{
				if (System.IO.Directory.Exists (dirPath)) {
					string[] fns = System.IO.Directory.GetFiles (dirPath);
					if (null != fns && fns.Count () > 0) {
						foreach(string fn in fns) {
							string lfn = System.IO.Path.GetFileName(fn);
							resfns.Add(lfn);
						}
					}
				} else {
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoHelpDownload.GetFilesInDirectory(): Directory path not valid: " + dirPath);
				}
			} catch(Exception e){
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "VideoHelpDownload.GetFilesInDirectory(): EXCEPTION: " + e.Message);
				// On error no partial list is returned from this folder.
				resfns.Clear ();
			}
			return resfns;
		}

		/// <summary>
		/// Deletes the whole video folder including the saved manifest, then cancels downloads and
		/// clears the in-memory manifest, so nothing is listed until the next server check.
		/// </summary>
		public void DeleteAllVideoFiles()
		{
			if (System.IO.Directory.Exists (videoFilesDirPath)) {
				System.IO.Directory.Delete (videoFilesDirPath, true);
			}

			// call this to allow outstanding threads to fininsh etc. - gets the actual download code out of it and lets it finish
			CancelDownloadRequestsInProgress ();

			this.VideoDownloadState = VideoHelpDownloadState.Idle;
			videoHelpDownloadMessage.sendDownloadFinished ();

			this.myPersonalVideoManifest = null;
		}

		/// <summary>
		/// Diagnostic listing: root files first, then each subfolder as "(dir) name" followed by
		/// its files indented by two spaces. Errors are swallowed so a partial list is still
		/// returned.
		/// </summary>
		public List<string> GetAllVideoDirectoryContents()
		{
			List<string> fns = new List<string> ();
			try{
				fns = GetAllFilesInDir (this.videoFilesDirPath);
			}catch {}
			try {
				foreach (string dir in System.IO.Directory.EnumerateDirectories(videoFilesDirPath).ToList()) {
					System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo (dir);
					fns.Add ("(dir) " + dirInfo.Name);
					try {
						List<string> tfns = GetAllFilesInDir (System.IO.Path.Combine(videoFilesDirPath, dirInfo.Name));
						foreach (string str in tfns) {
							fns.Add ("  " + str);
						}
					} catch {
					}
				}
			} catch {
			}
			return fns;
		}

	} // of class
} // of namespace
