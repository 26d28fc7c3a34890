/*
 * Builds a debug settings page as one scrolling column of option panels whose buttons bind to a
 * DebugViewModel. The constructor creates the view model, sets it as the page's BindingContext,
 * and stacks the panels, which inherit that context once they are in the page's visual tree. A
 * "Refresh" property notification from the view model can put the Enlighten server selector back
 * into the column and re-sync its highlighted environment.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public partial class DebugView : BaseContentPage
	{
		/// <summary>
		/// Created with a reference to this page and used as the BindingContext that every bound
		/// button resolves against.
		/// </summary>
		DebugViewModel debugViewModel;
		StackLayout mainSettingsPageLayout;
		/// <summary>
		/// Kept as a field so the Refresh handler can check whether this exact instance is still in
		/// the column and add it back.
		/// </summary>
		StackLayout enlightenServerSelectionLayout;

		public DebugView()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DebugView.Constructor() called.");
			try
			{
				NavigationPage.SetHasNavigationBar(this, true);

				//create the ViewModel and set it as our BindingContext
				debugViewModel = new DebugViewModel(this);
				// Only the "Refresh" notification is handled; every other property change is left
				// to the bindings.
				debugViewModel.PropertyChanged += (sender, e) =>
				{
					if (e.PropertyName.Equals("Refresh"))
					{
						if (Configuration.Instance.GetShowServerControl() == true)
						{
							// Each "Refresh" with server control shown adds the same layout
							// instance only when the selector is not already in the list.
							// Xamarin.Forms allows a view to have only one parent.
							if (!mainSettingsPageLayout.Children.Contains(enlightenServerSelectionLayout))
								mainSettingsPageLayout.Children.Add(enlightenServerSelectionLayout);
							// Passes the enum's string form so the view model can recolour the
							// three environment buttons to mark the current one.
							debugViewModel.SetEnvironmentUI(Configuration.Instance.GetCurrentEnvironment().ToString());
						}
					}
				};
				// The panels built below call SetBinding without their own BindingContext; their
				// paths resolve against this view model through inheritance once Content is set.
				BindingContext = debugViewModel;

				//our background
				BackgroundImage = Configuration.Instance.backgroundimage;

				Title = JalnevelLocalization.GetLocalizedString("DebugTitle");

				mainSettingsPageLayout = new StackLayout();

				// The ref parameter and the return value both assign the same new instance to the
				// field, so either one alone would set it.
				enlightenServerSelectionLayout = GetEnlightenServerSelectionLayout(ref enlightenServerSelectionLayout);
				// The order of these Add calls is the top-to-bottom order on screen, so the server
				// selector always comes first at construction, whatever GetShowServerControl
				// returns.
				mainSettingsPageLayout.Children.Add(enlightenServerSelectionLayout);
				mainSettingsPageLayout.Children.Add(GetScanWithKeyboardLayout());
				mainSettingsPageLayout.Children.Add(GetAllowedToSleepLayout());
				mainSettingsPageLayout.Children.Add(CopyLogToClipboard());
				mainSettingsPageLayout.Children.Add(GetFakeEnvoyLayout());
				mainSettingsPageLayout.Children.Add(GetEnvoySoftwareUpdateDebuggingLayout());
				mainSettingsPageLayout.Children.Add(GetAlertDebuggingLayout());
				mainSettingsPageLayout.Children.Add(GetEnvoyHelpDownloadDebuggingLayout());
				mainSettingsPageLayout.Children.Add(GetVideoDownloadDebuggingLayout());
				mainSettingsPageLayout.Children.Add(GetEnvoyProfileDownloadDebuggingLayout());
				mainSettingsPageLayout.Children.Add(GetAcbSupportedLayout());
				mainSettingsPageLayout.Children.Add(GetPrescanSupportedLayout());
				mainSettingsPageLayout.Children.Add(GetNewArrayViewLayout());
				mainSettingsPageLayout.Children.Add(GetVersionTestingLayout());
				mainSettingsPageLayout.Children.Add(GetDeleteUnassignedInverterLayout());
				mainSettingsPageLayout.Children.Add(GetFakeBonjourLayout());
				mainSettingsPageLayout.Children.Add(GetCheckDatabaseLayout());
				mainSettingsPageLayout.Children.Add(GetShowBadRmasLayout());
				mainSettingsPageLayout.Children.Add(GetApModeHelpOptionLayout());
				mainSettingsPageLayout.Children.Add(GetConfigEnvoyHelpOptionLayout());
				mainSettingsPageLayout.Children.Add(GetClearCEAckLayout());
				mainSettingsPageLayout.Children.Add(GetCETimeoutLayout());
				mainSettingsPageLayout.Children.Add(GetButtonTestingLayout());
				mainSettingsPageLayout.Children.Add(GetDeveloperTestButtonsLayout());

				// Sets the initial highlight. Later changes arrive through the Refresh handler.
				debugViewModel.SetEnvironmentUI(Configuration.Instance.GetCurrentEnvironment().ToString());

				// The column is taller than most screens, so it sits inside a ScrollView that
				// fills the page.
				ScrollView overallScrolLayout = new ScrollView()
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Content = mainSettingsPageLayout,
					StyleId = "scrollView"
				};

				Content = overallScrolLayout;
			}
			catch (Exception ex)
			{
				// Only the message is logged and the exception is swallowed, so a failure part-way
				// leaves the page without the ScrollView as its Content.
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DebugView Exception message = " + ex.Message);
			}
		}

		/// <summary>
		/// Both lifecycle overrides only log and then defer to the base page.
		/// </summary>
		protected override void OnAppearing()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DebugView.OnAppearing() called.");
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DebugView.OnDisappearing() called.");
			base.OnDisappearing();
		}

		/// <summary>
		/// Builds a segmented control. The white outer layout with 1-unit padding forms a border,
		/// and the inner layout's 1-unit spacing lets the white show between the buttons as
		/// dividers.
		/// </summary>
		private StackLayout GetEnlightenServerSelectionLayout(ref StackLayout overallEnlightenServerSelectionLayout)
		{
			overallEnlightenServerSelectionLayout = new StackLayout()
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				Padding = new Thickness(10)
			};

			StackLayout enlightenServerSelectionTitleLayout = new StackLayout()
			{
				Padding = new Thickness(0, 0, 0, 10),
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};

			Label enlightenServerSelectionTitleLabel = new Label()
			{
				Text = "Enlighten Server Selection",
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				StyleId = "enlightenServerSelectionTitleLabel"
			};

			enlightenServerSelectionTitleLayout.Children.Add(enlightenServerSelectionTitleLabel);

			StackLayout outerEnlightenServerSelectionLayout = new StackLayout()
			{
				BackgroundColor = Color.White,
				Padding = 1,
				Spacing = 1
			};

			StackLayout innerEnlightenServerSelectionLayout = new StackLayout()
			{
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 1,
				Padding = 1,
				StyleId = "EnlSrvrSegCtrl"
			};

			// On tablets the button row is fixed at 60 units high. Elsewhere it sizes to its
			// content.
			if (Device.Idiom == TargetIdiom.Tablet)
				innerEnlightenServerSelectionLayout.HeightRequest = 60;

			// All three buttons bind to the same SetEnvironmentCommand, and the CommandParameter
			// string tells the view model which environment was chosen.
			Button btnProduction = new Button()
			{
				Text = JalnevelLocalization.GetLocalizedString("ProductionButtonText"),
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				TextColor = Color.White,
				BorderColor = Color.FromHex(ColorCodes.BACKGROUND),
				BorderRadius = 0,
				BorderWidth = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Font = global::Xamarin.Forms.Font.SystemFontOfSize(15),
				CommandParameter = "Production",
				StyleId = "Production",
			};

			// Unlike the other two, this button sets no starting BackgroundColor or TextColor, so
			// its colours come only from the bindings below.
			Button btnQA2 = new Button()
			{
				Text = JalnevelLocalization.GetLocalizedString("Qa2ButtonText"),
				BorderColor = Color.FromHex(ColorCodes.BACKGROUND),
				BorderRadius = 0,
				BorderWidth = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Font = global::Xamarin.Forms.Font.SystemFontOfSize(15),
				CommandParameter = "QA2",
				StyleId = "QA2"
			};

			Button btnBogus = new Button()
			{
				Text = JalnevelLocalization.GetLocalizedString("BogusButtonText"),
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				TextColor = Color.White,
				BorderColor = Color.FromHex(ColorCodes.BACKGROUND),
				BorderRadius = 0,
				BorderWidth = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Font = global::Xamarin.Forms.Font.SystemFontOfSize(15),
				CommandParameter = "Bogus",
				StyleId = "Bogus"
			};

			btnProduction.SetBinding(Button.CommandProperty, "SetEnvironmentCommand");
			btnQA2.SetBinding(Button.CommandProperty, "SetEnvironmentCommand");
			btnBogus.SetBinding(Button.CommandProperty, "SetEnvironmentCommand");

			// Each button has its own colour properties, so the view model can highlight the
			// selected button and dim the other two.
			btnProduction.SetBinding(Button.BackgroundColorProperty, "ProductionBGColor");
			btnQA2.SetBinding(Button.BackgroundColorProperty, "QA2BGColor");
			btnBogus.SetBinding(Button.BackgroundColorProperty, "BogusBGColor");

			btnProduction.SetBinding(Button.TextColorProperty, "ProductionTextColor");
			btnQA2.SetBinding(Button.TextColorProperty, "QA2TextColor");
			btnBogus.SetBinding(Button.TextColorProperty, "BogusTextColor");

			innerEnlightenServerSelectionLayout.Children.Add(btnProduction);
			innerEnlightenServerSelectionLayout.Children.Add(btnQA2);
			innerEnlightenServerSelectionLayout.Children.Add(btnBogus);


			outerEnlightenServerSelectionLayout.Children.Add(innerEnlightenServerSelectionLayout);

			// The title row goes above the bordered button row inside the returned vertical
			// layout.
			overallEnlightenServerSelectionLayout.Children.Add(enlightenServerSelectionTitleLayout);
			overallEnlightenServerSelectionLayout.Children.Add(outerEnlightenServerSelectionLayout);

			return overallEnlightenServerSelectionLayout;
		}

		/// <summary>
		/// Builds a single centred button of fixed 150×40 size that runs a database check.
		/// </summary>
		private StackLayout GetCheckDatabaseLayout()
		{
			StackLayout stackLayout = new StackLayout()
			{
				Padding = new Thickness(10),
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.Center,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};

			Button btnCheckDatabase = new Button()
			{
				Text = JalnevelLocalization.GetLocalizedString("CheckDatabaseButtonText"),
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Device.GetNamedSize(global::Xamarin.Forms.NamedSize.Small, typeof(Button)),
				WidthRequest = 150,
				HeightRequest = 40,
				BorderRadius = 0,
				StyleId = "CheckDatabase"
			};
			btnCheckDatabase.Clicked += delegate (object sender1, EventArgs args1)
			{
				// Calls the static CheckDatabase method directly on the DebugViewModel type
				// instead of through a bound command on the page's view model instance, and it
				// does so again on every click.
				DebugViewModel.CheckDatabase(true, 120000, false, true);
			};

			stackLayout.Children.Add(btnCheckDatabase);

			return stackLayout;
		}
	}
}
