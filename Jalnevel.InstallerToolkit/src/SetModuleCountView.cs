/*
 * Lets the user set the expected module (PCU) count of a system that is loaded from the database
 * by id. The picker lists 101 consecutive counts placed around the stored count and never below
 * the number already scanned. Save converts the picked index back to a count, stores it on the
 * system, writes the system to the database, pops the modal and reports the count through
 * OnCountSet. Cancel reports 0 through OnCancel and pops. DonePop takes part in unwinding the
 * navigation stack together with the parent view model.
 */
using System;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class SetModuleCountView : BaseContentPage
    {
        private SetModuleCountViewModel SetModuleCountViewModel;
        private BaseViewModel parentViewModel;
        /// <summary>
        /// Both callbacks are invoked directly, so callers must supply non-null delegates.
        /// </summary>
        private Action<int> OnCountSet;
        private Action<int> OnCancel;
        private StackLayout pageLayout;
        private JalnevelSystem system;
        private Picker picker;
        /// <summary>
        /// This is the lower bound for the picker values and is also substituted into the
        /// description text.
        /// </summary>
        private int numPcusScanned = 1;
        /// <summary>
        /// Index i of the picker means the count i + pickerStartingValue. The value is set in
        /// makePageLayout, which has to run before the selection is saved.
        /// </summary>
        private int pickerStartingValue = 1;

        public SetModuleCountView(BaseViewModel parentViewModel, int systemId, int numPcusScanned, Action<int> OnCountSet, Action<int> OnCancel, object popToView)
        {
            // Any exception, for example from an unknown systemId, is logged and swallowed, and
            // the page may then have no content or picker.
            try
            {
                this.parentViewModel = parentViewModel;
                this.OnCountSet = OnCountSet;
                this.OnCancel = OnCancel;
                this.numPcusScanned = numPcusScanned;
                this.system = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
                NavigationPage.SetHasNavigationBar(this, true);
                SetModuleCountViewModel = new SetModuleCountViewModel(this.Navigation, parentViewModel, popToView);
                this.BindingContext = SetModuleCountViewModel;
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
                Title = "";

                this.pageLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Padding = 10,
                    Spacing = 20,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Orientation = StackOrientation.Vertical
                };
                makePageLayout(pageLayout);
                Content = pageLayout;
            }catch(Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetModuleCountView Exception message = " + ex.Message);
            }
        }

        private void SaveCurrentSelectionAndLeave()
        {
            // The index is mapped back to a count: with a start of 70, index 50 stores 120.
            this.system.Expected_PCU_Count = picker.SelectedIndex + pickerStartingValue;
            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(this.system);
            // The pop is not awaited, so OnCountSet runs while the modal is closing.
            Navigation.PopModalAsync();
            OnCountSet(this.system.Expected_PCU_Count);
        }

        #region Override Methods for Xamarin.Forms.Page

        protected override void OnAppearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetModuleCountView.OnAppearing() called");
            base.OnAppearing();
            // Relies on the picker created in makePageLayout; it focuses the picker each time the
            // page appears.
            picker.Focus();
        }

        #endregion

        private void makePageLayout(StackLayout mainLayout)
        {

            Label description = new Label()
            {
                Text = JalnevelLocalization.GetLocalizedString("TotalNumberOfModulesDescription"),
                StyleId = "SetModuleCountDescriptionLabel",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                FontSize = 14
            };
            // The localized text contains a "#{numberScanned}" placeholder, which is replaced with
            // the scanned count.
            description.Text = description.Text.Replace("#{numberScanned}", numPcusScanned.ToString());

            picker = new Picker()
            {
                Title = JalnevelLocalization.GetLocalizedString("TargetMicrosPlaceholder"),
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            // Example: stored count 120 and 80 scanned give a start of 70 and entries 70 to 170.
            // Stored 20 and 30 scanned raise the start to 30, and the first entry is selected.
            // Stored 0 and 0 scanned give -50, which is raised to 0 and then to 1. Because the
            // start is at least the stored count minus 50, the selected index stays between 0 and
            // 50.
            pickerStartingValue = this.system.Expected_PCU_Count - 50;
            if (pickerStartingValue < this.numPcusScanned) { pickerStartingValue = this.numPcusScanned; }
            if (pickerStartingValue == 0) { pickerStartingValue = 1; }
            int pickerUpperBound = pickerStartingValue + 100;
            for (int pickerValue = pickerStartingValue; pickerValue <= pickerUpperBound; pickerValue++)
            {
                picker.Items.Add(pickerValue.ToString());
            }
            // The index maps back to the stored count, so the current value shows as selected;
            // a stored count below the start value selects the first entry.
            picker.SelectedIndex = Math.Max(0, this.system.Expected_PCU_Count - pickerStartingValue);
            // These handlers only log; the selection is read only when Save is pressed.
            picker.SelectedIndexChanged += delegate
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Picker - SelectedIndexChanged");
            };
            picker.Focused += delegate
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Picker - Focused");
            };
            picker.Unfocused += delegate
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Picker - Unfocused");
            };
            Button cancelButton = new Button()
            {
                Text = JalnevelLocalization.GetLocalizedString("Cancel"),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                StyleId = "CancelButton",
                WidthRequest = 280
            };
            cancelButton.Clicked += (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Cancel Button Pressed");
                // The cancel callback always receives 0 and runs before the pop is started.
                OnCancel(0);
                Navigation.PopModalAsync();
                return;
            };
            Button saveButton = new Button()
            {
                Text = JalnevelLocalization.GetLocalizedString("Save"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                StyleId = "SaveButton",
                WidthRequest = 280
            };
            saveButton.Clicked += (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Save Button Pressed");
                SaveCurrentSelectionAndLeave();
                return;
            };
            mainLayout.Children.Add(description);
            mainLayout.Children.Add(picker);
            mainLayout.Children.Add(saveButton);
            mainLayout.Children.Add(cancelButton);
        }

        /// <summary>
        /// If this page is not the target, it pops itself from the non-modal stack and hands the
        /// same target to the parent view model to continue unwinding. If this page is the target,
        /// nothing happens, and errors are only logged.
        /// </summary>
        public async Task DonePop(object popToView)
        {
            try
            {
                if (popToView != this)
                {
                    await Navigation.PopAsync();
                    await parentViewModel.DonePop(popToView);
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + ex.Message);
            }
        }
    }
}
