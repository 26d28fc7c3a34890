using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.ViewModels;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Holds only navigation context; its DonePop follows the same pop-then-delegate pattern as the
    /// other child view models.
    /// </summary>
    public class SetModuleCountViewModel : BaseViewModel
    {
        #region Private
        BaseViewModel parentViewModel;

        // If the caller needs to pop to a specific View, they'll specify it here
        object popToView;

        // Allow for PopAsync etc
        INavigation navigation;
        #endregion

        #region Constructors
        public SetModuleCountViewModel(INavigation navigation,
                                BaseViewModel parentViewModel,
                                object popToView)
        {
            // Only field assignments run here; the catch has nothing to handle in practice.
            try
            {
                this.parentViewModel = parentViewModel;
                this.popToView = popToView;
                this.navigation = navigation;
            }
            catch (Exception exception)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetModuleCountViewModel Exception message = " + exception.Message);
            }
        }
        #endregion

        #region Override methods
        /// <summary>
        /// Passing this instance as popToView stops the chain here with no navigation.
        /// </summary>
        public override async System.Threading.Tasks.Task DonePop(object popToView)
        {
            try
            {
                // Important if this View is the only one for display - this allows us to pop
                // back if we're replaced in higher level logic (e.g. VerifyViewModel)
                if (popToView != this)
                {
                    // Awaiting the pop before notifying the parent keeps the pages unwinding in
                    // order, one level at a time.
                    await navigation.PopAsync();

                    await parentViewModel.DonePop(this.popToView);
                }
            }
            catch (Exception exception)
            {
                // Failures during pop, such as a null navigation or parent, are logged and
                // swallowed.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + exception.Message);
            }
        }
        #endregion
    }
}
