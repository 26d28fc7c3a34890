/*
 * Extends ObservableCollection so callers can reorder items by key, and can add, remove or replace
 * many items while raising one collection-changed notification instead of one per item. The bulk
 * methods edit the inner Items list directly, which raises nothing. They then raise Count and
 * indexer property changes, followed by a single Add, Remove or Reset event. Sorting instead goes
 * through Move, so each step is reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

namespace Jalnevel.InstallerToolkit
{
    //
    // An observable collection that allows bulk adding and removing of items.  
    // Note that add and remove should not be combined into the same event call.
    //
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        public BulkObservableCollection(IEnumerable<T> collection): base(collection)
        {
        }

        //
        // Sort in place
        //
        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    {
                        ApplySort(Items.OrderBy(keySelector));
                        break;
                    }
                case ListSortDirection.Descending:
                    {
                        ApplySort(Items.OrderByDescending(keySelector));
                        break;
                    }
            }
        }

        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            ApplySort(Items.OrderBy(keySelector, comparer));
        }

        /// <summary>
        /// Sorts into a list first, then moves each item from where it sits now to its sorted
        /// index. E.g. [c,a,b] ascending: a moves 1→0 giving [a,c,b], b moves 2→1 giving [a,b,c],
        /// and c stays at 2.
        /// </summary>
        private void ApplySort(IEnumerable<T> sortedItems)
        {
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                Move(IndexOf(item), sortedItemsList.IndexOf(item));
            }
        }

        public void BulkRemove(List<T> items, int startingIndex)
        {
            int curIndex = startingIndex;

            foreach (T item in items)
            {
                // Removes by value, not by index, so startingIndex only feeds the event, which
                // tells listeners the items sat together from that index.
                Items.Remove(item);
                curIndex++;
            }

            // Raised once after all edits, so bindings on Count and the indexer refresh a single
            // time.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items, startingIndex));
        }

        public void BulkInsert(List<T> items, int startingIndex)
        {
            int curIndex = startingIndex;

            foreach (T item in items)
            {
                // Inserting at a rising index keeps the items in the given list's order.
                Items.Insert(curIndex, item);
                curIndex++;
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, startingIndex));
        }

        /// <summary>
        /// Replaces the whole content; Reset tells listeners to reread everything rather than apply
        /// a diff.
        /// </summary>
        public void loadList(List<T> items)
        {
            this.Items.Clear();
            foreach (T item in items)
            {
                this.Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
