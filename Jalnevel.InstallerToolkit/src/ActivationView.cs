using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// This view fetches the activation checklist from the website and then injects it into a webview.
    /// The user needs to be online to see the view
    /// </summary>
    public class ActivationView : BaseContentPage
    {
        /// <summary>
        /// Instantiates an object of type <see cref="ActivationView"/>. Loads the activation checklist from the cloud
        /// and then displays it on a webview.
        /// </summary>
        /// <param name="currentSystemId">Identifier to the current system</param>
        /// <param name="syncFromEnlightenModel">Model of the sync from enlighten view</param>
        public ActivationView(int currentSystemId, SyncFromEnlightenModel syncFromEnlightenModel)
        {

            // Shown with a navigation bar so the Done toolbar item is reachable.
            NavigationPage.SetHasNavigationBar(this, true);
            Title = Localization.JalnevelLocalization.GetLocalizedString("ViewActivationCheckList");

            // Done closes the modal first and then lets the sync view finish and close, returning
            // to the system; the order matches the stack being unwound.
            ToolbarItems.Add(new ToolbarItem(Localization.JalnevelLocalization.GetLocalizedString("DoneButtonText"), null, async () =>
            {
                //pop off the sync view and activation view and then main page
                await Navigation.PopModalAsync();
                await syncFromEnlightenModel.view.finish(true);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Button Pressed");
            }));

            var webView = new WebView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                StyleId = "ActivationWebView",
            };

            // Example: system 42 with locale code "en" gives base +
            // "/activations/42/checklist/?locale=en". The page has no offline fallback, so without
            // a connection the web view simply fails to load.
            var uri = Configuration.Instance.GetEnlightenAPIUrl() + "/activations/" + currentSystemId.ToString() + "/checklist/?locale=" + Configuration.Instance.deviceLocaleCode;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Activation Source Checklist = " + uri);
            webView.Source = uri;
            this.Content = webView;
        }

    }
}
