using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;


namespace CYTATOR
{
    /// <summary>
    /// Builds the About screen once in the constructor, so the settings values shown are read when
    /// the page is created and do not refresh while it stays open.
    /// </summary>
    public class AboutPage : ContentPage
    {
        public AboutPage()
        {
            // Keeps the content clear of the iOS notch and home indicator; other platforms ignore
            // this call.
            On<iOS>().SetUseSafeArea(true);
            Title="About";
            

			// A newline in a small font gives a short gap above the logo.
			Label labelSpacer = new Label {
				Text = "\n",
				FontSize = 6,
				HorizontalOptions = LayoutOptions.Center,
			};

			Image logo = new Image 
			{ 
				Source = "cytator_airsense_logo.png" ,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader = new Label {
				Text = "\nCYTATOR Home Ventilation System",
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeaderWeb = new Label {
				Text = "Cloud Access and Control\n",
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader1 = new Label {
				Text = "Website: www.homeventilation.example",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader2 = new Label {
				Text = "Phone: (NZ) 0800 555 123",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader3 = new Label {
				Text = "Phone: (AUS) 1800 555 123",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader4 = new Label {
				Text = " ",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader5 = new Label {
                Text = "Version "+GetBuildNumber(),
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader6 = new Label {
				Text = "Product ID "+CYTATOR.Helpers.Settings.UID,
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			// Only the text from index 12 onward is shown; a shorter SoftVer (before any cloud
			// data) is shown whole.
			Label labelHeader7 = new Label {
				Text = "Display software version  "+(CYTATOR.Helpers.Settings.SoftVer.Length > 12 ? CYTATOR.Helpers.Settings.SoftVer.Substring(12) : CYTATOR.Helpers.Settings.SoftVer),
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader8 = new Label {
				Text = "Copyright © 2025",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader9 = new Label {
				Text = "by Sample Software Ltd",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelHeader10 = new Label {
				Text = "All rights reserved",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

		

			// The scroll view lets the fixed stack of labels fit on short screens and in
			// landscape.
			ScrollView SV1 = new ScrollView();
			// Only labels listed in Children appear on screen; child order sets the display order.
			StackLayout SL1 = new StackLayout
			{
                Padding = new Thickness(10, 10, 10, 10),
                Spacing = 2,
				Children = {
					labelSpacer,
					logo,
					labelHeader,
					labelHeaderWeb,
					labelHeader1,
					labelHeader2,
					labelHeader3,
					labelHeader4,
					labelHeader5,
					labelHeader6,
					labelHeader7,
					labelHeader8,
					labelHeader9,
					labelHeader10
				}
			};
            SV1.Content = SL1;
            Content = SV1;

        }
        /// <summary>
        /// The version text is fixed here rather than read from the installed package.
        /// </summary>
        public string GetBuildNumber()
        {
            return "3.00.02";
        }
    }
}
