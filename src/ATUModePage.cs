/*
 * Draws a fixed-size artwork screen in a RelativeLayout, scaled as a whole to the device, where
 * the user picks one of three modes, Full, Eco or Off, written at once to the NewATU_FullMode and
 * NewATU_EcoMode settings. Every child is placed by offsets from MainImage, which is centred
 * horizontally and set myTop down, so moving MainImage moves everything. Each mode button is an
 * image with a label laid over it, and both run the same setting change followed by SetButtons,
 * which recolours the three images from the settings. A one-second timer pops to the root after 60
 * ticks counted while the page is visible, and OnAppearing and OnDisappearing switch that counting
 * on and off.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;

namespace CYTATOR
{
    class ATUModePage : ContentPage
    {
        /// <summary>
        /// Number of timer ticks counted while the page was visible; compared against 60 in the
        /// timer callback.
        /// </summary>
        int FallbackTimer;
        /// <summary>
        /// Anchor for the whole layout: every other child's X and Y are its position plus a fixed
        /// offset.
        /// </summary>
        Image MainImage;
        /// <summary>
        /// Gate read by the timer callback; true means ticks count, false means the timer only
        /// checks whether the page still has a parent.
        /// </summary>
        bool FallbackTimerEnabled;
        bool OldATU_EcoMode;
        bool OldATU_FullMode;
        /// <summary>
        /// Factor applied to the whole RelativeLayout through Scale, so the offsets below stay in
        /// unscaled artwork units.
        /// </summary>
        double myScale;
        /// <summary>
        /// Vertical position of MainImage, derived from myScale in the constructor.
        /// </summary>
        double myTop;
        /// <summary>
        /// Button images are kept as fields so SetButtons can swap their artwork after taps.
        /// </summary>
        Image EcoButtonImage;
        Image FullButtonImage;
        Image OffButtonImage;

        public ATUModePage()
        {
            // On iOS this keeps content out of the areas covered by the status bar and rounded
            // corners.
            On<iOS>().SetUseSafeArea (true);

            Title = "ATU Mode";
            BackgroundColor = Color.FromHex("f5f4f4");

            // Set once when the page is built, not each time it reappears.
            CYTATOR.Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.SETTINGS;

            var Win_H = App.ScreenSize.Height;
            var Win_W = App.ScreenSize.Width;

            // Swaps the sides so Win_H always holds the longer one, making the scale the same in
            // either orientation.
            if (Win_H < Win_W)
            {
                Win_H = App.ScreenSize.Width;
                Win_W = App.ScreenSize.Height;
            }

            // A zero height falls back to 640 by 480. With fractional division that gives 480 /
            // 240 - 0.1 = 1.9 from the width and (640 - 50) / 386 - 0.1 ≈ 1.43 from the height, so
            // myScale ends at about 1.43, and myTop at 22 * 4.3 + 2 ≈ 96.6.
            if (Win_H == 0)
            {
                Win_H = 640;
                Win_W = 480;
            }

            // worked out by experimentation to be a width of 240 image fit optimally
            myScale = Win_W / 240 - 0.1;

            // with W of 386 as main screen asset witdth - and 50 for margins, no more width then height
            if ((Win_H - 50) / 386 - 0.1 < myScale)
                myScale = (Win_H - 50) / 386 - 0.1;

            // prevents Android tablets from being too big
            if (myScale > 1.6)
                myScale = 1.6;

            // 22 px from top in 1.0 scaled
            // extra px for very small screen as it seems too low
            // 480x320 is the Galaxy Note 1
            // 0.2 is the difference when the water test strip shows
            myTop = 22 * ((myScale-1) * 10) + (Win_H == 480 && Win_W == 320 ? 6 : 2);

            //the page will be created using RelativeLayouts inside Stacklayouts.  


            var relLayout = new RelativeLayout
            {
                // retina
                Scale = myScale,
                HeightRequest = 386 * myScale + 40,
                VerticalOptions = LayoutOptions.Fill
            };

            // The lambda reads the MainImage field when it is called, not when it is made, so
            // MainImage only has to be assigned before layout runs. It ignores its argument and
            // measures against relLayout's current size.
            Func<RelativeLayout, double> MainImageWidth = (parent) =>
            {
                return MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
            };

            
            MainImage = new Image
            {
                Source = "main_screen_blank.png"
            };

            // Centres MainImage: for a parent 360 wide and an image 240 wide, X = 180 - 120 = 60.
            relLayout.Children.Add(MainImage,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 - MainImageWidth(parent) / 2; }),
                Constraint.RelativeToParent((parent) => { return myTop; })
            );


            var back_button_image = new Image { Source = "button_red_title_2.png" };
            // The back button sits 5 units in from MainImage's top-left corner; tapping it pops
            // one page.
            relLayout.Children.Add(back_button_image,
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 5; }),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 5; })
            );
            back_button_image.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => Navigation.PopAsync())
            });

            var back_button_label = new DipLabel
            {
                Text = "ATU Mode",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            // The label takes the button image's exact bounds, so its centred text sits in the
            // middle of the artwork.
            relLayout.Children.Add(back_button_label,
                  Constraint.RelativeToView(back_button_image, (parent, sibling) => { return sibling.X; }),
                  Constraint.RelativeToView(back_button_image, (parent, sibling) => { return sibling.Y; }),
                  Constraint.RelativeToView(back_button_image, (parent, sibling) => { return sibling.Width; }),
                  Constraint.RelativeToView(back_button_image, (parent, sibling) => { return sibling.Height; })

            );

            // The label covers the image, so it needs its own tap handler or taps on the text
            // would do nothing.
            back_button_label.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => Navigation.PopAsync())
            });


            var info_bg_image = new Image { Source = "blurb_frame_2.png" };
            // The description frame sits 132 units below the top of MainImage, under the row of
            // mode buttons.
            relLayout.Children.Add(info_bg_image,
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 5; }),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 132; })
            );

            // The text takes the frame's bounds; a text longer than the frame can hold is not
            // clipped or scrolled by any code here.
            relLayout.Children.Add(new DipLabel
            {
                Text = "When this setting is set to Eco the Air Tempering Unit will be used economically to stop condensation and to avoid cold drafts. When set to full the Air Tempering Unit will be used whenever the house is less than set temperature (needs to be heated). Please return to the home screen to activate.",
                FontSize = new XOnPlatform<int>
                {
                    iOS = 11,
                    Android = 11,
                    WinPhone = 11,
                    Windows = 11
                },
                TextColor = Color.White,
                Margin = new Thickness(5, 3, 5, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start
            },
              Constraint.RelativeToView(info_bg_image, (parent, sibling) => { return sibling.X; }),
              Constraint.RelativeToView(info_bg_image, (parent, sibling) => { return sibling.Y; }),
              Constraint.RelativeToView(info_bg_image, (parent, sibling) => { return sibling.Width; }),
              Constraint.RelativeToView(info_bg_image, (parent, sibling) => { return sibling.Height; })

);

            // Full, Eco and Off sit on one row 58 units down, at X offsets 5, 83 and 161, so each
            // button starts 78 units after the one before.
            FullButtonImage = new Image { Source = "button_grey_third.png" };
            relLayout.Children.Add(FullButtonImage,
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 5; }),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 58; })
            );
            FullButtonImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Setting both flags on every tap keeps Full and Eco from both being true
                    // through this page. The values are written straight to settings with no
                    // confirm step.
                    Helpers.Settings.NewATU_EcoMode = false;
                    Helpers.Settings.NewATU_FullMode = true;
                    SetButtons();
                })
            });

            var FullButtonLabel = new DipLabel
            {
                Text = "Full",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            relLayout.Children.Add(FullButtonLabel,
                  Constraint.RelativeToView(FullButtonImage, (parent, sibling) => { return sibling.X; }),
                  Constraint.RelativeToView(FullButtonImage, (parent, sibling) => { return sibling.Y; }),
                  Constraint.RelativeToView(FullButtonImage, (parent, sibling) => { return sibling.Width; }),
                  Constraint.RelativeToView(FullButtonImage, (parent, sibling) => { return sibling.Height; })
            );

            // Same handler as the image beneath it; changes to one must be copied to the other.
            FullButtonLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    Helpers.Settings.NewATU_EcoMode = false;
                    Helpers.Settings.NewATU_FullMode = true;
                    SetButtons();
                })
            });


            EcoButtonImage = new Image { Source = "button_grey_third.png" };
            relLayout.Children.Add(EcoButtonImage,
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 83; }),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 58; })
            );
            EcoButtonImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Eco is chosen by the reverse pair of flags.
                    Helpers.Settings.NewATU_EcoMode = true;
                    Helpers.Settings.NewATU_FullMode = false;
                    SetButtons();
                })
            });

            var EcoButtonLabel = new DipLabel
            {
                Text = "Eco",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            relLayout.Children.Add(EcoButtonLabel,
                  Constraint.RelativeToView(EcoButtonImage, (parent, sibling) => { return sibling.X; }),
                  Constraint.RelativeToView(EcoButtonImage, (parent, sibling) => { return sibling.Y; }),
                  Constraint.RelativeToView(EcoButtonImage, (parent, sibling) => { return sibling.Width; }),
                  Constraint.RelativeToView(EcoButtonImage, (parent, sibling) => { return sibling.Height; })
            );

            EcoButtonLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    Helpers.Settings.NewATU_EcoMode = true;
                    Helpers.Settings.NewATU_FullMode = false;
                    SetButtons();
                })
            });

            OffButtonImage = new Image { Source = "button_grey_third.png" };
            relLayout.Children.Add(OffButtonImage,
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 161; }),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 58; })
            );
            OffButtonImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Off has no setting of its own and is shown whenever both flags are false.
                    Helpers.Settings.NewATU_EcoMode = false;
                    Helpers.Settings.NewATU_FullMode = false;
                    SetButtons();
                })
            });

            var OffButtonLabel = new DipLabel
            {
                Text = "Off",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            relLayout.Children.Add(OffButtonLabel,
                  Constraint.RelativeToView(OffButtonImage, (parent, sibling) => { return sibling.X; }),
                  Constraint.RelativeToView(OffButtonImage, (parent, sibling) => { return sibling.Y; }),
                  Constraint.RelativeToView(OffButtonImage, (parent, sibling) => { return sibling.Width; }),
                  Constraint.RelativeToView(OffButtonImage, (parent, sibling) => { return sibling.Height; })
            );

            OffButtonLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    Helpers.Settings.NewATU_EcoMode = false;
                    Helpers.Settings.NewATU_FullMode = false;
                    SetButtons();
                })
            });


            var home_button = new Image { Source = "button_blue_home.png" };
            // Home and help share a bottom row 267 units down, at X offsets 5 and 122.
            relLayout.Children.Add(home_button, Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 5; }), Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 267; }));
            // Jumps straight to the root page, skipping any pages between.
            home_button.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Navigation.PopToRootAsync()) });


            var help_button = new Image { Source = "button_blue_help.png" };
            relLayout.Children.Add(help_button, Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.X + 122; }), Constraint.RelativeToView(MainImage, (parent, sibling) => { return sibling.Y + 267; }));
            help_button.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Opens the manual through Device.OpenUri, which hands the address to the
                    // platform.
                    Device.OpenUri(new System.Uri("http://www.vendor.example/media/touchscreen-mode-manual.pdf"));
                })
            });


            OldATU_EcoMode = Helpers.Settings.ATU_EcoMode;

            OldATU_FullMode = Helpers.Settings.ATU_FullMode;

            // draw it, to show the old state as on
            SetButtons();

            var wrapScroll = new ScrollView()
            {
            };

            // The StackLayout inside a ScrollView lets the layout scroll when its HeightRequest,
            // 386 * myScale + 40, exceeds the screen. That request grows with myScale because
            // Scale only enlarges the drawing, not the space the layout asks for.
            wrapScroll.Content = new StackLayout { Children = { relLayout } };

            Content = wrapScroll;

            //NOTE - this fallback timeout must be for every page
            //in the navigation timeline; ie
            //any page that appears as you navigate deeper into the application.


            //Let this page time out
            FallbackTimerEnabled = true;
            // Ticks once a second, and 60 ticks come to about a minute. While the page is hidden
            // the timer stays alive but paused, until the hidden page has been popped and so has
            // no parent. The counter is never reset, so time spent on this page adds up across
            // visits.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // While paused the timer keeps running, and it stops once the page has no parent.
                if (FallbackTimerEnabled == false)
                    return Parent != null;

                // Pre-increment, so the 60th counted tick triggers the pop.
                if (++FallbackTimer >= 60)
                {
                    // The pop is not awaited; returning false ends this timer whatever the pop
                    // does.
                    Navigation.PopToRootAsync();
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Shows Full in green when NewATU_FullMode is true and Eco in green when NewATU_EcoMode is
        /// true. Off turns red only when both are false. If both flags were true, set by other
        /// code, Full and Eco would both be green and Off grey. Each string is converted to a
        /// FileImageSource before the call.
        /// </summary>
        void SetButtons()
        {
            SetImageIfChanging(FullButtonImage, Helpers.Settings.NewATU_FullMode ? "button_green_third.png" : "button_grey_third.png");
            SetImageIfChanging(EcoButtonImage, Helpers.Settings.NewATU_EcoMode ? "button_green_third.png" : "button_grey_third.png");
            SetImageIfChanging(OffButtonImage, !Helpers.Settings.NewATU_FullMode && !Helpers.Settings.NewATU_EcoMode ? "button_red_third.png" : "button_grey_third.png");
        }

        /// <summary>
        /// Swaps the artwork only when the file name differs, so a tap on the already-selected
        /// button reassigns nothing. If the image's current source is null or not a
        /// FileImageSource, the image is left unchanged.
        /// </summary>
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            var fileSource = img.Source as FileImageSource;
            if (fileSource != null && fileSource.File != source.File)
                img.Source = source;
        }

        /// <summary>
        /// Pauses the fallback count while another page covers this one.
        /// </summary>
        protected override void OnDisappearing()
        {
            FallbackTimerEnabled = false;
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            // Resumes counting from the stored FallbackTimer value rather than from zero.
            FallbackTimerEnabled = true;
            base.OnAppearing();
        }

    }
}
