/*
 * Lists the envoys of an NSR's system. Choosing one sets the NSR's EnvoyId in memory and returns
 * to the previous page, where EditNsrView's Save persists it.
 */
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Jalnevel.InstallerToolkit
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NsrSelectEnvoyPage : BaseContentPage
    {
        public NsrSelectEnvoyPage(JalnevelNsr nsr)
        {
            InitializeComponent();
            var envoyList = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(nsr.SystemId);
            EnvoyListView.ItemsSource = envoyList;

            EnvoyListView.ItemSelected += (sender, e) =>
            {
                var selectedItem = (JalnevelEnvoy)((ListView)sender).SelectedItem;
                // SelectedItem can be null when the selection is cleared, which also raises
                // ItemSelected.
                if (selectedItem != null)
                {
                    nsr.EnvoyId = selectedItem.EnvoyId;
                    this.Navigation.PopAsync();
                }
            };
        }
    }

}
