using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceCloud;
using Microsoft.AspNetCore.Builder;
using PhonePlatform;
using Xunit;

namespace CYTATOR.Tests
{
    /// <summary>
    /// A fresh phone running the app, pointed at a fresh device-cloud stand-in on this machine
    /// (or at the given host).
    /// </summary>
    public sealed class AppPhone : IDisposable
    {
        public const string NewProduct = "C7A1000168", InactiveProduct = "C7A1000265", OwnerlessProduct = "C7A1000366";
        readonly WebApplication server;
        public readonly CloudServer Cloud;
        public readonly Phone Phone;
        public readonly StringWriter Log = new StringWriter();

        public AppPhone(string host = null, Action<CloudServer> setUp = null, string storedProduct = null)
        {
            // Port 0 lets the cloud take a free port, so runs don't collide; the port is read back
            // from the server's URL when the app is created. The writer is synchronized because
            // request threads and the phone's main loop both write to Log.
            server = CloudServer.Start(0, TextWriter.Synchronized(Log), out Cloud);
            // Runs before the phone exists, so the app's first request already sees any changed
            // registrations or unit record.
            setUp?.Invoke(Cloud);
            // Clears the settings shared by every phone in the process, so one test's login and
            // product id do not reach the next; a stored product is written only after this.
            Plugin.Settings.CrossSettings.Current.Clear();
            if (storedProduct != null) Helpers.Settings.UID = storedProduct;
            Phone = new Phone(TextWriter.Synchronized(Log));
            Phone.Start(() =>
            {
                App.ScreenSize = Phone.ScreenSize;
                // Set inside the factory, on the main loop, before App is constructed, so the
                // app's first requests use this host.
                Helpers.Settings.Host = host ?? "localhost:" + new Uri(server.Urls.First()).Port;
                return new App();
            });
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) Phone.Send(line);
        }

        public void Shows(string text, double seconds = 15) => Assert.True(Phone.WaitFor(text, seconds), "no \"" + text + "\" on\n" + Phone.Render());

        public void Hides(string text) => Assert.True(System.Threading.SpinWait.SpinUntil(() => !Phone.Render().Contains(text), 10000), "still \"" + text + "\" on\n" + Phone.Render());

        /// <summary>The first-time registration of a new product, up to the main screen's data.</summary>
        public static readonly string[] Form = { "type your full name = Ann Smith", "type email = ann@example.com", "type phone = 0211234567",
            "tap Select", "New Zealand", "type post code = 1010", "type password = secret1", "type password confirmation = secret1" };

        public void Register(string status = "label: Normal", params string[] form)
        {
            Shows("entry: product id");
            Send("type product id = " + NewProduct, "tap Continue");
            Shows("First time registration.");
            // Uses the default Form when no fields are given; a test passes its own fields to try
            // a different form.
            Send(form.Length > 0 ? form : Form);
            Send("tap Register");
            Shows(status);
        }

        public void LogOut()
        {
            Send("tap Setup");
            Shows("button: [Log out]");
            // "Yes" answers the confirmation dialog that Log out raises.
            Send("tap Log out", "Yes");
            Shows("== CYTATOR Login ==");
        }

        /// <summary>A host on this machine where nothing listens.</summary>
        public static string NoCloud()
        {
            // Binding port 0 takes a free port, and stopping the listener right away leaves
            // nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "localhost:" + port;
        }

        /// <summary>The page on show, held weakly.</summary>
        public WeakReference ShownPage() => Phone.Invoke(() => new WeakReference(((Xamarin.Forms.NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage));

        /// <summary>Waits for a closed page to be let go, which its timers hold until they stop.</summary>
        public static void Released(WeakReference page) =>
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { GC.Collect(); GC.WaitForPendingFinalizers(); return !page.IsAlive; }, 10000), "a closed page is still held");

        /// <summary>
        /// CRC32 of the app's salt string followed by the password, written as a decimal number.
        /// </summary>
        public static string Hash(string password) => new CRC32().Calc(Helpers.Settings.PW_SaltStr + password).ToString();

        public void Dispose()
        {
            // Stops the phone first, so the app's code makes no more requests while the server
            // shuts down.
            Phone.Dispose();
            server.StopAsync().Wait();
        }
    }
}
