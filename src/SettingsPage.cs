/*
 * Builds a settings screen whose switches write straight into Helpers.Settings and whose buttons,
 * after a Yes/Cancel dialog, clear stored credentials or registration data and pop back with
 * PageReturnCode set to LOGIN. The constructor marks the page with PageReturnCode.SETTINGS, then
 * stacks option rows made by CreateOptionLine above two horizontal rows of buttons, all inside a
 * ScrollView. Delete registration first asks Cloud to remove the server-side registration, passing
 * a number computed from the stored UID, and stops with an alert when the reply is empty or lacks
 * the expected text. Text-entry handlers keep edits in the temporary string fields, not in
 * Helpers.Settings.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

using Plugin.Connectivity;

using CYTATOR.Helpers;

namespace CYTATOR
{
    public class SettingsPage : ContentPage
    {
        /// <summary>
        /// Set while an About navigation is being awaited, so a second tap during that push returns
        /// at once instead of pushing a second page.
        /// </summary>
        bool ToolbarSelected;
        /// <summary>
        /// Hold values typed into entry rows; UIDTemp is also overwritten whenever the product ID
        /// is reset.
        /// </summary>
        string HostTemp, UIDTemp, VentLevelTemp;
        Grid AutoRefreshOption;

        public SettingsPage()
        {
            // Lets iOS lay the page out inside the safe area, away from the status bar and rounded
            // screen edges.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);

            Title = "Settings";

            // Set on construction, so PageReturnCode reads SETTINGS until a logout, product ID
            // change or deletion overwrites it with LOGIN before popping.
            Helpers.Settings.PageReturnCode = (int)PageReturnCode.SETTINGS;

            // The toolbar command passes the key "about" to ToolbarOnSelect, which matches on that
            // exact string.
            ToolbarItems.Add(new ToolbarItem { Text = "About", Command = new Command(() => {
                ToolbarOnSelect("about");
            }) });

            // Option 1 - auto refresh

            AutoRefreshOption = CreateOptionLine("Automatic refresh", "Periodically updates the displayed information",
                                      Helpers.Settings.AutoRefresh, autoRefreshSwitcher_Toggled);

            // Log out option

            Button logoutButton = new Button { Text = "Log out", HorizontalOptions = LayoutOptions.FillAndExpand };
            logoutButton.Clicked += LogoutButtonClicked;

            // Change product ID option

            Button changeProductIdButton = new Button { Text = "Change product ID", HorizontalOptions = LayoutOptions.FillAndExpand };
            changeProductIdButton.Clicked += ChangeProductIdButtonClicked;

            // Delete registration option

            Button deleteRegistrationButton = new Button { Text = "Delete registration", HorizontalOptions = LayoutOptions.FillAndExpand };
            deleteRegistrationButton.Clicked += DeleteRegistrationButtonClicked;

            // First button row: logout and delete registration share the width because both
            // buttons use FillAndExpand.
            var stackLayout1 = new StackLayout { Margin = new Thickness(15, 10, 15, 5), Spacing = 5, Orientation = StackOrientation.Horizontal,
                Children = { logoutButton, deleteRegistrationButton } };

            var stackLayout2 = new StackLayout { Margin = new Thickness(15, 5, 15, 5), Spacing = 5, Orientation = StackOrientation.Horizontal,
                Children = { changeProductIdButton } };

            // WiFi-only option

            ScrollView sv = new ScrollView { };
            // The order of Children is the on-screen order from top to bottom: auto refresh, WiFi
            // only, then the two button rows.
            StackLayout stackLayout = new StackLayout { Spacing = 0, Children = { AutoRefreshOption,
                CreateOptionLine("Only use WiFi", "Only a WiFi connection will be used to auto refresh the display",
                                      Helpers.Settings.OnlyUseWifi, onlyUseWifiSwitcher_Toggled), stackLayout1, stackLayout2 } };


            sv.Content = stackLayout;
            this.Content = sv;

            
        }

        /// <summary>
        /// The flag is set before the await and cleared after it, so taps arriving while PushAsync
        /// is in progress see ToolbarSelected true and return; any key other than "about" just sets
        /// and clears the flag.
        /// </summary>
        public async void ToolbarOnSelect (string s)
        {
            if (ToolbarSelected)
            {
                return;
            }
            ToolbarSelected = true;

            if (s == "about")
            {
                await Navigation.PushAsync(new AboutPage());
            }

            ToolbarSelected = false;
        }

        /// <summary>
        /// Writes immediately on each toggle; there is no separate save step, so leaving the page
        /// keeps the new value.
        /// </summary>
        void autoRefreshSwitcher_Toggled (object sender, ToggledEventArgs e)
        {
            Helpers.Settings.AutoRefresh = e.Value;
        }

        void onlyUseWifiSwitcher_Toggled(object sender, ToggledEventArgs e)
        {
            Helpers.Settings.OnlyUseWifi = e.Value;
        }

        void layout2Switcher_Toggled(object sender, ToggledEventArgs e)
        {
            Helpers.Settings.Layout2 = e.Value;
        }

        void uidEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            UIDTemp = e.NewTextValue;
        }

        void hostEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            HostTemp = e.NewTextValue;
        }

        /// <summary>
        /// Empty text is skipped and an out-of-range number shows an alert; in both cases
        /// VentLevelTemp keeps its previous value. For example typing "7" alerts and keeps the old
        /// value, while "3" is stored as "3".
        /// </summary>
        void ventLevelEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            string n = e.NewTextValue;
            if (n != "")
            {
                int i = int.Parse(n);
                if (i < 1 || i > 6)
                {
                    DisplayAlert("Invalid Vent Level", "Vent level must be a number from 1 to 6.", "OK");
                    return;
                }
                VentLevelTemp = n;
            }
        }

        async void LogoutButtonClicked (object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Log out?",
                                             "Are you sure?",
                                             "Yes", "Cancel");

            // Cancel returns false, so nothing is cleared and the page stays open.
            if (answer == true)
            {
                Helpers.Settings.SaltedPassword = "";
                Helpers.Settings.Password = "";

                Helpers.Settings.PageReturnCode = (int)PageReturnCode.LOGIN;
                await Navigation.PopAsync();
            }
        }

        async void ChangeProductIdButtonClicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Change Product ID?",
                                             "Are you sure?",
                                             "Yes", "Cancel");

            if (answer == true)
            {
                // The chained assignment puts the same literal in both the stored UID and UIDTemp,
                // and RegMode RESET is recorded before the page pops.
                Helpers.Settings.UID = UIDTemp = "xxsxxsxxsxx";
                Helpers.Settings.RegMode = (int)RegistrationMode.RESET;

                Helpers.Settings.PageReturnCode = (int)PageReturnCode.LOGIN;
                await Navigation.PopAsync();
            }
        }

        async void DeleteRegistrationButtonClicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Delete your cloud registration and all stored cloud data?",
                                             "An internet connection is required. Are you sure?",
                                             "Yes", "Cancel");

            if (answer == true)
            {
                Cloud cloud = new Cloud { };
                string s, returnStr;
                int i, hashValue;

                try
                {
                    // The hash starts from a fixed seed and adds each character's code times one
                    // of two factors, chosen by whether bits 0 and 2 of the code are both clear.
                    // For "AB": 'A' is 65 and 65 & 5 is 1, adding 65 × 247934 = 16115710; 'B' is
                    // 66 and 66 & 5 is 0, adding 66 × 883222 = 58292652; the total is 518411724.
                    // Long UIDs can pass int range, and in C#'s default unchecked context the sum
                    // wraps around.
                    hashValue = 444003362;
                    s = Helpers.Settings.UID;
                    for (i = 0; i < s.Length; i++)
                    {
                        hashValue += s[i] * ((s[i] & 5) == 0 ? 883222 : 247934);
                    }

                    // When offline the request is skipped and the empty string leads straight to
                    // the failure alert below.
                    returnStr = CrossConnectivity.Current.IsConnected ?
                        await cloud.IoTDeleteRegistration(hashValue.ToString()) : "";

                    // Success is recognised only by the substring "Registration Deleted" in the
                    // reply; an empty reply is what Cloud returns on any request failure.
                    if (returnStr == "" || returnStr.IndexOf("Registration Deleted") < 0)
                    {
                        await DisplayAlert("Delete registration failed", "", "OK");
                        return;
                    }
                }
                catch (Exception ex1)
                {

                }

                // Local reset clears the UID, both password fields and the email, and marks the
                // registration mode RESET before returning to the previous page with
                // PageReturnCode LOGIN.
                UIDTemp = Helpers.Settings.UID = "xxsxxsxxsxx";
                Helpers.Settings.SaltedPassword = "";
                Helpers.Settings.Password = "";
                Helpers.Settings.Email = "";
                Helpers.Settings.RegMode = (int)RegistrationMode.RESET;

                Helpers.Settings.PageReturnCode = (int)PageReturnCode.LOGIN;
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Builds a two-column, two-row grid: the title and description labels fill column 0, the
        /// switch sits in the auto-width column 1, and a 1-pixel separator fills row 1 under both.
        /// </summary>
        Grid CreateOptionLine(string line1, string line2, bool value, EventHandler<ToggledEventArgs> evh)
        {
            Label label1 = new Label
            {
                Text = line1,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };


            Label label2 = new Label
            {
                Text = line2,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            StackLayout stackLayout = new StackLayout
            {
                Padding = new Thickness(10, 10, 10, 8),
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { label1, label2 }
            };

            // Create and place switch in new StackLayout

            Switch switcher = new Switch
            {
                WidthRequest = new XOnPlatform<int>()
                { iOS = 55, Android = 55, WinPhone = 150, Windows = 150 }
            };
            // The initial state is set before evh is attached, so setting it does not call the
            // handler and write the same value back.
            switcher.IsToggled = value;
            switcher.Toggled += evh;

            StackLayout switchLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 10, 0),
                Spacing = 0,
                Scale = new XOnPlatform<double>()
                { iOS = 0.90, Android = 1, WinPhone = 1, Windows = 1 },
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Children = { switcher }
            };

            // Create a line for below

            BoxView line = new BoxView
            {
                Color = Color.FromHex("#c0c0c0"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1
            };

            // Create the grid and add all three views to it
            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 1
            };
            // Row 0 takes the remaining height; row 1 is Auto so it shrinks to the separator's
            // 1-pixel HeightRequest.
            grid.RowDefinitions.Add(new RowDefinition { });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(stackLayout);
            // Grid.Children.Add(view, left, top) places the view at column 1, row 0; the first Add
            // defaults to column 0, row 0.
            grid.Children.Add(switchLayout, 1, 0);
            grid.Children.Add(line, 0, 1);

            // Spanning both columns makes the separator run under the switch as well as under the
            // labels.
            Grid.SetColumnSpan(line, 2);
            return grid;
        }

        /// <summary>
        /// Same grid as CreateOptionLine but with a label over an Entry and nothing in column 1, so
        /// the Auto column has no content; the TextChanged handler receives every edit.
        /// </summary>
        Grid CreateEditLine(string line1, string value, EventHandler<TextChangedEventArgs> evh)
        {
            
            Label label = new Label
            {
                Text = line1,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            Entry entry = new Entry
            {
                Text = value,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            entry.TextChanged += evh;

            StackLayout stackLayout = new StackLayout
            {
                Padding = new Thickness(10, 10, 10, 4),
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { label, entry }
            };

            // Create a line for below
            BoxView line = new BoxView
            {
                Color = Color.FromHex("#c0c0c0"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1
            };

            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 1
            };
            grid.RowDefinitions.Add(new RowDefinition { });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(stackLayout);
            grid.Children.Add(line, 0, 1);

            Grid.SetColumnSpan(line, 2);
            return grid;
        }

        /// <summary>
        /// Looks only one level down: for each StackLayout directly in the grid it sets IsEnabled
        /// on its Label, Entry and Switch children. In a CreateOptionLine grid this reaches both
        /// labels and the switch, because the switch sits in its own StackLayout; the BoxView
        /// separator is not a StackLayout and is skipped.
        /// </summary>
        void EnableDisableOption(Grid g, bool newState)
        {
            int i, j;
            StackLayout s1;

            for (i = 0; i < g.Children.Count; i++)
            {
                if (g.Children[i] is StackLayout)
                {
                    s1 = (StackLayout)g.Children[i];
                    for (j = 0; j < s1.Children.Count; j++)
                    {
                        if (s1.Children[j] is Label || s1.Children[j] is Entry || s1.Children[j] is Switch)
                        {
                            s1.Children[j].IsEnabled = newState;
                        }
                    }
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

       
    }
}
