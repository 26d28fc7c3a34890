/*
 * Shows a native alert with up to three ordinary buttons and one cancel button, and reports the
 * tapped button to a callback as a number. The alert is styled, given one action for each non-null
 * button text, and presented from the top-most view controller of the key window. On tablets a
 * window whose class name contains "AlertController" is used instead when one is found.
 */
using System;
using UIKit;
using Jalnevel.InstallerToolkit.iOS;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(AlertService_iOS))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class AlertService_iOS : IAlertService
	{
		public AlertService_iOS()
		{

		}

		/// <summary>
		/// Button 1 reports 1 and button 2 reports 2, while button 3 and cancel both report 0, so a
		/// caller can't tell those two apart. A null text leaves that button out, and a null
		/// callback means a tap only closes the alert.
		/// </summary>
		public void Displayalert(string alertId, string title, string message,
								 string button1Text, string button2Text, string button3Text, string cancelButtonText,
								 Action<int> action)
		{
			var alert = UIAlertController.Create(title, message, UIAlertControllerStyle.Alert);
			// Set Multiline for UIAlertController
			var subview = (UIView)alert.View.Subviews[0];

			foreach (UIView item in (UIView[])subview.Subviews)
			{
				item.BackgroundColor = UIColor.White;
			}

			// Acton for UIAlertController buttons
			if (button1Text != null)
			{
				alert.AddAction(UIAlertAction.Create(button1Text, UIAlertActionStyle.Default, aAction =>
				{
					if (aAction.Title == button1Text)
					{
						action?.Invoke(1);
					}
				}));
			}

			if (button2Text != null)
			{
				alert.AddAction(UIAlertAction.Create(button2Text, UIAlertActionStyle.Default, aAction =>
				{
					if (aAction.Title == button2Text)
					{
						action?.Invoke(2);
					}
				}));
			}

			if (button3Text != null)
			{
				alert.AddAction(UIAlertAction.Create(button3Text, UIAlertActionStyle.Default, aAction =>
				{
					if (aAction.Title == button3Text)
					{
						action?.Invoke(0);
					}
				}));
			}

			if (cancelButtonText != null)
			{
				alert.AddAction(UIAlertAction.Create(cancelButtonText, UIAlertActionStyle.Cancel, aAction =>
				{
					if (aAction.Title == cancelButtonText)
					{
						action?.Invoke(0);
					}
				}));
			}

			var topWindow = UIApplication.SharedApplication.KeyWindow;

			if (Device.Idiom == TargetIdiom.Tablet)
			{
				foreach (UIWindow window in UIApplication.SharedApplication.Windows)
				{
					if (window.Class.ToString().Contains("AlertController"))
					{
						topWindow = window;
						break;
					}
				}
			}

			var vc = topWindow.RootViewController;

			if (vc == null)
			{
				vc = topWindow.RootViewController;
			}

			// Climbs to the last controller in the presented chain, because presenting from a
			// controller that already shows a modal would not put the alert on screen.
			while (vc.PresentedViewController != null)
			{
				vc = vc.PresentedViewController;
			}

			// UIAlertController tintcolor change
			UIView view = alert.View;
			alert.View.TintColor = UIColor.FromRGB(235, 107, 39);

			vc.PresentViewController(alert, true, null);
		}
	}
}
