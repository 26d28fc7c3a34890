/*
 * Serves the locate-node page as its view model. The constructor keeps only the navigation object,
 * and CancelCommand uses it to close the page with PopModalAsync. The page must therefore have
 * been pushed modally on that same navigation stack. Any exception raised while popping is caught
 * and written to the debug log.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using static Jalnevel.InstallerToolkit.Constants;

namespace Jalnevel.InstallerToolkit
{
	public class LocateNodeViewModel:BaseViewModel
	{
		#region Private members
		private INavigation navigation;
        
		#endregion

		#region Constructor
		public LocateNodeViewModel(INavigation navigation, ArrayGridView arrayGridView, JalnevelArray arrayDetails)
		{
			try
			{
				this.navigation = navigation;
			}
			catch (Exception ex)
			{
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LocateNodeViewModel Exception message = " + ex.Message);
			}
		}
		#endregion

		#region Bindable Properties : CancelCommand
		public const string CancelButtonCommandPropertyName = "CancelCommand";
		private Command cancelCommand;
		public Command CancelCommand
		{
			get
			{
				return cancelCommand ??
						(cancelCommand = new Command(async () => await ExecuteCancelCommand()));
			}
		}
		protected async Task ExecuteCancelCommand()
		{
			try
			{
				// This is a modal pop, unlike the PopAsync used by NodeViewModel.
				await navigation.PopModalAsync();
            }
			catch (Exception ex)
			{
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteCancelCommand Exception message = " + ex.Message);
			}
		}
		#endregion
	}
}
