/*
 * Shows a modal page that either logs in a previously registered user or registers a device by its
 * product id. The constructor picks the mode once from stored Settings. In login mode the email is
 * shape-checked, the password is stored as CRC32 strings, and the registration status is queried.
 * In registration mode the id's last two hex digits must match a checksum of the rest before the
 * id is stored and the status is queried. Results go back to the caller through Settings.RegMode
 * and Settings.PageReturnCode before the page pops itself.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;
using Entry = Xamarin.Forms.Entry;
using CYTATOR.Helpers;

namespace CYTATOR
{
	public class LoginPage : ContentPage
	{
		/// <summary>
		/// Keeps a running one-byte sum that wraps modulo 256. Each input byte is XORed with the
		/// high byte of a 16-bit register, and the register is then advanced from that result, so
		/// the outcome depends on the order of the bytes.
		/// </summary>
		private class Checksum
		{
			byte sum;
			ushort r;

			public Checksum()
			{
				Clear();
			}

			/// <summary>
			/// Restores the starting state, so one instance must be cleared before it can check
			/// another string.
			/// </summary>
			public void Clear()
			{
				sum = 0x00;
				r = 0xD971;
			}

			public void Add(byte value)
			{
				byte e = (byte)(value ^ (r >> 8));
				// The arithmetic is done in int, and the ushort cast keeps only the low 16 bits,
				// so any overflow is dropped.
				r = (ushort)((e + r) * 52845 + 22719);
				sum += e;
			}

			public void Add(string s)
			{
				foreach (char c in s)
				{
					// The byte cast keeps only the low 8 bits of each UTF-16 char, so chars that
					// differ only above 0xFF add the same value.
					Add((byte)c);
				}
			}

			public byte Get()
			{
				return sum;
			}
		}
		/// <summary>
		/// Fixed in the constructor; it decides the title, the layout and which button handler the
		/// user can reach.
		/// </summary>
		bool Login;

		Entry txtEmail;
		Entry txtPassword;
		Entry txtProductID;
		Button loginButton;
		Button continueButton;
		Button forgotButton;

		Cloud CloudAccess;

		public LoginPage()
		{
			CloudAccess = new Cloud();
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);

			// Login mode needs a stored UID that is neither empty nor the fixed literal, a stored
			// email, and a RegMode other than RESET; anything else shows the registration form.
			Login = Settings.UID != "xxsxxsxxsxx" && Settings.UID != "" && Settings.Email != "" && Settings.RegMode != (int)RegistrationMode.RESET;

			Title = (Login) ? "CYTATOR Login" : "CYTATOR Registration";

			// Stays UNKNOWN until one of the handlers records a result.
			Settings.PageReturnCode = (int)PageReturnCode.UNKNOWN;

			if (Login)
			{
				Settings.Password = "";                    // temporarily clear the entered password for a second login
			}
			else
			{
				Settings.DiagnosticData = "";              // forget the diag data when registered
			}

			Image logo = new Image
			{
				Margin = 10,
				Source = "cytator_logo.png",
				HeightRequest = 110,
			};

			Label info = new Label
			{
				Text = (Login) ? "Please login using the registered email and password." : 
				       "Welcome to the CYTATOR home ventilation app. Please enter your product id below and then select the \"Continue\" button. " +
				       "The product id can be found in the \"menu/previous/advanced/wifi setup\" screen of the CYTATOR touch colour display.",
				FontSize = 14,
			};

			txtEmail = new Entry
			{
				Placeholder = "registered email",
				Keyboard = Keyboard.Email
			};

			txtEmail.Completed += (s, e) =>
			{
				txtPassword.Focus();
			};


			txtPassword = new Entry
			{
				Placeholder = "registered password",
				Keyboard = Keyboard.Create(KeyboardFlags.None)
			};

			txtPassword.IsPassword = true;

			txtPassword.Completed += (s, e) =>
			{
				// move cursor to the login button
				loginButton.Focus();
			};

			txtProductID = new Entry
			{
				Placeholder = "product id",
				Keyboard = Keyboard.Create(KeyboardFlags.None)
			};

			txtProductID.Completed += (s, e) =>
			{
				continueButton.Focus();
			};

			loginButton = new Button { Text = "Login" };
			loginButton.Clicked += LoginButtonClicked;

			continueButton = new Button { Text = "Continue" };
			continueButton.Clicked += ContinueButtonClicked;

			forgotButton = new Button { Text = "Forgot Password" };
			forgotButton.Clicked += ForgotButtonClicked;

			StackLayout stackButton = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Children = {
					loginButton,
					continueButton
				}
			};

			// Only the controls for the chosen mode are placed on the page.
			if (Login)
			{
				ScrollView scrollView = new ScrollView
				{
					Content = new StackLayout
					{
						Spacing = 10,
						Padding = new Thickness(15, 15, 15, 15),
						Children = {
							logo,
							info,
							txtEmail,
							txtPassword,
							loginButton,
							forgotButton
						}
					}};
				Content = scrollView;
			}
			else
			{
				ScrollView scrollView = new ScrollView
				{
					Content = new StackLayout
					{
						Spacing = 10,
						Padding = new Thickness(15, 15, 15, 15),
						Children = {
							logo,
							info,
							txtProductID,
							continueButton
						}
					}
				};
				Content = scrollView;
			}
		}

		private async void ForgotButtonClicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new ForgetPage());
		}

		private async void LoginButtonClicked(object sender, EventArgs e)
		{
			// Disabled while the awaits run so the request is not sent twice; every exit path
			// turns it back on.
			loginButton.IsEnabled = false;

			string email = (txtEmail.Text != null) ? txtEmail.Text.Trim() : "";
			string pw = (txtPassword.Text != null) ? txtPassword.Text : "";

			if (string.IsNullOrWhiteSpace(email) ||
				email.Length < 5 ||
				email.IndexOf("@") < 0 ||
				email.IndexOf(".") < 0 )
			{
				await DisplayAlert("Registration", "Invalid email! Please try again.", "OK");
				loginButton.IsEnabled = true;
				return;
			}

			// Save email completed by the user!
			Settings.Email = email;
			// Stores the decimal string of the CRC32 rather than the typed text; both values are
			// written before the status query runs.
			Settings.Password = new CRC32().Calc(pw).ToString();

			Settings.SaltedPassword = new CRC32().Calc(Settings.PW_SaltStr + pw).ToString();

			try
			{
				Registration registration = new Registration();

				RegisteredState state = await registration.GetRegistrationStatus();
				// Only Registered pops the modal, then falls through to re-enable the button
				// below; every other state alerts and returns.
				switch (state)
				{
					case RegisteredState.Inactive:
						await DisplayAlert("Registration", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");
						loginButton.IsEnabled = true;
						return;
					case RegisteredState.NotRegistered:
					case RegisteredState.AlreadyRegistered:
						await DisplayAlert("Registration", "Your email and/or password do not match. Please try again.", "OK");
						loginButton.IsEnabled = true;
						return;
					default:
						await DisplayAlert("Registration", "Cloud service not available! Please check your options for internet access", "OK");
						loginButton.IsEnabled = true;
						return;
					case RegisteredState.Registered:
						Settings.RegMode = (int)RegistrationMode.REGISTERED;
						Settings.PageReturnCode = (int)PageReturnCode.REGISTRATION;
						await Navigation.PopModalAsync();
						break;
				}
			}
			catch (Exception exc)
			{
				// Any exception from the status query ends in this alert, and the button is
				// re-enabled after it.
				await DisplayAlert("Registration", "No cloud service available. Please try again later.", "OK");
			}
			loginButton.IsEnabled = true;
		}

		private async void ContinueButtonClicked(object sender, EventArgs e)
		{
			continueButton.IsEnabled = false;

			// get Product ID
			string pid = (txtProductID.Text != null) ? txtProductID.Text.Trim() : "";

			bool error = false;
			byte chksum = 0x00;
			Checksum cs = new Checksum();

			// For "ABCDEF12", the last two chars "12" are parsed as hex (0x12), and "ABCDEF" is
			// fed to the checksum. The id is accepted only if the sum equals 0x12.
			if (!string.IsNullOrWhiteSpace(pid) && pid.Length > 5)
			{
				string s = pid.Substring(pid.Length - 2, 2);
				try
				{
					// A non-hex suffix such as "ZZ" makes Parse throw, which is recorded as an
					// error instead of stopping the handler.
					chksum = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
				}
				catch
				{
					error = true;
				}

				s = pid.Substring(0, pid.Length - 2);
				cs.Add(s);
			}
			else
			{
				error = true;
			}

			byte chk = cs.Get();

			// On error the comparison is short-circuited, so the checksum value of a too-short id
			// never matters.
			if (error || chk != chksum)
			{
				await DisplayAlert("Registration", "Invalid product id! Please try again.", "OK");
				continueButton.IsEnabled = true;
				return;
			}

			// Save UID completed by the user!
			Settings.UID = pid;

			Registration registration = new Registration();


			RegisteredState state = await registration.GetRegistrationStatus();
			// AlreadyRegistered maps to ADD and NotRegistered to NEW. Both continue to
			// REGISTER_NEW below, while Registered returns REGISTRATION instead.
			switch (state)
			{
				case RegisteredState.AlreadyRegistered:
					Settings.RegMode = (int)RegistrationMode.ADD;
					break;
				case RegisteredState.Inactive:
					await DisplayAlert("Registration", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");
					continueButton.IsEnabled = true;
					return;
				case RegisteredState.Registered:
					Settings.RegMode = (int)RegistrationMode.REGISTERED;
					Settings.PageReturnCode = (int)PageReturnCode.REGISTRATION;
					await Navigation.PopModalAsync();
					continueButton.IsEnabled = true;
					return;
				case RegisteredState.NotRegistered:
					Settings.RegMode = (int)RegistrationMode.NEW;
					break;
				default:
					await DisplayAlert("Registration", "Cloud service not available! Please check your options for internet access", "OK");
					continueButton.IsEnabled = true;
					return;
			}
			Settings.PageReturnCode = (int)PageReturnCode.REGISTER_NEW;
			await Navigation.PopModalAsync();

			continueButton.IsEnabled = true;
		}

		/// <summary>
		/// Returning true consumes the hardware back press, so the page closes only through the
		/// handlers above.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}
	}
}
