/*
 * Backs the manual serial assignment page with a single cancel action, which pops the page off the
 * navigation stack given to the constructor.
 */
using System;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.ViewModels;
using Xamarin.Forms;
namespace Jalnevel.InstallerToolkit
{
	public class ManualSerialAssignViewModel : BaseViewModel
	{
		INavigation navigation;

		Command cancelCommand;

		public const string CancelButtonCommandPropertyName = "CancelCommand";


		public ManualSerialAssignViewModel(INavigation navigation)
		{
			try
			{
				this.navigation = navigation;
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LocateNodeViewModel Exception message = " + e.Message);
			}
		}

		public Command CancelCommand
		{
			get
			{
				// Created on first read and reused, so every binding gets the same Command
				// instance.
				return cancelCommand ??
					   (cancelCommand = new Command(async () => await ExecuteCancelCommand()));
			}
		}
		protected async Task ExecuteCancelCommand()
		{
			try
			{
				// A failed pop is logged and not rethrown, so the page simply stays open.
				await navigation.PopAsync();
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteCancelCommand Exception message = " + e.Message);
			}
		}
	}
}
