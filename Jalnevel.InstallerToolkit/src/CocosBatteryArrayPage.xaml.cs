/*
 * Shows a battery array in arrayView and keeps a serial label in step with the selected node. The
 * constructor hands the array and chosen battery to the view, then wires two handlers: a scan
 * button that opens a modal scanner and writes the scanned serial onto the selected battery node,
 * and a node-list listener that refreshes the label from whichever node is selected. Both handlers
 * do their work on the main thread because they change the UI.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.CocosSharp;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public partial class CocosBatteryArrayPage : BaseContentPage
	{
		public CocosBatteryArrayPage(JalnevelAcbArray array, JalnevelAcBattery selectedNode)
		{
			InitializeComponent();

			arrayView.array = array;
			arrayView.selectedNode = selectedNode;

			if(selectedNode != null)
            {
				serialLabel.Text = "Serial: " + selectedNode.Serial_Number;
            }
            else
            {
				serialLabel.Text = "No Serial Number";
            }

			//subscribe to button
			scanSerialButton.Clicked += (sender, e) => {
				Device.BeginInvokeOnMainThread(async () =>
				{					 
					var stackCleanup = false;
					ScanPage scanView = new ScanPage(stackCleanup, ScanType.ACB);
					var scanPageNav = new NavigationPage(scanView);
					scanPageNav.BarBackgroundColor = Color.Black;
					scanPageNav.BarTextColor = Color.White;

					// The scanner is pushed before ScanAsync is awaited, so its page is on screen
					// while the scan result is pending.
					await Navigation.PushModalAsync(scanPageNav);
					var scannedData = await scanView.ScanAsync();
										
					if (scannedData.ScanSuccessful)
					{
						// Only the first node marked selected is used; if none is selected, or it
						// is not a BatteryNode, the scanned serial is dropped.
						var selectedItem = arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault();
						if (selectedItem is BatteryNode acbNode)
						{
							// A new battery object replaces whatever battery the node held,
							// reusing the node's id as BatteryId.
							var battery = new JalnevelAcBattery()
							{
								BatteryId = acbNode.id,
								Serial_Number = scannedData.AcbSerialNumber
							};
							acbNode.battery = battery;
							serialLabel.Text = "Serial: " + battery.Serial_Number;
							arrayView.updateView();
						}
					}
				});			
			};

			//subscribe to nodes changed
			arrayView.nodes.ListChanged += (sender, e) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Nodes changed");
					var selectedItem = arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault();
					if (selectedItem is BatteryNode acbNode)
					{
						// A selected node with no battery, or a battery with a null serial, falls
						// back to the placeholder text.
						if(acbNode.battery != null && acbNode.battery.Serial_Number != null)
                        {
							serialLabel.Text = "Serial: " + acbNode.battery.Serial_Number;
                        }
                        else
                        {
							serialLabel.Text = "No Serial Number";
						}
					}
				});
			};
		}
	}
}
