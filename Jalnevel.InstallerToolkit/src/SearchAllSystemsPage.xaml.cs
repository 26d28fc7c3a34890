/*
 * Runs a combined system search, drawing on the local database and, optionally, a remote name and
 * reference-id search. On submit, the handler first pushes a `SearchAllSystemsListPage` and then
 * gathers the local matches. When `searchEnlighten` is true it also adds the remote matches. It
 * merges them without duplicates, sorts them by name and hands them to that page's `SetList`. The
 * `tcs` and `envoy` values are only forwarded to each new list page. The `searchEnlighten` flag
 * both hides the local-only notice and decides whether the remote queries run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{

    public partial class SearchAllSystemsPage : BaseContentPage
    {
        TaskCompletionSource<int> tcs;
        JalnevelEnvoy envoy;
        /// <summary>
        /// When true, the remote queries run and the local-only notice row is hidden; when false,
        /// only the local database is searched.
        /// </summary>
        bool searchEnlighten;

        public SearchAllSystemsPage(TaskCompletionSource<int> tcs, JalnevelEnvoy envoy, bool searchEnlighten = true)
        {
            InitializeComponent();
            this.tcs = tcs;
            this.envoy = envoy;
            this.searchEnlighten = searchEnlighten;


            // Hide the back button
            NavigationPage.SetHasBackButton(this, false);

            Title = JalnevelLocalization.GetLocalizedString("FindASystemTitle");

            localOnlyLabel.FontSize = Device.GetNamedSize(NamedSize.Small, localOnlyLabel);

            // The icon takes 6% of the screen width, e.g. a 400-wide screen gives 24.
            double localSystems = Configuration.Instance.screenWidth * 0.06;

            localOnlyImage.WidthRequest = localSystems;

            double layoutMargin = 20;

            // The label gets what remains after the icon and a fixed 20 margin, e.g. 400 - 24 - 20
            // = 356, and the minimum is set to the same value so it cannot shrink.
            localOnlyLabel.WidthRequest = Configuration.Instance.screenWidth - localSystems - layoutMargin;
            localOnlyLabel.MinimumWidthRequest = Configuration.Instance.screenWidth - localSystems - layoutMargin;


            if (searchEnlighten)
            {
                localOnlyLayout.IsVisible = false;
            }


            // The keyboard's Completed event and the Search button share one handler, so either
            // one starts a search.
            SearchEntry.Completed += searhAction;
            SearchEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);

            CancelButton.Clicked += async (sender, e) =>
            {
                await Navigation.PopAsync();
            };

            SearchButton.Clicked += searhAction;
        }

        /// <summary>
        /// The list page is pushed before any query is awaited, so it appears at once and receives
        /// its data through `SetList` at the end. Each submission builds a new list page.
        /// </summary>
        async void searhAction(object sender, EventArgs e)
        {

            SearchAllSystemsListPage searchListPage = new SearchAllSystemsListPage(tcs, envoy, searchEnlighten);

            await Navigation.PushAsync(searchListPage);

            // Perform a search with SearchEntry.Text
            string searchText = "";

            // Null text becomes an empty search string; otherwise surrounding whitespace is
            // trimmed.
            if (SearchEntry.Text != null)
            {
                searchText = SearchEntry.Text.Trim();
            }

            // Using api to retrive search systems from enlighten, then merge them with those already in database
            int limit = 50;

            List<JalnevelSystem> enlightenSystems = new List<JalnevelSystem>();

            if (searchEnlighten)
            {


                List<EnlightenSystem> systemsByName = await SyncUtility.GetAllSystemsFromEnlightenFilteredByName(searchText, false, limit);
                List<EnlightenSystem> systemsByReferenceId = await SyncUtility.GetAllSystemsFromEnlightenFilteredByReferenceId(searchText, false, limit);

                // A system matched by both name and reference id comes back twice, so Union with
                // the id comparer keeps one copy.
                foreach (EnlightenSystem enlightenSystem in systemsByName.Union(systemsByReferenceId, new EnlightenSystemCompare()).ToList())
                {
                    enlightenSystems.Add(enlightenSystem.ToJalnevelSystem());
                }
            }


            // Using the Union() function with a custom compare class just to remove duplicates from the list
            List<JalnevelSystem> systems = Configuration.Instance.JalnevelDatabase.SearchSystemsByCharacters(searchText).OrderBy(o => o.SystemName).ToList().Union(enlightenSystems, new JalnevelSystemCompare()).ToList();

            // Remote entries are appended after the already-ordered local ones, so the merged list
            // is sorted again by name.
            systems.Sort(new SystemCompareByName());

            // Display list
            await searchListPage.SetList(systems, limit);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Two remote records are equal exactly when their `system_id` values match, and the hash
        /// uses the same field.
        /// </summary>
        class EnlightenSystemCompare : IEqualityComparer<EnlightenSystem>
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

        class JalnevelSystemCompare : IEqualityComparer<JalnevelSystem>
        {

            public bool Equals(JalnevelSystem x, JalnevelSystem y)
            {
                // Records with the same `EnlightenSystemId` count as the same system.
                if (x.EnlightenSystemId == y.EnlightenSystemId)
                {
                    return true;
                }
                else
                {
                    if (x.EnlightenSystemId == 0 && y.EnlightenSystemId == 0)
                    {
                        if (x.SystemId == y.SystemId)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Hashes by `EnlightenSystemId` when it is nonzero, otherwise by `SystemId`, so
            /// records without a remote id are bucketed by their local id.
            /// </summary>
            public int GetHashCode(JalnevelSystem system)
            {
                if (system.EnlightenSystemId != 0)
                {
                    return system.EnlightenSystemId.GetHashCode();
                }
                else
                {
                    return system.SystemId.GetHashCode();
                }
            }
        }
    }
}
