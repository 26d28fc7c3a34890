/*
 * Builds the Enlighten connection settings page and ties its switch's toggled state to the
 * EnlighenConnection property of the shared Configuration instance.
 */
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
using Newtonsoft.Json.Linq;
using Jalnevel.InstallerToolkit.Alerts;
using RestSharp;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class EnlightenConnectionSettingsPage : BaseContentPage
    {
        public EnlightenConnectionSettingsPage()
        {
            InitializeComponent();
			// The binding names Configuration.Instance as its source, so the switch does not
			// depend on the page's BindingContext.
			EnlightenSwitch.SetBinding(Switch.IsToggledProperty, new Binding(nameof(Configuration.EnlighenConnection), source: Configuration.Instance));
        }
	}

}
