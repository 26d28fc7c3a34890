using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class CustomSwitch : Switch
	{
		/// <summary>
		/// Both properties are two-way; EssText defaults to "test" and EssStatus to "Off".
		/// </summary>
		public static readonly BindableProperty EssText = BindableProperty.Create("EssText", typeof(string), typeof(CustomSwitch), "test", BindingMode.TwoWay);

		public static readonly BindableProperty EssStatus = BindableProperty.Create("EssStatus", typeof(string), typeof(CustomSwitch), "Off", BindingMode.TwoWay);

		/// <summary>
		/// TextOn and TextOff do the same thing: the label gets the localized "Battery:" and the
		/// status gets the key given. Whichever is set last wins.
		/// </summary>
		public string TextOn {
			set {
				SetValue(EssText, (string)Global.GetLocalizedLabel("Battery") + ":");
				SetValue(EssStatus, Global.GetLocalizedLabel(value));
			}
		}

		public string TextOff {
			set {
				SetValue(EssText, (string)Global.GetLocalizedLabel("Battery") + ":");
				SetValue(EssStatus, Global.GetLocalizedLabel(value));
			}
		}

		public CustomSwitch()
		{
		}
	}
}
