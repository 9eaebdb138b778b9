// Stand-in for the phone's screen (part of the phone stand-in): tracks the visible page, sends it
// Appearing and Disappearing as a platform does, prints it as text and carries out typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace PhonePlatform
{
    public sealed partial class Phone
    {
        class Dialog
        {
            public string Text;
            public string[] Buttons;
            public Action<string> Answer;
        }

        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly HashSet<NavigationPage> hooked = new HashSet<NavigationPage>();
        List<Page> shown = new List<Page>();
        bool refreshPosted;
        string printed;

        void Ask(string text, IEnumerable<string> buttons, Action<string> answer)
        {
            dialogs.Add(new Dialog { Text = text, Buttons = buttons.Where(b => b != null).ToArray(), Answer = answer });
            Print();
        }

        // Navigation events only post a refresh, so that Appearing runs after the navigation ends.
        void Changed()
        {
            if (refreshPosted) return;
            refreshPosted = true;
            Post(Refresh);
        }

        // The visible top-level page (last modal, else the main page) and the current pages inside it.
        List<Page> Chain()
        {
            var chain = new List<Page>();
            var modals = app.NavigationProxy.ModalStack;
            Page page = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
            for (; page != null; page = (page as IPageContainer<Page>)?.CurrentPage) chain.Add(page);
            return chain;
        }

        void Refresh()
        {
            refreshPosted = false;
            while (!Chain().SequenceEqual(shown))
            {
                var now = Chain();
                var leaving = shown.Where(p => !now.Contains(p)).Reverse().ToList();
                shown = now;
                foreach (var page in now)
                {
                    page.IsPlatformEnabled = true;
                    if (page is NavigationPage nav && hooked.Add(nav))
                    {
                        nav.Pushed += (s, e) => Changed();
                        nav.Popped += (s, e) => Changed();
                        nav.PoppedToRoot += (s, e) => Changed();
                    }
                }
                foreach (var page in leaving) page.SendDisappearing();
                if (!Chain().SequenceEqual(now)) continue;
                foreach (var page in now) page.SendAppearing();
                if (Render() != printed) Print();
            }
        }

        static bool Shows(Element element) => !(element is VisualElement v) || (v.IsVisible && v.Opacity > 0);

        static IEnumerable<Element> Visible(Element element)
        {
            if (!Shows(element)) yield break;
            yield return element;
            foreach (var child in element.LogicalChildren)
                foreach (var e in Visible(child)) yield return e;
        }

        static string FileOf(Image image) => (image.Source as FileImageSource)?.File;

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        /// <summary>
        /// Only the title, toolbar, labels with text, entries, buttons, switches and tappable
        /// images appear; layout, colors, other views and untappable images are not shown.
        /// </summary>
        public string Render()
        {
            var lines = new List<string>();
            if (app == null) return "";
            Page page = Chain().Last();
            lines.Add("== " + page.Title + " ==");
            if (page.ToolbarItems.Count > 0) lines.Add("toolbar: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text)));
            int switches = 0;
            foreach (var e in Visible(page))
            {
                switch (e)
                {
                    case Label l when !string.IsNullOrEmpty(l.Text ?? l.FormattedText?.ToString()):
                        lines.Add("label: " + (l.Text ?? l.FormattedText.ToString()));
                        break;
                    case Entry en:
                        lines.Add("entry: " + en.Placeholder + " = " + (en.IsPassword ? new string('*', (en.Text ?? "").Length) : en.Text));
                        break;
                    case Button b:
                        lines.Add("button: [" + b.Text + "]");
                        break;
                    case Switch s:
                        lines.Add("switch " + ++switches + ": " + (s.IsToggled ? "on" : "off"));
                        break;
                    case Image i when Tappable(i):
                        lines.Add("image: " + FileOf(i));
                        break;
                }
            }
            foreach (var d in dialogs) lines.Add("** " + d.Text + " ** answer: " + string.Join(" | ", d.Buttons));
            return string.Join(Environment.NewLine, lines);
        }

        void Print() => output.WriteLine((printed = Render()) + Environment.NewLine);

        /// <summary>Carries out one typed command on the main loop and prints the screen.</summary>
        public void Send(string line) => Invoke(() =>
        {
            string error = Execute(line.Trim());
            if (error != null) output.WriteLine(error);
            Print();
        });

        string Execute(string line)
        {
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[0];
                // While a dialog is open, only an exact button text is accepted and every other
                // command is refused; dialogs are answered oldest first.
                if (!dialog.Buttons.Contains(line)) return "answer with one of: " + string.Join(" | ", dialog.Buttons);
                dialogs.RemoveAt(0);
                dialog.Answer(line);
                return null;
            }
            Page page = Chain().Last();
            string verb = line.Split(' ')[0], arg = line.Substring(verb.Length).Trim();
            var visible = Visible(page).ToList();
            switch (verb)
            {
                case "tap":
                    var item = page.ToolbarItems.FirstOrDefault(t => t.Text == arg);
                    if (item != null) ((IMenuItemController)item).Activate();
                    else if (visible.OfType<Button>().FirstOrDefault(b => b.Text == arg) is Button button) button.SendClicked();
                    else if (visible.OfType<View>().FirstOrDefault(v => Tappable(v) && ((v as Label)?.Text == arg || (v is Image i && FileOf(i) == arg))) is View view)
                        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) tap.SendTapped(view);
                    else return "nothing to tap shows " + arg;
                    return null;
                case "type":
                    int eq = arg.IndexOf('=');
                    var entry = eq < 0 ? null : visible.OfType<Entry>().FirstOrDefault(en => en.Placeholder == arg.Substring(0, eq).Trim());
                    if (entry == null) return "no entry " + arg;
                    entry.Text = arg.Substring(eq + 1).Trim();
                    return null;
                case "toggle":
                    var toggle = int.TryParse(arg, out int n) ? visible.OfType<Switch>().ElementAtOrDefault(n - 1) : null;
                    if (toggle == null) return "no switch " + arg;
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case "pull":
                    var refresh = visible.OfType<RefreshView>().FirstOrDefault(r => r.IsEnabled);
                    if (refresh == null) return "nothing to pull";
                    // Sets IsRefreshing directly, with no drag gesture behind it.
                    refresh.IsRefreshing = true;
                    return null;
                case "back":
                    // When the page does not handle back and no modal is open, nothing happens; on
                    // an Android phone, back at the root leaves the app.
                    if (!Chain()[0].SendBackButtonPressed() && app.NavigationProxy.ModalStack.Count > 0)
                        app.MainPage.Navigation.PopModalAsync();
                    return null;
                default:
                    return "commands: tap X, type X = TEXT, toggle N, pull, back, wait S, quit";
            }
        }

        /// <summary>Takes commands a line at a time until quit or the end of input.</summary>
        public void Run(TextReader input)
        {
            Invoke(Print);
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() == "") continue;
                output.WriteLine("> " + line.Trim());
                if (line.Trim().StartsWith("wait ") && double.TryParse(line.Trim().Substring(5), out double seconds))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    Invoke(() => { if (Render() != printed) Print(); });
                }
                else Send(line);
            }
        }

        /// <summary>Waits until the screen shows the text; false when it does not in time.</summary>
        public bool WaitFor(string text, double seconds = 15)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
                if (Invoke(Render).Contains(text)) return true;
            return false;
        }
    }
}
