using System;
using PhonePlatform;

namespace CYTATOR
{
    /// <summary>
    /// The app's start on the phone stand-in. The first argument, when given, is the device
    /// cloud's host (e.g. localhost:5443).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Phone phone = new Phone(Console.Out))
            {
                phone.Start(() =>
                {
                    App.ScreenSize = phone.ScreenSize;
                    if (args.Length > 0) Helpers.Settings.Host = args[0];
                    return new App();
                });
                phone.Run(Console.In);
            }
        }
    }
}
