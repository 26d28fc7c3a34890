/*
 * Shows a modal page that asks the installer whether to create a new system or find an existing
 * one for an envoy, and hands the answer back to the awaiting caller as an integer task.
 * AskActivateSystem creates a TaskCompletionSource, passes it into the page and returns its Task.
 * The buttons and the back button complete that task through done, which first closes the modal
 * and then sets the result. Creating gives 1, and declining or pressing back gives 0. Finding a
 * system instead pushes a search page inside the same modal navigation stack and passes the same
 * completion source on to it.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class AssociateSystemPage : BaseContentPage
    {

        /// <summary>
        /// Shared by every button path and set once in the constructor. A second SetResult on it
        /// throws, and done catches that.
        /// </summary>
        private TaskCompletionSource<int> tcs;


        public AssociateSystemPage(JalnevelEnvoy envoy, TaskCompletionSource<int> tcs)
        {
            this.tcs = tcs;
            Title = JalnevelLocalization.GetLocalizedString("ActivateSystemTitle");
            // The localized body text carries a "#{envoySerial}" placeholder, which is replaced
            // with the envoy's serial number.
            string bodyText = JalnevelLocalization.GetLocalizedString("ActivateSystemText").Replace("#{envoySerial}", envoy.Serial_Number);
            ContentView mainTextContentView = new ContentView
            {
                Content = new Label
                {
                    TextColor = Color.White,
                    Text = bodyText
                },
                Padding = new Thickness(0, 0, 0, 10)
            };

            Button createNewSystemButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("CreateNewSystemButton"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                StyleId = "CreateButton",
                BorderRadius = 0
            };
            createNewSystemButton.Clicked += async (sender, e) => { await done(1); };

            Button findSystemLocalButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("FindSystemButton"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                StyleId = "FindSystemButton",
                BorderRadius = 0
            };
            findSystemLocalButton.Clicked += async (sender, e) =>
            {

                // Only Available and Continue lead anywhere; for any other status the tap does
                // nothing. Available passes true to the search page and Continue passes false.
                EnlightenStatus eStatus = await Utility.CheckEnlightenAvailable(true, EnlightenStatusType.SearchEnlighten);
                if (eStatus == EnlightenStatus.Available)
                {
                    await Navigation.PushAsync(new SearchAllSystemsPage(tcs, envoy, true));
                } else if (eStatus == EnlightenStatus.Continue)
                {
                    await Navigation.PushAsync(new SearchAllSystemsPage(tcs, envoy, false));
                }
            };

            Button noThanksButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("NoThanksButton"),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                StyleId = "NoThanksButton",
                BorderRadius = 0
            };

            ContentView noThanksContentView = new ContentView
            {
                Content = noThanksButton,
                Padding = new Thickness(0, 20, 0, 0)
            };
            noThanksButton.Clicked += async (sender, e) => { await done(0); };

            var nextStack = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = new Thickness(Configuration.Instance.screenWidth * 0.1f),
                Spacing = 10,
                Children =
                {
                    mainTextContentView,
                    createNewSystemButton,
                    findSystemLocalButton,
                    noThanksContentView
                }
            };
            Content = nextStack;
        }

        async Task done(Int32 response)
        {
            try
            {             
                // Popping before setting the result means the caller resumes only after the modal
                // is off screen. If the pop throws, SetResult is skipped and the exception is only
                // logged.
                await Navigation.PopModalAsync();
                tcs.SetResult(response);
            } catch (Exception aggie)
            {
                string error = "Excepting attemping to pop/set result on AssociateSystemPage. Probably called twice";
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, error);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AssociateSystemPage.done Exception:: " + aggie.Message);
            }
        }

        /// <summary>
        /// The push is not awaited, so the task is returned at once. The page sets its result
        /// through done when a choice is made.
        /// </summary>
        public static Task<int> AskActivateSystem(JalnevelEnvoy envoy)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            NavigationPage displayedPage = new NavigationPage(new AssociateSystemPage(envoy, tcs));
            displayedPage.BarTextColor = Color.White;
            displayedPage.BarBackgroundColor = Color.Black;
            // Pushed on the master page's detail navigation, so the modal appears over whatever
            // detail page is showing.
            Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(displayedPage);

            return tcs.Task;
        }

        protected override bool OnBackButtonPressed()
        {
            // The task is not awaited here, and the page closes itself as if No Thanks were
            // chosen.
            done(0).IgnoreResult();
            // Returning true cancels the default back navigation.
            return true;
        }
    }
}
