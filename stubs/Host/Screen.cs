// Stands in for the Android head's screen and finger (Xamarin.Forms.Platform.Android's renderers,
// dialogs and the back button): prints the page on top as text, numbered, with any open alert,
// and carries out the typed commands on the main thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Jalnevel.InstallerToolkit.Host
{
    public class Screen
    {
        public const string Help = "commands: tap N | type N text | pick N [i] | toggle N | back | menu | answer i | scan text | quit";

        class Item
        {
            public Action Tap;
            public Action<string> Type;
            public Action<int> Pick;
            public Func<string> List;
            public Action Toggle;
        }

        class Alert
        {
            public string Text;
            public List<KeyValuePair<int, string>> Buttons;
            public Action<int> Answer;
        }

        readonly MainThread main;
        readonly TextWriter output;
        readonly List<Alert> alerts = new List<Alert>();
        List<Item> items = new List<Item>();
        List<Page> appeared = new List<Page>();
        readonly HashSet<Page> watched = new HashSet<Page>();
        Page popping;
        NavigationPage poppingToRoot;
        Dictionary<Element, string> names = new Dictionary<Element, string>();
        readonly Renderers renderers;
        string lastPrinted;
        public bool Quit;

        public Screen(MainThread main, TextWriter output)
        {
            this.main = main;
            this.output = output;
            renderers = new Renderers(this);
            // Page.DisplayAlert and DisplayActionSheet reach the platform through these messages.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
            {
                var buttons = new List<KeyValuePair<int, string>>();
                if (args.Accept != null)
                    buttons.Add(new KeyValuePair<int, string>(1, args.Accept));
                buttons.Add(new KeyValuePair<int, string>(0, args.Cancel ?? ""));
                ShowAlert(null, args.Title, args.Message, buttons, answer => args.SetResult(answer == 1));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) =>
            {
                var texts = new List<string>();
                if (args.Destruction != null)
                    texts.Add(args.Destruction);
                texts.AddRange(args.Buttons ?? Enumerable.Empty<string>());
                var buttons = texts.Select((t, i) => new KeyValuePair<int, string>(i + 1, t)).ToList();
                if (args.Cancel != null)
                    buttons.Add(new KeyValuePair<int, string>(0, args.Cancel));
                ShowAlert(null, args.Title, null, buttons, answer => args.SetResult(answer == 0 ? args.Cancel : texts[answer - 1]));
            });
        }

        public TextWriter Output => output;

        public MainThread Main => main;

        /// <summary>An open dialog, answered with `answer code`.</summary>
        public void ShowAlert(string id, string title, string message, List<KeyValuePair<int, string>> buttons, Action<int> answer)
        {
            var text = new StringBuilder("ALERT");
            if (!string.IsNullOrEmpty(id))
                text.Append(" (" + id + ")");
            text.Append(": " + title);
            if (!string.IsNullOrEmpty(message))
                text.Append(Environment.NewLine + "  " + message.Replace("\n", Environment.NewLine + "  "));
            lock (alerts)
                alerts.Add(new Alert { Text = text.ToString(), Buttons = buttons, Answer = answer });
        }

        /// <summary>The page on top: the last modal, else the main page.</summary>
        static Page TopPage()
        {
            var app = Application.Current;
            if (app?.MainPage == null)
                return null;
            var modals = app.MainPage.Navigation.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
        }

        /// <summary>The page and the pages shown inside it, outermost first.</summary>
        public List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            while (page != null)
            {
                chain.Add(page);
                if (page is MasterDetailPage md)
                    page = md.Detail;
                else if (page is NavigationPage nav && nav == poppingToRoot)
                    page = nav.RootPage;
                else if (page is NavigationPage popped && popping != null && popped.CurrentPage == popping)
                    page = ((INavigationPageController)popped).Peek(1);
                else if (page is IPageContainer<Page> container)
                    page = container.CurrentPage;
                else
                    page = null;
            }
            return chain;
        }

        /// <summary>
        /// A renderer hears of each push and pop as it is asked for, before the awaiting code goes
        /// on; so does the host, for each navigation page and the drawer's detail.
        /// </summary>
        void Watch(Page page)
        {
            if (!watched.Add(page))
                return;
            if (page is NavigationPage nav)
            {
                var controller = (INavigationPageController)nav;
                controller.PushRequested += (s, e) => SyncAppearing();
                controller.PopRequested += (s, e) =>
                {
                    popping = e.Page;
                    SyncAppearing();
                    popping = null;
                };
                controller.PopToRootRequested += (s, e) =>
                {
                    poppingToRoot = nav;
                    SyncAppearing();
                    poppingToRoot = null;
                };
            }
            else if (page is MasterDetailPage md)
                md.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(MasterDetailPage.Detail))
                        SyncAppearing();
                };
        }

        /// <summary>
        /// What a renderer does when the pages on show change: the new ones get their platform,
        /// custom renderers and Appearing; the ones gone get Disappearing. Runs on the main thread.
        /// </summary>
        public void SyncAppearing()
        {
            var chain = Chain(TopPage());
            var gone = appeared.Where(p => !chain.Contains(p)).Reverse().ToList();
            var come = chain.Where(p => !appeared.Contains(p)).ToList();
            appeared = chain;
            foreach (var page in gone)
                ((IPageController)page).SendDisappearing();
            foreach (var page in come)
            {
                Watch(page);
                page.IsPlatformEnabled = true;
                renderers.Attach(page);
            }
            // A page's Appearing may itself push or pop; pages gone by then get none.
            foreach (var page in come)
                if (appeared.Contains(page))
                    ((IPageController)page).SendAppearing();
            // Then the page is laid out on the phone's screen (360x616 dp below the status bar);
            // views added to it later are laid out by Forms itself.
            foreach (var page in come)
                if (appeared.Contains(page) && (page.Width <= 0 || page.Height <= 0))
                {
                    renderers.Attach(page);
                    page.Layout(new Rectangle(0, 0, 360, 616));
                }
        }

        /// <summary>Renders the screen as text and numbers what can be used. Main thread.</summary>
        string Render()
        {
            SyncAppearing();
            items = new List<Item>();
            var sb = new StringBuilder();
            var chain = Chain(TopPage());
            if (chain.Count == 0)
                return "(no page)";
            Page leaf = chain[chain.Count - 1];
            var flyout = chain.OfType<MasterDetailPage>().LastOrDefault();
            if (flyout != null && flyout.IsPresented)
            {
                sb.AppendLine("==== MENU ====");
                renderers.Attach(flyout.Master);
                WalkPage(flyout.Master, sb);
            }
            else
            {
                var nav = chain.OfType<NavigationPage>().LastOrDefault();
                string back = nav != null && nav.StackDepth > 1 ? "< " : "";
                sb.AppendLine("==== " + back + (leaf.Title ?? "") + " [" + leaf.GetType().Name + "] ====");
                foreach (var page in chain)
                    foreach (var toolbarItem in page.ToolbarItems)
                        AddItem(sb, 0, "(toolbar) " + toolbarItem.Text + Disabled(toolbarItem.IsEnabled), new Item { Tap = () => ((IMenuItemController)toolbarItem).Activate() });
                renderers.Attach(leaf);
                WalkPage(leaf, sb);
            }
            lock (alerts)
            {
                if (alerts.Count > 0)
                {
                    var alert = alerts[alerts.Count - 1];
                    sb.AppendLine(alert.Text);
                    sb.AppendLine("  " + string.Join("  ", alert.Buttons.Select(b => "<" + b.Key + "> " + b.Value)) + "   (answer i)");
                }
            }
            return sb.ToString();
        }

        void WalkPage(Page page, StringBuilder sb)
        {
            names = FieldNames(page);
            if (!renderers.WalkPage(page, sb, this))
            {
                if (page is ContentPage contentPage)
                    Walk(contentPage.Content, sb, 0, false);
                else if (page is MasterDetailPage md)
                    WalkPage(md.Detail, sb);
                else if (page is IPageContainer<Page> container && container.CurrentPage != null)
                    WalkPage(container.CurrentPage, sb);
            }
        }

        static string Disabled(bool enabled) => enabled ? "" : " (disabled)";

        /// <summary>
        /// The page's own names for its views (its fields, as x:Name gives them), shown where a view
        /// has no text of its own, as a test tool shows a view's id.
        /// </summary>
        static Dictionary<Element, string> FieldNames(Page page)
        {
            var found = new Dictionary<Element, string>();
            for (var type = page.GetType(); type != null && type != typeof(Page); type = type.BaseType)
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is Element element && !found.ContainsKey(element))
                        found[element] = field.Name;
            return found;
        }

        string Or(string text, Element element)
        {
            if (!string.IsNullOrEmpty(text))
                return text;
            return names.TryGetValue(element, out var name) ? "#" + name : "";
        }

        public int AddItem(StringBuilder sb, int depth, string text, Action tap) => AddItem(sb, depth, text, new Item { Tap = tap });

        public void AddToggle(StringBuilder sb, int depth, string text, Action toggle) => AddItem(sb, depth, text, new Item { Toggle = toggle });

        public void AddEntry(StringBuilder sb, int depth, string text, Action<string> type) => AddItem(sb, depth, text, new Item { Type = type });

        public void AddLine(StringBuilder sb, int depth, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                sb.AppendLine(new string(' ', depth * 2) + text.Replace("\n", " / "));
        }

        int AddItem(StringBuilder sb, int depth, string text, Item item)
        {
            items.Add(item);
            sb.AppendLine(new string(' ', depth * 2) + "[" + items.Count + "] " + text.Replace("\n", " / "));
            return items.Count;
        }

        static TapGestureRecognizer TapOf(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

        static void Tapped(View view)
        {
            var tap = TapOf(view);
            tap.SendTapped(view);
        }

        /// <summary>The visible texts of a view, joined, for rows and tappable areas.</summary>
        static string Texts(Element element)
        {
            var texts = new List<string>();
            CollectTexts(element, texts);
            return string.Join(" | ", texts.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Replace("\n", " / ")));
        }

        static void CollectTexts(Element element, List<string> texts)
        {
            if (element is VisualElement ve && !ve.IsVisible)
                return;
            if (element is Label label)
                texts.Add(label.FormattedText?.ToString() ?? label.Text);
            else if (element is Button button)
                texts.Add("(" + button.Text + ")");
            else if (element is Image image && image.Source is FileImageSource file && TapOfElement(element) != null)
                texts.Add("(" + file.File + ")");
            foreach (var child in ((IElementController)element).LogicalChildren)
                CollectTexts(child, texts);
        }

        static TapGestureRecognizer TapOfElement(Element element) => element is View view ? TapOf(view) : null;

        /// <summary>
        /// One view and what it holds. With inRow, only what can be used is numbered (the row's
        /// texts are already on its line).
        /// </summary>
        void Walk(Element element, StringBuilder sb, int depth, bool inRow)
        {
            if (element == null)
                return;
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (renderers.Walk(element, sb, depth, this))
                return;
            var view = element as View;
            var tap = view != null ? TapOf(view) : null;
            switch (element)
            {
                case Label label:
                    string text = label.FormattedText?.ToString() ?? label.Text;
                    if (tap != null)
                        AddItem(sb, depth, "(tap) " + Or(text, label), () => Tapped(label));
                    else if (!inRow)
                        AddLine(sb, depth, text);
                    return;
                case Button button:
                    AddItem(sb, depth, "(button) " + Or(button.Text, button) + Disabled(button.IsEnabled), new Item { Tap = () => { if (button.IsEnabled) ((IButtonController)button).SendClicked(); } });
                    return;
                case ImageButton imageButton:
                    AddItem(sb, depth, "(image button) " + (imageButton.Source as FileImageSource)?.File + Disabled(imageButton.IsEnabled), new Item { Tap = () => ((IButtonController)imageButton).SendClicked() });
                    return;
                case SearchBar searchBar:
                    AddItem(sb, depth, "(search " + searchBar.Placeholder + ") = " + searchBar.Text, new Item
                    {
                        Type = t => { searchBar.Text = t; searchBar.OnSearchButtonPressed(); }
                    });
                    return;
                case Entry entry:
                    string shown = entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('*', entry.Text.Length) : entry.Text;
                    AddItem(sb, depth, "(entry " + Or(entry.Placeholder, entry) + ") = " + shown + Disabled(entry.IsEnabled), new Item { Type = t => TypeInto(entry, t) });
                    return;
                case Editor editor:
                    AddItem(sb, depth, "(editor " + Or(editor.Placeholder, editor) + ") = " + editor.Text, new Item
                    {
                        Type = t => { editor.Text = t; ((IEditorController)editor).SendCompleted(); }
                    });
                    return;
                case Switch sw:
                    AddItem(sb, depth, "(switch " + (sw.IsToggled ? "on" : "off") + ") " + Or(null, sw) + Disabled(sw.IsEnabled), new Item { Toggle = () => sw.IsToggled = !sw.IsToggled });
                    return;
                case CheckBox checkBox:
                    AddItem(sb, depth, "(checkbox " + (checkBox.IsChecked ? "on" : "off") + ")", new Item { Toggle = () => checkBox.IsChecked = !checkBox.IsChecked });
                    return;
                case Picker picker:
                    var pickerItems = PickerItems(picker);
                    string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < pickerItems.Count ? pickerItems[picker.SelectedIndex] : "";
                    AddItem(sb, depth, "(picker " + Or(picker.Title, picker) + ") = " + selected + "  [" + pickerItems.Count + " choices: pick N i]", new Item
                    {
                        Pick = i => picker.SelectedIndex = i,
                        List = () => string.Join(Environment.NewLine, PickerItems(picker).Select((s, i) => "  " + i + ": " + s))
                    });
                    return;
                case DatePicker datePicker:
                    AddItem(sb, depth, "(date) = " + datePicker.Date.ToString("yyyy-MM-dd"), new Item { Type = t => datePicker.Date = DateTime.Parse(t) });
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        AddLine(sb, depth, "(busy...)");
                    return;
                case ProgressBar progressBar:
                    AddLine(sb, depth, "(progress " + (int)(progressBar.Progress * 100) + "%)");
                    return;
                case WebView webView:
                    AddLine(sb, depth, "(web page) " + (webView.Source is UrlWebViewSource url ? url.Url : webView.Source is HtmlWebViewSource ? "html:" : ""));
                    if (webView.Source is HtmlWebViewSource html)
                        foreach (var line in Html.Text(html.Html).Split('\n'))
                            AddLine(sb, depth + 1, line);
                    return;
                case Image image:
                    if (tap != null)
                        AddItem(sb, depth, "(tap image) " + (image.Source as FileImageSource)?.File, () => Tapped(image));
                    return;
                case ListView listView:
                    WalkList(listView, sb, depth);
                    return;
                case TableView tableView:
                    var model = ((ITableViewController)tableView).Model;
                    for (int s = 0; s < model.GetSectionCount(); s++)
                    {
                        AddLine(sb, depth, "-- " + model.GetSectionTitle(s));
                        for (int r = 0; r < model.GetRowCount(s); r++)
                        {
                            int section = s, row = r;
                            WalkCell(model.GetCell(s, r), sb, depth + 1, () => model.RowSelected(section, row));
                        }
                    }
                    return;
            }
            if (tap != null)
            {
                AddItem(sb, depth, "(tap) " + Or(Texts(element), element), () => Tapped(view));
                inRow = true;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Walk(child, sb, depth, inRow);
        }

        static List<string> PickerItems(Picker picker)
        {
            if (picker.ItemsSource != null)
                return picker.ItemsSource.Cast<object>().Select(o => picker.ItemDisplayBinding != null ? Display(picker, o) : o?.ToString()).ToList();
            return picker.Items.ToList();
        }

        static string Display(Picker picker, object item)
        {
            // The binding the picker shows its items with, read off a scratch label.
            var label = new Label { BindingContext = item };
            label.SetBinding(Label.TextProperty, (BindingBase)picker.ItemDisplayBinding);
            return label.Text;
        }

        void TypeInto(Entry entry, string text)
        {
            entry.Text = text;
            // CustomEntry's renderer takes Done/Enter for its OnCompleteAction (except on the
            // ConnectToEnvoy field), and then Forms' Completed is not raised.
            if (entry is CustomEntry custom && custom.TextKey != "ConnectToEnvoy")
            {
                custom.OnCompleteAction?.Invoke();
                return;
            }
            ((IEntryController)entry).SendCompleted();
        }

        void WalkList(ListView listView, StringBuilder sb, int depth)
        {
            if (listView.Header is View header)
                Walk(header, sb, depth, false);
            else if (listView.Header != null)
                AddLine(sb, depth, listView.Header.ToString());
            if (listView.IsRefreshing)
                AddLine(sb, depth, "(refreshing...)");
            var templated = (ITemplatedItemsList<Cell>)listView.TemplatedItems;
            if (listView.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count; g++)
                {
                    var group = templated.GetGroup(g);
                    AddLine(sb, depth, "-- " + CellText(group.HeaderContent));
                    for (int i = 0; i < group.Count; i++)
                    {
                        int gi = g, ii = i;
                        var cell = group[i];
                        WalkCell(cell, sb, depth + 1, () => listView.NotifyRowTapped(gi, ii, cell));
                    }
                }
            }
            else
            {
                for (int i = 0; i < templated.Count; i++)
                {
                    int index = i;
                    var cell = templated[i];
                    WalkCell(cell, sb, depth + 1, () => listView.NotifyRowTapped(index, cell));
                }
            }
            if (listView.IsPullToRefreshEnabled)
                AddItem(sb, depth, "(pull to refresh)", () => ((IListViewController)listView).SendRefreshing());
            if (listView.Footer is View footer)
                Walk(footer, sb, depth, false);
            else if (listView.Footer != null)
                AddLine(sb, depth, listView.Footer.ToString());
        }

        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " — " + textCell.Detail);
                case ViewCell viewCell:
                    return Texts(viewCell.View);
                case SwitchCell switchCell:
                    return switchCell.Text;
                case EntryCell entryCell:
                    return entryCell.Label;
                default:
                    return cell?.ToString() ?? "";
            }
        }

        void WalkCell(Cell cell, StringBuilder sb, int depth, Action tap)
        {
            if (cell is ViewCell viewCell && viewCell.View != null && !viewCell.View.IsVisible)
                return;
            switch (cell)
            {
                case SwitchCell switchCell:
                    AddItem(sb, depth, "(switch " + (switchCell.On ? "on" : "off") + ") " + switchCell.Text, new Item { Toggle = () => switchCell.On = !switchCell.On, Tap = tap });
                    break;
                case EntryCell entryCell:
                    AddItem(sb, depth, "(entry " + entryCell.Label + ") = " + entryCell.Text, new Item
                    {
                        Type = t => { entryCell.Text = t; ((IEntryCellController)entryCell).SendCompleted(); }
                    });
                    break;
                default:
                    AddItem(sb, depth, CellText(cell) + (names.TryGetValue(cell, out var cellName) ? "  #" + cellName : "") + Disabled(cell.IsEnabled), new Item { Tap = () => { if (cell.IsEnabled) tap(); } });
                    break;
            }
            if (cell is ViewCell withView)
                Walk(withView.View, sb, depth + 1, true);
            foreach (var action in cell.ContextActions)
                AddItem(sb, depth + 1, "(swipe) " + action.Text, () => ((IMenuItemController)action).Activate());
        }

        /// <summary>Prints the screen. With onlyIfChanged, prints only what differs from the last.</summary>
        public void Print(bool onlyIfChanged)
        {
            string text = null;
            try
            {
                main.Invoke(() => text = Render());
            }
            catch (Exception e)
            {
                text = "!! the screen could not be drawn: " + e.InnerException?.Message + Environment.NewLine;
            }
            lock (output)
            {
                if (onlyIfChanged && text == lastPrinted)
                    return;
                lastPrinted = text;
                output.Write(text);
                output.WriteLine("> ");
                output.Flush();
            }
        }

        /// <summary>Carries out one typed command; false when the command is not understood.</summary>
        public void Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return;
            string command = parts[0].ToLowerInvariant();
            string error = null;
            main.Invoke(() =>
            {
                try
                {
                    error = Run(command, parts);
                }
                catch (Exception e)
                {
                    error = "!! " + command + " failed: " + e;
                }
            });
            if (error != null)
                lock (output)
                    output.WriteLine(error);
        }

        string Run(string command, string[] parts)
        {
            int n = 0;
            bool hasNumber = parts.Length > 1 && int.TryParse(parts[1], out n);
            Item item = hasNumber && n >= 1 && n <= items.Count ? items[n - 1] : null;
            Alert alert;
            lock (alerts)
                alert = alerts.LastOrDefault();
            // A phone's alert is modal: the page behind it takes nothing until it is answered.
            if (alert != null && command != "answer" && command != "quit")
                return "an alert is open: answer with one of: " + string.Join(", ", alert.Buttons.Select(b => b.Key));
            switch (command)
            {
                case "quit":
                    Quit = true;
                    return null;
                case "answer":
                    if (alert == null)
                        return "no alert is open";
                    if (!hasNumber || !alert.Buttons.Any(b => b.Key == n))
                        return "answer with one of: " + string.Join(", ", alert.Buttons.Select(b => b.Key));
                    lock (alerts)
                        alerts.Remove(alert);
                    alert.Answer(n);
                    return null;
                case "tap":
                    if (item?.Tap == null)
                        return "nothing to tap at " + parts.ElementAtOrDefault(1);
                    item.Tap();
                    return null;
                case "toggle":
                    if (item?.Toggle == null)
                        return "nothing to toggle at " + parts.ElementAtOrDefault(1);
                    item.Toggle();
                    return null;
                case "type":
                    if (item?.Type == null)
                        return "nothing to type into at " + parts.ElementAtOrDefault(1);
                    item.Type(parts.Length > 2 ? parts[2] : "");
                    return null;
                case "pick":
                    if (item?.Pick == null)
                        return "nothing to pick at " + parts.ElementAtOrDefault(1);
                    if (parts.Length < 3)
                        return item.List();
                    item.Pick(int.Parse(parts[2]));
                    return null;
                case "menu":
                    var flyout = Chain(TopPage()).OfType<MasterDetailPage>().LastOrDefault();
                    if (flyout == null)
                        return "no menu on this page";
                    flyout.IsPresented = true;
                    return null;
                case "back":
                    Back();
                    return null;
                case "scan":
                    return renderers.Scan(parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "");
                default:
                    return Help;
            }
        }

        /// <summary>
        /// The phone's back button: an open drawer closes; else MainActivity.OnBackPressed's own rule, then Forms' (the top
        /// page's SendBackButtonPressed); when nothing takes it the app would go to the background.
        /// </summary>
        void Back()
        {
            // An open drawer takes the back key itself and closes.
            var flyout = Chain(TopPage()).OfType<MasterDetailPage>().LastOrDefault();
            if (flyout != null && flyout.IsPresented)
            {
                flyout.IsPresented = false;
                return;
            }
            var master = Configuration.Instance.masterPage;
            if (master != null && master.Detail.Navigation.NavigationStack.Count <= 1 &&
                master.Detail.Navigation.ModalStack.Count == 1 &&
                master.Detail.Navigation.NavigationStack[0].GetType() != typeof(LandingView))
            {
                master.slideoutMenu.setPage(master.slideoutMenu.home);
                return;
            }
            var top = TopPage();
            if (top == null || !top.SendBackButtonPressed())
                lock (output)
                    output.WriteLine("(back: the app would go to the background)");
        }
    }
}
