/*
 * A page where the installer types a serial number by hand; the page parses it, checks it against
 * the local database and, if it is new, hands it back to the NodeView that opened it. The
 * constructor builds the layout and routes entry completion to SerialNumberEntryCompleted, which
 * trims and parses the text and then takes one of four outcomes. HandleError clears the entry
 * after an alert is answered. While the page is shown, keyboard activity handling is switched off;
 * on leaving, the NodeView's keyboard handler is registered again and its own entry is refocused.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class ManualSerialAssignView : BaseContentPage
	{
		/// <summary>
		/// Entry read by the completion handler and cleared by HandleError after a failed attempt.
		/// </summary>
		CustomEntry serialNumberEntry;
		/// <summary>
		/// Owning page; it receives the accepted serial and must be non-null by the time
		/// OnDisappearing runs.
		/// </summary>
		NodeView _nodeView = null;

		public ManualSerialAssignView(NodeView nodeView)
		{
			// Any exception while building the page is only logged, so the page can appear with no
			// content.
			try 
			{
				_nodeView = nodeView;
				ManualSerialAssignViewModel viewModel = new ManualSerialAssignViewModel(this.Navigation);
				this.BindingContext = viewModel;

				this.BackgroundImage = Configuration.Instance.backgroundimage;
				NavigationPage.SetHasNavigationBar(this, true);

				this.Title = JalnevelLocalization.GetLocalizedString("SerialNumberScreenTitle");

				//Setting the main layout
				StackLayout stackLayout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
					Padding = 20,
					Spacing = 50
				};

				Label infoMsg = new Label() 
				{ 
					Text = JalnevelLocalization.GetLocalizedString("SerialNumberScreenText"),
					TextColor = Color.White, 
					HorizontalTextAlignment = TextAlignment.Start, 
					FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
					StyleId = "LocateFieldMsg"
				};

				serialNumberEntry = new CustomEntry
				{
					MinimumHeightRequest = Configuration.Instance.serialNumberEntryHeight,
					WidthRequest = 200,
					Keyboard = Keyboard.Create(KeyboardFlags.None),
					BackgroundColor = Configuration.Instance.serialNumberEntryColor,
					StyleId = "SerialNumberTextEntry"
				};
				serialNumberEntry.Placeholder = JalnevelLocalization.GetLocalizedString("LocateInArrayTextFieldText");
				serialNumberEntry.TextKey = "ScanArray";
				serialNumberEntry.Text = "";
				// Both the custom completion action and the standard Completed event below call
				// the same handler.
				serialNumberEntry.OnCompleteAction = SerialNumberEntryCompleted;
				serialNumberEntry.Focus();
				serialNumberEntry.Completed += (sender, e) => SerialNumberEntryCompleted();

				stackLayout.Children.Add(infoMsg);
				stackLayout.Children.Add(serialNumberEntry);

				//Setting the content
				Content = stackLayout;
			} 
			catch(Exception e) 
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"LocateNodeView Exception message = " + e.Message);
			}
		}

		/// <summary>
		/// Returning false means a timer callback using this method runs only once.
		/// </summary>
		bool focusSerialNumberEntry()
		{
			serialNumberEntry.Focus();
			return false;
		}

		async void SerialNumberEntryCompleted() 
		{
			// Trim runs only on non-empty text, so a null Text never reaches it.
			if (!string.IsNullOrEmpty(serialNumberEntry.Text)) 
			{
				serialNumberEntry.Text = serialNumberEntry.Text.Trim();
			}

			ScannedData scannedData = ScannedStringParserUtility.ParseSerialString(serialNumberEntry.Text);

			// Checked first: a raw value starting with "p:" that yields no PCU serial clears the
			// NodeView's serial and closes the page without any alert.
			if (scannedData.RawConverted.StartsWith("p:", StringComparison.Ordinal) && scannedData.PcuSerialNumber == null) 
			{
				_nodeView.CurrentSerialNumber = "";
				await Navigation.PopAsync();
			}
			else if (!scannedData.ScanSuccessful || String.IsNullOrEmpty(scannedData.PcuSerialNumber)) 
			{
				DependencyService.Get<IAudioService>().playFailureAudio();
				Dictionary<string,string> replacementsDictionary = new Dictionary<string,string>();
				replacementsDictionary.Add("%{serialNumber}", scannedData.RawConverted);
				// The raw text fills the "%{serialNumber}" slot; once the alert is answered,
				// HandleError empties the entry for a retry.
				ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", HandleError, replacementsDictionary);
			} 
			else if (Configuration.Instance.JalnevelDatabase.IsSerialNumberInDb(scannedData.PcuSerialNumber))
			{
				JalnevelSystem duplicateSystem = Configuration.Instance.JalnevelDatabase.GetSystemWithSN(scannedData.PcuSerialNumber);
				DependencyService.Get<IAudioService>().playFailureAudio();
				Dictionary<string, string> replacementsDictionary = new Dictionary<string, string>();
				replacementsDictionary.Add("%{serialNumber}", scannedData.PcuSerialNumber);
				replacementsDictionary.Add("%{systemName}", duplicateSystem.SystemName);
				ToolkitAlerts.DisplayAlertWithId("DuplicateSerialNumber", HandleError, replacementsDictionary);
			} 
			else 
			{
				_nodeView.CurrentSerialNumber = scannedData.PcuSerialNumber;
				// Switched off so that only this page's flow decides on sound; the NodeView stores
				// the serial before the page is popped.
				_nodeView.makeSuccessSoundUponSuccess = false;
				await _nodeView.addserialNumber(scannedData, true, false);
				await Navigation.PopAsync();
			}
		}

		/// <summary>
		/// The answer is ignored; every error path simply clears the entry.
		/// </summary>
		void HandleError(int answer) 
		{
			try 
			{
				serialNumberEntry.Text = string.Empty;
			} 
			catch(Exception e) 
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"HandleError exception::" + e.Message);
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Turned off for this page's lifetime and restored in OnDisappearing.
			DependencyService.Get<IKeyboardService>().DeregisterForKeyboardActivity();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			DependencyService.Get<IKeyboardService>().RegisterForKeyboardActivity(_nodeView.HandleKeyboardWillShow);
			_nodeView.DelayThenFocusSerialNumberEntry();
		}
	}
}
