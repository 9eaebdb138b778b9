/*
 * Shows a ventilation-level screen whose arrow buttons step Helpers.Settings.NewVentLevel between
 * 1 and 6 and display it, with back, home and help navigation. The constructor derives a scale
 * from App.ScreenSize and builds a RelativeLayout in which every control is placed by offsets from
 * a horizontally centred main image, either directly or through another control, and wraps it in a
 * scroll view. A one-second timer started in the constructor counts only while
 * FallbackTimerEnabled is set by OnAppearing and not yet cleared by OnDisappearing. After 60
 * counted ticks with no level change it pops the navigation stack to its root.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace CYTATOR
{
    /// <summary>
    /// The page builds its whole layout in the constructor; the only other members are the
    /// appearing and disappearing overrides, which gate the fallback timer.
    /// </summary>
    class VentLevelPage : ContentPage
    {
        /// <summary>
        /// Number of counted one-second ticks since the page was built or since the last level
        /// change. OnAppearing does not reset it, so a page shown again resumes from the count it
        /// had reached.
        /// </summary>
        int FallbackTimer;

        Image MainImage, ValueImage;
        DipLabel ValueLabel;

        /// <summary>
        /// Starts false, so ticks that fire before OnAppearing are not counted.
        /// </summary>
        private bool FallbackTimerEnabled;

        /// <summary>
        /// Set once in the constructor and read by the layout constraints each time the layout is
        /// measured.
        /// </summary>
        double myScale, myTop;

        /// <summary>
        /// Besides building the layout, the constructor records PageReturnCode in shared settings
        /// and starts the fallback timer, so each new instance of the page has its own timer.
        /// </summary>
        public VentLevelPage()
        {
            // This is for the iPhX notch at the top of the screen
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea( On<iOS>(), true);

            Title = "Ventilation Level";
            BackgroundColor = Color.FromHex("f5f4f4");

            // Written to shared settings as soon as the page is constructed, before it is shown.
            Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.SETTINGS;

            // Calculate scaling
            double longEdge = App.ScreenSize.Height, shortEdge = App.ScreenSize.Width;
            // Swaps the values so longEdge always holds the larger dimension, whatever the
            // orientation App.ScreenSize was captured in.
            if (longEdge < shortEdge)
            {
                longEdge = App.ScreenSize.Width;
                shortEdge = App.ScreenSize.Height;
            }
            if (longEdge == 0)
            {
                // if this is the case, we haven't set a screen size, so assume old device which is the smallest
                longEdge = 640;
                shortEdge = 480;
            }

            // Width fit: a 480 short edge gives 480 / 240 - 0.1 = 1.9.
            myScale = shortEdge / 240 - 0.1;
            // Height fit, leaving 50 units spare: a 640 long edge gives (640 - 50) / 386 - 0.1 ≈
            // 1.43, which is below 1.9 and so becomes the scale. The smaller of the two fits wins.
            if ( ((longEdge - 50) / 386 - 0.1) < myScale ) myScale = (longEdge - 50) / 386 - 0.1;
            // Upper cap; the 640 by 480 case stays at about 1.43.
            if (myScale > 1.6) myScale = 1.6;

            // Have to calculate manually here instead of using the Tweak method because of the scaling
            myTop = 22 * ((myScale - 1) * 10) + (longEdge == 480 && shortEdge == 320 ? 6 : 2);

            // The same 386 used in the height fit sets the requested height, scaled and plus 40,
            // which gives the scroll view its content height.
            RelativeLayout relLayout = new RelativeLayout
            {
                Scale = myScale,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = 386 * myScale + 40,
            };
            // Gets the width of the main image
            Func<RelativeLayout, double> MainImageWidth = (parent) =>
            {
                // Measures the main image's requested width within the layout's current size; the
                // centring constraint below depends on it.
                return MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
            };

            // The main image is added first because every later control is positioned from its X
            // and Y, directly or through another view.
            relLayout.Children.Add(
                MainImage = new Image { Source = "main_screen_blank.png" },
                Constraint.RelativeToParent((parent) =>
                {
                    // Half the parent width minus half the image width places the image's centre
                    // on the parent's centre.
                    return ((parent.Width / 2) - (   // center the main image horizontally
                        MainImageWidth(parent) / 2) );
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    // myTop depends only on the screen size. For 640 by 480 it is 22 × ((1.43 - 1)
                    // × 10) + 2 ≈ 96. For 480 by 320 the scale is (430 / 386) - 0.1 ≈ 1.014, which
                    // gives about 3 + 6 = 9.
                    return myTop;
                })
                );

            var ImgBackButton = new Image { Source = "button_red_title_2.png" };
            relLayout.Children.Add(
                ImgBackButton,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 5;
                })
            );
            // PopAsync is not awaited, so the command returns at once.
            ImgBackButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(obj => Navigation.PopAsync())
            });

            // The title label is given exactly the back button's bounds and is added after it, so
            // it sits over the button image.
            var TitleLabel = new DipLabel
            {
                Text = "Ventilation Level",
                FontSize = 24,
                TextColor = Color.White,
                Margin = 5,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            relLayout.Children.Add(
                TitleLabel,
                Constraint.RelativeToView(ImgBackButton, (parent, sibling) =>
                {
                    return sibling.X;
                }),
                Constraint.RelativeToView(ImgBackButton, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                Constraint.RelativeToView(ImgBackButton, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                Constraint.RelativeToView(ImgBackButton, (parent, sibling) =>
                {
                    return sibling.Height;
                })
            );
            // Tapping the title goes back as well
            TitleLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(obj => Navigation.PopAsync())
            });

            relLayout.Children.Add(
                ValueImage = new Image { Source = "value_frame.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 58;
                })
                );

            // The label first shows the stored VentLevel. After that, the arrow buttons write
            // NewVentLevel into it.
            relLayout.Children.Add(
                ValueLabel = new DipLabel
                {
                    Text = Helpers.Settings.VentLevel.ToString(),
                    FontSize = 48,
                    TextColor = Color.White,
                    Margin = 5,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                },
                Constraint.RelativeToView(ValueImage, (parent, sibling) =>
                {
                    return sibling.X;
                }),
                Constraint.RelativeToView(ValueImage, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                Constraint.RelativeToView(ValueImage, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                Constraint.RelativeToView(ValueImage, (parent, sibling) =>
                {
                    return sibling.Height;
                })
                );

            var ImgInfoBG = new Image { Source = "blurb_frame_1.png" };
            relLayout.Children.Add(
                ImgInfoBG,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 162;
                })
                );

            relLayout.Children.Add(
                new DipLabel
                {
                    Text = "This sets the level of ventilation best suited to your home. For bad condensation problems a higher setting can be set. A higher setting will reduce condensation, but may also reduce the temperature during cooler times of the year.",
                    FontSize = new XOnPlatform<int>
                    {
                        WinPhone = 11,
                        Android = 11,
                        iOS = 11,
                        Windows = 11,
                    },

                    TextColor = Color.White,
                    Margin = new Thickness(5, 3, 5, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand, 
                },
                Constraint.RelativeToView(ImgInfoBG, (parent, sibling) =>
                {
                    return sibling.X;
                }),
                Constraint.RelativeToView(ImgInfoBG, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                Constraint.RelativeToView(ImgInfoBG, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                Constraint.RelativeToView(ImgInfoBG, (parent, sibling) =>
                {
                    return sibling.Height;
                })
                );

            var ImgUpButton = new Image { Source = "button_grey_small_up.png" };
            relLayout.Children.Add(
                ImgUpButton,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 161;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 58;
                })
                );
            ImgUpButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(obj =>
                {
                    // A tap at 6 does nothing, including not resetting the fallback count. A tap
                    // below 6 increments the value, displays it and restarts the 60-tick
                    // countdown.
                    if (Helpers.Settings.NewVentLevel < 6)
                    {
                        Helpers.Settings.NewVentLevel++;
                        ValueLabel.Text = Helpers.Settings.NewVentLevel.ToString();
                        FallbackTimer = 0;
                    }
                })
            });


            var ImgDownButton = new Image { Source = "button_grey_small_down.png" };
            relLayout.Children.Add(
                ImgDownButton,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 161;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 110;
                })
                );
            ImgDownButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(obj =>
                {
                    // Mirrors the up button with a floor of 1: a tap at 2 moves the value to 1,
                    // and a tap at 1 is ignored.
                    if (Helpers.Settings.NewVentLevel > 1)
                    {
                        Helpers.Settings.NewVentLevel--;
                        ValueLabel.Text = Helpers.Settings.NewVentLevel.ToString();
                        FallbackTimer = 0;
                    }
                })
            });

            var ImgHomeButton = new Image { Source = "button_blue_home.png" };
            relLayout.Children.Add(
                ImgHomeButton,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
                );
            // Returns straight to the first page rather than one level back.
            ImgHomeButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(obj => Navigation.PopToRootAsync())
            });

            // Help button
            var ImgHelpButton = new Image { Source = "button_blue_help.png" };
            relLayout.Children.Add(
                ImgHelpButton,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 122;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
                );
            ImgHelpButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async obj =>
                {
                    // The help text, including the note about when changes apply, is placed in
                    // shared settings before ShowHelpPage is pushed. Pushing it makes this page
                    // disappear, which pauses the fallback count.
                    Helpers.Settings.HelpText =
                    "This sets the level of ventilation best suited to your home. For bad condensation problems a higher setting can be set. A higher setting will reduce condensation, but may also reduce the temperature during cooler times of the year.\n\nNote: Any change will take effect when you return to the home screen.";

                    await Navigation.PushAsync(new ShowHelpPage());
                })

            });

            // Wrapping the layout in a StackLayout inside a ScrollView lets the scaled layout
            // scroll when its requested height exceeds the screen.
            ScrollView myScrollView = new ScrollView();
            var page = new StackLayout();
            page.Children.Add(relLayout);
            myScrollView.Content = page;
            Content = myScrollView;

            // Set up fallback timer
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // While the flag is false the tick is skipped and the count is held rather than
                // reset; the timer stays alive until the hidden page has been popped and so has
                // no parent.
                if (FallbackTimerEnabled == false)
                    return Parent != null;

                // Only ticks counted while the page is showing advance this. Sixty such ticks at
                // one second each, with no arrow tap in between, trigger the pop.
                if (++FallbackTimer >= 60)
                {
                    // Not awaited. Returning false right after it stops this timer so it cannot
                    // navigate again.
                    Navigation.PopToRootAsync();
                    return false;
                }
                // Keeps the timer running for the next one-second tick.
                return true;
            });
        }

        /// <summary>
        /// Runs when the page is covered, for example by the help page, as well as when it is
        /// popped.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Clearing the flag stops the timer from counting or navigating after the page has
            // left the screen. The timer itself keeps running while the page is still on the
            // navigation stack.
            FallbackTimerEnabled = false;
            base.OnDisappearing();
        }

        /// <summary>
        /// Re-enables counting each time the page becomes visible, including on return from the
        /// help page.
        /// </summary>
        protected override void OnAppearing()
        {
            FallbackTimerEnabled = true;
            base.OnAppearing();
        }
    }
}
