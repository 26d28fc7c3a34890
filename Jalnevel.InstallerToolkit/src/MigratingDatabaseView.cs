/*
 * Builds a waiting page shown during data migration: a localized white message near the top and a
 * running activity indicator at the center, over the configured background image. All setup
 * happens in the constructor.
 */
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class MigratingDatabaseView : BaseContentPage
	{
		/// <summary>
		/// localizedText is a lookup key for JalnevelLocalization, not the shown text.
		/// </summary>
		public MigratingDatabaseView(string localizedText = "migrateDataMessage")
		{
			this.BackgroundImage = Configuration.Instance.backgroundimage;
			var messageLabel = new Label
			{ 
				Text = JalnevelLocalization.GetLocalizedString(localizedText), 
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.Start
			};

			var indicator = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				IsRunning = true,
				Opacity = 1,
				Color = Color.White
			};

			var absoluteLayout = new AbsoluteLayout()
			{
				Opacity = 1,
				Padding = 10
			};

			AbsoluteLayout.SetLayoutFlags(messageLabel, AbsoluteLayoutFlags.PositionProportional);
			// Proportional position puts the label at half the width and a fifth of the height,
			// sized to its text; the indicator below sits at the center.
			AbsoluteLayout.SetLayoutBounds(messageLabel, new Rectangle(.5, .2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.PositionProportional);
			AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			absoluteLayout.Children.Add(messageLabel);
			absoluteLayout.Children.Add(indicator);
			this.Content = absoluteLayout;
		}
	}
}
