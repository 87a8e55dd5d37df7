using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Controls;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The pieces the pages are made of. Every text comes from the app's label dictionary: the
    /// pre-login labels before login, LN's labels after; a key without a text shows the key.
    /// </summary>
    internal static class ViewParts
    {
        public static string Text(string key) => CommonAppCore.LabelDictionary[key].LabelText;

        public static Label Caption(string key) => new Label { Text = Text(key) };

        public static Label Value(string path, string stringFormat = null)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, path, stringFormat: stringFormat);
            return label;
        }

        /// <summary>An entry bound two-way to path; its caption is the placeholder.</summary>
        public static MXEntry Entry(string caption, string path, bool isPassword = false)
        {
            var entry = new MXEntry { Placeholder = caption, IsPassword = isPassword };
            entry.SetBinding(Xamarin.Forms.Entry.TextProperty, path);
            return entry;
        }

        public static StackLayout Switch(string captionKey, string path)
        {
            var toggle = new Switch();
            toggle.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, path);
            return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { Caption(captionKey), toggle } };
        }

        public static Button Button(string key, Action clicked)
        {
            var button = new Button { Text = Text(key) };
            button.Clicked += (sender, e) => clicked();
            return button;
        }

        public static T VisibleWhen<T>(this T view, string path) where T : View
        {
            view.SetBinding(VisualElement.IsVisibleProperty, path);
            return view;
        }

        public static T EnabledWhen<T>(this T view, string path) where T : View
        {
            view.SetBinding(VisualElement.IsEnabledProperty, path);
            return view;
        }

        /// <summary>
        /// Offers view once the view model's model is there (its ModelInstance, or the one at
        /// model, which it loads in the background after the page opens) and, with path, while the
        /// value at path holds: a button, a picker or a toolbar item is enabled, a layout (whose
        /// IsEnabled reaches none of its children) is shown.
        /// </summary>
        public static T WhenLoaded<T>(this T view, string path = null, string model = "ModelInstance") where T : BindableObject
        {
            var offered = new MultiBinding { Bindings = { new Binding(model) }, Converter = new AllThere() };
            if (path != null)
            {
                offered.Bindings.Add(new Binding(path));
            }

            view.SetBinding(OfferedProperty, offered);
            return view;
        }

        /// <summary>Offers view (as WhenLoaded does) while the value at path holds.</summary>
        public static T OfferedWhen<T>(this T view, string path) where T : BindableObject
        {
            view.SetBinding(OfferedProperty, path);
            return view;
        }

        // The offer, bound as a value of its own and set on the view: a toolbar item's IsEnabled
        // takes no value from a binding.
        private static readonly BindableProperty OfferedProperty = BindableProperty.CreateAttached("Offered", typeof(bool), typeof(ViewParts), true,
            propertyChanged: (view, was, offered) =>
            {
                if (view is MenuItem item)
                {
                    item.IsEnabled = (bool)offered;
                }
                else if (view is Layout layout)
                {
                    layout.IsVisible = (bool)offered;
                }
                else
                {
                    ((VisualElement)view).IsEnabled = (bool)offered;
                }
            });

        /// <summary>Shows the validation errors of a model the way the core shows messages.</summary>
        public static void ShowErrors(object sender, INotifyValidationErrorInfo model)
        {
            CommonAppCore.EventBus.Publish(new ShowMessage(sender, model));
        }

        public static void OnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);

        /// <summary>A picker of codes with their descriptions, showing code; chosen gets the picked code.</summary>
        public static Picker CodePicker(string titleKey, List<CodeDescriptionEntity> choices, string code, Action<string> chosen)
        {
            var picker = new Picker { Title = Text(titleKey), ItemsSource = choices, ItemDisplayBinding = new Binding(nameof(CodeDescriptionEntity.DisplayText)) };
            picker.SelectedIndex = choices.FindIndex(c => c.Code == code);
            picker.SelectedIndexChanged += (sender, e) => chosen(choices[picker.SelectedIndex].Code);
            return picker;
        }

        /// <summary>
        /// A picker of the list at itemsPath (of a paged list, its first page), each choice shown
        /// by display; where storedPath is given, it shows the choice whose key is the value
        /// stored there. Choosing another hands the chosen item on.
        /// </summary>
        public static Picker Choice<T>(string titleKey, string itemsPath, Action<T> chosen, string display = nameof(CodeDescriptionEntity.DisplayText),
            string storedPath = null, Func<T, object> key = null)
        {
            var picker = new Picker { Title = Text(titleKey), ItemDisplayBinding = new Binding(display) };
            picker.SetBinding(Picker.ItemsSourceProperty, itemsPath, converter: new PagedItems());
            var stored = new StoredChoice<T>(picker, key);
            if (storedPath != null)
            {
                picker.SetBinding(Picker.SelectedItemProperty, storedPath, BindingMode.TwoWay, stored);
                // Items that come after the stored value (a paged list's page, a new list) show it
                // once the picker's own items have followed them.
                ((System.Collections.Specialized.INotifyCollectionChanged)picker.Items).CollectionChanged += (sender, e) => stored.Show();
            }

            picker.SelectedIndexChanged += (sender, e) =>
            {
                if (picker.SelectedItem is T item && !stored.IsStored(item))
                {
                    chosen(item);
                }
            };
            return picker;
        }

        /// <summary>A picker's stored choice: the item whose key is the stored value, shown and not chosen again.</summary>
        private sealed class StoredChoice<T> : IValueConverter
        {
            private readonly Picker _picker;
            private readonly Func<T, object> _key;
            private object _stored;
            private bool _isKnown;

            public StoredChoice(Picker picker, Func<T, object> key)
            {
                _picker = picker;
                _key = key;
            }

            public bool IsStored(T item) => _isKnown && Equals(_key(item), _stored);

            public void Show()
            {
                if (_picker.Items.Count == _picker.ItemsSource?.Count)
                {
                    _picker.SelectedItem = Convert(_stored, null, null, null);
                }
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                _stored = value;
                _isKnown = true;
                return _picker.ItemsSource?.OfType<T>().Where(IsStored).Cast<object>().FirstOrDefault();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }

        // The parts of the module pages (the side drawer's modules).

        /// <summary>
        /// A picker of the choices at itemsPath (code/descriptions, option sets or week days; a
        /// paged list is loaded when it comes) showing the one whose code is at codePath; the
        /// user's choice sets that code, then chosen runs with the chosen item.
        /// </summary>
        public static Picker CodePicker(string captionKey, string itemsPath, string codePath, Action<object> chosen = null)
        {
            var picker = new Picker { Title = Text(captionKey), ItemDisplayBinding = new Binding(".", converter: new CodeChoice(null, null)) };
            picker.SetBinding(Picker.ItemsSourceProperty, itemsPath, converter: new CodeChoice(null, null));
            var choice = new CodeChoice(picker, chosen);
            picker.SetBinding(Picker.SelectedItemProperty, codePath, BindingMode.TwoWay, choice);
            // Choices that come (or come again) after the code still show it, once the picker's
            // own items have followed them.
            ((System.Collections.Specialized.INotifyCollectionChanged)picker.Items).CollectionChanged += (sender, e) => choice.Show();
            return picker;
        }

        /// <summary>The rows of the list at itemsPath, each showing the values at paths; a tap hands its item on.</summary>
        public static ListView Rows<T>(string itemsPath, Action<T> tapped, params string[] paths) => List(itemsPath, null, item => tapped((T)item), paths);

        /// <summary>
        /// A list of the items at itemsPath (grouped when groupPath names the group's header), each
        /// row showing the values at rowPaths; a tapped row's item goes to tapped.
        /// </summary>
        public static ListView List(string itemsPath, string groupPath, Action<object> tapped, params string[] rowPaths) =>
            List(itemsPath, groupPath, tapped, () => rowPaths.Select(path => Value(path)));

        /// <summary>
        /// A list of the items at itemsPath (grouped when groupPath names the group's header), each
        /// row showing the views that row makes; a tapped row's item goes to tapped.
        /// </summary>
        public static ListView List(string itemsPath, string groupPath, Action<object> tapped, Func<IEnumerable<View>> row)
        {
            var list = new ListView
            {
                IsGroupingEnabled = groupPath != null,
                GroupDisplayBinding = groupPath == null ? null : new Binding(groupPath),
                ItemTemplate = new DataTemplate(() =>
                {
                    var views = new StackLayout();
                    foreach (var view in row())
                    {
                        views.Children.Add(view);
                    }

                    return new ViewCell { View = views };
                })
            };
            list.SetBinding(ListView.ItemsSourceProperty, itemsPath);
            list.ItemTapped += (sender, e) => tapped(e.Item);
            return list;
        }

        /// <summary>A labelled value: the caption's text, then the value at path.</summary>
        public static Label Field(string captionKey, string path) => Value(path, Text(captionKey) + ": {0}");

        /// <summary>A search bar on the text at path; each search runs searched.</summary>
        public static SearchBar Search(string path, Action searched)
        {
            var search = new SearchBar { Placeholder = Text("Search") };
            search.SetBinding(SearchBar.TextProperty, path);
            search.SearchButtonPressed += (sender, e) => searched();
            return search;
        }

        /// <summary>Offers the choices that hold in an action sheet and runs the one chosen.</summary>
        public static async void Menu(Page page, string title, params (string Key, bool Offered, Action Run)[] choices)
        {
            var offered = choices.Where(c => c.Offered).ToList();
            var answer = await page.DisplayActionSheet(title, Text("Cancel"), null, offered.Select(c => Text(c.Key)).ToArray());
            offered.FirstOrDefault(c => Text(c.Key) == answer).Run?.Invoke();
        }

        /// <summary>
        /// A button that asks for a scanned barcode (typed here) and tries it as the view model
        /// does; a barcode it does not find is told.
        /// </summary>
        public static Button Scan(string key, Action<string, Action<string, bool>> trySet) => Button(key, async () =>
        {
            var page = Application.Current.MainPage;
            var barcode = await page.DisplayPromptAsync(Text(key), Text("Barcode"), Text("OK"), Text("Cancel"));
            trySet(barcode, (code, found) =>
            {
                if (!found)
                {
                    OnMainThread(() => page.DisplayAlert(Text(key), code + ": " + Text("NotFound"), Text("OK")));
                }
            });
        });

        /// <summary>After a save: the model's errors where it was refused, else back to the page before.</summary>
        public static void Saved(Page page, WriteResult result, INotifyValidationErrorInfo model)
            => OnMainThread(() => Done(page, result, model, () => page.Navigation.PopAsync()));

        /// <summary>After a list row's change: why it was refused, if it was; then the list shows what is stored.</summary>
        public static void Changed(Page page, WriteResult result, INotifyValidationErrorInfo line, Action refresh)
        {
            Done(page, result, line, null);
            refresh();
        }

        /// <summary>Shows a paged list as its loaded items, loading its first page.</summary>
        private sealed class PagedItems : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!(value is IPagedList paged))
                {
                    return value;
                }

                paged.Reload();
                return paged.Collection;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>True when every value is there and none is false.</summary>
        private sealed class AllThere : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
                => values.All(value => value is bool holds ? holds : value != null);

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>After a write or delete: done runs when it succeeded, else what refused it is shown (the model's errors, else the result's message or state).</summary>
        public static void Done(object sender, CommitResult result, INotifyValidationErrorInfo model, Action done)
        {
            if (result.IsSuccessful)
            {
                done?.Invoke();
            }
            else if (model?.HasErrors == true)
            {
                ShowErrors(sender, model);
            }
            else
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(sender, result.ValidationResult?.Message
                    ?? ((result as WriteResult)?.WriteState.ToString() ?? ((DeleteResult)result).DeleteState.ToString())));
            }
        }

        /// <summary>Writes a new (insert) or existing (update) record; the page closes once it is written, else what refused it is shown.</summary>
        public static void Save(Page page, bool existing, Action<Action<WriteResult>> insert, Action<Action<WriteResult>> update, Func<INotifyValidationErrorInfo> model)
            => (existing ? update : insert)(result => Saved(page, result, model()));

        /// <summary>
        /// A choice's code and text (a code/description, an option set item or a week day), for a
        /// picker: its items (a paged list's collection, loaded), their texts and the chosen code.
        /// Only the user's choice sets the code: while the picker's items follow a change of its
        /// choices (a page of a paged list coming, a new list), the picker itself moves its
        /// selection to whatever then stands at its index.
        /// </summary>
        private sealed class CodeChoice : IValueConverter
        {
            private readonly Picker _picker;
            private readonly Action<object> _chosen;
            private string _code;
            private int _shown;

            public CodeChoice(Picker picker, Action<object> chosen)
            {
                _picker = picker;
                _chosen = chosen;
            }

            private static string Code(object item) => item is OptionSetItem option ? option.Key
                : item is DateDescription day ? day.LocalDateDescription : (item as CodeDescriptionEntityBase)?.Code;

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is IPagedList paged)
                {
                    if (((System.Collections.ICollection)paged.Collection).Count == 0)
                    {
                        paged.Reload();
                    }

                    return paged.Collection;
                }

                if (_picker == null)
                {
                    return value is OptionSetItem option ? option.ItemText : value is DateDescription day ? day.LocalDateDescription
                        : value is CodeDescriptionEntityBase entity ? entity.DisplayText : value;
                }

                _code = value as string;
                return _picker.ItemsSource?.Cast<object>().FirstOrDefault(x => Code(x) == _code);
            }

            /// <summary>Shows the code once the picker's items have followed its choices.</summary>
            public void Show()
            {
                _shown = _picker.Items.Count;
                if (_shown == _picker.ItemsSource?.Count)
                {
                    _picker.SelectedItem = Convert(_code, null, null, null);
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var code = Code(value);
                // A choice while the picker's items are not those shown last is the picker's own.
                if (value == null || code == _code || _picker.Items.Count != _shown || _shown != _picker.ItemsSource?.Count)
                {
                    return Binding.DoNothing;
                }

                _code = code;
                if (_chosen != null)
                {
                    OnMainThread(() => _chosen(value));
                }

                return code;
            }
        }
    }
}
