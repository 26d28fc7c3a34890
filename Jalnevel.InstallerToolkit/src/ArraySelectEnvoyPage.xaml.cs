/*
 * Lists the envoys that share the given array's system id and, once one is picked, copies its
 * EnvoyId onto the array and pops this page off the navigation stack.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public partial class ArraySelectEnvoyPage : ContentPage
    {
        public ArraySelectEnvoyPage(Models.JalnevelArray array)
        {
            InitializeComponent();
            List<Models.JalnevelEnvoy> envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(array.SystemId);
            EnvoyListView.ItemsSource = envoys;
            EnvoyListView.ItemSelected  += (sender, e) =>
            {
               var item = (Models.JalnevelEnvoy)((ListView)sender).SelectedItem;
               // Skips the null selection that ListView reports when its selection is cleared.
               if (item != null)
               {
                   array.EnvoyId = item.EnvoyId;
                   Navigation.PopAsync();
               }
            };
            
        }
    }
    
}
