/*
 * Backs the node view of an array grid. Its cancel command closes the view only after it has
 * written the node edits back. The command redraws the modules and scanned modules in
 * ArrayGridView from the array, saves the array to the database, adjusts the overview list height
 * and clears the shared edit state in Configuration.Instance before popping the page.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using static Jalnevel.InstallerToolkit.Constants;

namespace Jalnevel.InstallerToolkit
{
	public class NodeViewModel:BaseViewModel
	{
		#region Private members
		private INavigation navigation;
		private JalnevelArray arrayDetails;
        private ArrayGridView arrayView;
        private SystemOverview systemOverview;
        #endregion

        #region Constructor
        public NodeViewModel(INavigation navigation, JalnevelArray arrayDetails, int index, ArrayGridView arrayGridView, SystemOverview systemOverview)
		{
			try
			{
                // Resetting this flag enables the cancel command again for this node view.
                Configuration.Instance.closeNodeViewCommand = false;
				this.navigation = navigation;
				this.arrayDetails = arrayDetails;
                this.arrayView = arrayGridView;
                this.systemOverview = systemOverview;
            }
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeViewModel Exception message = " + ex.Message);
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
                // The flag is set before any awaited work, so a double tap cannot save twice or
                // pop two pages.
                if (!Configuration.Instance.closeNodeViewCommand)
                {
                    Configuration.Instance.closeNodeViewCommand = true;
                    // The grid is redrawn from the in-memory arrayDetails before that same object
                    // is saved, so the screen and the database hold the same state.
                    arrayView.setModules(arrayDetails);
                    arrayView.setScannedModules(arrayDetails);
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(arrayDetails);
                    // The overview may be absent, and in that case only the list-height adjustment
                    // is skipped.
                    if (systemOverview != null)
                    {
                        systemOverview.SetListViewHeight();
                    }
                    Configuration.Instance.editArrayGridCommand = false;
                    // The edit-grid flag and the current node context are cleared before the pop,
                    // so later pages do not see this node as still being edited.
                    Configuration.Instance.currentNodeViewContext = null;
                    await navigation.PopAsync();
                }
                
            }
			catch (Exception ex)
			{
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteCancelCommand Exception message = " + ex.Message);
			}
		}
        #endregion
    }
}
