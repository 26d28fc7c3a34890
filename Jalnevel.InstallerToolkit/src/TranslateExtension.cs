using System;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Lets XAML take a text from Strings.resx by its key: Text="{local:Translate Save}".
	/// </summary>
	[ContentProperty("Key")]
	public class TranslateExtension : IMarkupExtension
	{
		public string Key { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			return JalnevelLocalization.GetLocalizedString(Key);
		}
	}
}
