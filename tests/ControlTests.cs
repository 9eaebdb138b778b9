/*
 * Drives the phone app through AppPhone and checks both the screen text and the resulting cloud
 * state after each control change. Each test registers first, taps controls, waits for "Change
 * sent" and then "Change delivered", and reads app.Cloud under a lock to compare the delivered
 * values. The numeric Options1 values are written as OR-ed terms, so 16 | 8 is 24 and 8 | 4 is 12.
 */
using Xunit;

namespace CYTATOR.Tests
{
    public class ControlTests
    {
        [Fact]
        public void AtuModeEcoIsDeliveredToTheUnit()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap atu2_icon.png");
                app.Shows("label: ATU Mode");
                var page = app.ShownPage();
                // Eco is chosen and Home is tapped in one Send call, so the change goes out when
                // the page is left.
                app.Send("tap Eco", "tap button_blue_home.png");
                app.Shows("Change sent");
                app.Shows("Change delivered", 20);
                AppPhone.Released(page);
                // The delivered Options1 must equal 24 (16 | 8) exactly, not merely contain one of
                // its bits.
                lock (app.Cloud) Assert.Equal(16 | 8, app.Cloud.Options1);
            }
        }
        [Fact]
        public void SetTemperatureUpIsSentAndDelivered()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap button_up.png");
                // One tap up moves the shown set point from the registered 22 to 23, which must
                // then appear as the string "23" in Data[2].
                app.Shows("label: 23");
                app.Shows("Change sent");
                app.Shows("Change delivered", 20);
                lock (app.Cloud) Assert.Equal("23", app.Cloud.Data[2]);
            }
        }

        [Fact]
        public void UpThenDownWithinTwoSecondsSendsNothing()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap button_up.png", "tap button_down.png");
                // Sleeping 3000 ms outlasts the two-second window named in the test, so any send
                // would already be in the log by the time it is checked.
                System.Threading.Thread.Sleep(3000);
                Assert.DoesNotContain("set-device-control", app.Log.ToString());
            }
        }

        [Fact]
        public void PowerOffHidesTemperaturesAndBoostIsSent()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap button_max_fan_up_small.png");
                app.Shows("Change sent");
                // Data[0] is checked right after "Change sent", before the power change, so it
                // reflects only the fan tap.
                lock (app.Cloud) Assert.Equal("1", app.Cloud.Data[0]);
                app.Send("tap button_power_unlocked_down.png");
                // Turning power off must remove the room temperature label 21 from the home
                // screen.
                app.Hides("label: 21");
                app.Shows("Change delivered", 20);
                lock (app.Cloud) Assert.Equal("0", app.Cloud.Unit["pwr"]);
            }
        }

        [Fact]
        public void VentLevelPageChangeIsSentOnReturnHome()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap vent_base.png");
                app.Shows("== Ventilation Level ==");
                // Two taps up take the level from the registered 3 to 5, and nothing is expected
                // to arrive until Home is tapped.
                app.Send("tap button_grey_small_up.png", "tap button_grey_small_up.png", "tap button_blue_home.png");
                app.Shows("Change delivered", 20);
                lock (app.Cloud) Assert.Equal("5", app.Cloud.Data[6]);
            }
        }

        [Fact]
        public void NightModeShowsEighteenAndDownCancelsIt()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap menu_button.png");
                app.Shows("== Menu ==");
                app.Send("tap Night Mode");
                app.Shows("== Night Mode ==");
                app.Send("tap On", "tap button_blue_home.png");
                app.Shows("label: 18");
                app.Shows("Change delivered", 20);
                // With night mode on, Options1 is 12 (8 | 4) and the shown set point is 18.
                lock (app.Cloud) Assert.Equal(8 | 4, app.Cloud.Options1);
                app.Send("tap button_down.png");
                app.Shows("label: 22");
                app.Shows("Change sent");
                // One tap down turns night mode off: the label returns to 22 and Options1 falls
                // back to 8, dropping the 4 term.
                lock (app.Cloud) Assert.Equal(8, app.Cloud.Options1);
            }
        }
    }
}
