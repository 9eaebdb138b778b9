/*
 * Sets the app's root page to a navigation stack that starts at MainPage, with white text on a
 * blue bar for pushed pages.
 */
using Xamarin.Forms;

namespace CYTATOR
{
	public class App : Xamarin.Forms.Application
	{
        public static Size ScreenSize;
		public App ()
		{
            MainPage = new NavigationPage(new MainPage())
                {
                    BarTextColor = Xamarin.Forms.Color.White,
                    BarBackgroundColor = Xamarin.Forms.Color.FromHex("#0073b5")
                };
        }

        public int GetHashCode(string s)
        {
            return 0;
        }
	}
}
