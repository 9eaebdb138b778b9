/*
 * Builds a night mode settings screen out of image assets, each placed relative to one background
 * image, and scales the whole layout to fit the device. The On and Off buttons write the
 * NewNightMode setting and then recolour themselves through SetButtons. Close, Home and Help taps
 * navigate away; Help first stores its text in settings. A one-second timer started in the
 * constructor pops to the root page after sixty counted ticks, and OnAppearing and OnDisappearing
 * switch whether ticks count.
 */
using System;
using System.Linq;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;

namespace CYTATOR
{
    class NightModePage : ContentPage
    {
        /// <summary>
        /// Ticks counted while the page is visible. It is never reset, so separate visible periods
        /// add up toward the 60-tick limit.
        /// </summary>
        int FallbackTimer;
        Image MainImage;
        /// <summary>
        /// Set by OnAppearing and cleared by OnDisappearing; the constructor's timer counts only
        /// while this is true.
        /// </summary>
        bool FallbackTimerEnabled;
        /// <summary>
        /// Uniform scale applied to the whole relative layout, capped at 1.6.
        /// </summary>
        double myScale;
        /// <summary>
        /// Y offset of MainImage inside the layout, derived from myScale.
        /// </summary>
        double myTop;
        /// <summary>
        /// OnButtonImage and OffButtonImage are assigned inside the Children.Add calls and read by
        /// SetButtons, so SetButtons must not run before both exist.
        /// </summary>
        Image OnButtonImage;
        Image OffButtonImage;

