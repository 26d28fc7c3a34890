/*
 * Configures the Android text field behind a CustomEntry from its TextKey, choosing the keyboard
 * class, the IME action button and the capitalisation. It also routes the keyboard's Done or Enter
 * to the entry's OnCompleteAction. OnElementChanged does the setup, stores the native EditText in
 * a field and subscribes HandleEditorAction. The handler later reads that field's window token to
 * hide the soft keyboard, so setup must run before any editor action arrives.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Views.InputMethods;
using Android.Graphics;
using Android.Text;
using Android.Widget;
using Android.Util;
using Android.Views;

namespace Jalnevel.InstallerToolkit.Android
{
	class CustomEntryRenderer : EntryRenderer
	{
		/// <summary>
		/// Native control taken from Control during setup; HandleEditorAction uses it to hide the
		/// keyboard.
		/// </summary>
		EditText nativeEditText;

		//https://developer.xamarin.com/api/constructor/Android.Views.InputMethods.EditorActionEventArgs.EditorActionEventArgs/p/Android.Views.TextView/Android.Views.InputMethods.ImeAction/Android.Views.KeyEvent/
		protected override void OnElementChanged (ElementChangedEventArgs<Entry> e)
		{
			// Cast to CustomEntry so TextKey and OnCompleteAction can be read; other Entry types
			// would fail this cast.
			var entry = (CustomEntry)Element;

			//Call the base Class implementation.
			base.OnElementChanged (e);

			// Setup runs only when there was no previous element, so the handler is subscribed
			// just once on that path.
			if (e.OldElement == null)
			{
				// Perform any control setup here
				nativeEditText = (EditText)Control;
				nativeEditText.SetSingleLine(true);
				nativeEditText.SetTextSize(ComplexUnitType.Dip,16);


				// Set by the password and phone-class keys to exclude them from the ClassText
				// rewrite below.
				bool hasOverIdInput = false;

				if(entry.TextKey=="username")
				{
					nativeEditText.InputType = InputTypes.ClassText;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey=="password")
				{
					nativeEditText.InputType = InputTypes.ClassText|InputTypes.TextVariationPassword;
					nativeEditText.Typeface = Typeface.Default;
					hasOverIdInput = true;
				}
				else if (entry.TextKey == "EnterIpAddress")
				{
					nativeEditText.InputType = InputTypes.ClassPhone;
					hasOverIdInput = true;
				}
				else if (entry.TextKey== "ConnectToEnvoy" || entry.TextKey== "LocateNodeView")
				{
					nativeEditText.InputType = InputTypes.ClassPhone;
					hasOverIdInput = true;
				}
				else if(entry.TextKey=="ScanArray")
				{
					nativeEditText.ImeOptions = ImeAction.Done;
				}
				else if(entry.TextKey=="AddEnvoy")
				{
					nativeEditText.ImeOptions = ImeAction.Done;
				}
				else if (entry.TextKey=="MaualScanEntry")
				{
					nativeEditText.InputType = InputTypes.ClassNumber;
					nativeEditText.ImeOptions = ImeAction.Done;
				}
				else if(entry.TextKey=="NumberEntry")
				{
					nativeEditText.InputType = InputTypes.ClassNumber;
				}
				else if (entry.TextKey =="ModuleEntry"||entry.TextKey=="ACBatteriesEntry")
				{
					nativeEditText.InputType = InputTypes.ClassNumber;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey == "arrayView")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapWords;
				}
				else if (entry.TextKey == "EditSystemEmail")
				{
					nativeEditText.InputType = InputTypes.ClassText;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey=="EditSystemEntry")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapWords;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				//location input
				else if (entry.TextKey == "EditSystemEntryCity")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapWords;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey == "EditSystemStateEntry")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapWords;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey == "EditSystemEntryGo")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapWords;
					nativeEditText.ImeOptions = ImeAction.Done;
				}
				else if (entry.TextKey == "EditSystemEntryZipNumbersNext")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey=="EditSystemEntryZipLettersNext")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
					nativeEditText.ImeOptions = ImeAction.Next;
				}
				else if (entry.TextKey == "EditSystemEntryZipNumbersDone")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
					nativeEditText.ImeOptions = ImeAction.Done;
				}
				else if (entry.TextKey=="EditSystemEntryZipLettersDone")
				{
					nativeEditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
					nativeEditText.ImeOptions = ImeAction.Done;
				}



				//check for flag txt on inputs to allow special characters
				if (!hasOverIdInput)
				{
					if (((int)(nativeEditText.InputType & InputTypes.ClassText)) == 1)
					{
						nativeEditText.InputType &= ~InputTypes.ClassText;
						nativeEditText.InputType |= InputTypes.TextFlagNoSuggestions | InputTypes.TextVariationVisiblePassword;
					}
				}

				// ConnectToEnvoy gets no handler, so Done or Enter on that field never reaches
				// OnCompleteAction.
				if(!entry.TextKey.Equals("ConnectToEnvoy"))
				{
					//encorperate return handling
					nativeEditText.EditorAction += HandleEditorAction;
				}
			}
		}

		//handles what to do when ui gets input
		private void HandleEditorAction (object sender, TextView.EditorActionEventArgs e)
		{
			// The event is left unhandled unless a completion action runs, so Android's default
			// IME behaviour still applies otherwise.
			var eventHandled = false;
			//check te input types if done or 66 key is entered
			if (e.ActionId == ImeAction.Done || (e.Event != null && e.Event.Action == KeyEventActions.Down && e.Event.KeyCode == Keycode.Enter)) {
				var element = (Element as CustomEntry);
				if (element.OnCompleteAction != null) {
					//call the on complete
					element.OnCompleteAction ();

					// After completion, the soft keyboard is hidden only for these keys. Other
					// keys keep it open, for example where Next moves focus on.
					if (element.TextKey=="ScanArray" || element.TextKey=="AddEnvoy" || element.TextKey == "password" ||(element.TextKey == "EditSystemEntryZip" || element.TextKey == "EditSystemEntryGo"))
					{
						InputMethodManager imm = (InputMethodManager)this.Context.GetSystemService(global::Android.Content.Context.InputMethodService);
						imm.HideSoftInputFromWindow(nativeEditText.WindowToken, HideSoftInputFlags.None);
					}

					eventHandled = true;
				}
			} 
			// True only when OnCompleteAction exists and was called.
			e.Handled = eventHandled;
		}
	}
}
