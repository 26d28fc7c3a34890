/*
 * Shows service options for a system and hides each one that Configuration reports as unsupported.
 * Each button builds a web URL for the system and opens it modally in EnlightenWebView under a
 * black navigation bar, pushed on the master page's Detail navigation. The two buttons differ only
 * in the request_return or install_replacement path.
 */
using System;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Jalnevel.InstallerToolkit.Configuration;

namespace Jalnevel.InstallerToolkit
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceMenuPage : BaseContentPage
    {
        public ServiceMenuPage(JalnevelSystem system)
        {
            InitializeComponent();

            if (!Configuration.Instance.GetRequestReplacementSupported())
            {
                ServiceMenuRequestReturnLayout.IsVisible = false;
            }
            if (!Configuration.Instance.GetInstallReplacementSupported())
            {
                ServiceMenuInstallReplacmentLayout.IsVisible = false;
            }

            ServiceMenuRequestReturnButton.Clicked += async (object sender, EventArgs ea) =>
            {
                // Phones get &mobile=1, and tablets get no mobile flag at all.
                var mobileOption = "&mobile=1";
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    mobileOption = "";
                }

                // For example, base URL B, system 42 and locale en give
                // B/systems/42/request_return?locale=en&mobile=1&toolkit=1 on a phone, and the
                // same URL without &mobile=1 on a tablet.
                var url = Configuration.Instance.GetEnlightenWebUrl()
                    + "/systems/" + system.EnlightenSystemId.ToString()
                    + "/request_return?locale=" + Configuration.Instance.deviceLocaleCode + mobileOption;

                // The toolkit flag is always appended, after the optional mobile flag.
                url = url + "&toolkit=1";

                var loadingText = JalnevelLocalization.GetLocalizedString("ServiceMenuLoadingEnlightenMessage");

                NavigationPage enlightenPage = new NavigationPage(new EnlightenWebView(system, true, url, loadingText));
                enlightenPage.BarBackgroundColor = Color.Black;
                enlightenPage.BarTextColor = Color.White;
                // Pushed on the master page's Detail stack rather than this page's, so the modal
                // belongs to the app's main navigation.
                await Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(enlightenPage);
            };

            ServiceMenuInstallReplacmentButton.Clicked += async (object sender, EventArgs ea) =>
            {
                var mobileOption = "&mobile=1";
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    mobileOption = "";
                }

                // Built the same way as the request-return URL, with install_replacement as the
                // path.
                var url = Configuration.Instance.GetEnlightenWebUrl()
                    + "/systems/" + system.EnlightenSystemId.ToString()
                    + "/install_replacement?locale=" + Configuration.Instance.deviceLocaleCode + mobileOption;

                url = url + "&toolkit=1";

                var loadingText = JalnevelLocalization.GetLocalizedString("ServiceMenuLoadingEnlightenMessage");

                NavigationPage enlightenPage = new NavigationPage(new EnlightenWebView(system, true, url, loadingText));
                enlightenPage.BarBackgroundColor = Color.Black;
                enlightenPage.BarTextColor = Color.White;
                await Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(enlightenPage);
            };
        }
    }
}
