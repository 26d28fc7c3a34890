/*
 * Offers a modal search for remote systems that are not yet stored locally.
 * `SelectSystemsFromEnlightenAsync` logs an analytics event and wraps the page in a black
 * navigation bar. It pushes the page modally on the master page's detail and returns a task, which
 * completes when the list page retrieves or when Cancel is pressed. A search pushes
 * `SearchEnlightenSystemsListPage`, queries by name and by reference id with the active-only
 * switch, removes duplicates and drops ids the database already has. It then calls `SetList`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{

    public partial class SearchEnlightenSystemsPage : BaseContentPage
    {
        TaskCompletionSource<List<EnlightenSystem>> tcs;

        public SearchEnlightenSystemsPage(TaskCompletionSource<List<EnlightenSystem>> tcs)
        {
            InitializeComponent();
            this.tcs = tcs;

            Title = JalnevelLocalization.GetLocalizedString("SearchEnlightenSystems");

            SearchEntry.Completed += searchAction;

            // Cancel completes the task with an empty list, so the awaiting caller is released.
            CancelButton.Clicked += async (sender, e) =>
            {
                tcs.SetResult(new List<EnlightenSystem>());
                await Navigation.PopModalAsync();
            };


            SearchButton.Clicked += searchAction;
            SearchEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
        }

        /// <summary>
        /// The list page is pushed before the queries are awaited, and it shares this page's `tcs`
        /// so it can complete the caller's task.
        /// </summary>
        async void searchAction(object sender, EventArgs e)
        {

            SearchEnlightenSystemsListPage searchListPage = new SearchEnlightenSystemsListPage(tcs);

            await Navigation.PushAsync(searchListPage);

            // Using api to retrive search systems from enlighten, then remove those who are already in database
            int limit = 50;

            // The active-only switch is passed to both queries, and the entry text is passed as
            // is, without trimming.
            List<EnlightenSystem> systemsByName = await SyncUtility.GetAllSystemsFromEnlightenFilteredByName(SearchEntry.Text, activeSystemsSwitch.IsToggled, limit);
            List<EnlightenSystem> systemsByReferenceId = await SyncUtility.GetAllSystemsFromEnlightenFilteredByReferenceId(SearchEntry.Text, activeSystemsSwitch.IsToggled, limit);

            // Using the Union() function with a custom compare class just to remove duplicates from the list
            List<EnlightenSystem> systems = systemsByName.Union(systemsByReferenceId, new SystemCompare()).ToList();

            // The loop runs over a copy made by `ToList`, because removing items from `systems`
            // while enumerating it directly would throw.
            foreach (EnlightenSystem enlightenSystem in systems.ToList())
            {
                //check if system already exists in database, if so remove it from the list
                var result = Configuration.Instance.JalnevelDatabase.GetSystemByEnlightenSystemId(enlightenSystem.system_id);
                Console.WriteLine("System Name: " + enlightenSystem.system_name);
                // A lookup result with `SystemId` 0 means that remote id is not stored locally, so
                // only nonzero results are removed.
                if (result.SystemId != 0)
                {
                    systems.Remove(enlightenSystem);
                    Console.WriteLine("Removing System: " + result.SystemName);
                }

            }

            // Display list
            await searchListPage.SetList(systems, limit);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// The modal push is not awaited, and the returned task completes only when the user
        /// retrieves or cancels.
        /// </summary>
        public static Task<List<EnlightenSystem>> SelectSystemsFromEnlightenAsync()
        {
            // Analytics
            DependencyService.Get<IAnalyticsService>().setEvent("Systems_List", "SearchEnlighten", null);

            TaskCompletionSource<List<EnlightenSystem>> tcs = new TaskCompletionSource<List<EnlightenSystem>>();
            var navPage = new NavigationPage(new SearchEnlightenSystemsPage(tcs));
            navPage.BarBackgroundColor = Color.Black;
            navPage.BarTextColor = Color.White;
            Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(navPage);
            return tcs.Task;
        }
        /// <summary>
        /// Equality and hash both use `system_id`, so the Union keeps one record per remote id.
        /// </summary>
        class SystemCompare : IEqualityComparer<EnlightenSystem>
        {

            public bool Equals(EnlightenSystem x, EnlightenSystem y)
            {
                return x.system_id == y.system_id;
            }

            public int GetHashCode(EnlightenSystem system)
            {
                return system.system_id.GetHashCode();
            }
        }
    }
}
