/*
 * Report page view model whose constructor accepts navigation but keeps no state.
 */
using Jalnevel.InstallerToolkit.ViewModels;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit {
    public class EnvoyReportViewModel : BaseViewModel {

        public EnvoyReportViewModel(INavigation navigation) {
        }
    }
}
