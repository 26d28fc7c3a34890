/*
 * Holds the layout name chosen for an array as SelectedString, which raises change notification,
 * along with the context the page was opened from. One constructor stores an AddArrayViewModel and
 * the other a JalnevelArray, leaving the other field null; both record whether an array is being
 * edited. Disconnect closes the page by popping the modal stack.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using System.Timers;

namespace Jalnevel.InstallerToolkit
{
    public class ArrayPickerView : BaseContentPage
    {
        private string selectedString;

        /// <summary>
        /// Bindings see PropertyChanged only through this setter; the constructors assign the
        /// backing field directly, which raises nothing.
        /// </summary>
        public string SelectedString
        {
            get
            {
                return selectedString;
            }
            set
            {
                // Ordinal comparison, so only a real change raises PropertyChanged.
                if (string.Equals(selectedString, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.selectedString = value;
                OnPropertyChanged("SelectedString");
            }
        }

        /// <summary>
        /// Set only by the first constructor, so it is null when the page was built from a
        /// JalnevelArray.
        /// </summary>
        public AddArrayViewModel addArrayViewModel;
        public JalnevelArray array;
        public bool isEditArray;

        public ArrayPickerView(string clickedLayoutName, AddArrayViewModel addArrayViewModel, bool isEditArray)
        {
            try
            {
                // Set on the field, not the property, so no change event fires while constructing.
                this.selectedString = clickedLayoutName;
                this.addArrayViewModel = addArrayViewModel;
                this.isEditArray = isEditArray;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayPickerView Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Used when an array is passed instead of a view model; addArrayViewModel stays null.
        /// </summary>
        public ArrayPickerView(string clickedLayoutName, JalnevelArray array, bool isEditArray)
        {
            try
            {
                this.selectedString = clickedLayoutName;
                this.array = array;
                this.isEditArray = isEditArray;

            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayPickerView Exception message = " + ex.Message);
            }

        }

        /// <summary>
        /// Pops a modal page, so this page must have been shown modally.
        /// </summary>
        public async void Disconnect()
        {
            try
            {
                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, since an async void method has no caller to
                // receive them.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Disconnect Exception message = " + ex.Message);
            }
        }
    }
}
