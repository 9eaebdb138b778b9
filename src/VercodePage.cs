/*
 * Shows a verification-code entry and a Continue button, and on each tap asks Registration for the
 * account's status. The code is checked against the stored Settings.VerCode only when the account
 * is Registered or AlreadyRegistered. Every other state, and any exception, ends with an alert,
 * and NotRegistered also pops back to the previous page. A matching code pushes PasswordPage. The
 * button is disabled while a check is in flight, and the hardware back button is swallowed so the
 * page can only be left through this flow.
 */
using CYTATOR.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CYTATOR
{
    /**********
     * Class to process verification code.
     *     
     *********/
    public class VercodePage : ContentPage
    {
        private Entry txtVercode;
        private Button continueButton;
        private Cloud CloudAccess;

        /// <summary>
        /// Keeps an 8-bit running sum of the input bytes, each first XORed with the high byte of a
        /// 16-bit rolling register that is updated after every byte. Clear resets both the sum and
        /// the register.
        /// </summary>
        private class Checksum
        {
            private byte sum;
            private UInt16 r;

            public Checksum()
            {
                this.Clear();
            }

            public void Clear()
            {
                this.sum = 0;
                this.r = 55665;
            }

            public void Add(byte value)
            {
                // Right after Clear, r >> 8 is 217, because 55665 = 217*256 + 113. So Add(0) gives
                // Enc = 217 and sum = 217.
                byte Enc = (byte) (value ^ (r >> 8));
                // The product can exceed the Int32 range. In C#'s default unchecked context it
                // wraps, and the ushort cast keeps only the low 16 bits, so the result equals the
                // arithmetic mod 65536.
                r = (ushort) ((Enc + r) * 52845 + 22719);
                // Byte addition wraps mod 256; for example, a sum of 200 plus an Enc of 100 leaves
                // 44.
                sum += Enc;
            }
            
            public void Add(string s)
            {
                foreach (char c in s)
                {
                    // The cast keeps only the low 8 bits of each UTF-16 char.
                    Add((byte) c);
                }
            }
            
            public byte Get()
            {
                return this.sum;
            }
        }

        public VercodePage()
        {
            CloudAccess = new Cloud();

            // enable offset page for iPhone X
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            Title = "Enter Verification Code";
            Settings.PageReturnCode = (int)PageReturnCode.UNKNOWN;
            var logoImage = new Image
            {
                Source = "cytator_logo.png",
                Margin = 10,
                HeightRequest = 110,
            };
            var topLabel = new Label
            {
                Text = "Please enter your verification code that was sent to the registered email address.",
                FontSize = 14
            };
            txtVercode = new Entry
            {
                Placeholder = "verification code",
                Keyboard = Keyboard.Numeric,
            };
            // The lambda runs only when Completed fires, after continueButton has been assigned
            // below, so it is not null by then.
            txtVercode.Completed += (s, e) => continueButton.Focus();
            continueButton = new Button
            {
                Text = "Continue"
            };
            continueButton.Clicked += OnButtonClicked;
            new StackLayout { Orientation = StackOrientation.Vertical }.Children.Add(continueButton);
            var scroll = new ScrollView();

            scroll.Content = new StackLayout
            {
                Spacing = 10,
                Padding = new Thickness(15, 15, 15, 15),
                Children = {
                    logoImage,
                    topLabel,
                    txtVercode,
                    continueButton
                }
            };
            Content = scroll;
        }

        async void OnButtonClicked(object sender, EventArgs e)
        {
            // Disabled so repeat taps cannot start overlapping checks during the awaits; each exit
            // path below re-enables it.
            continueButton.IsEnabled = false;
            // A null Text becomes empty, and trimming lets input with stray spaces still match.
            string vercode = txtVercode.Text != null ? txtVercode.Text.Trim() : "";

            try
            {
                Registration r = new Registration();
                switch( await r.GetRegistrationStatus() )
                {
                    case RegisteredState.Registered:
                    case RegisteredState.AlreadyRegistered:
                        // An exact, case-sensitive ordinal comparison against the code stored
                        // under the vercode key.
                        if (vercode != Settings.VerCode)
                        {
                            await DisplayAlert("Verification Code", "Verification code entered is invalid.", "OK");
                            continueButton.IsEnabled = true;
                            return;
                        }
                        break;
                    case RegisteredState.Inactive:                        
                        await DisplayAlert("Verification Code", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");
                        continueButton.IsEnabled = true;
                        return;

                    case RegisteredState.NotRegistered:                        
                        await DisplayAlert("Verification Code", "Your email entered is not correct. Please try again.", "OK");
                        // NotRegistered sends the user back to the previous page to re-enter their
                        // email.
                        await Navigation.PopAsync();
                        continueButton.IsEnabled = true;
                        return;

                    default:
                        await DisplayAlert("Verification Code", "Cloud service not available! Please check your options for internet access", "OK");
                        continueButton.IsEnabled = true;
                        return;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Verification Code", "No cloud service available. Please try again later.", "OK");
                continueButton.IsEnabled = true;
                return;
            }

            // proceed to the password page
            await Navigation.PushAsync( new PasswordPage());  
            
            continueButton.IsEnabled = true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so the page is not popped.
            return true;
        }
    }
}
