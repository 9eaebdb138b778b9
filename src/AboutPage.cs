/*
 * Builds a fixed, scrollable information page: a logo, then centred labels for the product header,
 * contact lines, build version, product ID, display software version and rights notice. Settings
 * values are read once in the constructor, so later changes to them appear only on a newly created
 * page. The labels stack in the order listed inside a scroll view, so the whole list stays
 * reachable on short screens.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;


namespace CYTATOR
{
    public class AboutPage : ContentPage
    {
        public AboutPage()
        {
            // On iOS, content is kept inside the safe area so the top rows are not hidden under
            // the status bar; this setting targets iOS only.
            On<iOS>().SetUseSafeArea(true);
            Title="About";
            

			// The newline at font size 6 leaves a small fixed gap above the logo.
			Label labelSpacer = new Label {
				Text = "\n",
				FontSize = 6,
				HorizontalOptions = LayoutOptions.Center,
			};

			// The string converts to a file image source, resolved from the app's bundled images.
			Image logo = new Image 
			{ 
				Source = "cytator_airsense_logo.png" ,
				HorizontalOptions = LayoutOptions.Center,
			};

			// The leading newline puts a blank line between the logo and the header.
			Label labelHeader = new Label {
				Text = "\nCYTATOR Home Ventilation System",
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
			};

			// The trailing newline separates the header block from the contact lines.
			Label labelHeaderWeb = new Label {
				Text = "Cloud Access and Control\n",
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelWebsite = new Label {
				Text = "Website: www.homeventilation.example",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelPhoneNZ = new Label {
				Text = "Phone: (NZ) 0800 555 123",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelPhoneAUS = new Label {
				Text = "Phone: (AUS) 1800 555 123",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			// A single space keeps the label's line height, so it acts as a blank row.
			Label labelGap = new Label {
				Text = " ",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			// The version shown comes from GetBuildNumber, not from the app package metadata.
			Label labelVersion = new Label {
                Text = "Version "+GetBuildNumber(),
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelProductID = new Label {
				Text = "Product ID "+CYTATOR.Helpers.Settings.UID,
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			// Only the text from index 12 onward is shown; a shorter SoftVer (before any cloud
			// data) is shown whole.
			Label labelSoftwareVersion = new Label {
				Text = "Display software version  "+(CYTATOR.Helpers.Settings.SoftVer.Length > 12 ? CYTATOR.Helpers.Settings.SoftVer.Substring(12) : CYTATOR.Helpers.Settings.SoftVer),
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelCopyright = new Label {
				Text = "Copyright © 2025",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelCompany = new Label {
				Text = "by Sample Software Ltd",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

			Label labelRights = new Label {
				Text = "All rights reserved",
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Center,
			};

		

			ScrollView scrollView = new ScrollView();
			// Spacing of 2 keeps rows close together; larger breaks come from the newline texts
			// and the gap label.
			StackLayout stackLayout = new StackLayout
			{
                Padding = new Thickness(10, 10, 10, 10),
                Spacing = 2,
				Children = {
					labelSpacer,
					logo,
					labelHeader,
					labelHeaderWeb,
					labelWebsite,
					labelPhoneNZ,
					labelPhoneAUS,
					labelGap,
					labelVersion,
					labelProductID,
					labelSoftwareVersion,
					labelCopyright,
					labelCompany,
					labelRights
				}
			};
            scrollView.Content = stackLayout;
            Content = scrollView;

        }
        /// <summary>
        /// Returns a literal, so the version shown changes only when this string is edited.
        /// </summary>
        public string GetBuildNumber()
        {
            return "3.00.02";
        }
    }
}
