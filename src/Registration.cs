/*
 * Registers the device with the cloud service and checks its registration status. Registration
 * asks the cloud for this device's record and parses tagged fields out of the text reply. It
 * compares the reply with the hashed credentials kept in Settings to decide a RegisteredState.
 * RegistrationPage builds one of three forms from Settings.RegMode (first registration, change of
 * email/password, or adding a device). On submit it stores the entered name, email and two CRC32
 * password hashes in Settings, sends them to the cloud, and closes the modal page only when the
 * reply is accepted.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

using CYTATOR.Helpers;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;
using Entry = Xamarin.Forms.Entry;
using Plugin.Connectivity;

namespace CYTATOR
{
	/// <summary>
	/// Holds the outcome of the last status check, plus the name, email and password read from the
	/// cloud reply.
	/// </summary>
	class Registration
	{
		RegisteredState _state;

		public string Name {get;set;} = "";
		public string Email {get;set;} = "";
		public string Password {get;set;} = "";

		public Registration()
		{
		}

		public RegisteredState State
		{
			get{ return _state; }
		}

		/// <summary>
		/// Each step that passes moves the state forward: Unknown (offline or empty reply),
		/// NotRegistered (reply says so), Inactive (no "active=1"), AlreadyRegistered (active, but
		/// fields missing or credentials not matching), and finally Registered. Any exception, such
		/// as a field with no closing "&lt;", is swallowed, and the state reached so far is
		/// returned.
		/// </summary>
		public async Task<RegisteredState> GetRegistrationStatus()
		{
			_state = RegisteredState.Unknown;

			Cloud CloudAccess = new Cloud ();
			try 
			{
				// When the device is offline the cloud is not called at all, and the empty string
				// is treated the same as an empty reply.
				string response = (CrossConnectivity.Current.IsConnected ? await CloudAccess.IoTGetRegistration () : "");
				if (response == "") {
					return _state;
				} else {
					_state = RegisteredState.NotRegistered;
					if (response.IndexOf ("Not registered") >= 0) {
						return _state;
					}
				}

				int stPos;
				// If "active=1" is found but "name=" is not, the inner block is skipped and
				// AlreadyRegistered is returned from the end of the method.
				if ((stPos = response.IndexOf ("active=1"))>=0) {
					_state = RegisteredState.AlreadyRegistered;

					if ((stPos = response.IndexOf ("name=")) >= 0) {
						// Takes the text after the tag up to the next "<"; e.g. "name=abc<br>"
						// gives "abc". If no "<" follows, IndexOf gives -1, Substring throws, and
						// the catch returns AlreadyRegistered.
						Name = response.Substring (stPos + 5).Substring(0, response.Substring (stPos + 5).IndexOf("<"));

						if ((stPos = response.IndexOf ("email=")) >= 0) {
							Email = response.Substring (stPos + 6).Substring(0, response.Substring (stPos + 6).IndexOf("<"));
						} else {
							return _state;
						}

						if ((stPos = response.IndexOf ("pw=")) >= 0) {
							Password = response.Substring (stPos + 3).Substring(0, response.Substring (stPos + 3).IndexOf("<"));
						} else {
							return _state;
						}

						if ((stPos = response.IndexOf ("vercode=")) >= 0) {
							// vercode, uid and sid are optional and are written straight into
							// Settings when present; a missing one leaves the stored value as it
							// was.
							Settings.VerCode = response.Substring (stPos + 8).Substring(0, response.Substring (stPos + 8).IndexOf("<"));
						}

						if (Password == "" || Email == "") {
							return _state;
						}

						// if local password has been updated
						if (Settings.Password != "-1378519989" && Settings.SaltedPassword != "-1412603460") {
							// password doesn't match, don't allow login
							if (Email != Settings.Email || (Password != Settings.Password && Password != Settings.SaltedPassword)) {
								return _state;
							}
						}

						if ((stPos = response.IndexOf ("uid=")) >= 0) {
							Settings.UID = response.Substring (stPos + 4).Substring(0, response.Substring (stPos + 4).IndexOf("<"));
						}

						if ((stPos = response.IndexOf ("sid=")) >= 0) {
							Settings.SID = response.Substring (stPos + 4).Substring(0, response.Substring (stPos + 4).IndexOf("<"));
						}
						// Registered is reached only after email and password are present and,
						// when compared, match the stored values.
						_state = RegisteredState.Registered;
						return _state;
					}
				} else {
					_state = RegisteredState.Inactive;
				}
			} catch (System.Exception) {
			}

			return _state;
		}
	}

	public class RegistrationPage : ContentPage
	{
		/// <summary>
		/// Rolling byte checksum. Each input byte is XORed with the high byte of register r, r is
		/// advanced from the result, and the result is added to an 8-bit sum that wraps on
		/// overflow. Clear resets both, so the result depends on the order of bytes since the last
		/// Clear.
		/// </summary>
		class Checksum {
			byte sum;

			ushort r;

			public Checksum ()
			{
				Clear ();
			}

			public void Clear ()
			{
				sum = 0;
				r = 55665;
			}

			public void Add (byte value)
			{
				byte v = (byte)(value ^ (r >> 8));
				r = (ushort)((v + r) * 52845 + 22719);

				sum += v;
			}
			public void Add (string s)
			{
				for (int i = 0; i < s.Length; i++)
				{
					char c = s [i];
					// Casting to byte keeps only the low 8 bits of each UTF-16 char.
					Add ((byte)c);
				}
			}


			public byte Get ()
			{
				return sum;
			}
		}

		const string sCancel = "Cancel";
		const string sNewZealand = "New Zealand";
		const string sChathamIslands = "Chatham Islands";

		Entry txtFullName;
		Entry txtEmail;
		Entry txtPassword;
		Cloud CloudAccess;
		Entry txtPhone;
		Entry txtPostCode;
		Entry txtPasswordConfirmation;

		Button ShowPasswordsButton;
		Button registerButton;
		Button forgotButton;
		Entry txtTimeZone;

		/// <summary>
		/// Set once in the constructor from Settings.RegMode. When both are false the page is in
		/// add-device mode.
		/// </summary>
		bool firstReg = false;
		/// <summary>
		/// Last choice from the action sheet. txtTimeZone always mirrors it, so the entry cannot
		/// hold typed text.
		/// </summary>
		string TimeZone;
		bool changeReg = false;

		/// <summary>
		/// Cancel leaves the previous choice in place. A null result takes the first branch and
		/// clears both values, and TimeZone is then normalized to "" so later StartsWith checks do
		/// not see null.
		/// </summary>
		async void ChooseTimezone ()
		{
			string action = await DisplayActionSheet ("Select Time Zone:", sCancel, null, sNewZealand, sChathamIslands, "Australia/ACT", "Australia/Canberra", "Australia/LHI", "Australia/North", "Australia/NSW", "Australia/Queensland", "Australia/South", "Australia/Tasmania", "Australia/Victoria", "Australia/West", "Asia/Dubai", "UTC");
			if (action != sCancel) {
				TimeZone = action;
				txtTimeZone.Text = action;
			    txtPostCode.Focus ();
			}
			if (TimeZone == null) {
				TimeZone = "";
			}
		}

		public RegistrationPage ()
		{
			CloudAccess = new Cloud ();
			On<iOS> ().SetUseSafeArea (true);
			Title = "CYTATOR Registration";

			Settings.PageReturnCode = (int)PageReturnCode.UNKNOWN;

			// Height requested for the buttons placed beside entries, larger on WinRT.
			int entryHeight = 20;
			if (Device.RuntimePlatform == "WinRT") {
				entryHeight = 38;
			}

			firstReg = (Settings.RegMode == (int)RegistrationMode.NEW);
			changeReg = (Settings.RegMode == (int)RegistrationMode.CHANGE);

			string firstMessage;
			if (firstReg) {
				firstMessage = "First time registration.\n\nPlease register your product to enable cloud access from any location in the world. All fields below must be completed.";
			} else if (changeReg) { 
				firstMessage = "Change email and/or password.\n\nPlease enter the details below and select \"Continue\".";
			} else {
				firstMessage = "Add a device.\n\nPlease enter the details below and select \"Add this device\".\n\nNote: The email and password must be the previously registered email and password.";
			}
			var lMessage = new Label { Text = firstMessage, FontSize = 14 };
			txtFullName = new Entry { Placeholder = "your full name", Keyboard = Keyboard.Create (KeyboardFlags.CapitalizeSentence) };
			txtFullName.Completed += (s, e) => {
				txtEmail.Focus ();
			};

			// Placeholders and the Completed focus chain differ by mode: phone, time zone and post
			// code are only laid out for first registration, so other modes skip from email to
			// password.
			txtEmail = new Entry { Placeholder = (firstReg ? "email" : "registered email"), Keyboard = Keyboard.Email };
			txtEmail.Completed += (s, e) => {
				if(firstReg) {
					txtPhone.Focus ();
				} else {
					txtPassword.Focus ();
				}
			};

			txtPhone = new Entry { Placeholder = "phone", Keyboard = Keyboard.Telephone };
			txtPhone.Completed += (s, e) => {
				txtTimeZone.Focus ();
			};

			TimeZone = "";
			txtTimeZone = new Entry { Placeholder = "time zone", Keyboard = Keyboard.Create (KeyboardFlags.None), HorizontalOptions = LayoutOptions.FillAndExpand };
			// Any edit, including a swipe or keystroke, is overwritten with TimeZone, so only a
			// choice from the action sheet sticks.
			txtTimeZone.TextChanged += (sender, e) => {
				txtTimeZone.Text = TimeZone;  // only valid choice, especially when user swipes char
			};
			// Focus is dropped at once so no keyboard opens, and the picker opens in its place.
			txtTimeZone.Focused += (sender, e) => {
				txtTimeZone.Unfocus ();
				ChooseTimezone ();
			};

			Button selectTimeZoneButton = new Button { Text = "Select", HorizontalOptions = LayoutOptions.End, HeightRequest = entryHeight };
			selectTimeZoneButton.Clicked += (sender, e) => {
				ChooseTimezone ();
			};

			StackLayout timezoneLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			timezoneLayout.Children.Add (txtTimeZone);
			timezoneLayout.Children.Add (selectTimeZoneButton);

			txtPostCode = new Entry { Placeholder = "post code", Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand };

			Button postCodeButton = new Button { Text = "Get Post Code", HorizontalOptions = LayoutOptions.End, HeightRequest = entryHeight };
			postCodeButton.Clicked += (sender, e) => {
				// Time zones starting with "Australia" open the Australian post code lookup; every
				// other choice, or none, opens the New Zealand one.
				if(TimeZone != null && TimeZone != "" && TimeZone.StartsWith("Australia")) {
					Device.OpenUri (new System.Uri ("http://auspost.com.au/postcode"));
				} else {
					Device.OpenUri (new System.Uri ("https://www.nzpost.co.nz/tools/address-postcode-finder"));
				}
			};

			txtPostCode.Completed += (s, e) => {
				txtPassword.Focus ();
			};

			StackLayout postCodeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			postCodeLayout.Children.Add (txtPostCode);
			postCodeLayout.Children.Add (postCodeButton);

			txtPassword = new Entry { Placeholder = (firstReg ? "password" : "registered password"), Keyboard = Keyboard.Create (KeyboardFlags.None), IsPassword = true };
			txtPassword.Completed += (s, e) => {
				if(firstReg) {
					txtPasswordConfirmation.Focus ();
				} else {
					registerButton.Focus ();
				}
			};

			txtPasswordConfirmation = new Entry { Placeholder = "password confirmation", Keyboard = Keyboard.Create (KeyboardFlags.None), IsPassword = true, HorizontalOptions = LayoutOptions.FillAndExpand };

			ShowPasswordsButton = new Button { Text = "Show Password", HorizontalOptions = LayoutOptions.End, HeightRequest = entryHeight };
			// Toggles both password fields together, and the button text follows the first field's
			// state.
			ShowPasswordsButton.Clicked += (sender, e) => {
				txtPassword.IsPassword = !txtPassword.IsPassword;
				txtPasswordConfirmation.IsPassword = !txtPasswordConfirmation.IsPassword;
				ShowPasswordsButton.Text = (txtPassword.IsPassword ? "Show Password" : "Hide Password");
			};

			txtPasswordConfirmation.Completed += (s, e) => {
				registerButton.Focus ();
			};

			StackLayout passwordLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			passwordLayout.Children.Add (txtPasswordConfirmation);
			passwordLayout.Children.Add (ShowPasswordsButton);

			registerButton = new Button { Text = (firstReg ? "Register" : (changeReg ? "Continue" : "Add this device")) };

			registerButton.Clicked += RegisterButtonClicked;
			forgotButton = new Button { Text = "Forgot Password" };

			forgotButton.Clicked += ForgotButtonClicked;

			// Build layout depending on welcome page mode.
			if (firstReg) {
				ScrollView sv = new ScrollView ();
				StackLayout layout = new StackLayout { 
					Spacing = 10,
					// first time registration
					Padding = new Thickness (10, 10, 10, 10)
				};
				layout.Children.Add (lMessage);
				layout.Children.Add (txtFullName);
				layout.Children.Add (txtEmail);
				layout.Children.Add (txtPhone);
				layout.Children.Add (timezoneLayout);
				layout.Children.Add (postCodeLayout);
				layout.Children.Add (txtPassword);
				layout.Children.Add (passwordLayout);
				layout.Children.Add (registerButton);

				sv.Content = layout;

				Content = sv;
			} else if(changeReg) {
				ScrollView sv = new ScrollView ();
				StackLayout layout = new StackLayout { 
					Spacing = 10,
					// change email and/or password.
					Padding = new Thickness (10, 10, 10, 10)
				};
				layout.Children.Add (lMessage);
				layout.Children.Add (txtFullName);
				layout.Children.Add (txtEmail);
				layout.Children.Add (txtPassword);
				layout.Children.Add (registerButton);
				sv.Content = layout;

				Content = sv;
			} else {
				ScrollView sv = new ScrollView ();
				StackLayout layout = new StackLayout { 
					Spacing = 10,
					// secondary device registration
					Padding = new Thickness (10, 10, 10, 10)
				};
				layout.Children.Add (lMessage);
				layout.Children.Add (txtFullName);
				layout.Children.Add (txtEmail);
				layout.Children.Add (txtPassword);
				layout.Children.Add (registerButton);
				layout.Children.Add (forgotButton);

				sv.Content = layout;

				Content = sv;
			}
		}

		async void ForgotButtonClicked (object sender, EventArgs e)
		{
			await Navigation.PushAsync (new ForgetPage ());
		}

		/// <summary>
		/// Validates input for the current mode and writes the credentials to Settings before any
		/// network call. It then posts them and reads the reply text. Every failure clears
		/// Settings.Email and re-enables the button. Only success sets RegMode to REGISTERED and
		/// PageReturnCode to REGISTRATION before closing the modal page.
		/// </summary>
		async void RegisterButtonClicked (object sender, EventArgs e)
		{
			string sFullName = (txtFullName.Text != null ? txtFullName.Text.Trim () : "");
			string sEmail = (txtEmail.Text != null ? txtEmail.Text.Trim () : "");
			string sPhone = (txtPhone.Text != null ? txtPhone.Text.Trim () : "");
			string sPostCode = (txtPostCode.Text != null ? txtPostCode.Text.Trim () : "");
			// The two New Zealand display names are sent as "NZ" and "NZ-CHAT"; other choices are
			// sent as shown. Fields not shown in the current mode read as "".
			string sTimeZone = (txtTimeZone.Text != null ? (txtTimeZone.Text == sNewZealand ? "NZ" : (txtTimeZone.Text == sChathamIslands ? "NZ-CHAT" : txtTimeZone.Text)) : "");
			string sPassword = (txtPassword.Text != null ? txtPassword.Text : "");
			string sPasswordConfirmation = (txtPasswordConfirmation.Text != null ? txtPasswordConfirmation.Text : "");

			if (string.IsNullOrWhiteSpace (sFullName)) {
				await DisplayAlert ("Registration", "Invalid full name! Please try again.", "OK");
				return;
			}

			if (string.IsNullOrWhiteSpace (sEmail) || sEmail.Length < 5 || (sEmail.IndexOf ("@") < 0) || (sEmail.IndexOf (".") < 0)) {
				await DisplayAlert ("Registration", "Invalid email! Please try again.", "OK");
				return;
			}

			if (firstReg) {
				if (string.IsNullOrWhiteSpace (sPhone) || sPhone.Length < 5) {
					await DisplayAlert ("Registration", "Invalid phone number! Please try again.", "OK");
					return;
				}

				if (string.IsNullOrWhiteSpace (sTimeZone)) {
					await DisplayAlert ("Registration", "No time zone selected! Please try again.", "OK");
					return;
				}

				if (string.IsNullOrWhiteSpace (sPostCode) || sPostCode.Length < 4) {
					await DisplayAlert ("Registration", "Post code too short (4+ char)! Please try again.", "OK");
					return;
				}

				if (string.IsNullOrWhiteSpace (sPassword) || sPassword.Length < 6) {
					await DisplayAlert ("Registration", "Password too short (6+ char)! Please try again.", "OK");
					return;
				}

				if (sPassword != sPasswordConfirmation) {
					await DisplayAlert ("Registration", "Confirmation password does not match the password! Please try again.", "OK");
					return;
				}

				// Phone is appended unescaped to the request, where "+" would read as a space, so
				// a leading "+" is sent as "%2b"; e.g. "+6421" becomes "%2b6421".
				if (sPhone [0] == '+' && sPhone.Length > 1) {
					sPhone = "%2b" + sPhone.Substring (1);
				}

			}

			// In add-device mode the password is not length-checked; it only has to match the
			// stored registration.
			if (changeReg) {
				if (string.IsNullOrWhiteSpace (sPassword) || sPassword.Length < 6) {
					await DisplayAlert ("Registration", "Password too short (6+ char)! Please try again.", "OK");
					return;
				}
			}

			// Disabled to block a second submit while the request runs. Every failure path turns
			// it back on.
			registerButton.IsEnabled = false;

			Settings.Name = sFullName;
			Settings.Email = sEmail;
			// Both hashes are stored before the request, so GetRegistrationStatus and the reply
			// check below compare against these new values.
			Settings.Password = new CRC32 ().Calc (sPassword).ToString ();
			Settings.SaltedPassword = new CRC32 ().Calc (Settings.PW_SaltStr + sPassword).ToString ();

			if (firstReg) {
				Settings.TimeZone = sTimeZone;
			}

			try {
				// Name and email are URL-escaped. The other fields are sent as entered, and only
				// the salted hash is sent as pw.
				string requestData = "&name=" + Uri.EscapeDataString (sFullName) + "&email=" + Uri.EscapeDataString (sEmail) + "&phone=" + sPhone + "&postcode=" + sPostCode + "&tz=" + sTimeZone + "&pw=" + Settings.SaltedPassword;

				string response = (CrossConnectivity.Current.IsConnected ? await CloudAccess.IoTRegister (requestData) : "");

				if (response != "") {
					// Cleared so the comparison below uses only the email and pw read from the
					// reply; if a tag is missing, "" is compared.
					sEmail = sPassword = "";

					if (response.IndexOf ("active=0") >= 0) {
						Settings.Email = "";
						await DisplayAlert ("Registration", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");
						registerButton.IsEnabled = true;
						return;
					} else {
						// A reply with "Registration complete" skips the checks. A reply with
						// "Already registered" must name this account with a matching hash. Any
						// other non-empty reply without "active=0" also reaches the success path.
						if (response.IndexOf ("Registration complete") < 0) {
							// Already registered, or updating information

							if (response.IndexOf ("Already registered") >= 0) {
								if (response.IndexOf ("Too many devices") >= 0) {
									Settings.Email = "";
									await DisplayAlert ("Registration", "Too many devices registered. Please contact CYTATOR.", "OK");
									registerButton.IsEnabled = true;
									return;
								}

								int iPos;

								if ((iPos = response.IndexOf ("email=")) >= 0) {
									// Same tag parsing as Registration: a missing "<" throws and
									// is reported by the catch as no cloud service.
									sEmail = response.Substring (iPos + 6).Substring (0, response.Substring (iPos + 6).IndexOf ("<"));
								}

								if ((iPos = response.IndexOf ("pw=")) >= 0) {
									sPassword = response.Substring (iPos + 3).Substring (0, response.Substring (iPos + 3).IndexOf ("<"));
								}

								if (Settings.Email != sEmail || (Settings.Password != sPassword && Settings.SaltedPassword != sPassword)) {
									Settings.Email = "";
									await DisplayAlert ("Registration", "Your email and/or password do not match. Please try again.", "OK");
									registerButton.IsEnabled = true;
									return;
								}
							}
						}
					}

				} else {
					await DisplayAlert ("Registration", "No cloud service available. Please try again later.", "OK");
					Settings.Email = "";
					registerButton.IsEnabled = true;
					return;
				}

				Settings.RegMode = (int)RegistrationMode.REGISTERED;
				Settings.PageReturnCode = (int)PageReturnCode.REGISTRATION;

				// The page is expected to be shown modally; the caller reads PageReturnCode, which
				// the constructor set to UNKNOWN, to see that registration finished.
				await Navigation.PopModalAsync ();
			} catch (System.Exception) {
				await DisplayAlert ("Registration", "No cloud service available. Please try again later.", "OK");
				Settings.Email = "";
				registerButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Returning true consumes the hardware back button, so the page can only be left through a
		/// successful registration or the Forgot Password page.
		/// </summary>
		protected override bool OnBackButtonPressed ()
		{
			return true;
		}
	}
}
