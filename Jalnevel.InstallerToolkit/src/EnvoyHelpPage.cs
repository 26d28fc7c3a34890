/*
 * Shows a help page in a web view that loads a given URL, with toolbar back and forward buttons
 * that move through the view's browsing history.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    #region (EnvoyHelp Page Class Definition)
    public partial class EnvoyHelpPage : BaseContentPage
    {
        public EnvoyHelpPage(string helpUrl)
        {
            // This must run first, because the handlers and the Source assignment below use
            // EnvoyHelpWebView, which the loaded XAML sets up.
            InitializeComponent();

            ToolbarItems.Add(new ToolbarItem("BKW", "content_arrow_left.png", () =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Back Button Pressed");
                EnvoyHelpWebView.GoBack();
            }));

            ToolbarItems.Add(new ToolbarItem("FWD", "content_arrow_right.png", () =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Forward Button Pressed");
                EnvoyHelpWebView.GoForward();

            }));
            // The page is only navigated once both toolbar items exist.
            EnvoyHelpWebView.Source = new UrlWebViewSource { Url = helpUrl };
        }
    }
    #endregion
}
