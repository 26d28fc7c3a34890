using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// SelectableCell can be placed in a ListView to allow the user to multi-select one or more items.
    /// </summary>
    public class SelectableCell : ViewCell
    {
        #region Protected properties
        /// <summary>
        /// The cell's own content goes in here; subclasses fill this view on the right of the
        /// checkbox.
        /// </summary>
        protected ContentView contentView;
        protected String normalImagePath;
        protected String selectedImagePath;
        protected CheckBoxView checkBox;
        protected const double checkBoxHorizontalPadding = 10;
        #endregion

        #region Public properties
        /// <summary>
        /// Property representing the selectable cell state. Whether it is selected or not
        /// NOTE: set the property names as defined in the constructor (works
        /// oddly in Xamarin.Forms custom renderer otherwise)
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set
            {
                // Skips redundant sets so the change handler, which toggles rather than sets the
                // checkbox, runs once per real change.
                if (IsSelected == value)
                {
                    return; // Do nothing - no change
                }

                SetValue(IsSelectedProperty, value);
                OnPropertyChanged("IsSelected");
            }
        }

        #endregion

        #region Constructors
        public SelectableCell()
        {
            // Set up the checkbox that will be shown on the left side of the cell
            checkBox = new CheckBoxView(false);
            // Touch on the checkbox is disabled so taps reach the cell and only OnTapped changes
            // selection.
            checkBox.enableTouch(false);

            // Set up the content we'll show with the cell that won't automatically get deselected on tap.
            contentView = new ContentView();

            // Add the checkbox on the left and the traditional cell content on the right of a horizontal stack.
            var view = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(checkBoxHorizontalPadding, 0),
                Children = {
                    checkBox,
                    contentView
                }
            };

            View = view;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The checkbox is toggled, not set from newValue, so it stays correct only while it starts
        /// unchecked, matching the default false.
        /// </summary>
        static void IsSelectedChanged(BindableObject obj, object oldValue, object newValue)
        {
            // If the value of the IsSelected property changed, toggle the check mark.
            var cell = obj as SelectableCell;

            if (cell != null)
            {
                // Boxed bools are compared by reference here, so this check does not compare the
                // values.
                if (newValue != oldValue)
                {
                    cell.checkBox.toggle();
                }
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Each tap flips IsSelected, which through the two-way binding updates the source and then
        /// toggles the checkbox.
        /// </summary>
        protected override void OnTapped()
        {
            base.OnTapped();

            // Toggle the IsSelected state on each tap.
            IsSelected = !IsSelected;
        }
        #endregion

        /// <summary>
        /// Property to track whether the cell is currently selected or not.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create("IsSelected", typeof(bool),
        typeof(SelectableCell), false, BindingMode.TwoWay, propertyChanged: IsSelectedChanged);

    }
}
