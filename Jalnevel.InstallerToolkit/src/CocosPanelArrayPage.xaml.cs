/*
 * Shows one array of nodes in a CocosSharp view and lets the user add, move, rotate and remove
 * nodes, then scan serial numbers into the empty ones by camera or by typed entry. A node is
 * treated as a panel with an inverter when the array is exactly a JalnevelArray, and as a battery
 * otherwise. Removals are collected in pending lists and the edited flag, and are written to the
 * database only when save succeeds. A scan is started from the scan or toggle button and runs
 * beginScan, which loops: it awaits either the camera or a TaskCompletionSource that the
 * typed-entry handlers complete. It stores each result at once and moves the selection to the
 * nearest empty node, until none are left or the wait is cancelled. GetEntry must create the
 * completion source before typed entry can resolve it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CocosSharp;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.CocosSharp;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit {

	public partial class CocosPanelArrayPage : BaseContentPage {

		/// <summary>
		/// Either a JalnevelArray or another ArrayInterface. The exact-type checks below send any
		/// other type, subclasses included, down the battery paths.
		/// </summary>
		private ArrayInterface array;
		/// <summary>
		/// Gets each node filled by beginScan and is emptied whenever cancelScan runs.
		/// </summary>
		private System.Collections.Generic.List<JalnevelProductNode> nodesScannedThisSession = new System.Collections.Generic.List<JalnevelProductNode> ();

		/// <summary>
		/// Holds only nodes with a nonzero id, since nodes made by addModule start at id 0 and were
		/// never stored. save removes these from the database.
		/// </summary>
		private System.Collections.Generic.List<JalnevelProductNode> nodesToDelete = new System.Collections.Generic.List<JalnevelProductNode> ();
		/// <summary>
		/// Serial numbers of devices detached by DeleteDevice. save deletes the matching inverters
		/// only for panel arrays, but clears the list in both cases.
		/// </summary>
		private System.Collections.Generic.List<string> devicesToDelete = new System.Collections.Generic.List<string> ();

		/// <summary>
		/// Set and cleared by arrayEdited and save on the main thread. When true, closing the page
		/// or starting a scan first asks about unsaved changes.
		/// </summary>
		private bool edited = false;
		/// <summary>
		/// Set by addModule and read by arrayEdited as a pending change.
		/// </summary>
		private bool nodeAdded = false;

		/// <summary>
		/// Decides whether each beginScan iteration waits for typed entry through GetEntry or for
		/// the camera through scanView.
		/// </summary>
		private bool manualEntry = false;

		/// <summary>
		/// Replaced by every GetEntry call. It is completed by SerialNumberEntryCompleted, or
		/// cancelled by the toggle button, which ends the waiting loop.
		/// </summary>
		private System.Threading.Tasks.TaskCompletionSource<ScannedData> tcs = null;
		/// <summary>
		/// Serials found in this system's ready, waiting and failed RMA lists. Removing a node
		/// whose device serial appears here is refused.
		/// </summary>
		private System.Collections.Generic.List<string> lockedSerials = new System.Collections.Generic.List<string>();

		/// <summary>
		/// Builds the locked-serial list, sets up the page for panels or batteries, and wires every
		/// control. The pending lists and flags start empty, so a new page starts unedited.
		/// </summary>
		public CocosPanelArrayPage(ArrayInterface array, DeviceInterface selectedNode = null) {
			this.array = array;

			RmaList rmaList = new RmaList();
			// The system record supplies the EnlightenSystemId that the RMA lookup is keyed on.
			JalnevelSystem sys = Configuration.Instance.JalnevelDatabase.GetSystemById(array.GetSystemId());
			rmaList.GetAcmRmasFromDbForEnlightenId(sys.EnlightenSystemId);
			// Each of the three RMA lists may be null or empty and is then skipped. A serial
			// listed twice only adds a duplicate that Contains ignores.
			if (rmaList.readyAcmRmas != null && rmaList.readyAcmRmas.Count > 0) {
				foreach (AcmRma rma in rmaList.readyAcmRmas) {
					lockedSerials.Add(rma.pcuSerial);
				}
			}
			if (rmaList.waitingAcmRmas != null && rmaList.waitingAcmRmas.Count > 0) {
				foreach (AcmRma rma in rmaList.waitingAcmRmas) {
					lockedSerials.Add(rma.pcuSerial);
				}
			}
			if (rmaList.failedAcmRmas != null && rmaList.failedAcmRmas.Count > 0) {
				foreach (AcmRma rma in rmaList.failedAcmRmas) {
					lockedSerials.Add(rma.pcuSerial);
				}
			}


			NavigationPage.SetHasNavigationBar (this, false);
			BackgroundColor = Color.FromHex(ColorCodes.COCOS_ARRAY_VIEW_BACKGROUND);

			InitializeComponent();

			if (array.GetType () == typeof(JalnevelArray)) {

				string country = Configuration.Instance.JalnevelDatabase.GetSystemById(array.GetSystemId()).Country;

				// Sets the direction based on the hemisphere
				bool northernHemisphere = Configuration.Instance.JalnevelDatabase.IsNorthernHemisphere (country);
				// The label names the hemisphere's sun-facing direction: "S" in the north, "N" in
				// the south.
				if (northernHemisphere) {
					directionLabel.Text = "S";
				} else {
					directionLabel.Text = "N";
				}

				// Sets the direction based on the hemisphere
				int hemisphereOffset = northernHemisphere ? 0 : 180;
				// For example, an azimuth of 90 gives 270 in the north and 270 + 180 = 450 in the
				// south, which turns the image the same way as 90.
				int azimuthOffset = 360 - ((JalnevelArray)array).Azimuth;
				int degreesRotation = azimuthOffset + hemisphereOffset;

				directionImage.Rotation = degreesRotation;
				// The scan type is fixed here, before any scan can start.
				scanView.scanType = ScanType.PCU;
			} else {
				directionLabel.IsVisible = false;
				directionImage.IsVisible = false;
				scanView.scanType = ScanType.ACB;
			}
			scanView.auto = true;
			scanView.autoAccept = false;

			arrayView.array = array;
			arrayView.selectedNode = selectedNode;
			arrayView.perimeter = 100;
			arrayView.allowSelect = true;
			arrayNameLabel.Text = array.GetName ();

			// All three entry hooks lead to the same handler. Because it uses TrySetResult, a
			// second completion for an already resolved entry does not throw.
			manualDeviceEntry.OnCompleteAction = () => {
				SerialEntryAction ();
			};

			manualDeviceEntry.Completed += (sender, e) => {
				SerialEntryAction ();
			};

			manualDeviceEntry.handler += (sender, e) => {
				SerialEntryAction ();
			};

			// Close the array viewer
			var closeButtonGestureRecognizer = new TapGestureRecognizer ();
			// With unsaved edits, answer 1 leaves without saving. Answer 2 leaves only if save
			// succeeds, so an overlap keeps the user here. Any other answer stays. The navigation
			// bar hidden in the constructor is restored before popping.
			closeButtonGestureRecognizer.Tapped += async (sender, e) => {
				if (edited) {
					int result = await ToolkitAlerts.DisplayAlertWithIdAsync ("UnsavedChanges");
					if (result == 1) {
						NavigationPage.SetHasNavigationBar (this, true);
						await Navigation.PopAsync ();
					} else if (result == 2) {
						if (await save ()) {
							NavigationPage.SetHasNavigationBar (this, true);
							await Navigation.PopAsync ();
						}
					}
				} else {
					NavigationPage.SetHasNavigationBar (this, true);
					await Navigation.PopAsync ();
				}
			};
			closeButton.GestureRecognizers.Add (closeButtonGestureRecognizer);

			var cancelGestureRecognizer = new TapGestureRecognizer ();
			cancelGestureRecognizer.Tapped += (sender, e) => {
				cancelScan ();
			};
			cancelScanButton.GestureRecognizers.Add (cancelGestureRecognizer);

			// Leaving typed entry cancels the pending entry, so the running loop's await throws
			// TaskCanceledException and that loop ends. Leaving camera mode stops the camera scan.
			// Either way a fresh beginScan loop is then started in the new mode.
			toggleEntryButton.Clicked += async (sender, e) => {
				if (manualEntry) {
					tcs.TrySetCanceled ();
					manualEntry = false;
					scanViewContainer.IsVisible = true;
					manualScanView.IsVisible = false;
					toggleEntryButton.Text = JalnevelLocalization.GetLocalizedString ("Manual");


				} else {
					scanView.cancelScan ();
					manualEntry = true;
					scanViewContainer.IsVisible = false;
					manualScanView.IsVisible = true;
					manualDeviceEntry.Focus ();
					toggleEntryButton.Text = JalnevelLocalization.GetLocalizedString ("Cancel");
				}

				await beginScan ();

			}; 

			addButton.Clicked += addModule;

			removeButton.Clicked += async (sender, e) => {
				// Delete Module (node)
				try {
					// If nothing is selected this is null, and the next line throws into the outer
					// catch, which only logs it.
					JalnevelProductNode selectNode = arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault();
					bool hasInverter = selectNode.isPopulated();
					// A device under an RMA cannot be removed, with or without its node.
					if (lockedSerials != null && hasInverter && lockedSerials.Contains(selectNode.currentSerialNumber())) {
						ToolkitAlerts.DisplayAlertWithId("MicroinverterDeleteBlockedByRma");
						return;
					}
					if (hasInverter) {
						// Has inverter
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.deleteButtonGestureRecognizer(): Not last module. Has inverter.");

						int answer = 0;
						// For a populated node the alert answers mean: 1 removes only the device,
						// 2 removes node and device, and 0 cancels.
						if (array.GetType () == typeof(JalnevelArray)) {
							answer = await ToolkitAlerts.DisplayAlertWithIdAsync("ConfirmDeleteQuestion");
						} else {
							answer = await ToolkitAlerts.DisplayAlertWithIdAsync("ConfirmDeleteQuestionBattery");
						}

						switch (answer) {
						case 1:
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Deleting inverter");
							DeleteDevice(arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault());
							break;
						case 2:
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Deleting module and inverter");
							DeleteModule(arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault());
							break;
						case 0:
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Delete cancelled");
							break;
						default:
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: WARNING: Unexpected answer received: " + answer);
							break;
						}
					} else {
						// Has no inverter
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.deleteButtonGestureRecognizer(): Not last module. No inverter.");

						// For an empty node the answers are ordered the other way round: 0 deletes
						// the node and 1 cancels.
						int answer = 0;
						if (array.GetType () == typeof(JalnevelArray)) {
							answer = await ToolkitAlerts.DisplayAlertWithIdAsync ("DeleteModuleQuestion");
						} else {
							answer = await ToolkitAlerts.DisplayAlertWithIdAsync ("DeleteBatteryQuestion");
						}

						DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: answer: " + answer);
						try {
							if (answer == 0) {
								DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Deleting module");
								DeleteModule (arrayView.nodes.ToList ().Where (item => item.selected == true).FirstOrDefault ());
							} else if (answer == 1) {
								DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Delete cancelled");
							} else {
								DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: WARNING: Unexpected answer received: " + answer);

							}
						} catch (Exception error) {
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Exception message = " + error.Message);
						}
					}
				} catch (Exception ex) {
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Node View deleteButtonGestureRecognizer exception::" + ex.Message);
				}
			};

			if (array.GetType () == typeof(JalnevelArray)) {
				// Rotation flips between 0 and 90. The comparison uses the truncated value, so any
				// angle other than 0 (for example 45) returns to 0. Overlap is checked again
				// because a turned panel covers a different area.
				rotateButton.Clicked += (sender, e) => {
					JalnevelProductNode node = arrayView.nodes.ToList ().Where (item => item.selected == true).FirstOrDefault ();
					if (node != null) {
						if ((int)node.Rotation == 0) {
							node.Rotation = 90.0f;
						} else {
							node.Rotation = 0.0f;
						}
						arrayView.detectOverlapAll ();
						arrayEdited ();
					}
				};
			} else {
				rotateButton.IsVisible = false;
			}

			// The locator page gets the same node list the view is drawing.
			searchButton.Clicked += (sender, e) => {
				Device.BeginInvokeOnMainThread (() => {
					Navigation.PushModalAsync(new CocosLocateNodeView(arrayView.nodes));
				});
			};

			scanButton.Clicked += async (sender, e) => {
				// Note: scanType must be set before calling this function.
				bool shouldScan = false;
				// Unsaved edits must be saved first. Scanning goes ahead only if the user answers
				// 1 and save reports no overlap.
				if (edited) {
					if (await ToolkitAlerts.DisplayAlertWithIdAsync ("UnsavedChangesScan") == 1) {
						if (await save ()) {
							shouldScan = true;
						}
					} 
				} else {
					shouldScan = true;
				}
				if (shouldScan) {

					// Nothing starts unless camera access is granted, even when typed entry will
					// be used.
					bool success = await DependencyService.Get<IDeviceInfo> ().GetCameraAuthorization (true);

					if (success) {
						if (arrayView.nodes.ToList ().Where (item => item.selected == true).FirstOrDefault () != null) {
							// User has selected a node to start scanning into
							startScaning ();
						} else {
							// Nothing selected, default to the first
							arrayView.selectUpperLeft ();

							// Scan
							startScaning ();
						}
					}
				}
			};


			// Only panel arrays can be edited through EditArrayView. The button is hidden for
			// batteries.
			if (array.GetType () == typeof(JalnevelArray)) {
				TapGestureRecognizer editButtonGestureRecognizer = new TapGestureRecognizer ();
				editButtonGestureRecognizer.Tapped += (sender, e) => {
					Device.BeginInvokeOnMainThread (() => {
						if (array.GetType () == typeof(JalnevelArray)) {
							Navigation.PushAsync (new EditArrayView ((JalnevelArray)array));
						}

					});
				};
				editButton.GestureRecognizers.Add (editButtonGestureRecognizer);
			} else {
				editButton.IsVisible = false;
			}

			saveButton.Clicked += async (sender, e) => {
				await save ();
			};

			// Moves and selections made inside the array view come back through these two
			// callbacks.
			arrayView.arrayEdited += arrayEdited;
			arrayView.nodeSelected += nodeSelected;

			// Update the labels and the scan button when the nodes change
			arrayView.nodes.ListChanged += (object sender, ListChangedEventArgs e) => {
				// Runs on the main thread because it updates controls.
				Device.BeginInvokeOnMainThread (() => {
					try {
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Nodes changed");

						JalnevelProductNode selectedProduct = arrayView.nodes.ToList ().Where (item => item.selected == true).FirstOrDefault ();
						// Only a selected panel changes the label here. A selected battery keeps
						// its current label.
						if (selectedProduct is PanelNode) {
							JalnevelInverter inverter = ((PanelNode)selectedProduct).inverter;
							if (inverter != null) {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("SerialLabel").Replace ("%{serialNumber}", inverter.Serial_Number);
							} else {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("NoSerialNumberMico");
							}
						}
						if (array.GetType () == typeof(JalnevelArray)) {
							modulesLabel.Text = JalnevelLocalization.GetLocalizedString ("NumberOfModules") + " " + arrayView.nodes.Count.ToString ();
						} else {
							modulesLabel.Text = JalnevelLocalization.GetLocalizedString ("NumberOfBatteries") + " " + arrayView.nodes.Count.ToString ();
						}
						System.Collections.Generic.List<JalnevelProductNode> scannedNodes = arrayView.nodes.ToList().Where(item => item.isPopulated()).ToList();
						scannedLabel.Text = JalnevelLocalization.GetLocalizedString ("ScannedModules") + " " + scannedNodes.Count.ToString ();

						// The scan button is disabled once every node holds a device, for example
						// 12 populated of 12.
						if (arrayView.nodes.ToList().Where(item => item.isPopulated()).ToList().Count >= arrayView.nodes.Count()) {
							scanButton.IsEnabled = false;
						} else {
							scanButton.IsEnabled = true;
						}
					} catch (Exception ex) {
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "ListChanged: Unable to update based on array change due to Exception");
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Exception: " + ex.ToString());
					}
				});
			};
		}

		/// <summary>
		/// An async void handler for the entry events. It keeps focus in the field so the next
		/// serial can be typed right away.
		/// </summary>
		private async void SerialEntryAction() {
			DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "Manual Entry returned");
			manualDeviceEntry.Focus();
			await SerialNumberEntryCompleted ();

		}

		/// <summary>
		/// Validates typed text and resolves the pending GetEntry wait only for a well-formed
		/// serial not already in the database. Otherwise it plays the failure sound and shows an
		/// alert.
		/// </summary>
		private async Task SerialNumberEntryCompleted() {
			if (!String.IsNullOrEmpty (manualDeviceEntry.Text)) {
				// Trimming lets a serial with stray spaces still parse. Null text becomes an empty
				// string, which fails parsing below.
				manualDeviceEntry.Text = manualDeviceEntry.Text.Trim ();
			} else {
				manualDeviceEntry.Text = "";
			}

			ScannedData results = ScannedStringParserUtility.ParseSerialString (manualDeviceEntry.Text);

			if (!results.ScanSuccessful || String.IsNullOrEmpty (results.PcuSerialNumber)) {
				DependencyService.Get<IAudioService> ().playFailureAudio ();
				Dictionary<string, string> substitutionDictionary = new Dictionary<string, string> ();
				substitutionDictionary.Add ("%{serialNumber}", results.RawData);
				await ToolkitAlerts.DisplayAlertWithIdAsync ("InvalidSerialNumber", substitutionDictionary);
			} else if (Configuration.Instance.JalnevelDatabase.IsSerialNumberInDb (results.PcuSerialNumber)) {
				JalnevelSystem duplicatedSystem = Configuration.Instance.JalnevelDatabase.GetSystemWithSN (results.PcuSerialNumber);
				DependencyService.Get<IAudioService> ().playFailureAudio ();
				Dictionary<string, string> substitutionDictionary = new Dictionary<string, string> ();
				substitutionDictionary.Add ("%{serialNumber}", results.PcuSerialNumber);
				substitutionDictionary.Add ("%{systemName}", duplicatedSystem.SystemName);
				await ToolkitAlerts.DisplayAlertWithIdAsync ("DuplicateSerialNumber", substitutionDictionary);
			} else {
				// TrySetResult does nothing if this wait was already completed or cancelled.
				tcs.TrySetResult (results);
			}
			// With soft-keyboard input the field is cleared after every attempt, valid or not.
			// With other inputs the text stays.
			if(Configuration.Instance.ScanningInput == Configuration.ScanningInputDevice.SoftKeyboard){
				manualDeviceEntry.Text = "";
			}
		}

		/// <summary>
		/// Each call replaces the field, so only the newest wait can be completed or cancelled.
		/// </summary>
		private Task<ScannedData> GetEntry() {
			tcs = new TaskCompletionSource<ScannedData>();
			return tcs.Task;
		}

		/// <summary>
		/// Restores the normal layout: the array view spans two rows again, the scan controls hide,
		/// and the toolbar and close button return. The session list is cleared at once, while the
		/// UI changes are queued to the main thread.
		/// </summary>
		private void cancelScan() {
			Device.BeginInvokeOnMainThread(() => {
				if(!manualEntry) {
					scanViewContainer.IsVisible = false;
				} else {
					manualScanView.IsVisible = false;
					manualDeviceEntry.Unfocus();
					manualEntry = false;
				}
				Grid.SetRowSpan(arrayView, 2);
				cancelScanButton.IsVisible = false;
				toggleEntryButtonContainer.IsVisible = false;
				closeButton.IsVisible = true;
				arrayControls.IsVisible = true;
				scanView.cancelScan ();
				scanView.clearLastscanned();
				arrayView.scanning = false;
			});
			nodesScannedThisSession.Clear();
		}

		/// <summary>
		/// Detaches the device from a node without removing the node, and queues the device serial
		/// for save. A panel loses its inverter object. A battery keeps its object but its serial
		/// is blanked. An empty node is only logged.
		/// </summary>
		private void DeleteDevice(JalnevelProductNode node){
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DeleteInverter() called");
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "DeleteInverter: Deleting inverter on node with nodeId: " + node.id);

			if (node.isPopulated ()) {
				if (array.GetType () == typeof(JalnevelArray)) {
					// Add Inverter to the devices to delete list
					devicesToDelete.Add(((PanelNode)node).inverter.Serial_Number);

					((PanelNode)node).inverter = null;
					node.setImageBasedOnStatus();
				} else {
					devicesToDelete.Add(((BatteryNode)node).battery.Serial_Number);
					// Note: This sets the serial number to empty string and technically just assigns a blank serial number when the microinverter is deleted.
					((BatteryNode)node).battery.Serial_Number = String.Empty;
					node.setImageBasedOnStatus();
				}
				// The edit state and the toolbar are refreshed so the node now shows as empty and
				// can be scanned.
				arrayEdited ();
				nodeSelected (node);

			} else {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: WARNING: Node does not have an inverter. nodeId: " + node.id);
			}
		}

		/// <summary>
		/// Removes a node from the view and the list. Its device is detached first so the serial is
		/// queued too. Only nodes with an id are queued for database removal.
		/// </summary>
		private void DeleteModule(JalnevelProductNode node) {
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.DeleteModule() called");
			DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.DeleteModule: Deleting module with nodeId: " + node.id);
			// If node is an existing node then add it to the array to deletedNode to be removed later on save
			if (node.isPopulated ()) {
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "NodeView.DeleteModule: The module has an inverter. Deleting the inverter.");
				DeleteDevice (node);
			}

			if (node.id != 0) {
				nodesToDelete.Add (node);
			}

			// Takes the node out of the drawn scene before it leaves the list, and removing it
			// from the list raises ListChanged, which refreshes the count labels.
			node.RemoveFromParent (true);


			arrayView.nodes.Remove (node);
			// Check for overlap
			arrayView.detectOverlapAll ();
			arrayEdited ();
			// Deselect module, just in case
			nodeSelected (null);
		}

		/// <summary>
		/// Adds an empty node to the left of the leftmost node. Ties on X are broken by the smaller
		/// Y. This reads nodes[0], so it assumes at least one node, which holds while the remove
		/// button is disabled at a single node.
		/// </summary>
		private void addModule(object sender, EventArgs e) {
			nodeAdded = true;
			JalnevelProductNode lowerLeftNode = arrayView.nodes [0];
			arrayView.nodes.ToList ().ForEach (node => {
				if ((int)node.Position.X < (int)lowerLeftNode.Position.X || ((int)node.Position.X == (int)lowerLeftNode.Position.X && node.PositionY < lowerLeftNode.Position.Y)) {
					lowerLeftNode = node;
				}
			});

			JalnevelProductNode newNode;

			if (array.GetType () == typeof(JalnevelArray)) {
				// Id 0 marks a node that has never been stored, which DeleteModule relies on.
				newNode = (JalnevelProductNode)new PanelNode (0);
				// Set position
				if ((int)lowerLeftNode.Rotation == 0) {
					// A rotated panel is as wide as its unrotated height. For example, with the
					// leftmost panel at X=200 and a width of 100, the new node goes to X=100.
					newNode.PositionX = lowerLeftNode.PositionX - PanelNode.ScaledWidth;
				} else {
					newNode.PositionX = lowerLeftNode.PositionX - PanelNode.ScaledHeight;
				}
			} else {
				newNode = (JalnevelProductNode)new BatteryNode (0);
				((BatteryNode)newNode).battery = new JalnevelAcBattery () {
					ArrayId = array.GetId ()
				};
				newNode.PositionX = lowerLeftNode.PositionX - BatteryNode.ScaledWidth;
			}

			newNode.PositionY = lowerLeftNode.PositionY;

			newNode.selected = true;

			// The new node is already marked selected, so the toolbar switches to node mode
			// through nodeSelected below.
			arrayView.addNode (newNode);

			// Check for overlap
			arrayView.detectOverlapAll ();
			arrayEdited ();

			nodeSelected (newNode);

			// Once there are two or more nodes, one can be removed.
			if (arrayView.nodes.Count > 1) {
				removeButton.IsEnabled = true;
			}
		}

		// Shows the save button when the array has been edited and hides it otherwise
		private void arrayEdited() {
			// A change counts if anything is queued for deletion, a node was added, or any node's
			// position or rotation differs from its original after truncation to int. For example,
			// moving from 10.2 to 10.8 still reads as 10 and is not a change.
			bool hasModuleChanged = false;
			if (nodesToDelete.Count > 0 || devicesToDelete.Count > 0 || nodeAdded) {
				hasModuleChanged = true;
			}
			foreach (var node in arrayView.nodes) {
				if ((int)node.OriginalPositionX != (int)node.PositionX || (int)node.OriginalPositionY != (int)node.PositionY || (int)node.OriginalRotation != (int)node.Rotation) {
					hasModuleChanged = true;
				}
			}
			if(hasModuleChanged) {
				// The flag is written inside the queued callback, so code that reads edited right
				// after this call may still see the old value.
				Device.BeginInvokeOnMainThread (() => {
					edited = true;
					saveButton.IsVisible = true;
				});
			} else {
				Device.BeginInvokeOnMainThread (() => {
					edited = false;
					saveButton.IsVisible = false;
				});
			}
		}

		/// <summary>
		/// Switches the toolbar between node mode (a node is given) and array mode (null), and sets
		/// the label and scan button to match.
		/// </summary>
		private void nodeSelected(JalnevelProductNode device) {
			Device.BeginInvokeOnMainThread (() => {
				// Check if selected module
				if (device != null) {
					// Show selected module toolbar
					addButton.IsVisible = false;
					searchButton.IsVisible = false;
					if (array.GetType () == typeof(JalnevelArray)) {
						rotateButton.IsVisible = true;
					}
					removeButton.IsVisible = true;
					editButton.IsVisible = false;

					arrayInfo.Opacity = 0;

					string serialNumber = device.currentSerialNumber ();
					// A node that already has a serial cannot be scanned into, so scanning is
					// disabled.
					if (serialNumber != null) {
						if (array.GetType () == typeof(JalnevelArray)) {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("SerialLabel").Replace ("%{serialNumber}", serialNumber);
						} else {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("BatterySerialLabel").Replace ("%{serialNumber}", serialNumber);
						}
						scanButton.IsEnabled = false;
					} else {
						if (array.GetType () == typeof(JalnevelArray)) {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("NoSerialNumberMico");
						} else {
							arrayNameLabel.Text = JalnevelLocalization.GetLocalizedString ("NoSerialNumberBattery");
						}
						scanButton.IsEnabled = true;
					}
					// The last remaining node cannot be removed.
					if (arrayView.nodes.Count <= 1) {
						removeButton.IsEnabled = false;
					} else {
						removeButton.IsEnabled = true;
					}
				} else {
					addButton.IsVisible = true;
					searchButton.IsVisible = true;
					rotateButton.IsVisible = false;
					removeButton.IsVisible = false;
					if (array.GetType () == typeof(JalnevelArray)) {
						editButton.IsVisible = true;
					}
					arrayInfo.Opacity = 100;

					// In array mode, scanning is allowed only while at least one node is empty.
					if (arrayView.nodes.ToList().Where(item => item.isPopulated()).ToList().Count >= arrayView.nodes.Count()) {
						scanButton.IsEnabled = false;
					} else {
						scanButton.IsEnabled = true;
					}

					arrayNameLabel.Text = array.GetName ();
				}
			});
		}

		/// <summary>
		/// Saves the node positions.
		/// </summary>
		/// <returns><c>true</c>, if node positions was saved, <c>false</c> otherwise.</returns>
		private async Task<bool> save() {
			// The work runs on the main thread, and this local completion source, which hides the
			// tcs field, carries the result back to the awaiting caller.
			bool success = false;
			var tcs = new TaskCompletionSource<bool>();
			Device.BeginInvokeOnMainThread(async () => {
				// If positions cannot be saved (overlap), nothing is deleted and the pending lists
				// are kept for a later attempt.
				success = arrayView.saveNodePositions();
				if(success) {

					if(array.GetType () == typeof(JalnevelArray)) {
						// Delete all inverters in the list
						devicesToDelete.ForEach( delegate (string serialNumber) {
							// Inverters are looked up by serial and deleted before their nodes.
							JalnevelInverter inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbBySerialNumber (serialNumber);
							inverter.DeleteInverter();
						});
						// Delete all nodes in the list
						nodesToDelete.ForEach( delegate (JalnevelProductNode node) {
							// Note: may not need to grab the node from the database.
							Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(node.id);
							// Each removed node is deleted by id, and the array is marked
							// Updated_Locally and rewritten once per node.
							Configuration.Instance.JalnevelDatabase.DeleteNodeFromDb(node.id);

							// Update array to have 'Updated_Locally' flag
							((JalnevelArray)array).Updated_Locally = true;
							Configuration.Instance.JalnevelDatabase.UpdateArrayInDb((JalnevelArray)array);
						});
					} else {
						// Delete all nodes in the list
						nodesToDelete.ForEach( delegate (JalnevelProductNode node) {
							// For batteries, the battery is looked up by the node's id and
							// deleted, and the array is rewritten.
							JalnevelAcBattery battery = Configuration.Instance.JalnevelDatabase.GetBatteryById (node.id);

							// Delete the battery from the database. This then lets us delete the node safely without causing a foreign key issue.
							Configuration.Instance.JalnevelDatabase.DeleteBatteryFromDb(battery.GetId());

							// Update array to have 'Updated_Locally' flag
							((JalnevelAcbArray)array).Updated_Locally = true;
							Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb((JalnevelAcbArray)array);
						});
					}

					// Reset the lists
					devicesToDelete.Clear();
					nodesToDelete.Clear();
					saveButton.IsVisible = false;
					edited = false;
				} else {
					await ToolkitAlerts.DisplayAlertWithIdAsync("OverlapDetected");
				}
				// Set only after any overlap alert closes, so callers such as the close handler
				// wait for the user.
				tcs.SetResult(success);
			});

			success = await tcs.Task;
			return success;

		}

		/// <summary>
		/// Chooses the scan target and switches the layout into scan mode, then starts the
		/// beginScan loop on the main thread. Camera input shows the camera view; any other input
		/// opens typed entry with manualEntry set.
		/// </summary>
		private void startScaning() {
			if (Configuration.Instance.ScanningInput == Configuration.ScanningInputDevice.SoftKeyboard) {
				// With soft-keyboard input there is no camera mode to switch to, so the toggle
				// button is hidden.
				toggleEntryButton.IsVisible = false;
			} else {
				toggleEntryButton.IsVisible = true;
			}
			toggleEntryButton.Text = JalnevelLocalization.GetLocalizedString ("Manual");
			arrayView.scanning = true;

			// If no node is selected then pick the upper left node and start scannning
			if (arrayView.nodes.ToList().Where(item => item.selected == true).FirstOrDefault() == null) {
				JalnevelProductNode upperLeftNode = arrayView.nodes[0];
				arrayView.nodes.ToList ().ForEach (node => {
					// Upper-left means the largest Y, since CocosSharp's Y axis points up, with
					// ties going to the smaller X.
					if ((int)node.Position.Y > (int)upperLeftNode.Position.Y || ((int)node.Position.Y == (int)upperLeftNode.Position.Y && node.PositionX < upperLeftNode.Position.X)) {
						upperLeftNode = node;
					}
				});
				upperLeftNode.selected = true;
			}

			Device.BeginInvokeOnMainThread(async () => {
				if (Configuration.Instance.ScanningInput == Configuration.ScanningInputDevice.Camera)
				{
					scanViewContainer.IsVisible = true;
				} else {
					manualScanView.IsVisible = true;
					manualDeviceEntry.Focus();
					manualEntry = true;
				}
				// The array view shrinks to one row to leave room for the scan view.
				Grid.SetRowSpan(arrayView, 1);
				cancelScanButton.IsVisible = true;
				toggleEntryButtonContainer.IsVisible = true;
				arrayControls.IsVisible = false;
				closeButton.IsVisible = false;
				await beginScan();
			});
		}

		/// <summary>
		/// Moves the selection from the given node to the nearest empty node and returns true. If
		/// no node is empty, it selects the given node again and returns false. For example, from
		/// (0,0) with empty nodes at (100,0) and (0,50), it picks (0,50).
		/// </summary>
		private bool selectNextNode(JalnevelProductNode selectedNode) {
			selectedNode.selected = false;
			selectedNode.setImageBasedOnStatus();
			JalnevelProductNode nearest = null;

			arrayView.nodes.ToList ().ForEach(nextNode => {
				if (nearest == null) {
					if (!nextNode.isPopulated()) {
						nearest = nextNode;
					}
				} else {
					// This measures the current best candidate, not the node passed in, against
					// the node being tested.
					float distanceFromSelected = CCPoint.Distance(selectedNode.Position, nearest.Position);
					float distanceFromNextNode = CCPoint.Distance(selectedNode.Position, nextNode.Position);

					if (distanceFromNextNode < distanceFromSelected && !nextNode.isPopulated()) {
						nearest = nextNode;
					}
				}
			});

			if (nearest == null) {
				selectedNode.selected = true;
				selectedNode.setImageBasedOnStatus();
				return false;
			} else {
				nearest.selected = true;
				nearest.setImageBasedOnStatus();
				return true;
			}

		}

		/// <summary>
		/// This method should be called from an async context on the main UI thread
		/// and will continue until the user cancels the scans.
		/// </summary>
		private async Task beginScan() {

			// Each pass awaits one serial. A cancelled typed-entry wait throws
			// TaskCanceledException, which ends the loop. A camera scan is awaited through
			// scanView.ScanAsync.
			bool continueScan = true;
			Task<ScannedData> scanTask;
			while (continueScan) {
				if (manualEntry) {
					scanTask = GetEntry();
				} else {
					scanTask = scanView.ScanAsync();
				}
				try {
					ScannedData results = await scanTask;
					JalnevelProductNode selectedNode = arrayView.nodes.Where(item => item.selected == true).FirstOrDefault();
					// Confirms node doesn't already have inverter
					if (!selectedNode.isPopulated()) {
						if (array.GetType () == typeof(JalnevelArray)) {
							PanelNode selectedPanelNode = (PanelNode)selectedNode; 
							selectedPanelNode.inverter = new JalnevelInverter();
							selectedPanelNode.inverter.Serial_Number = results.PcuSerialNumber;
							selectedPanelNode.inverter.NodeId = selectedNode.id;
							Configuration.Instance.JalnevelDatabase.AddInverterToDb(selectedPanelNode.inverter);
						} else {
							BatteryNode selectedBatteryNode = (BatteryNode)selectedNode;
							// Update battery serial number in database. No node links required
							selectedBatteryNode.battery.Serial_Number = results.PcuSerialNumber;
							Configuration.Instance.JalnevelDatabase.UpdateBatteryInDb(selectedBatteryNode.battery);
						}

					} else {
						// This Exception is not caught here, so it ends the loop and reaches the
						// caller.
						throw new Exception("We should not be scanning into an populated node.");
					}
					selectedNode.setImageBasedOnStatus();
					nodesScannedThisSession.Add(selectedNode);
					manualDeviceEntry.Unfocus();
					// When no empty node remains, scanning ends and the toolbar shows the node
					// just filled.
					if (!selectNextNode(selectedNode)) {
						cancelScan();
						continueScan = false;
						nodeSelected(selectedNode);
					} else {

						// With camera as the configured input, a typed entry is a one-off: the
						// next node goes back to the camera.
						if(Configuration.Instance.ScanningInput == Configuration.ScanningInputDevice.Camera && manualEntry) {
							manualEntry = false;
							scanViewContainer.IsVisible = true;
							manualScanView.IsVisible = false;
							manualDeviceEntry.Unfocus();
							toggleEntryButton.Text = JalnevelLocalization.GetLocalizedString ("Manual");
						}

						if(Configuration.Instance.ScanningInput == Configuration.ScanningInputDevice.SoftKeyboard) {
							manualDeviceEntry.Focus();
						}
					}
				} catch (TaskCanceledException) {
					continueScan = false;
				}
			}
		}

		/// <summary>
		/// Each time the page shows again, for example after the edit or locate page closes, the
		/// label shows the array name instead of any serial.
		/// </summary>
		protected override void OnAppearing() {
			base.OnAppearing();
			arrayNameLabel.Text = array.GetName();
		}
	}
}
