/*
 * Custom view that holds a system's JalnevelArray list in a two-way bindable property. It can open
 * a SitePage for a single array and reload the list from the database through the first array's
 * SystemId. Add flips an add-mode flag and notifies subscribers.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.Models;
using System;

namespace Jalnevel.InstallerToolkit
{
	public class SiteView : View
	{
		/// <summary>
		/// The default is null and the default binding mode is TwoWay, so changes made by the view
		/// flow back to the bound source.
		/// </summary>
		public static BindableProperty arraysProperty = BindableProperty.Create("arrays",typeof(List<JalnevelArray>),typeof(SiteView),null,BindingMode.TwoWay);
		public List<JalnevelArray> arrays
		{
			get { return (List<JalnevelArray>)GetValue(arraysProperty); }
			set
			{
				// An equal value is ignored, so no redundant SetValue or notification occurs.
				if (object.Equals(arrays, value)) return;
				SetValue(arraysProperty, value);
				OnPropertyChanged(nameof(arrays));
			}
		}
		public event EventHandler addEventHandler;

		public bool addMode;

		public SiteView(List<JalnevelArray> arrays)
		{
			this.arrays = arrays;
		}
		public void editArray(JalnevelArray array)
		{
			List<JalnevelArray> arraylist = new List<JalnevelArray>();
			arraylist.Add(array);
			// SitePage receives a new one-element list rather than the view's own list.
			Configuration.Instance.masterPage.Detail.Navigation.PushAsync(new SitePage(arraylist));
		}
		public void updateArrays()
		{
			// Needs a non-empty list, because arrays[0] supplies the SystemId and an empty list
			// throws.
			var systemInformation = Configuration.Instance.JalnevelDatabase.GetSystemInformation(arrays[0].SystemId);
			arrays = systemInformation.Arrays;
		}

		public void Add()
		{
			// The flag flips on every call, and subscribers are notified whatever its new value
			// is.
			addMode = !addMode;
			Console.WriteLine("Add");
			if (addEventHandler != null)
			{
				addEventHandler(this, EventArgs.Empty);
			}

		}
		public void Delete()
		{
			Console.WriteLine("Delete");

		}


	}
}
