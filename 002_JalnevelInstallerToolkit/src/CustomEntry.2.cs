using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class CustomEntry : Entry
	{

		public CustomEntry()
		{
		}

		/// <summary>
		/// Setting TextKey replaces the entry text with the localized string.
		/// </summary>
		public string TextKey {
			set {
				Text = Global.GetLocalizedLabel (value);
			}
		}
	}
}
