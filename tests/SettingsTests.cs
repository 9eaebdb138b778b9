/*
 * Checks the Settings page: deleting a registration, what is shown when the delete fails, and the
 * About page before any cloud data exists. The tests open Settings with "tap Setup", confirm with
 * "Yes", and check the result in app.Cloud.Registrations under a lock.
 */
using Xunit;

namespace CYTATOR.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DeleteRegistrationRemovesItFromTheCloud()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                app.Send("tap Setup");
                app.Shows("== Settings ==");
                app.Send("tap Delete registration", "Yes");
                // After a successful delete the app returns to product id entry, and the cloud no
                // longer holds the product.
                app.Shows("entry: product id");
                lock (app.Cloud) Assert.False(app.Cloud.Registrations.ContainsKey(AppPhone.NewProduct));
            }
        }

        [Fact]
        public void DeleteRegistrationRefusedSaysFailed()
        {
            using (var app = new AppPhone())
            {
                app.Register();
                // The registration is removed behind the app's back, so its own delete request
                // fails and shows the failure message.
                lock (app.Cloud) app.Cloud.Registrations.Remove(AppPhone.NewProduct);
                app.Send("tap Setup");
                app.Shows("== Settings ==");
                app.Send("tap Delete registration", "Yes");
                app.Shows("Delete registration failed");
            }
        }

        [Fact]
        public void AboutOpensBeforeAnyCloudData()
        {
            using (var app = new AppPhone(AppPhone.NoCloud()))
            {
                app.Shows("Cloud service not available!");
                app.Send("tap Setup");
                app.Shows("== Settings ==");
                app.Send("tap About");
                // With no cloud, About still opens and shows the placeholder product ID and
                // "Unknown" for the display software version.
                app.Shows("label: Product ID xxsxxsxxsxx");
                app.Shows("Display software version  Unknown");
            }
        }
    }
}
