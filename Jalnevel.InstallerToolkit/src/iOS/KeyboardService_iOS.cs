/*
 * Passes iOS keyboard show and hide notifications on to shared code. RegisterForKeyboardActivity
 * stores a callback and adds observers for will-show and will-hide; a will-show runs the callback,
 * and a will-hide tells the Forms Application, when it implements IPagePresenter, that the
 * keyboard is down. DeregisterForKeyboardActivity clears the callback and removes both observers.
 * HideSoftKeyboard resigns the key window's first responder.
 */
using System;
using UIKit;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.iOS;
using Foundation;

[assembly: Xamarin.Forms.Dependency(typeof(KeyboardService_iOS))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class KeyboardService_iOS : IKeyboardService
	{
		NSObject keyboardWillShowObserver;
		NSObject keyboardWillHideObserver;
		System.Action keyboardWillShowAction;

		public KeyboardService_iOS()
		{ }

		/// <summary>
		/// Pair each call with DeregisterForKeyboardActivity: a second call replaces the stored
		/// observer tokens, and only the stored tokens are removed.
		/// </summary>
		public void RegisterForKeyboardActivity(System.Action p_keyboardWillShowAction)
		{

			keyboardWillShowAction = p_keyboardWillShowAction;

			// Keyboard popup
			keyboardWillShowObserver = NSNotificationCenter.DefaultCenter.AddObserver(UIKeyboard.WillShowNotification, KeyBoardWillShowNotification);

			// Keyboard Down
			keyboardWillHideObserver = NSNotificationCenter.DefaultCenter.AddObserver(UIKeyboard.WillHideNotification, KeyBoardWillHideNotification);
		}

		public void DeregisterForKeyboardActivity()
		{
			keyboardWillShowAction = null;

			if (keyboardWillShowObserver != null)
			{
				NSNotificationCenter.DefaultCenter.RemoveObserver(keyboardWillShowObserver);
				keyboardWillShowObserver = null;
			}

			if (keyboardWillHideObserver != null)
			{
				NSNotificationCenter.DefaultCenter.RemoveObserver(keyboardWillHideObserver);
				keyboardWillHideObserver = null;
			}
		}

		public void HideSoftKeyboard()
		{
			// Easy way to resign the first responder from the top-most window
			(UIApplication.SharedApplication.KeyWindow.FindFirstResponder() as UIView)?.ResignFirstResponder();
		}

		private void KeyBoardWillShowNotification(NSNotification notification)
		{
			if (keyboardWillShowAction != null)
			{
				keyboardWillShowAction.Invoke();
			}
		}

		/// <summary>
		/// Does not depend on the stored callback; it fires as long as the hide observer is
		/// registered.
		/// </summary>
		private void KeyBoardWillHideNotification(NSNotification notification)
		{
			var presenter = Application.Current as IPagePresenter;

			if (presenter != null)
			{
				presenter.KeyboardStatusChanged(false);
			}
		}
	}
}
