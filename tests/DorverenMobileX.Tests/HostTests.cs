/*
 * Drives a two-page Xamarin.Forms app through TextScreen.Run with a scripted command stream, and
 * checks the text it prints. The script types into the entry and taps the toolbar item to push the
 * second page. It then waits for the bound greeting, goes back, waits for the first title and
 * quits.
 */
using System.IO;
using Dorveren.MobileX.Host;
using Xamarin.Forms;
using Xunit;

namespace DorverenMobileX.Tests
{
    /// <summary>The host's text screen drives pages as the renderer would: typed values reach bindings, taps run commands, back pops.</summary>
    [Collection("ProtectionKey")]
    public class HostTests
    {
        [Fact]
        public void TypedCommandsDriveBoundPagesAndNavigation()
        {
            var output = new StringWriter();
            TextScreen.Run(() =>
            {
                var model = new Label();
                var name = new Entry { Placeholder = "Name" };
                // A two-way binding to a Label's Text makes that Label the shared model the second
                // page's greeting reads.
                name.SetBinding(Entry.TextProperty, new Binding(nameof(Label.Text), BindingMode.TwoWay, source: model));
                var first = new ContentPage { Title = "First", Content = new StackLayout { Children = { name } } };
                var greeting = new Label();
                greeting.SetBinding(Label.TextProperty, new Binding(nameof(Label.Text), source: model, stringFormat: "Hello {0}"));
                var second = new ContentPage { Title = "Second", Content = greeting };
                first.ToolbarItems.Add(new ToolbarItem { Text = "Next", Command = new Command(async () => await first.Navigation.PushAsync(second)) });
                return new Application { MainPage = new NavigationPage(first) };
            }, new StringReader("type 1 Bob\ntap 2\nwait Hello Bob\nback\nwait First\nquit\n"), output);

            var screens = output.ToString();
            // Carriage returns are stripped so the checks hold with either line ending. Items are
            // numbered per screen, so the entry is 1 and the toolbar item 2 on the first page.
            Assert.Contains("== Second ==\n  1  Hello Bob\n", screens.Replace("\r", ""));
            Assert.DoesNotContain("not shown", screens);
            // The tail shows the first page redrawn after back, with the typed name still in the
            // entry.
            Assert.EndsWith("== First ==\n  1  [Name: Bob]\n  2  {Next}\n> wait First\n> quit\n", screens.Replace("\r", ""));
        }
    }
}
