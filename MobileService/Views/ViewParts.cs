using System;
using System.Collections.Generic;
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
    }
}
