/*
 * Builds a page where the user types an IP address to connect to an Envoy, backed by an
 * AskForIpViewModel that holds the text in EnvoyIPAddress. Pressing the entry's completion key
 * runs the view model's validation, and the button runs IPAddressEnteredCommand through a binding.
 * DonePop unwinds navigation: unless this page is the target, it pops itself and passes the target
 * to the parent view model, which continues popping.
 */
using System;
using Xamarin.Forms;

using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public class AskForIpView : BaseContentPage
    {
        ScrollView bodyScrollView;

        private AskForIpViewModel askForIpViewModel;
        BaseViewModel parentViewModel;

        public CustomEntry IPAddressEntry;

        Action<int> onAppearingAction;

        /// <summary>
        /// The whole build sits in one try block. If any step throws, the page keeps whatever was
        /// set before that step, and the error is only logged.
        /// </summary>
        public AskForIpView(Action<string> ipAddressEnteredAction, Action<int> onAppearingAction, BaseViewModel parentViewModel, Object popToView)
        {
            try
            {
                this.parentViewModel = parentViewModel;
                NavigationPage.SetHasNavigationBar(this, true);
                // The view model receives this page's Navigation, the page itself and the
                // callbacks, so it can push or pop on its own.
                askForIpViewModel = new AskForIpViewModel(Navigation, this, ipAddressEnteredAction, parentViewModel, popToView);
                Title = JalnevelLocalization.GetLocalizedString("ConnectViaIPAddressAbbreviated");
                BindingContext = askForIpViewModel;
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
                this.onAppearingAction = onAppearingAction;

                StackLayout stackLayoutContainer = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = 10,
                    Spacing = 20,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
                };

                Label connectViaIp = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("ConnectViaIPAddressText1"),
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };

                Label connectViaIpInstructions = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("ConnectViaIPAddressText2"),
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };


                // Width is the screen width minus 120, and the entry is centred in the stack.
                IPAddressEntry = new CustomEntry
                {
                    HeightRequest = 40,                    
                    Keyboard = Keyboard.Create(KeyboardFlags.None),
                    StyleId = "envoyIpAddress",
                    TextKey = "EnterIpAddress",
                    WidthRequest = Configuration.Instance.screenWidth - 120,
                };
                IPAddressEntry.Placeholder = JalnevelLocalization.GetLocalizedString("EnterIpAddressPlaceHolder");
                IPAddressEntry.HorizontalOptions = LayoutOptions.Center;
                // Entry.Text binds two-way by default, so typed text flows into EnvoyIPAddress on
                // the view model.
                IPAddressEntry.SetBinding(Entry.TextProperty, "EnvoyIPAddress");
                // Validation is hooked both through CustomEntry's OnCompleteAction and through the
                // standard Completed event.
                IPAddressEntry.OnCompleteAction = (() => doCompletionTask());
                IPAddressEntry.Completed += (sender, e) =>
                {
                    doCompletionTask();
                };

                Button connectToEnvoyButton = new Button
                {
                    Text = JalnevelLocalization.GetLocalizedString("ConnectToEnvoyButtonText"),
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                    StyleId = "ConnectToEnvoyButton",
                };
                // Runs through the binding context, so the command is looked up on
                // askForIpViewModel.
                connectToEnvoyButton.SetBinding(Button.CommandProperty, "IPAddressEnteredCommand");
                
                stackLayoutContainer.Children.Add(connectViaIp);
                stackLayoutContainer.Children.Add(connectViaIpInstructions);
                stackLayoutContainer.Children.Add(IPAddressEntry);
                stackLayoutContainer.Children.Add(connectToEnvoyButton);
                
                bodyScrollView = new ScrollView
                {
                    Content = stackLayoutContainer,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                Content = bodyScrollView;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AskForIpView Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// async void so it can serve as an event callback; exceptions from validation are not
        /// caught here.
        /// </summary>
        async void doCompletionTask()
        {
            await askForIpViewModel.ExecuteValidateIPAddressCommand();
        }

        protected override void OnAppearing()
        {
            if (onAppearingAction != null)
            {
                // Called with 0 each time the page appears.
                onAppearingAction(0);
            }
        }

        protected override void OnDisappearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AskForIpView.OnDisappearing()");
        }

        /// <summary>
        /// If popToView is this page, nothing happens and the page stays. Otherwise the page pops
        /// itself first, then asks the parent view model to keep unwinding toward popToView, so a
        /// chain of pages can return to a chosen one. Errors from either step are logged.
        /// </summary>
        public async System.Threading.Tasks.Task DonePop(Object popToView)
        {
            try
            {
                if (popToView != (object)this)
                {
                    await Navigation.PopAsync();
                    await parentViewModel.DonePop(popToView);
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + ex.Message);
            }
        }
    }

}
