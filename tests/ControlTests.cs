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
                app.Send("tap Eco", "tap button_blue_home.png");
                app.Shows("Change sent");
                app.Shows("Change delivered", 20);
                lock (app.Cloud) Assert.Equal(16 | 8, app.Cloud.Options1);
            }
        }
    }
}
