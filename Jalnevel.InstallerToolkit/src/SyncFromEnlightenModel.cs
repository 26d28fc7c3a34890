/*
 * Updates the sync screen it was given, and each method wraps its change in
 * Device.BeginInvokeOnMainThread so the UI is touched only on the main thread.
 * LoadEnlightenWebview looks up a stored system and pushes one of three modal pages. These are the
 * battery builder web page, an activation page for systems below stage 3, and otherwise the system
 * overview web page.
 */
using System;

using Xamarin.Forms;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class SyncFromEnlightenModel : BaseViewModel
	{
		public SyncFromEnlightenView view;
		public SyncFromEnlightenModel(SyncFromEnlightenView newView)
		{
			view = newView;
		}

		public void LoadEnlightenWebview(int systemId, bool showAcBatteryBuilder)
		{
			JalnevelSystem system = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
			Device.BeginInvokeOnMainThread(async () =>
			{
				// On a phone, "&mobile=1" is added to the URL and tablets get nothing. For
				// example, system 42 on a phone gives
				// "<base>/builder/42?locale=<code>&mobile=1&toolkit=1".
				string touchTag = "&mobile=1";
				if (Device.Idiom == TargetIdiom.Tablet)
				{
					touchTag = "";
				}
				NavigationPage wv;
				// The battery builder request is checked before the stage, so it wins even for
				// systems below stage 3. Its page has no toolbar.
				if (showAcBatteryBuilder)
				{
					string url = Configuration.Instance.GetEnlightenWebUrl() + "/builder/" + system.EnlightenSystemId.ToString() + "?locale=" + Configuration.Instance.deviceLocaleCode + touchTag + "&toolkit=1";
					var title = JalnevelLocalization.GetLocalizedString("LoadingBatteryBuilder");
					var showToolbar = false;
					wv = new NavigationPage(new EnlightenWebView(system, showToolbar, url, title));
					view.userEnteredEnlightenView = true;
				}
				else if (system.Stage < 3)
				{
					// ActivationView gets the Enlighten id and this model instance.
					// userEnteredEnlightenView is not set on this path.
					wv = new NavigationPage(new ActivationView(system.EnlightenSystemId, this));
				}
				else
				{
					string url = Configuration.Instance.GetEnlightenWebUrl() + "/systems/" + system.EnlightenSystemId.ToString() + "/overview?locale=" + Configuration.Instance.deviceLocaleCode + touchTag + "&toolkit=1";
					var title = JalnevelLocalization.GetLocalizedString("LoadingEnlightenView");
					var showToolbar = true;
					wv = new NavigationPage(new EnlightenWebView(system, showToolbar, url, title));
					view.userEnteredEnlightenView = true;
				}
				// Each page is wrapped in a NavigationPage so that it has a bar to colour. It is
				// then pushed modally on the navigation stack of the master page's Detail.
				wv.BarBackgroundColor = Color.Black;
				wv.BarTextColor = Color.White;
				await Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(wv);
			});
		}
		public void UpdateStatus(string statusText)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.label.Text = statusText;
			});
		}
		/// <summary>
		/// While the indicator runs, the done button is both hidden and disabled.
		/// StopActivityIndicator and SetFinalSyncImage turn it back on.
		/// </summary>
		public void StartActivityIndicator()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.activity.startActivity();
				view.doneButton.IsVisible = false;
				view.doneButton.IsEnabled = false;
			});
		}
		public void StopActivityIndicator()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.activity.stopActivity();
				view.doneButton.IsVisible = true;
				view.doneButton.IsEnabled = true;
			});
		}

		public void HideDoneButton()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.doneButton.IsVisible = false;
				view.doneButton.IsEnabled = false;
			});
		}
		public void HideEnlightenViewButton()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.openEnlightenWebviewButton.IsVisible = false;
				view.openEnlightenWebviewButton.IsEnabled = false;
			});
		}
		public void ShowEnlightenViewButton()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.openEnlightenWebviewButton.IsVisible = true;
				view.openEnlightenWebviewButton.IsEnabled = true;
			});
		}
		public void HideAcBatteryBuilderButton()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.openBatteryBuilderWebviewButton.IsVisible = false;
				view.openBatteryBuilderWebviewButton.IsEnabled = false;
			});
		}
		public void ShowAcBatteryBuilderButton()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.openBatteryBuilderWebviewButton.IsVisible = true;
				view.openBatteryBuilderWebviewButton.IsEnabled = true;
			});
		}
		/// <summary>
		/// Ends the indicator with finished() instead of stopActivity() and shows the done button
		/// again.
		/// </summary>
		public void SetFinalSyncImage()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				view.activity.finished();
				view.doneButton.IsVisible = true;
				view.doneButton.IsEnabled = true;
			});
		}
	}
}
