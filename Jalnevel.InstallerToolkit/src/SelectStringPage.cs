/*
 * Shows a modal, grouped list of T and hands the chosen item back through a TaskCompletionSource.
 * GetSelection is the entry point: it creates the source, wraps the page in a NavigationPage,
 * pushes it modally and returns the task at once. Picking an item completes the task with that
 * item, while Cancel completes it with default(T). An optional list of primary items forms the
 * first group; the other items are grouped by the first character of their ToString().
 */
using Jalnevel.InstallerToolkit.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class SelectStringPage<T> : BaseContentPage
	{
		/// <summary>
		/// The Cancel toolbar item and the ItemSelected handler both complete this source. Cancel
		/// uses SetResult, while selection uses TrySetResult, which leaves an already completed
		/// task unchanged.
		/// </summary>
		TaskCompletionSource<T> tcs;

		public class ItemTextCell : TextCell
		{
			public ItemTextCell()
			{
				// The cell text binds to a Name property, so T needs one for rows to show text.
				this.SetBinding(TextCell.TextProperty, "Name");
				TextColor = Color.Black;
			}
		}

		public class StateProvinceTextCell : TextCell
		{
			public StateProvinceTextCell()
			{
				this.SetBinding(TextCell.TextProperty, "StateName");
			}
		}

		public class ListItemCollection : ObservableCollection<T>
		{
			string title;
			public string Title
			{
				get { return title; }
				private set
				{
					// The comparison is ordinal, and FirstLetter and LongTitle are announced as
					// changed because both are derived from Title.
					if (string.Equals(title, value, StringComparison.Ordinal))
					{
						return;
					}
					this.title = value;
					OnPropertyChanged(new PropertyChangedEventArgs("FirstLetter"));
					OnPropertyChanged(new PropertyChangedEventArgs("LongTitle"));
					OnPropertyChanged(new PropertyChangedEventArgs("Title"));
				}
			}
			/// <summary>
			/// This indexes Title[0], so an empty title throws. A title of "b" shows as "B", and
			/// the primary group's " " stays " ".
			/// </summary>
			public string FirstLetter { get { return Title[0].ToString().ToUpper(); } }
			public string LongTitle { get { return Title; } }

			/// <summary>
			/// Starts as an empty list. Grouped items are added to the collection itself, not to
			/// this list.
			/// </summary>
			List<T> listItems;
			public List<T> ListItems
			{
				get { return listItems; }
				private set
				{
					if (object.Equals(listItems, value))
					{
						return;
					}
					this.listItems = value;
					OnPropertyChanged(new PropertyChangedEventArgs("ListItems"));
				}
			}

			public ListItemCollection(string title)
			{
				Title = title;
				ListItems = new List<T>();
			}
		}

		public SelectStringPage(TaskCompletionSource<T> tcs, List<T> sourceList, List<T> primaryItems)
		{
			
			this.ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Cancel"), null, async () =>
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Cancel Button Pressed");
				tcs.SetResult(default(T));
				await Navigation.PopModalAsync();
			}));
			this.tcs = tcs;





			var listView = new ListView();
				listView.ItemsSource = SetupList(sourceList, primaryItems);
				listView.BackgroundColor = Color.White;
				listView.IsGroupingEnabled = true;
			listView.HasUnevenRows = true;
			listView.ItemTemplate = new DataTemplate(typeof(ItemTextCell));
			listView.GroupHeaderTemplate = new DataTemplate(typeof(ListViewHeaderCell));

			listView.GroupShortNameBinding = new Binding("FirstLetter");
				// Only the first ItemSelected event pops the page and completes the task; any
				// later selection events return at once.
				bool selectionHandled = false;
				listView.ItemSelected += async (sender, e) =>
				{
					if (selectionHandled)
					{
						return;
					}
					selectionHandled = true;
					// The page is popped before the result is set, so an awaiting caller resumes
					// with the modal already gone.
					await Navigation.PopModalAsync();
					this.tcs.TrySetResult((T) e.SelectedItem);
				};
				Content = listView;
		}

		private List<ListItemCollection> SetupList(List<T> items, List<T> primaryItems)
        {
            List<ListItemCollection> myCollection = new List<ListItemCollection>();

			//Make the Primary Items if necessary
			if(primaryItems != null)
			{
				// The space title gives the primary group a blank header and keeps it first in the
				// list.
				ListItemCollection primary = new ListItemCollection(" ");
				foreach (var item in primaryItems)
				{
					primary.Add(item);
				}
				myCollection.Add(primary);
			}

			//Add the main list items
			foreach (var item in items)
            {
                // The grouping key is case-sensitive and groups appear in the order of first
                // occurrence, unsorted. For example, "apple" and "Apple" form separate groups "a"
                // and "A", yet both show the index letter "A". An item whose text starts with a
                // space joins the primary group titled " ", and an item with an empty ToString()
                // throws.
                string newTitle = item.ToString()[0].ToString();
                ListItemCollection existingValue = myCollection.Find(g => g.Title == item.ToString()[0].ToString());
				if (existingValue == null)
				{
					existingValue = new ListItemCollection(newTitle);
					existingValue.Add(item);
					myCollection.Add(existingValue);
				}
				else
				{
					existingValue.Add(item);
				}
            }

			return myCollection;
        }

		public static Task<T> GetSelection(List<T> sourceList, List<T> primaryItems = null)
		{
			TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
			var modal = new NavigationPage(new SelectStringPage<T>(tcs, sourceList, primaryItems));
			modal.BarBackgroundColor = Color.Black;
			modal.BarTextColor = Color.White;
			// The push is not awaited; the returned task finishes only when the user selects an
			// item or cancels.
			Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(modal);
			return tcs.Task;
		}
	}
}
