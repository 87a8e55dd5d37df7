// Stand-in for the renderer: shows the app's current page, its dialogs and snack notifications as
// numbered text lines and takes typed commands (tap N, type N text, select N [K], back, wait text,
// quit) on the host's main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Forms;
using Dorveren.MobileX.MobileService.Forms.MXNotificationService;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Dorveren.MobileX.Host
{
    public sealed class TextScreen
    {
        private const string Help = "commands: tap N, type N text, select N [K], back, wait text, quit";
        private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(60);
        private const int SnackIndefinite = -2;

        private sealed class Item
        {
            public VisualElement Element;
            public Action Tap;
            public Action<string> Type;
            public Action<int> Select;
        }

        private readonly TextWriter _out;
        private readonly bool _echo;
        private readonly MainLoop _loop = new MainLoop();
        private readonly BlockingCollection<Action> _commands = new BlockingCollection<Action>();
        private readonly List<object> _dialogs = new List<object>();
        private readonly List<SnackToastNotification> _snacks = new List<SnackToastNotification>();
        private readonly WebBrowser _browser;
        private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
        private List<Item> _items = new List<Item>();
        private List<Page> _shown = new List<Page>();
        private Application _app;
        private string _printed;
        private string _promptAnswer;
        private string _waitFor;
        private DateTime _waitUntil;
        private bool _quit;

        private TextScreen(TextWriter output, bool echo)
        {
            _out = output;
            _echo = echo;
            _browser = new WebBrowser(_loop.BeginInvoke);
        }

        /// <summary>
        /// Makes the calling thread the app's main thread, sets up Forms, creates the app and
        /// shows it until quit or the end of the input. Each input line is one command; with echo
        /// it is repeated in the output.
        /// </summary>
        public static void Run(Func<Application> createApp, TextReader input, TextWriter output, bool echo = true)
        {
            new TextScreen(output, echo).Loop(createApp, input);
        }

        private void Loop(Func<Application> createApp, TextReader input)
        {
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_loop);
            HeadlessForms.Init(_loop, () => _quit = true, Note);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => _dialogs.Add(alert));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) => _dialogs.Add(sheet));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, prompt) => _dialogs.Add(prompt));
            DependencyService.RegisterSingleton<INotification>(new Notifications(this));
            try
            {
                _app = createApp();
                Run(_app.SendStart);
                new Thread(() => ReadCommands(input)) { IsBackground = true }.Start();
                var sources = new[] { _loop.Actions, _commands };
                while (!_quit)
                {
                    if (_loop.Actions.Count == 0)
                    {
                        Run(Idle);
                    }

                    Action next;
                    if (_waitFor == null)
                    {
                        BlockingCollection<Action>.TakeFromAny(sources, out next);
                    }
                    else if (!_loop.Actions.TryTake(out next, 100))
                    {
                        continue;
                    }

                    Run(next);
                }
            }
            finally
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
                MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        private void ReadCommands(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var command = line;
                _commands.Add(() => Command(command));
            }

            _commands.Add(() => _quit = true);
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Note("error: " + e);
            }
        }

        private void Note(string text) => _out.WriteLine("  (" + text + ")");

        /// <summary>
        /// Runs when the main loop has nothing left to do: pages that came into view appear (and
        /// those gone disappear, as a renderer reports them), and the screen is printed if it
        /// changed.
        /// </summary>
        private void Idle()
        {
            for (int round = 0; round < 10 && UpdateShownPages(); round++)
            {
            }

            var screen = Render();
            if (screen != _printed)
            {
                _printed = screen;
                _out.WriteLine();
                _out.Write(screen);
                _out.Flush();
            }

            if (_waitFor != null && screen.IndexOf(_waitFor, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _waitFor = null;
            }
            else if (_waitFor != null && DateTime.UtcNow > _waitUntil)
            {
                Note("\"" + _waitFor + "\" not shown within " + WaitLimit.TotalSeconds + " s");
                _waitFor = null;
            }
        }

        private Page RootPage => _app?.NavigationProxy.ModalStack.LastOrDefault() ?? _app?.MainPage;

        private bool UpdateShownPages()
        {
            var shown = new List<Page>();
            AddShown(RootPage, shown);
            if (shown.SequenceEqual(_shown))
            {
                return false;
            }

            var gone = _shown.Where(p => !shown.Contains(p)).Reverse().ToList();
            var come = shown.Where(p => !_shown.Contains(p)).ToList();
            _shown = shown;
            foreach (var page in gone)
            {
                page.SendDisappearing();
            }

            foreach (var page in come)
            {
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            }

            return true;
        }

        private static void AddShown(Page page, List<Page> shown)
        {
            if (page == null)
            {
                return;
            }

            shown.Add(page);
            if (page is FlyoutPage flyout)
            {
                AddShown(flyout.Flyout, shown);
                AddShown(flyout.Detail, shown);
            }
            else if (page is IPageContainer<Page> container)
            {
                AddShown(container.CurrentPage, shown);
            }
        }

        /// <summary>The pages from the root to the one in front (a flyout when it is open).</summary>
        private List<Page> FrontPages()
        {
            var pages = new List<Page>();
            for (var page = RootPage; page != null;)
            {
                pages.Add(page);
                page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail)
                    : (page as IPageContainer<Page>)?.CurrentPage;
            }

            return pages;
        }

        private string Render()
        {
            _items = new List<Item>();
            var text = new StringBuilder();
            var pages = FrontPages();
            var front = pages.LastOrDefault();
            text.Append("== ").Append(front?.Title).Append(front?.IsBusy == true ? " (busy)" : "").AppendLine(" ==");
            if (_dialogs.Count > 0)
            {
                RenderDialog(text, _dialogs[0]);
                return text.ToString();
            }

            if (front != null)
            {
                foreach (var child in front.LogicalChildren)
                {
                    Visit(text, child);
                }
            }

            foreach (var toolbarItem in pages.SelectMany(p => p.ToolbarItems))
            {
                var controller = (IMenuItemController)toolbarItem;
                Add(text, "{" + toolbarItem.Text + "}" + (controller.IsEnabled ? "" : " (disabled)"), null,
                    () => { if (controller.IsEnabled) controller.Activate(); else Note("disabled"); });
            }

            if (pages.OfType<FlyoutPage>().LastOrDefault() is FlyoutPage menu && !menu.IsPresented)
            {
                Add(text, "{menu}", null, () => menu.IsPresented = true);
            }

            foreach (var snack in _snacks)
            {
                Add(text, "~ " + snack.Message + (snack.ActionText == null ? "" : " (" + snack.ActionText + ")"), null,
                    snack.Action == null ? (Action)null : () => { _snacks.Remove(snack); snack.Action(null); });
            }

            return text.ToString();
        }

        private void RenderDialog(StringBuilder text, object dialog)
        {
            if (dialog is AlertArguments alert)
            {
                text.Append("-- ").Append(alert.Title).AppendLine(" --").AppendLine(alert.Message);
                if (alert.Accept != null)
                {
                    Add(text, "(" + alert.Accept + ")", null, () => CloseDialog(() => alert.SetResult(true)));
                }

                Add(text, "(" + alert.Cancel + ")", null, () => CloseDialog(() => alert.SetResult(false)));
            }
            else if (dialog is PromptArguments prompt)
            {
                // A prompt asks for a typed answer: also a scanned barcode or a chosen file's path.
                text.Append("-- ").Append(prompt.Title).AppendLine(" --").AppendLine(prompt.Message);
                _promptAnswer = _promptAnswer ?? prompt.InitialValue;
                // The typed answer is kept whole here. On Android, the prompt dialog limits its
                // input to the prompt's MaxLength when one is set.
                Add(text, "[" + Prefix(prompt.Placeholder) + _promptAnswer + "]", null).Type = value => _promptAnswer = value;
                Add(text, "(" + prompt.Accept + ")", null, () => CloseDialog(() => prompt.SetResult(_promptAnswer)));
                Add(text, "(" + prompt.Cancel + ")", null, () => CloseDialog(() => prompt.SetResult(null)));
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                text.Append("-- ").Append(sheet.Title).AppendLine(" --");
                var buttons = new[] { sheet.Destruction }.Concat(sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Cancel });
                foreach (var button in buttons.Where(b => b != null))
                {
                    Add(text, "(" + button + ")", null, () => CloseDialog(() => sheet.SetResult(button)));
                }
            }
        }

        private void CloseDialog(Action answer)
        {
            _dialogs.RemoveAt(0);
            answer();
            _promptAnswer = null;
        }

        private Item Add(StringBuilder text, string line, VisualElement element, Action tap = null)
        {
            var item = new Item { Element = element, Tap = tap };
            _items.Add(item);
            text.Append(_items.Count.ToString().PadLeft(3)).Append("  ").AppendLine(line);
            return item;
        }

        private void Visit(StringBuilder text, Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }

            switch (element)
            {
                case Label label:
                    Add(text, LabelText(label), label, TapOf(label));
                    return;
                case Entry entry:
                    // The typed value goes straight into Text and is kept whole. On Android, the
                    // entry renderer's input filter cuts what the user types to the entry's
                    // MaxLength.
                    Add(text, "[" + Prefix(entry.Placeholder) + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "]", entry)
                        .Type = value => entry.Text = value;
                    return;
                case SearchBar search:
                    // Typing into a search bar here sets its text and then at once raises the
                    // search button press, so one type command both fills and submits the search.
                    // On the device, setting the text alone does not search until the search key
                    // is pressed.
                    Add(text, "[" + Prefix(search.Placeholder) + search.Text + "]", search).Type = value =>
                    {
                        search.Text = value;
                        ((ISearchBarController)search).OnSearchButtonPressed();
                    };
                    return;
                case Editor editor:
                    Add(text, "[" + Prefix(editor.Placeholder) + editor.Text + "]", editor).Type = value => editor.Text = value;
                    return;
                case Button button:
                    Add(text, "(" + button.Text + ")", button, ((IButtonController)button).SendClicked);
                    return;
                case ImageButton imageButton:
                    Add(text, "(image)", imageButton, ((IButtonController)imageButton).SendClicked);
                    return;
                case Switch toggle:
                    Add(text, "switch " + (toggle.IsToggled ? "on" : "off"), toggle, () => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case CheckBox check:
                    Add(text, check.IsChecked ? "[x]" : "[ ]", check, () => check.IsChecked = !check.IsChecked);
                    return;
                case Picker picker:
                    RenderPicker(text, picker);
                    return;
                case DatePicker date:
                    Add(text, "date " + date.Date.ToString(date.Format), date).Type = value => date.Date = DateTime.Parse(value);
                    return;
                case MXDatePicker date:
                    Add(text, "date " + date.Date?.ToString(date.Format), date).Type = value => date.AssignValue(value == "" ? (DateTime?)null : DateTime.Parse(value));
                    return;
                case MXTimePicker time:
                    Add(text, "time " + time.Time?.ToString(time.Format), time).Type = value => time.AssignValue(value == "" ? (TimeSpan?)null : TimeSpan.Parse(value));
                    return;
                case TimePicker time:
                    Add(text, "time " + DateTime.Today.Add(time.Time).ToString(time.Format), time).Type = value => time.Time = TimeSpan.Parse(value);
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                    {
                        Add(text, "(busy)", busy);
                    }

                    return;
                case ProgressBar progress:
                    Add(text, "progress " + progress.Progress.ToString("P0"), progress);
                    return;
                case WebView web when web.Source is UrlWebViewSource source && source.Url.StartsWith("http"):
                    // A web page: the host's browser loads it; where the server asks, user and password are typed.
                    var page = _browser.Show(web);
                    Add(text, "web: " + page.Text, web);
                    if (page.SignIn is WebBrowser.SignIn signIn)
                    {
                        Add(text, "-- " + signIn.Title + " --", web);
                        Add(text, "[" + Prefix(signIn.UserCaption) + signIn.User + "]", web).Type = value => signIn.User = value;
                        Add(text, "[" + Prefix(signIn.PasswordCaption) + new string('*', signIn.Password?.Length ?? 0) + "]", web).Type = value => signIn.Password = value;
                        Add(text, "(" + signIn.OkText + ")", web, signIn.Proceed);
                        Add(text, "(" + signIn.CancelText + ")", web, signIn.Cancel);
                    }

                    return;
                case WebView web:
                    // A web view shows its page's text, without the markup, on one line.
                    var html = (web.Source as HtmlWebViewSource)?.Html ?? (web.Source as UrlWebViewSource)?.Url ?? "";
                    Add(text, "web: " + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ").Trim(), web);
                    return;
                case ListView list:
                    RenderList(text, list);
                    return;
                case ItemsView items:
                    RenderItems(text, items);
                    return;
                case View view when TapOf(view) != null:
                    Add(text, RowText(view), view, TapOf(view));
                    return;
            }

            foreach (var child in element.LogicalChildren)
            {
                Visit(text, child);
            }
        }

        private static string Prefix(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : placeholder + ": ";

        private static string LabelText(Label label) => label.FormattedText?.ToString() ?? label.Text;

        private void RenderPicker(StringBuilder text, Picker picker)
        {
            var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
            var item = Add(text, Prefix(picker.Title) + selected + " [" + picker.Items.Count + " choices]", picker);
            var number = _items.Count;
            // Tapping a picker here only writes a note that lists its choices numbered from 1,
            // where the device opens a dialog to choose from. The choice then takes a separate
            // command: if the picker is item 4, "select 4 2" sets SelectedIndex to 1.
            item.Tap = () => Note(string.Join(", ", picker.Items.Select((choice, i) => (i + 1) + " " + choice)) + "; select " + number + " K");
            item.Select = k => picker.SelectedIndex = k - 1;
        }

        private void RenderList(StringBuilder text, ListView list)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            var controller = (IListViewController)list;
            if (!list.IsGroupingEnabled)
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    var index = i;
                    var cell = cells[i];
                    Row(text, list, cell.BindingContext == list.SelectedItem, CellText(cell), () => controller.NotifyRowTapped(index, cell));
                }

                return;
            }

            for (int g = 0; g < cells.Count; g++)
            {
                var group = cells.GetGroup(g);
                text.Append("     -- ").Append(CellText(group.HeaderContent)).AppendLine(" --");
                for (int i = 0; i < group.Count; i++)
                {
                    var groupIndex = g;
                    var index = i;
                    var cell = group[i];
                    Row(text, list, cell.BindingContext == list.SelectedItem, CellText(cell), () => controller.NotifyRowTapped(groupIndex, index, cell));
                }
            }
        }

        private void RenderItems(StringBuilder text, ItemsView items)
        {
            var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (source.Count == 0 && items.EmptyView != null)
            {
                if (items.EmptyView is View emptyView)
                {
                    Visit(text, emptyView);
                }
                else
                {
                    Add(text, items.EmptyView.ToString(), null);
                }

                return;
            }

            // Item views are made once per item and kept as long as that item stays in the source,
            // and every item gets a row. A CollectionView on the device recycles its views as rows
            // scroll in and out.
            var views = _itemViews.GetOrCreateValue(items);
            foreach (var stale in views.Keys.Where(k => !source.Contains(k)).ToList())
            {
                views.Remove(stale);
            }

            var grouped = items as GroupableItemsView;
            if (grouped?.IsGrouped != true)
            {
                foreach (var item in source)
                {
                    ItemRow(text, items, views, item);
                }

                return;
            }

            foreach (var group in source)
            {
                var header = grouped.GroupHeaderTemplate == null ? group.ToString() : RowText(ItemView(items, grouped.GroupHeaderTemplate, group));
                text.Append("     -- ").Append(header).AppendLine(" --");
                foreach (var item in (IEnumerable)group)
                {
                    ItemRow(text, items, views, item);
                }
            }
        }

        private void ItemRow(StringBuilder text, ItemsView items, Dictionary<object, View> views, object item)
        {
            if (!views.TryGetValue(item, out var view) && items.ItemTemplate != null)
            {
                view = views[item] = ItemView(items, items.ItemTemplate, item);
            }

            var selectable = items as SelectableItemsView;
            var selected = selectable != null && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true);
            // A tap on a collection row first updates the selection. It then fires the tap
            // recognizers of the item view itself, or else only those of the first descendant that
            // has any. On the device, a tap reaches only the recognizers under the finger.
            var tap = view == null ? null : TapOf(view) ?? FirstTap(view);
            Row(text, items, selected, view == null ? item.ToString() : RowText(view), () =>
            {
                if (selectable?.SelectionMode == SelectionMode.Single)
                {
                    selectable.SelectedItem = item;
                }
                else if (selectable?.SelectionMode == SelectionMode.Multiple && !selectable.SelectedItems.Remove(item))
                {
                    selectable.SelectedItems.Add(item);
                }

                tap?.Invoke();
            });
        }

        private static View ItemView(ItemsView items, DataTemplate template, object item)
        {
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : template;
            var view = (View)chosen.CreateContent();
            view.BindingContext = item;
            view.Parent = items;
            return view;
        }

        private void Row(StringBuilder text, VisualElement list, bool selected, string line, Action tap)
        {
            var item = Add(text, (selected ? "* " : "> ") + line, list, tap);
            item.Select = k => tap();
        }

        private static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return string.IsNullOrEmpty(textCell.Detail) ? textCell.Text : textCell.Text + " | " + textCell.Detail;
                case SwitchCell switchCell:
                    return switchCell.Text + " | " + (switchCell.On ? "on" : "off");
                case EntryCell entryCell:
                    return entryCell.Label + " | " + entryCell.Text;
                case ViewCell viewCell:
                    return RowText(viewCell.View);
                default:
                    return cell?.BindingContext?.ToString();
            }
        }

        /// <summary>The texts shown inside a list row or a tappable view, on one line.</summary>
        private static string RowText(Element element)
        {
            var texts = new List<string>();
            AddTexts(element, texts);
            return string.Join(" | ", texts);
        }

        private static void AddTexts(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }

            var value = element is Label label ? LabelText(label)
                : element is Button button ? "(" + button.Text + ")"
                : element is Entry entry ? "[" + entry.Text + "]"
                : element is Switch toggle ? (toggle.IsToggled ? "on" : "off")
                : element is CheckBox check ? (check.IsChecked ? "[x]" : "[ ]")
                : null;
            if (!string.IsNullOrEmpty(value))
            {
                texts.Add(value);
            }

            foreach (var child in element.LogicalChildren)
            {
                AddTexts(child, texts);
            }
        }

        private static Action TapOf(View view)
        {
            var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            return taps.Count == 0 ? (Action)null : () => taps.ForEach(t => t.SendTapped(view));
        }

        private static Action FirstTap(Element element)
        {
            foreach (var child in element.LogicalChildren)
            {
                var tap = (child as View == null ? null : TapOf((View)child)) ?? FirstTap(child);
                if (tap != null)
                {
                    return tap;
                }
            }

            return null;
        }

        private void Command(string line)
        {
            if (_echo)
            {
                _out.WriteLine("> " + line);
            }

            // Every snack whose Duration is not SnackIndefinite goes away with the next command,
            // however long its Duration is. On the device, such a snack is hidden when its time
            // runs out, whether or not the user does anything.
            _snacks.RemoveAll(snack => snack.Duration != SnackIndefinite);
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            var item = words.Length > 1 && int.TryParse(words[1], out var n) && n >= 1 && n <= _items.Count ? _items[n - 1] : null;
            var rest = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "quit":
                    _quit = true;
                    return;
                case "back":
                    Back();
                    return;
                case "wait":
                    _waitFor = line.Trim().Substring(4).Trim();
                    _waitUntil = DateTime.UtcNow + WaitLimit;
                    return;
                case "tap" when item?.Tap != null:
                    Use(item, item.Tap);
                    return;
                case "type" when item?.Type != null:
                    Use(item, () => item.Type(rest));
                    return;
                case "select" when item?.Select != null:
                    Use(item, () => item.Select(int.TryParse(rest, out var k) ? k : 0));
                    return;
            }

            Note(words.Length < 2 || !new[] { "tap", "type", "select" }.Contains(words[0]) ? Help
                : item == null ? "no item " + words[1] : "nothing to " + words[0] + " at " + words[1]);
        }

        private void Use(Item item, Action action)
        {
            if (item.Element?.IsEnabled == false)
            {
                Note("disabled");
                return;
            }

            action();
        }

        /// <summary>The device's back button: closes a dialog or the flyout, else goes to the page in front.</summary>
        private void Back()
        {
            var flyout = FrontPages().OfType<FlyoutPage>().LastOrDefault();
            if (_dialogs.Count > 0)
            {
                var dialog = _dialogs[0];
                CloseDialog(() =>
                {
                    (dialog as AlertArguments)?.SetResult(false);
                    (dialog as ActionSheetArguments)?.SetResult((dialog as ActionSheetArguments).Cancel);
                    (dialog as PromptArguments)?.SetResult(null);
                });
            }
            else if (flyout?.IsPresented == true)
            {
                flyout.IsPresented = false;
            }
            else if (RootPage != null && !RootPage.SendBackButtonPressed())
            {
                if (_app.NavigationProxy.ModalStack.Count > 0)
                {
                    _app.MainPage.Navigation.PopModalAsync();
                }
                else
                {
                    // When no page handles back and no modal page is open, Android would leave the
                    // app. Here the app keeps running, and only quit or the end of the input ends
                    // the loop.
                    Note("first page: back would close the app; quit ends it");
                }
            }
        }

        /// <summary>The platform's notification service: snack messages shown at the foot of the screen.</summary>
        private sealed class Notifications : INotification
        {
            private readonly TextScreen _screen;

            public Notifications(TextScreen screen)
            {
                _screen = screen;
            }

            public void Notify(SnackToastNotification notification)
                => _screen._loop.BeginInvoke(() => _screen._snacks.Add(notification));

            public void HideNotification(SnackToastNotification notification)
                => _screen._loop.BeginInvoke(() => _screen._snacks.Remove(notification));
        }
    }
}
