using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Empty subclass, so platform renderers can target it separately.
	/// </summary>
	public class CustomSwitchLight : Switch
	{ }
}
