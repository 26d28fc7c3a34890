/*
 * A TableView subclass whose constructor adds nothing to the base behaviour.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class CustomTableView : TableView
	{
		public CustomTableView()
		{
		}
	}
}
