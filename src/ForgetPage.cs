/*
 * Requests a verification code for a forgotten password. The page takes an email address, checks
 * its shape and sends it to the cloud through Cloud.IoTGetVerificationCode. On a reply without
 * "fail" it pushes VercodePage. The continue button is disabled while a request runs and
 * re-enabled on every exit path, and the hardware back button is ignored.
 */
using System;

using Xamarin.Forms;
using CYTATOR.Helpers;

namespace CYTATOR
{
    public class ForgetPage : ContentPage
    {
        private Entry txtEmail;
        private Button continueButton;
        Cloud CloudAccess;

        public ForgetPage()
        {
            CloudAccess = new Cloud();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            Title = "Forgot Password";
            // Resets the shared return code to UNKNOWN each time this page is built, so a value
            // left by an earlier page is not read as this page's result.
            Settings.PageReturnCode = (int)PageReturnCode.UNKNOWN;

            var imgLogo = new Image { Margin = 10, Source = "cytator_logo.png" };
            imgLogo.HeightRequest = 110;

            var lblInstructions = new Label
            {
                Text = "Please enter your registered email address. The one used when you first registered your app. A verification code will be sent to this email address, if it matches the registered email address for this product ID.",
                FontSize = 14
            };

            txtEmail = new Entry { Placeholder = "registered email" };
            txtEmail.Keyboard = Keyboard.Email;
            // when the 'done' key is clicked, focus moves to the continue button
            txtEmail.Completed += (s, e) => continueButton.Focus();

            continueButton = new Button { Text = "Get Verification Code" };
            continueButton.Clicked += ContinueButtonClicked;

            // for bottom portion of screen
            var footer = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            footer.Children.Add(continueButton);

            //Needed to create the page
            var view = new ScrollView();  // have to start with a scrollview
            var stackLayout = new StackLayout() { Spacing = 10 };
            stackLayout.Padding = new Thickness(15, 15, 15, 15);
            stackLayout.Children.Add(imgLogo);
            stackLayout.Children.Add(lblInstructions);
            this.Content = view;
            view.Content = stackLayout;
            stackLayout.Children.Add(txtEmail);
            stackLayout.Children.Add(continueButton);
        }

        private async void ContinueButtonClicked(object sender, EventArgs e)
        {
            // Disabled first, so repeated taps cannot start a second request while this one is
            // awaited.
            continueButton.IsEnabled = false;

            string myEmail = (txtEmail.Text == null) ? "" : txtEmail.Text.Trim();

            // must contain stuff before and after an '@', and something after a dot
            if (string.IsNullOrWhiteSpace(myEmail) || myEmail.Length < 5 || myEmail.IndexOf("@") < 0 || myEmail.IndexOf(".") < 0)
            {
                await DisplayAlert("Forgot Password", "Invalid email! Please try again.", "OK");
                continueButton.IsEnabled = true;
                return;
            }

            // Stored before the request, so the address is kept even when the cloud call fails.
            Settings.Email = myEmail;       // save in user settings

            try
            {
                // Get the verification code from the cloud
                string requestData = "&email=" + Uri.EscapeDataString(myEmail);
                // When offline, or when the cloud does not answer, the reply is left empty and no
                // code has been sent.
                string response = Plugin.Connectivity.CrossConnectivity.Current.IsConnected ? (await CloudAccess.IoTGetVerificationCode(requestData)) : "";
                if (response == "")
                {
                    await DisplayAlert("Forgot Password", "No cloud service available. Please try again later.", "OK");
                    continueButton.IsEnabled = true;
                    return;
                }
                // A reply containing "fail" anywhere is taken as a rejected address. Any other
                // non-empty reply goes on to VercodePage.
                if ((response != "") && (response.IndexOf("fail") >= 0))
                {
                    await DisplayAlert("Forgot Password", "Please check that the email entered is correct!", "OK");
                    continueButton.IsEnabled = true;
                    return;
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Forgot Password", "No cloud service available. Please try again later.", "OK");
                continueButton.IsEnabled = true;
                return;
            }

            // For "forget" the verification code is sent. Use it here.
            await Navigation.PushAsync(new VercodePage());

            // PushAsync completes once the new page is shown, so the button is already enabled if
            // the user comes back to this page.
            continueButton.IsEnabled = true;            // enable button after processing
        }

        /// <summary>
        /// Generic byte checksum with a rolling cipher.
        /// </summary>
        private class Checksum
        {
            private byte sum;
            private ushort r;

            public Checksum()
            {
                Clear();
            }

            public void Clear()
            {
                sum = 0;
                r = 0xD951;

            }

            public void Add(byte value)
            {
                // XORs each byte with the high byte of the 16-bit state, then advances the state
                // from the result, and the sum wraps modulo 256. Starting from Clear, Add(0x00)
                // gives a cipher byte of 0xD9 and a sum of 0xD9.
                var cipher = (byte)(value ^ (r >> 8));
                r = (ushort)((cipher + r) * 0xCE6D + 0x58BF);
                sum += cipher;
            }

            public void Add(string s)
            {
                // Casting each char to byte keeps only its low 8 bits.
                foreach (var c in s)
                    Add((byte)c);
            }

            public byte Get()
            {
                return sum;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true tells Xamarin.Forms the press was handled, so the hardware back
            // button does not leave this page.
            return true;            // disable back button
        }
    }
}
