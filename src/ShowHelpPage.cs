/*
 * Shows a help screen built from fixed images in a RelativeLayout: each element is placed at an
 * offset from a central background image, and the whole layout is scaled to the screen. Scale and
 * top offset are worked out once in the constructor from App.ScreenSize. A label laid over a frame
 * image shows Settings.HelpText and is refreshed every two seconds by a timer. That timer only
 * updates while the page is shown, because OnAppearing and OnDisappearing flip the flag it reads.
 * Tapping the title image or its label pops one page, and tapping the home image pops to the root.
 */
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace CYTATOR
{
    using Helpers;
    using System;
    using Xamarin.Forms;

    /// <summary>
    /// Help page.
    /// </summary>
    class ShowHelpPage : ContentPage
    {
        #region Private Members

        /// <summary>
        /// Anchor for every other element, whose positions are offsets from this image's X and Y.
        /// </summary>
        Image MainImage;
        /// <summary>
        /// Read by the timer; true only between OnAppearing and OnDisappearing.
        /// </summary>
        bool UpdateTimerEnabled;
        double myScale;
        /// <summary>
        /// Y position of MainImage inside the layout, derived from myScale.
        /// </summary>
        double myTop;
        DipLabel DiagsLabel;
        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ShowHelpPage class.
        /// </summary>
        public ShowHelpPage()
        {
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            Title = "Show Help";

            BackgroundColor = Color.FromHex("f5f4f4");

            double height, width;

            // Unscaled height the scale is fitted against; the layout's HeightRequest is this
            // times myScale plus 40.
            double target = 386;

            height = App.ScreenSize.Height;
            width = App.ScreenSize.Width;

            // Swaps so height is always the longer side, giving the same scale in portrait and
            // landscape.
            if (height < width)
            {
                height = App.ScreenSize.Width;
                width = App.ScreenSize.Height;
            }
            // A zero height means the screen size is not yet known, so a 640x480 fallback is used.
            if (height == 0) { height = 640; width = 480; }
            // Scale is the smaller of the width fit and the height fit, capped at 1.6. For
            // 480x640: width gives 480/240-0.1 = 1.9, height gives (640-50)/386-0.1 ≈ 1.43, so
            // myScale ≈ 1.43.
            myScale = width / 240 - 0.1;
            if ((height - 50) / target - 0.1 < myScale)
                myScale = (height - 50) / target - 0.1;
            if (myScale > 1.6) myScale = 1.6;

            // For myScale ≈ 1.43 this gives 22*4.3+2 ≈ 96.6; a scale of exactly 1 gives 2, or 6
            // when the swapped size is 480x320, and a scale below 1 gives a negative top.
            myTop = 22 * ((myScale - 1) * 10) + ((height == 480 && width == 320) ? 6 : 2);

            var relLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.Fill,

                Scale = myScale,
                HeightRequest = target * myScale + 40
            };

            // Measures the image's requested width against the layout's current size so the x
            // constraint below can center it.
            Func<RelativeLayout, double> MainImageWidth = (parent) =>
            {
                return MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
            };

            relLayout.Children.Add(
                MainImage = new Image
                {
                    Source = "main_screen_blank.png"
                },
                Constraint.RelativeToParent((parent) =>
                {
                    // Half the parent width minus half the image width centers MainImage
                    // horizontally.
                    return ((parent.Width / 2) - (MainImageWidth(parent) / 2));
                }),
                yConstraint: Constraint.RelativeToParent((parent) =>
                {
                    return myTop;
                })
            );

            var TopImage = new Image
            {
                Source = "button_red_title_2.png"
            };

            // Offsets here are in unscaled units; the layout's Scale enlarges them together with
            // the images.
            relLayout.Children.Add(TopImage,
                xConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                yConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 5;
                })
            );
            // The PopAsync task is not awaited, so the tap handler returns at once.
            TopImage.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Navigation.PopAsync(); }) });

            // Sized and placed exactly over TopImage below, so taps on the text pop the page just
            // like taps on the image.
            var HelpLabel = new DipLabel { Text = "Help", FontSize = 24, TextColor = Color.White,
                Margin=new Thickness(5,5,5,5),HorizontalOptions=LayoutOptions.Center,VerticalOptions=LayoutOptions.Center};
            relLayout.Children.Add(HelpLabel,
                xConstraint: Constraint.RelativeToView(TopImage, (parent, sibling) =>
                    {
                        return sibling.X;
                    }),
                yConstraint: Constraint.RelativeToView(TopImage, (parent, sibling) =>
                    {
                        return sibling.Y;
                    }),
                widthConstraint: Constraint.RelativeToView(TopImage, (parent, sibling) =>
                    {
                        return sibling.Width;
                    }),
                heightConstraint: Constraint.RelativeToView(TopImage, (parent, sibling) =>
                {
                    return sibling.Height;
                })
            );
            HelpLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Navigation.PopAsync(); }) });

            var DataImage = new Image
            {
                Source = "blurb_frame_3.png"
            };
            relLayout.Children.Add(DataImage,
                xConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                yConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 58;
                })
            );

            // Covers DataImage so the help text fills the frame; the font sizes given are 12 for
            // iOS, Android and WinPhone and 10 for Windows.
            relLayout.Children.Add(
                DiagsLabel = new DipLabel
                {
                    Text = "Sensors here",
                    FontSize = new XOnPlatform<int>
                    {
                        iOS = 12,
                        Android = 12,
                        WinPhone = 12,
                        Windows = 10
                    },
                    TextColor = Color.White,
                    Margin = new Thickness(5, 3, 5, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                },
                xConstraint: Constraint.RelativeToView(DataImage, (parent, sibling) =>
                {
                    return sibling.X;
                }),
                yConstraint: Constraint.RelativeToView(DataImage, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                widthConstraint: Constraint.RelativeToView(DataImage, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                heightConstraint: Constraint.RelativeToView(DataImage, (parent, sibling) =>
                {
                    return sibling.Height;
                })
            );
            
            var HomeImage = new Image
            {
                Source = "button_blue_home.png"
            };
            relLayout.Children.Add(HomeImage,
                xConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                yConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
            );
            // Goes straight back to the root page rather than one step back.
            HomeImage.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Navigation.PopToRootAsync(); }) });

            var PreviousImage = new Image
            {
                Source = "button_blue_half.png"
            };
            // Placed on the same row as HomeImage, 122 units to the right.
            relLayout.Children.Add(PreviousImage,
                xConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 122;
                }),
                yConstraint: Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
            );

            // Must run after DiagsLabel is assigned above; calling it now shows the help text at
            // once instead of "Sensors here" until the first tick.
            FormatDisplay();

            var scrollview = new ScrollView()
            {
                Content = new StackLayout()
                {
                    Children = {
                            relLayout
                    }
                }
            };

            Content = scrollview;
            // Returning false stops the timer. While the page is hidden it keeps ticking as long
            // as the page is still attached to a parent, so updates resume when it reappears, and
            // it stops once the page is removed.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
            {
                if (!UpdateTimerEnabled) return Parent != null;
                FormatDisplay();
                return true;
            });
        }
        #endregion

        void FormatDisplay()
        {
            DiagsLabel.Text = Settings.HelpText;
        }
        #region View Extension Methods
        /// <summary>
        /// Replaces the image only if its current source is a FileImageSource naming a different
        /// file; a null or non-file source is left as it is.
        /// </summary>
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            FileImageSource fis = img.Source as FileImageSource;
            if (fis != null)
            {
                if (fis.File != source.File)
                    img.Source = source;
            }
        }
        #endregion

        #region Event Overrides

        protected override void OnDisappearing()
        {
            UpdateTimerEnabled = false;
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            UpdateTimerEnabled = true;
            base.OnAppearing();
        }
        #endregion
        /// <summary>
        /// Gives the same value as the yConstraint lambda used for MainImage.
        /// </summary>
        double MainImageTop(RelativeLayout parent)
        {
            return myTop;
        }

        /// <summary>
        /// Same navigation as the tap command on TopImage.
        /// </summary>
        void TopImageTapped(object s, EventArgs e)
        {
            Navigation.PopAsync();
        }

        void HomeImageTapped(object s, EventArgs e)
        {
            Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Same logic as the timer lambda in the constructor: false is returned only when the page
        /// is disabled and has no parent.
        /// </summary>
        bool UpdateTimerTick()
        {
            if (!UpdateTimerEnabled) return Parent != null;
            FormatDisplay();
            return true;
        }
    }
}
