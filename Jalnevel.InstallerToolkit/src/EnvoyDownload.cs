/*
 * Combines the help, software and profile download controllers into one bindable singleton for the
 * downloads view. UpdateDownloadIconName reads each controller's state and availability flag,
 * chooses either an alert icon name or an empty one, and publishes the result through a
 * change-notifying property. The profile controller calls it on every profile state change.
 * ShowCellularOption follows two auto-download settings, but it is only recomputed when
 * UpdateShowCellularOption runs: once in the constructor, and after that whenever a caller invokes
 * it.
 */
using System;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using RestSharp.Extensions;
using System.ComponentModel;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Combined download state of help, software and profile downloads, used by the downloads view
    /// </summary>
    public sealed class EnvoyDownload : INotifyPropertyChanged
    {

        /// <summary>
        /// Holds either "" (no icon) or the alert icon file name chosen by UpdateDownloadIconName.
        /// </summary>
        private string downloadIconImageName;
        public string DownloadIconImageName
        {
            get
            {
                return downloadIconImageName;
            }
            set
            {
                // The comparison ignores case, so a value that differs only in letter case is
                // neither stored nor announced.
                if (string.Equals(downloadIconImageName, value, StringComparison.OrdinalIgnoreCase)) return;

                downloadIconImageName = value;
                OnPropertyChanged("DownloadIconImageName");
            }
        }

        /// <summary>
        /// True when automatic download of help or of profiles is enabled; it is not refreshed on
        /// its own when those settings change.
        /// </summary>
        private bool showCellularOption;
        public bool ShowCellularOption
        {
            get
            {
                return showCellularOption;
            }
            set
            {
                if (showCellularOption == value) return;

                showCellularOption = value;
                OnPropertyChanged("ShowCellularOption");
            }
        }

        /// <summary>
        /// Eager singleton, created the first time the class is touched.
        /// </summary>
        private static readonly EnvoyDownload instance = new EnvoyDownload();
        public static EnvoyDownload Instance
        {
            get { return instance; }
        }

        private EnvoyDownload()
        {
            downloadIconImageName = "";

            // No handler can be attached yet, so this sets the field without any listener seeing a
            // change.
            UpdateShowCellularOption();
        }

        /// <summary>
        /// The three checks run in priority order help, software, profile, and later ones run only
        /// while iconName is still empty. Every source yields the same icon, so the order only
        /// decides which state is read. Example: help Idle with nothing available gives "", then
        /// software Idle with an update available gives "icon_alertW.png", and profile is never
        /// read.
        /// </summary>
        public void UpdateDownloadIconName()
        {
            string iconName;

            // First check for help downloads
            if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle &&
                !EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer)
            {
                // Idle with nothing available on the server means help has nothing to signal.
                iconName = "";
            }
            else if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.CheckingForUpdates)
            {
                iconName = "";
            }
            else
            {
                // Reached for any state other than Idle or CheckingForUpdates, and for Idle when
                // an update is available.
                iconName = "icon_alertW.png"; // downloading or there's an update to help
            }

            // If help didn't give us back an icon try downloads
            if (string.IsNullOrEmpty(iconName))
            {
                if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle &&
                    !EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer)
                {
                    iconName = "";
                }
                else if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.CheckingForUpdates)
                {
                    iconName = "";
                }
                else
                {
                    iconName = "icon_alertW.png"; // downloading or there's an update to software
                }
            }

            // If help and software didn't give us back an icon try profile
            if (string.IsNullOrEmpty(iconName))
            {
                if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle &&
                    !EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer)
                {
                    iconName = "";
                }
                else if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.CheckingForUpdates)
                {
                    iconName = "";
                }
                else
                {
                    iconName = "icon_alertW.png"; // downloading or there's an update to profile
                }
            }

            // Assigned once at the end, so listeners see a single change rather than intermediate
            // values.
            DownloadIconImageName = iconName;
        }

        public void UpdateShowCellularOption()
        {
            // Either auto-download setting is enough to show the cellular choice.
            ShowCellularOption = Configuration.Instance.GetAutoDownloadEnvoyHelp() || Configuration.Instance.GetAutoDownloadEnvoyProfiles();
        }
        #region INotifyPropertyChanged Implementation
        /// <summary>
        /// The attribute targets the compiler-generated backing field of the event.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public, so other code can raise notifications for this object; it does nothing when no
        /// handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
