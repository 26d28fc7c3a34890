/*
 * Builds the rows of a debug page that let a tester view and change commissioning and help
 * settings held by the Configuration.Instance singleton. Each method creates a fresh StackLayout
 * with the shared background colour and ten units of padding, adds a label with an entry, a button
 * or a switch, and returns the row for the page to place; none of them adds itself to the page.
 * Switch rows read their starting state from Configuration once, when built, and write back on
 * every toggle. Button rows act on a click and report the outcome with an alert. The methods share
 * no fields, so they can be called in any order.
 */
using System;
using System.Diagnostics;
using Jalnevel.InstallerToolkit;
using Xamarin.Forms;


namespace Jalnevel.InstallerToolkit
{
	public partial class DebugView : BaseContentPage
	{
        
        /// <summary>
        /// Returns a horizontal row with a fixed-width caption and an entry for the CE notice
        /// timeout in seconds.
        /// </summary>
        private StackLayout GetCETimeoutLayout()
		{
			StackLayout CommunicationsStackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				Padding = 10
			};

			Label CETimeoutLabel = new Label
			{
				Text = "CE Notice (secs)",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
                WidthRequest = 150,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
			};

            // The entry starts with threeMonthsInSeconds as text, so the row shows a number even
            // before any binding supplies one.
            CustomEntry CETimeoutEntry = new CustomEntry
            {
                Text = Configuration.Instance.threeMonthsInSeconds.ToString(),
                TextKey = "EditSystemEntry",
                BackgroundColor = Color.White,
                TextColor = Color.Black,
    	        HorizontalOptions = LayoutOptions.CenterAndExpand,
    	        WidthRequest = 200,
    	        MinimumHeightRequest = 40,
    	        StyleId = "CETimeoutEntry"
            };
            // The binding is added after the initial text and ties the entry to a CETimeout
            // property of whatever binding context the entry inherits. Nothing in this method
            // saves an edited value to Configuration.
            CETimeoutEntry.SetBinding(Entry.TextProperty, "CETimeout");

            CommunicationsStackLayout.Children.Add(CETimeoutLabel);
            CommunicationsStackLayout.Children.Add(CETimeoutEntry);

            return CommunicationsStackLayout;
	   }

       /// <summary>
       /// Returns a row with one button that resets the stored CE acknowledgement. No confirmation
       /// is asked before the reset.
       /// </summary>
       private StackLayout GetClearCEAckLayout()
       {
            StackLayout ClearCEAckLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 10
            };

            Button ButtonClearCEAck = new Button
            {
                Text = "Clear CE Acknowledgement",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 250,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "ClearCEAck"
            };
            // The handler keeps no state of its own. Each click repeats the same reset and alert,
            // so clicking twice is harmless.
            ButtonClearCEAck.Clicked += delegate (object sender1, EventArgs args1)
            {
                // The flag is cleared before the alert is shown, so the setting has changed even
                // if the alert is dismissed at once.
                Configuration.Instance.SetAcknowledgedCE(false);
                // The task returned by DisplayAlert is not awaited, so the handler returns while
                // the alert is still on screen.
                DisplayAlert("Done", "CE Acknowledgment Cleared", "OK");
            };
            ClearCEAckLayout.Children.Add(ButtonClearCEAck);

