using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Label whose text is set from a localisation key.
	/// </summary>
	public class ListLabel : Label
	{
		public string TextKey {
			set {
				Text = Global.GetLocalizedLabel (value);
			}
		}
	}
}
