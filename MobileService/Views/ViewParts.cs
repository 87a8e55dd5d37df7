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
        /// by display; choosing hands the chosen item on.
        /// </summary>
        public static Picker Choice<T>(string titleKey, string itemsPath, Action<T> chosen, string display = nameof(CodeDescriptionEntity.DisplayText))
        {
            var picker = new Picker { Title = Text(titleKey), ItemDisplayBinding = new Binding(display) };
            picker.SetBinding(Picker.ItemsSourceProperty, itemsPath, converter: new PagedItems());
            picker.SelectedIndexChanged += (sender, e) =>
            {
                if (picker.SelectedItem is T item)
                {
                    chosen(item);
                }
            };
            return picker;
        }

        /// <summary>The rows of the list at itemsPath, each showing the values at paths; a tap hands its item on.</summary>
        public static ListView Rows<T>(string itemsPath, Action<T> tapped, params string[] paths)
        {
            var list = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var row = new StackLayout();
                    foreach (var path in paths)
                    {
                        row.Children.Add(Value(path));
                    }

                    return new ViewCell { View = row };
                })
            };
            list.SetBinding(ListView.ItemsSourceProperty, itemsPath);
            list.ItemTapped += (sender, e) => tapped((T)e.Item);
            return list;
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
        public static void Saved(Page page, WriteResult result, INotifyValidationErrorInfo model) => OnMainThread(() =>
        {
            if (result.IsSuccessful)
            {
                page.Navigation.PopAsync();
            }
            else
            {
                ShowErrors(page, model);
            }
        });

        /// <summary>After a list row's change: why it was refused, if it was; then the list shows what is stored.</summary>
        public static void Changed(Page page, WriteResult result, INotifyValidationErrorInfo line, Action refresh)
        {
            if (!result.IsSuccessful)
            {
                ShowErrors(page, line);
            }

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
    }
}
