using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class SelectStringPage<T> : BaseContentPage
    {
        /// <summary>
        /// Plain text cell for the generic item list of this page.
        /// </summary>
        public class ItemTextCell : TextCell
        {
            public ItemTextCell()
            {
            }
        }

        /// <summary>
        /// Separate text cell type for state or province rows.
        /// </summary>
        public class StateProvinceTextCell : TextCell
        {
            public StateProvinceTextCell()
            {
            }
        }
    }
}