        public NightModePage()
        {
            On<iOS>().SetUseSafeArea(true);

            this.Title = "Night Mode";
            this.BackgroundColor = Color.FromHex("f5f4f4");


            // Records the SETTINGS return code as soon as the page is constructed, not when it
            // appears.
            Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.SETTINGS;

            double ScreenWidth = App.ScreenSize.Height;  // Since this is written for landscape, Width and Height are reversed
            double ScreenHeight = App.ScreenSize.Width;

            // Swaps back if needed, so ScreenWidth always ends up as the larger dimension,
            // whichever orientation the size was reported in.
            if (ScreenWidth < ScreenHeight)
            {
                ScreenWidth = App.ScreenSize.Width;
                ScreenHeight = App.ScreenSize.Height;
            }

            if (ScreenWidth == 0)  // Android doesn't gets its screensize
            {
                ScreenWidth = 640;  // so set it arbitrarily
                ScreenHeight = 480;
            }

            // Height fit first. For the 640x480 fallback: 480 / 240 - 0.1 = 1.9.
            myScale = (ScreenHeight / 240) - 0.1d;  // Try to fit into 240 high (unscaled height, and give just a little extra room)

            // The smaller of the height fit and width fit wins. For 640x480: (640 - 50) / 386 -
            // 0.1 ≈ 1.43, which is below 1.9, so 1.43 is kept.
            if ((ScreenWidth - 50) / 386 - 0.1d < myScale)  // 386 is the unscaled width, and 50 is a silly fudge factor for most
            {                                               // to give a bit more room
                myScale = (ScreenWidth - 50) / 386 - 0.1d;  // Try to fit into 386 wide
            }

            // Upper cap only; small screens can still produce a scale below 1.
            if (myScale > 1.6d)
            {
                myScale = 1.6;
            }

            // Each 0.1 of scale above 1 adds 22 units. At scale 1.43 this is 22 * 4.3 + 2 ≈ 96; at
            // the cap of 1.6 it is 134; below scale 1 the term goes negative. The 480x320 case
            // adds 6 instead of 2.
            myTop = 22 * ((myScale - 1) * 10) + ((ScreenWidth == 480 && ScreenHeight == 320) ? 6 : 2);  // Expand artificailly to make it scale also vertically at the same rate


            RelativeLayout relLayout = new RelativeLayout
            {
                Scale = myScale,
                HeightRequest = 386.0d * myScale + 40,  // for android
                VerticalOptions = LayoutOptions.Fill
            };

            // Measures MainImage's requested width against the layout's current size so it can be
            // centred horizontally. The lambda captures the MainImage field, which is assigned in
            // the next statement before any layout pass runs.
            Func<RelativeLayout, double> MainImageWidth = parent => MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;

            // Every later element is offset from MainImage's X and Y in unscaled units, so moving
            // this image moves them all.
            relLayout.Children.Add(MainImage = new Image { Source = "main_screen_blank.png" },
                Constraint.RelativeToParent(parent => parent.Width / 2.0 - MainImageWidth(parent) / 2.0),
                Constraint.RelativeToParent(parent => myTop));
            relLayout.Children.Add(new Image { Source = "button_red_title_2.png" },  // Red X
               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 5)
           );
            TapGestureRecognizer closeTed = new TapGestureRecognizer();
            closeTed.Tapped += (s, e) =>
            {
                Navigation.PopAsync();
            };
            // Last() is the red X image that was just added.
            relLayout.Children.Last().GestureRecognizers.Add(closeTed);
            // Its constraint arguments are evaluated before this Add, so Last() still refers to
            // the red X. The title label therefore takes the X image's exact bounds and sits on
            // top of it.
            relLayout.Children.Add(new DipLabel // Night Mode Title
            {
                Text = "Night Mode",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.X),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Height)
            );
            // Last() is now the title label. It gets the same close recognizer, so a tap on the
            // overlaying text also closes the page.
            relLayout.Children.Last().GestureRecognizers.Add(closeTed);
            relLayout.Children.Add(new Image { Source = "blurb_frame_2.png" },  // Tip frame
               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 132)
           );
            // Same Last() pattern: the tip text takes the bounds of the tip frame added just
            // before it.
            relLayout.Children.Add(new DipLabel  // Tip text
            {
                Text = "When this setting is enabled the system sets the ideal temperature to 18 degrees for 4 hours. At the end " +
                    "of 4 hours the set temperature is returned to the previous setting. This helps to lower the house temperature " +
                    "when going to sleep.\nTip: You can also touch the ideal temp buttons on the main screen to cancel this feature.",
                FontSize = new XOnPlatform<int> { iOS = 11, Android = 11, WinPhone = 11, Windows = 10 },
                TextColor = Color.White,
                Margin = new Thickness(5, 3, 5, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start
            },
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.X),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(relLayout.Children.Last(), (parent, sibling) => sibling.Height)
            );

            // The On button sits at +5, +58 and the Off button at +122, +58. Both start grey until
            // SetButtons recolours them.
            relLayout.Children.Add(OnButtonImage = new Image { Source = "button_grey_half.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 58)
            );

            TapGestureRecognizer onTed = new TapGestureRecognizer();
            // Writes the setting first, so SetButtons reads the new value.
            onTed.Tapped += (s, e) =>
            {
                Helpers.Settings.NewNightMode = true;
                SetButtons();
            };
            OnButtonImage.GestureRecognizers.Add(onTed);

            relLayout.Children.Add(new DipLabel // On Text
            {
                Text = "On",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
                Constraint.RelativeToView(OnButtonImage, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(OnButtonImage, (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(OnButtonImage, (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(OnButtonImage, (parent, sibling) => sibling.Height)
            );
            // The On label covers the On image, so it needs the same recognizer for taps on the
            // text to register.
            relLayout.Children.Last().GestureRecognizers.Add(onTed);

            relLayout.Children.Add(OffButtonImage = new Image { Source = "button_grey_half.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 122),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 58)
            );

            TapGestureRecognizer offTed = new TapGestureRecognizer();
            offTed.Tapped += (s, e) =>
            {
                Helpers.Settings.NewNightMode = false;
                SetButtons();
            };
            OffButtonImage.GestureRecognizers.Add(offTed);

            relLayout.Children.Add(new DipLabel // Off Text
            {
                Text = "Off",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
                Constraint.RelativeToView(OffButtonImage, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(OffButtonImage, (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(OffButtonImage, (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(OffButtonImage, (parent, sibling) => sibling.Height)
            );
            // Same as for On: the Off label overlays its image and forwards taps to offTed.
            relLayout.Children.Last().GestureRecognizers.Add(offTed);


            Image btnHome = new Image { Source = "button_blue_home.png" };
            relLayout.Children.Add(btnHome,    // Home button
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267)
            );
            TapGestureRecognizer homeTed = new TapGestureRecognizer();
            homeTed.Tapped += (s, e) =>
            {
                // Returns to the root page without awaiting the navigation.
                Navigation.PopToRootAsync();
            };
            btnHome.GestureRecognizers.Add(homeTed);

            Image btnHelp = new Image { Source = "button_blue_help.png" };
            relLayout.Children.Add(btnHelp,     // Help button
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 122),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267)
            );
            TapGestureRecognizer helpTed = new TapGestureRecognizer();
            helpTed.Tapped += async (s, e) =>
            {
                // Repeats the tip text and adds a note that changes apply on return to the home
                // screen. It is written to settings before the help page is pushed.
                Helpers.Settings.HelpText = "When this setting is enabled the system sets the ideal temperature to 18 degrees for 4 hours. At the end " +
                    "of 4 hours the set temperature is returned to the previous setting. This helps to lower the house temperature " +
                    "when going to sleep.\nTip: You can also touch the ideal temp buttons on the main screen to cancel this feature." +
                    "\n\nNote: Any change will take effect when you return to the home screen.";
                await Navigation.PushAsync(new ShowHelpPage());
            };
            btnHelp.GestureRecognizers.Add(helpTed);


            // Applies the saved NewNightMode state to the initially grey buttons.
            SetButtons();


            // The scaled layout is wrapped in a StackLayout inside a ScrollView, so content taller
            // than the screen can be scrolled.
            ScrollView scrView = new ScrollView();
            scrView.Content = new StackLayout { Children = { relLayout } };
            Content = scrView;

            // Ticks once a second. While FallbackTimerEnabled is false the timer keeps running
            // without counting, until the hidden page has been popped and so has no parent. Once
            // enabled, 60 counted ticks (about a minute) pop to the root page and return false,
            // which stops the timer for good.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // While not counting, the timer keeps running as long as the page still has a
                // parent, and stops once it has none.
                if (FallbackTimerEnabled == false) return Parent != null;

                // Pre-increment, so the 60th counted tick triggers the pop and ends the timer.
                if (++FallbackTimer >= 60)
                {
                    Navigation.PopToRootAsync();
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Exactly one button is coloured: On is green when NewNightMode is true, otherwise Off is
        /// red; the other one is grey.
        /// </summary>
        private void SetButtons()
        {
            SetImageIfChanging(OnButtonImage, Helpers.Settings.NewNightMode ? "button_green_half.png" : "button_grey_half.png");
            SetImageIfChanging(OffButtonImage, Helpers.Settings.NewNightMode ? "button_grey_half.png" : "button_red_half.png");
        }

        /// <summary>
        /// The string arguments from SetButtons convert implicitly to FileImageSource. The source
        /// is replaced only when the file names differ. If the current Source is not a
        /// FileImageSource, the cast gives null, which counts as equal, and the image is left
        /// unchanged.
        /// </summary>
        private void SetImageIfChanging(Image img, FileImageSource source)
        {
            FileImageSource fileImageSource = img.Source as FileImageSource;
            bool isEqual = fileImageSource == null ||
                fileImageSource.File == source.File;
            if (!isEqual)
            {
                img.Source = source;
            }
        }

        protected override void OnDisappearing()
        {
            // Stops counting without stopping the timer, so time on a page pushed above this one
            // is not counted.
            FallbackTimerEnabled = false;

            base.OnDisappearing();
        }
        protected override void OnAppearing()
        {
            // Resumes counting. The first ticks after construction count only once this has run.
            FallbackTimerEnabled = true;
            base.OnAppearing();
        }
    }
}
