/*
 * Data types for the video help library and for Enlighten battery arrays. VideoTopManifest,
 * VideoManifestFile and the types under them map the video manifest XML through XmlSerializer
 * attributes: a top file with video ids and storage market regions, and one file per video with
 * localized text, sizes, ETags and file names. VideoRequestInfo, ServerManifestXmlFileEntry,
 * MyPersonalVideoManfest and DownloadJob hold working data about videos and file transfers. The
 * battery types describe a system's arrays, their modules and unassigned serials. Most
 * constructors set strings to empty rather than null.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Newtonsoft.Json;
using RestSharp;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable CS0168

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Every string starts empty and requestSuccessful starts false, so an unfilled request reads
    /// as failed with empty text rather than null.
    /// </summary>
    public class VideoRequestInfo
    {
        public string id { get; set; }
        public bool isLocalVideo { get; set; }
        public string title { get; set; }
        public string shortDescription { get; set; }
        public string longDescription { get; set; }
        public string pathToPoster { get; set; }
        public string posterFilename { get; set; }
        public string videoUrl { get; set; }

        public bool requestSuccessful;

        public VideoRequestInfo()
        {
            id = string.Empty;
            requestSuccessful = false;
            isLocalVideo = false;
            title = string.Empty;
            shortDescription = string.Empty;
            longDescription = string.Empty;
            pathToPoster = string.Empty;
            posterFilename = string.Empty;
            videoUrl = string.Empty;
        }

    }

	/// <summary>
	/// One manifest file location per video, platform, region and locale; all five fields start as
	/// empty strings.
	/// </summary>
	public class ServerManifestXmlFileEntry
	{
		public string videoId;
		public string platform;
		public string region;
		public string locale;
		public string filePath;

		public ServerManifestXmlFileEntry()
		{
            videoId = string.Empty;
            platform = string.Empty;
            region = string.Empty;
            locale = string.Empty;
            filePath = string.Empty;
		}
	}




    // *****************************************
    // These classes below are used to store info about the video manifests top level file and every direct video manifest file
    // *****************************************

    public class MyPersonalVideoManfest
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned, while videos starts as an
        /// empty list.
        /// </summary>
        public List<string> videoIds;

        public List<VideoManifestFile> videos;

        public MyPersonalVideoManfest()
        {
            videos = new List<VideoManifestFile>();
        }
    }

    public class DownloadJob
    {
        /// <summary>
        /// Starts as JobActions.NoAction until a caller chooses an action.
        /// </summary>
        public JobActions jobAction;

        public string videoId;
        public string remoteFileName;
        public string localFileName;
        public string fileEtag;
        public string remoteDirPath;

        public string localDirPath;
        /// <summary>
        /// An int, so the largest size it can hold is 2,147,483,647 bytes.
        /// </summary>
        public int fileSize;
        /// <summary>
        /// Starts false for each new job.
        /// </summary>
        public bool downloadComplete;

        public DownloadJob()
        {
            jobAction = JobActions.NoAction;
            videoId = string.Empty;
            remoteFileName = string.Empty;
            localFileName = string.Empty;
            fileEtag = string.Empty;
            remoteDirPath = string.Empty;
            localDirPath = string.Empty;
            fileSize = 0;
            downloadComplete = false;
        }
    }




    // ************************************************************
    // These classes below are used to store info about Enlighten Battery Arrays
    // ************************************************************
    public class EnlightenAcbArrayForSending
    {
        /// <summary>
        /// Holds the same layout fields as EnlightenAcbArray except battery_array_id,
        /// reporting_envoys and updated_at.
        /// </summary>
        public string label { get; set; }
        public string provisioned_envoy { get; set; }
        public int top { get; set; }
        public int left { get; set; }
        public List<EnlightenAcbModule> modules { get; set; }
    }

    public class EnlightenAcbModule
    {
        public int module_id { get; set; }
        public string serial_num { get; set; }
        public int top { get; set; }
        public int left { get; set; }
    }

    public class EnlightenAcbArray
    {
        public int battery_array_id { get; set; }
        public string label { get; set; }
        /// <summary>
        /// Serials are kept as strings, as in provisioned_envoy.
        /// </summary>
        public List<string> reporting_envoys { get; set; }
        public string provisioned_envoy { get; set; }
        public int updated_at { get; set; }        
        public int top { get; set; }
        public int left { get; set; }

        public List<EnlightenAcbModule> modules { get; set; }
    }

    public class EnlightenUnassignedAcbs
    {
        public List<string> unassigned { get; set; }
    }

    /// <summary>
    /// One system's battery arrays together with the serials not placed in any array, the same list
    /// shape as EnlightenUnassignedAcbs.
    /// </summary>
    public class EnlightenAcbArrayInfo
    {
        public int system_id { get; set; }
        public List<EnlightenAcbArray> battery_arrays { get; set; }
        public List<string> unassigned { get; set; }
    }


    // *********************************************
    // These Objects match the format of the video manifest XML files
    // *********************************************

    public class LocalizedInfo
    {

        /// <summary>
        /// Has no XmlRoot because it is only read nested inside a video element; each XmlElement
        /// maps a child element name to a property.
        /// </summary>
        [XmlElement(ElementName = "title")]
        public string Title { get; set; }

        [XmlElement(ElementName = "shortDescription")]
        public string ShortDescription { get; set; }

        [XmlElement(ElementName = "longDescription")]
        public string LongDescription { get; set; }
    }

    /// <summary>
    /// XmlRoot only applies when this type is the document root; nested in Video, the element name
    /// comes from the XmlElement on its ContextualProperties property.
    /// </summary>
    [XmlRoot(ElementName = "contextualProperties")]
    public class ContextualProperties
    {

        [XmlElement(ElementName = "envoyReleaseOldest")]
        public string EnvoyReleaseOldest { get; set; }

        [XmlElement(ElementName = "envoyReleaseNewest")]
        public string EnvoyReleaseNewest { get; set; }

        [XmlElement(ElementName = "envoyMeter")]
        public string EnvoyMeter { get; set; }
    }

    [XmlRoot(ElementName = "video")]
    public class Video
    {

        [XmlElement(ElementName = "directoryPath")]
        public string DirectoryPath { get; set; }

        /// <summary>
        /// XmlSerializer parses this element as an int, so text that is not an integer, or a value
        /// above 2,147,483,647, makes deserialization fail.
        /// </summary>
        [XmlElement(ElementName = "videoSizeInBytes")]
        public int VideoSizeInBytes { get; set; }

        [XmlElement(ElementName = "videoETag")]
        public string videoETag { get; set; }

        [XmlElement(ElementName = "posterSizeInBytes")]
        public int PosterSizeInBytes { get; set; }

        [XmlElement(ElementName = "posterETag")]
        public string posterETag { get; set; }

        [XmlElement(ElementName = "localizedInfo")]
        public LocalizedInfo LocalizedInfo { get; set; }

        [XmlElement(ElementName = "posterFilename")]
        public string PosterFilename { get; set; }

        [XmlElement(ElementName = "videoFilename")]
        public string VideoFilename { get; set; }

        /// <summary>
        /// Kept as a string, so any text in the element is accepted and its meaning is left to the
        /// code that reads it.
        /// </summary>
        [XmlElement(ElementName = "showInLibrary")]
        public string ShowInLibrary { get; set; }

        [XmlElement(ElementName = "toolkitIgnoreIfOlderThan")]
        public string ToolkitIgnoreIfOlderThan { get; set; }

        [XmlElement(ElementName = "storageMarketsOnly")]
        public string StorageMarketsOnly { get; set; }

        [XmlElement(ElementName = "contextualProperties")]
        public ContextualProperties ContextualProperties { get; set; }
    }

    [XmlRoot(ElementName = "videoDefinition")]
    public class VideoDefinition
    {
        /// <summary>
        /// XmlElement on a List maps repeated video elements directly under videoDefinition, with
        /// no wrapper element around them.
        /// </summary>
        [XmlElement(ElementName = "video")]
        public List<Video> Video { get; set; }
    }

    [XmlRoot(ElementName = "videoManifest")]
    public class VideoManifestFile
    {

        /// <summary>
        /// Ties the file to an id, like those listed under the top manifest's videoIds.
        /// </summary>
        [XmlElement(ElementName = "videoId")]
        public string VideoId { get; set; }

        [XmlElement(ElementName = "autoDownload")]
        public string AutoDownload { get; set; }

        [XmlElement(ElementName = "videoDefinition")]
        public VideoDefinition VideoDefinition { get; set; }
    }




    // ******************************************
    // These are the classes that makeup the top level Video Manifest file
    // ******************************************
    [XmlRoot(ElementName = "videoTopManifest")]
    public class VideoTopManifest
    {
        /// <summary>
        /// Maps the videoIds child element of the top manifest.
        /// </summary>
        [XmlElement(ElementName = "videoIds")]
        public VideoIds VideoIds { get; set; }

        [XmlElement(ElementName = "storageMarketRegions")]
        public StorageMarketRegions StorageMarketRegions { get; set; }
    }
}