            return ClearCEAckLayout;
       }

       /// <summary>
       /// Despite its name, this only builds the row. The copy happens later, when the button is
       /// clicked. Unlike the other rows, this one is stacked vertically.
       /// </summary>
       private StackLayout CopyLogToClipboard()
       {
            StackLayout LogStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 10
            };
            Button ButtonCopyLog = new Button
            {
                Text = "Copy Log To Clipboard",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 250,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "CopyLogToClipboardButton"
            };
            ButtonCopyLog.Clicked += delegate (object sender1, EventArgs args1)
            {
                // DebugWrite.CopyToClipboard reports success as a bool. True gives the "Done"
                // alert and false gives the "Error" alert, so the user always sees one of the two.
                if (DebugWrite.CopyToClipboard())
                    DisplayAlert("Done", "Log copied to clipboard", "OK");
                else
                    DisplayAlert("Error", "Log NOT copied to clipboard!", "OK");
            };
            LogStackLayout.Children.Add(ButtonCopyLog);
            return LogStackLayout;
       }
       /// <summary>
       /// Returns a row with a caption and a switch that turns the delete-unassigned-inverter
       /// feature on or off in Configuration.
       /// </summary>
       private StackLayout GetDeleteUnassignedInverterLayout()
       {
            StackLayout DeleteUnassignedInverterLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 10
            };

            Label UnassignedInverterLabel = new Label
            {
                Text = "Delete Unassigned Inverter Feature",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "DeleteUnassignedInverterFeature",
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // The switch uses the fully qualified Xamarin.Forms.Switch name to make clear which
            // Switch type is meant.
            Xamarin.Forms.Switch DeleteUnassignedInverterFeatureSwitch = new Xamarin.Forms.Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                StyleId = "DeleteUnassignedInverterFeatureSwitch"
            };

            // The starting state is set before the Toggled handler is attached. Building the row
            // therefore does not write the same value back to Configuration.
            DeleteUnassignedInverterFeatureSwitch.IsToggled = Configuration.Instance.getDeleteUnassignedInverterFeature();
            DeleteUnassignedInverterFeatureSwitch.Toggled += (object sender, ToggledEventArgs e) =>
            {
                // The handler reads the switch's own IsToggled, which by then holds the new state,
                // and stores it at once. Every flip is saved with no separate save step.
                Configuration.Instance.SetDeleteUnassignedInverterFeature(DeleteUnassignedInverterFeatureSwitch.IsToggled);
            };

            DeleteUnassignedInverterLayout.Children.Add(UnassignedInverterLabel);
            DeleteUnassignedInverterLayout.Children.Add(DeleteUnassignedInverterFeatureSwitch);

            return DeleteUnassignedInverterLayout;
       }

       /// <summary>
       /// Returns a row with a caption and a switch that show and change whether the AP mode video
       /// help counts as acknowledged.
       /// </summary>
       private StackLayout GetApModeHelpOptionLayout()
       {
            StackLayout helpOptionLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 10
            };

            // With a WidthRequest of 180 and TailTruncation, a long caption is cut with an
            // ellipsis rather than pushing the switch off the row.
            Label ApModeHelpText = new Label
            {
                Text = "Ack AP Mode Video Help",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 180,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "ApModeHelpText",
                LineBreakMode = LineBreakMode.TailTruncation
            };
                
            helpOptionLayout.Children.Add(ApModeHelpText);

            Xamarin.Forms.Switch ApModeHelp = new Xamarin.Forms.Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                StyleId = "apModeHelpSwitch"
            };

            // The switch is filled from HasAcknowledgedAPModeHelp before its handler exists, for
            // the same reason as the inverter switch. Turning it off clears the acknowledgement;
            // turning it on sets it.
            ApModeHelp.IsToggled = Configuration.Instance.HasAcknowledgedAPModeHelp();
            ApModeHelp.Toggled += (object sender, ToggledEventArgs e) =>
            {
                Configuration.Instance.SetAcknowledgedAPModeHelp(ApModeHelp.IsToggled);
            };

            helpOptionLayout.Children.Add(ApModeHelp);

            return helpOptionLayout;
       }

       /// <summary>
       /// Same layout as the AP mode row, applied to the Config Envoy video help acknowledgement.
       /// </summary>
       private StackLayout GetConfigEnvoyHelpOptionLayout()
       {
            StackLayout helpOptionLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 10
            };

            Label ConfigEnvoyHelpText = new Label
            {
                Text = "Ack Config Envoy Video Help",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 180,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "ApModeHelpText",
                LineBreakMode = LineBreakMode.TailTruncation
            };
                
            helpOptionLayout.Children.Add(ConfigEnvoyHelpText);

            Xamarin.Forms.Switch ConfigEnvoyHelp = new Xamarin.Forms.Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                StyleId = "configEnvoyHelpSwitch"
            };

            // The starting state is read once, here. If the acknowledgement changes elsewhere
            // while the page is open, this switch keeps showing the old value.
            ConfigEnvoyHelp.IsToggled = Configuration.Instance.HasAcknowledgedConfigEnvoyHelp();
            ConfigEnvoyHelp.Toggled += (object sender, ToggledEventArgs e) =>
            {
                // Each toggle stores the switch's current state straight away through
                // SetAcknowledgedConfigEnvoyHelp.
                Configuration.Instance.SetAcknowledgedConfigEnvoyHelp(ConfigEnvoyHelp.IsToggled);
            };

            helpOptionLayout.Children.Add(ConfigEnvoyHelp);

            return helpOptionLayout;
       }
	}
}
