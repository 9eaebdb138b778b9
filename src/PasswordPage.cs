/*
 * Builds a page where the user enters a new password of at least six characters, stores two CRC32
 * values of it in Settings, and sends the salted one with the stored email to the cloud
 * registration call. The reply text is searched for markers that separate an inactive account, a
 * finished registration and an existing registration; for an existing one, the email and pw values
 * echoed back are compared with what Settings holds. On success Settings is marked registered, the
 * return code is set and the modal page is popped. Each failure path clears Settings.Email, shows
 * an alert and re-enables the button.
 */
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace CYTATOR
{
    using Helpers;
    using Plugin.Connectivity;
    using Refractored.XamForms.PullToRefresh;
    using System;
    using Xamarin.Forms;

    public class PasswordPage : ContentPage
    {
        #region Private Variables

        Entry txtPasswordOld;
        Cloud CloudAccess;
        Entry txtPassword;
        Button ShowPasswordsButton;
        Button registerButton;
        bool firstReg, changeReg;
        #endregion


        #region Constructor

        public PasswordPage()
        {
            CloudAccess = new Cloud();
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            Title = "Set Password";
            // Reset first so a caller reading the code after the page closes sees REGISTRATION
            // only when the success path ran.
            Settings.PageReturnCode = (int)PageReturnCode.UNKNOWN;
            var buttonHeight = 20;
            if (Device.RuntimePlatform == "WinRT") buttonHeight = 38;

            // These values fix the page in change-password mode: the placeholder below becomes
            // "registered password" and the button text "Continue".
            firstReg = false; changeReg = true;

            var message = "Change password.\n\nPlease enter the new password below and select \"Continue\".";

            var headingLabel = new Label
            {
                Text = message,
                FontSize = 14,
            };
            
            txtPasswordOld = new Entry
            {
                Placeholder = firstReg ? "password" : "registered password",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                IsPassword = true
            };
            // txtPassword and registerButton are assigned further down the constructor, which
            // works because the lambda only runs on user input after construction; with firstReg
            // false it focuses the register button.
            txtPasswordOld.Completed += (s, e) =>
            {
                if (firstReg) txtPassword.Focus(); else registerButton.Focus();
            };

            txtPassword = new Entry
            {
                Placeholder = "new password",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                IsPassword = true,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            ShowPasswordsButton = new Button
            {
                Text = "Show Password",
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = buttonHeight
            };
            // Toggles masking on the new-password field only and keeps the button caption in step
            // with the current state.
            ShowPasswordsButton.Clicked += (sender, e) =>
            {
                txtPassword.IsPassword = !txtPassword.IsPassword;
                ShowPasswordsButton.Text = txtPassword.IsPassword ? "Show Password" : "Hide Password";
            };
            txtPassword.Completed += (s, e) => { registerButton.Focus(); };
            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            stack.Children.Add(txtPassword);
            stack.Children.Add(ShowPasswordsButton);

            registerButton = new Button
            {
                Text = firstReg ? "Register" : changeReg ? "Continue" : "Add this device"
            };
            registerButton.Clicked += RegisterButtonClicked;

            var scroll = new ScrollView
            {
                Content = new StackLayout
                {
                    Spacing = 10,
                    Padding = new Thickness(10, 10, 10, 10),
                    Children = {
                        headingLabel,
                        stack,
                        registerButton
                    }
                }
            };
            Content = scroll;
        }

#endregion
#region Button Events
        async void RegisterButtonClicked(object sender, EventArgs e)
        {
            // A null Text is treated as empty, so the length check below never sees null.
            var pass = txtPassword.Text ?? "";

            // For example, "abc12" (5 characters) is rejected, and six spaces are rejected by the
            // whitespace test.
            if (string.IsNullOrWhiteSpace(pass) || pass.Length < 6)
            {
                await DisplayAlert("Registration", "Password too short (6+ char)! Please try again.", "OK");
                return;
            }
            // Disabled so no second request starts while the awaits below run; every failure exit
            // re-enables it, and success leaves the page.
            registerButton.IsEnabled = false;
            string name = "Password_j63c";
            string email = Settings.Email;
            // Both the plain and the salted checksum are kept because the server-reply check below
            // accepts either one.
            Settings.Password = new CRC32().Calc(pass).ToString();
            Settings.SaltedPassword = new CRC32().Calc(Settings.PW_SaltStr + pass).ToString();

            try
            {
                // Only the email is URL-escaped; the salted checksum goes out as the pw field.
                string requestData = ("&name=" + name + "&email=" + Uri.EscapeDataString(email) + "&phone=&postcode=&tz=&pw="
                            + Settings.SaltedPassword);

                // When offline the call is skipped and the empty string leads to the same "No
                // cloud service" branch as an empty reply.
                string response = (CrossConnectivity.Current.IsConnected) ?
                                await CloudAccess.IoTRegister(requestData) : "";
                if (response != "")
                {
                    int idx;
                    // The locals are cleared so they can hold the values the server sends back.
                    email = pass = "";
                    // "active=0" is tested first, so an inactive account fails even if the reply
                    // also holds other markers; a non-empty reply matching none of the markers
                    // falls through to the success steps.
                    if (response.IndexOf("active=0") >= 0)
                    {
                        Settings.Email = "";
                        await DisplayAlert("Registration", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");

                        registerButton.IsEnabled = true;
                        return;
                    }
                    else if (response.IndexOf("Registration complete") >= 0) { }
                    else if (response.IndexOf("Already registered") >= 0)
                    {
                        if (response.IndexOf("Too many devices") >= 0)
                        {
                            Settings.Email = "";
                            await DisplayAlert("Registration", "Too many devices registered. Please contact CYTATOR.", "OK");
                            registerButton.IsEnabled = true;
                            return;
                        }
                        else
                        {
                            if ((idx = response.IndexOf("email=")) >= 0)
                            {
                                email = response.Substring(idx + 6).Substring(0, response.Substring(idx + 6).IndexOf("<"));
                            }
                            if ((idx = response.IndexOf("pw=")) >= 0)
                            {
                                pass = response.Substring(idx + 3).Substring(0, response.Substring(idx + 3).IndexOf("<"));
                            }
                            // Fails if the email differs, or if the echoed pw equals neither
                            // stored checksum; a reply without "pw=" leaves pass empty, which
                            // fails.
                            if (Settings.Email != email ||
                                (Settings.Password != pass && Settings.SaltedPassword != pass))
                            {
                                Settings.Email = "";
                                await DisplayAlert("Registration", "Your email and/or password do not match. Please try again.", "OK");
                                registerButton.IsEnabled = true;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Registration", "No cloud service available. Please try again later.", "OK");
                    Settings.Email = "";
                    registerButton.IsEnabled = true;
                    return;
                }
                // Reached after "Registration complete", after a matching existing registration,
                // or when no marker matched.
                Settings.RegMode = (int)RegistrationMode.REGISTERED;
                Settings.PageReturnCode = (int)PageReturnCode.REGISTRATION;
                await Navigation.PopModalAsync();
            }
            catch (Exception)
            {
                // Any exception from the cloud call or from parsing the reply ends here with the
                // same message as no reply.
                await DisplayAlert("Registration", "No cloud service available. Please try again later.", "OK");
                Settings.Email = "";
                registerButton.IsEnabled = true;
            }
        }
        #endregion

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so it does not close the page.
            return true;
        }

        #region Inner Classes
        /// <summary>
        /// Keeps a running byte sum in which each input byte is first XORed with the high byte of a
        /// 16-bit rolling value r that changes after every byte. Starting from the Clear state,
        /// Add(0) gives tmp = 0 ^ (55665 &gt;&gt; 8) = 217, so sum becomes 217.
        /// </summary>
        class Checksum
        {
            byte sum;
            ushort r;
            public Checksum() { Clear(); }

            public void Clear()
            {
                sum = 0;
                r = 55665;
            }
            public void Add(byte value)
            {
                byte tmp = (byte)(value ^ (r >> 8));
                // The ushort cast keeps only the low 16 bits of the product, and sum wraps modulo
                // 256.
                r = (ushort)((tmp + r) * 52845 + 22719);
                sum += tmp;
            }
            public void Add(string s)
            {
                foreach (char c in s)
                {
                    // The byte cast keeps only the low 8 bits of each UTF-16 char, so characters
                    // above 255 lose their high bits.
                    Add((byte)c);
                }
            }
            public byte Get() { return sum; }
        }

        /// <summary>
        /// Follows the same focus rule as the Completed lambda attached to txtPasswordOld in the
        /// constructor.
        /// </summary>
        void OldPasswordCompleted(object s, EventArgs e)
        {
            if (firstReg) txtPassword.Focus(); else registerButton.Focus();
        }
        /// <summary>
        /// Same toggle as the Clicked lambda on ShowPasswordsButton.
        /// </summary>
        void ShowPasswordsClicked(object sender, EventArgs e)
        {
            txtPassword.IsPassword = !txtPassword.IsPassword;
            ShowPasswordsButton.Text = txtPassword.IsPassword ? "Show Password" : "Hide Password";
        }
        void PasswordCompleted(object s, EventArgs e)
        {
            registerButton.Focus();
        }
        #endregion
    }
}
