namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Answers passed to EnvoyWebView.HandleDisconnect for a disconnect the user did not choose
    /// in the report alert.
    /// </summary>
    public static class DisconnectCode
    {
        /// <summary>
        /// The menu's Disconnect: keep the system, wait for the report, pop the page and go on to
        /// activation (HandleDisconnect's default).
        /// </summary>
        public const int MenuDisconnectButton = 2;

        /// <summary>
        /// Leaving to download help: disconnect without the report and remove the page from
        /// under the download page just pushed.
        /// </summary>
        public const int NeedToDownload = -4;
    }
}
