/*
 * Checks the pages opened from the menu and from the room temperature label, and how the
 * diagnostics and filter text follow the cloud record. Each test registers, navigates with taps,
 * matches the rendered text, and returns home with the Home button or "back". Some tests change
 * the cloud record before start through the setUp callback, by cutting Data short, putting a
 * decimal into field 23, or setting Unit["MDiags"] to "0".
 */
using System.Linq;
using Xunit;

namespace CYTATOR.Tests
{
    public class InfoPageTests
    {
        [Fact]
        public void MenuOpensEachPageAndHomeReturns()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                // Each row gives the menu item to tap, the page title expected in "== ... ==", and
                // the texts to find, joined with '|'; the help entry is tapped by its image name.
                foreach (var (item, page, shown) in new[] {
                    ("Ventilation Level", "Ventilation Level", "image: button_grey_small_up.png"),
                    ("Night Mode", "Night Mode", "label: On"),
                    ("Sensor Info", "Sensor View", "Room: 55%|eCO2: 650 ppm|VOC: 120 ppb"),
                    ("Filter", "Filter", "Life: 65%"),
                    ("button_blue_help.png", "Show Help", "Filter:\nShows the remaining filter life.") })
                {
                    app.Send("tap menu_button.png");
                    app.Shows("== Menu ==");
                    var menu = app.ShownPage();
                    app.Send("tap " + item);
                    app.Shows("== " + page + " ==");
                    var opened = app.ShownPage();
                    // "Room: 55%|eCO2: 650 ppm|VOC: 120 ppb" splits into three separate Shows
                    // checks, so the parts may appear apart on the page.
                    foreach (string text in shown.Split('|')) app.Shows(text);
                    app.Send("tap button_blue_home.png");
                    app.Shows("== CYTATOR Home Ventilation ==");
                    // Both captured pages are passed to AppPhone.Released only after the home
                    // title is back on screen.
                    AppPhone.Released(menu);
                    AppPhone.Released(opened);
                }
            }
        }

        [Fact]
        public void DiagnosticsOpenFromRoomTemperature()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                // Tapping the room temperature label "21" opens Diagnostics, not a setting.
                app.Send("tap 21");
                app.Shows("== Diagnostics ==");
                var page = app.ShownPage();
                app.Shows("Set: 22C - Vent: 3 - Reset: 3, 1");
                app.Shows("Internet: Yes, Filter: 65%");
                app.Send("back");
                app.Shows("== CYTATOR Home Ventilation ==");
                AppPhone.Released(page);
            }
        }

        [Theory]
        [InlineData(18)]
        [InlineData(20)]
        public void OlderOrShortRecordShowsDataAndTheOlderDiagnostics(int fields)
        {
            // Take(18) or Take(20) keeps only the first 18 or 20 fields, and the home labels must
            // still show.
            using (var app = new AppPhone(setUp: cloud => cloud.Data = cloud.Data.Take(fields).ToArray()))
            {
                app.Register(status: "label: 22\nimage: vent_base.png\nlabel: 3\nlabel: 21\nlabel: 28");
                app.Send("tap 21");
                // With fewer fields the diagnostics change to a two-line form with a "Keypad: 21C"
                // line instead of the reset and internet lines.
                app.Shows("Set: 22C - Vent: 3\nKeypad: 21C");
            }
        }

        [Fact]
        public void FilterFieldNotANumberLeavesOutFilterLife()
        {
            // The decimal "35.5" in Data[23] is not accepted as the filter value, so Diagnostics
            // shows "--%" and the Filter page leaves out its "Life:" line.
            using (var app = new AppPhone(setUp: cloud => cloud.Data[23] = "35.5"))
            {
                app.Register();
                app.Send("tap 21");
                app.Shows("Internet: Yes, Filter: --%");
                app.Send("back");
                app.Shows("== CYTATOR Home Ventilation ==");
                app.Send("tap menu_button.png");
                app.Shows("== Menu ==");
                app.Send("tap Filter");
                app.Shows("== Filter ==");
                Assert.DoesNotContain("Life:", app.Phone.Render());
            }
        }

        [Fact]
        public void DiagnosticsStayClosedWhenTheCloudDisablesThem()
        {
            using (var app = new AppPhone(setUp: cloud => cloud.Unit["MDiags"] = "0"))
            {
                app.Register();
                app.Send("tap 21");
                // The pause gives the tap time to take effect, so the home title still being
                // rendered shows that Diagnostics stayed closed.
                System.Threading.Thread.Sleep(500);
                Assert.Contains("== CYTATOR Home Ventilation ==", app.Phone.Render());
            }
        }
    }
}
