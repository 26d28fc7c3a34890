/*
 * Backs the grid view of a single array and offers an edit command that opens AddArrayView for
 * that array in edit mode. It depends on shared flags in Configuration.Instance: the constructor
 * resets editArrayViewFromGrid and closeArrayGridCommand to false, and the edit command sets
 * editArrayViewFromGrid to true before it navigates. Because of this, only the first edit tap
 * after the view model is created pushes a page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using static Jalnevel.InstallerToolkit.Constants;

namespace Jalnevel.InstallerToolkit
{
	public class ArrayGridViewModel:BaseViewModel
	{
		#region Private members
		private INavigation navigation;
        private JalnevelArray selectedArray;
        private ArrayGridView arrayView;
        private SystemOverview systemOverview;
		#endregion

		#region Constructor
		public ArrayGridViewModel(INavigation navigation, JalnevelArray arrayDetails, ArrayGridView arrayGridView, SystemOverview systemOverview)
		{
			try
			{
                // Creating a new grid view model clears these flags, which allows the edit command
                // to run again.
                Configuration.Instance.editArrayViewFromGrid = false;
                Configuration.Instance.closeArrayGridCommand = false;
				this.navigation = navigation;
                this.arrayView = arrayGridView;
                this.systemOverview = systemOverview;
                this.selectedArray = arrayDetails;
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridViewModel Exception message = " + ex.Message);
			}
		}
        #endregion

        #region Bindable Properties : EditCommand
        public const string EditCommandPropertyName = "EditCommand";
        private Command editCommand;
        public Command EditCommand
        {
            get
            {
                return editCommand ??
                       (editCommand = new Command(async () => await ExecuteEditCommand()));
            }
        }
        protected async Task ExecuteEditCommand()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridViewModel.ExecuteEditCommand() called");
            try
            {
                // Repeated taps while the edit page opens are ignored. The flag is set before the
                // await, so a second tap cannot push a second page.
                if (!Configuration.Instance.editArrayViewFromGrid)
                {
                    Configuration.Instance.editArrayViewFromGrid = true;
                    // The array is read again by ArrayId, so the edit page gets the stored copy
                    // rather than the instance held here.
                    JalnevelArray arraySelected = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(selectedArray.ArrayId);
                    await this.navigation.PushAsync(new AddArrayView("", arraySelected, isFromEditArray: true, systemOverviewViewModel: null, systemOverView: systemOverview, arrayView: arrayView, gridRenderer: arrayView._gridRenderer));
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteEditCommand Exception message = " + ex.Message);
            }
        }
        #endregion
    }
}
