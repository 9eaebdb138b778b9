/*
 * Checks the home screen's data labels, its status line and its refresh controls against the cloud
 * record. Theories patch one field of Data or Unit before start and pass the text expected after
 * registration as the status argument of Register. Records that are too short or end in a blank
 * field must leave the data labels off the screen.
 */
using System.Linq;
using Xunit;

namespace CYTATOR.Tests
{
    public class MainScreenTests
    {
        [Fact]
        public void ShowsUnitDataAndRefreshesOnRequest()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                // The default record gives these five lines in this order: set point 22, the vent
                // image, vent level 3, room 21 and 28.
                app.Shows("label: 22\nimage: vent_base.png\nlabel: 3\nlabel: 21\nlabel: 28");
                app.Hides("Loading cloud data...");
                app.Send("tap Refresh");
                app.Shows("label: Refreshing...");
                // "Refreshing..." must first appear and then go away before the pull gesture is
                // tried, so both refresh paths are checked.
                app.Hides("Refreshing...");
                app.Send("pull");
                app.Shows("label: Refreshing...");
            }
        }

        [Theory]
        [InlineData(17, "53", "Your system is reporting a smoke alert!")]
        [InlineData(17, "54", "Your system is reporting a high CO2 alert!")]
        [InlineData(17, "7", "Your system is reporting an error code of 7! Please contact your service agent.")]
        [InlineData(3, "-127", "label: --\nlabel: 28")]
        public void StatusAndTemperaturesFollowTheRecord(int field, string value, string shown)
        {
            using (var app = new AppPhone(setUp: cloud => cloud.Data[field] = value))
            {
                app.Register(status: shown);
            }
        }

        [Fact]
        public void FilterFlagAndStaleDataSetTheStatus()
        {
            using (var app = new AppPhone(setUp: cloud => cloud.Unit["filter"] = "1"))
                app.Register(status: "Your filter needs replacing!");
            // Unit["Time"] set to 1000000000 makes the record look stale, giving the not-updating
            // status.
            using (var app = new AppPhone(setUp: cloud => cloud.Unit["Time"] = "1000000000"))
                app.Register(status: "Cloud data not updating! Check your CYTATOR system is connected to the internet");
        }

        [Theory]
        [InlineData(17, "0")]
        [InlineData(25, "")]
        public void ShortOrBlankRecordIsIgnoredWhole(int fields, string last)
        {
            // For (17, "0") this keeps 16 fields and appends "0" as the 17th; for (25, "") it
            // keeps 24 and adds a blank 25th, and either way the 22 label must not appear.
            using (var app = new AppPhone(setUp: cloud => cloud.Data = cloud.Data.Take(fields - 1).Append(last).ToArray()))
            {
                app.Register();
                Assert.DoesNotContain("label: 22", app.Phone.Render());
            }
        }

        [Fact]
        public void NoDataFoundSaysNoDataAvailable()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                // Deactivating the registration after login makes the next refresh find no data.
                lock (app.Cloud) app.Cloud.Registrations[AppPhone.NewProduct].Active = false;
                app.Send("tap Refresh");
                app.Shows("No data available! Please check that your CYTATOR system is connected to the internet");
            }
        }

        [Fact]
        public void OnlyWifiWithoutWifiIsNotAvailableForAutoRefresh()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap Setup");
                app.Shows("switch 2: off");
                // Switch 2 is turned on while it starts off and the page is left, after which the
                // home screen says auto refresh is not available.
                app.Send("toggle 2", "back");
                app.Shows("label: Not available for auto refresh");
            }
        }
    }
}
