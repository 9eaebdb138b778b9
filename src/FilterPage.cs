/*
 * Builds a fixed-size filter screen on a RelativeLayout scaled to the device, with a background
 * image, back, home and help buttons, and a label showing filter life. The constructor works out a
 * scale and a top offset from App.ScreenSize and positions every child relative to the background
 * image. It then wraps the layout in a ScrollView. FormatDisplay reads the comma-separated
 * Settings.CloudData and rewrites the label, once at construction and then every two seconds from
 * a device timer. OnAppearing and OnDisappearing toggle a flag that the timer checks, so the label
 * is refreshed only while the page is shown.
 */
using Xamarin.Forms;
using System;
using CYTATOR.Helpers;

namespace CYTATOR
{
    class FilterPage : ContentPage
    {
        // UI widgets
        Image MainImage;

        /// <summary>
        /// Shared by the timer callback and the appearing and disappearing overrides. The timer
        /// reads it both to decide whether to refresh and to decide whether to keep running.
        /// </summary>
        bool UpdateTimerEnabled;

        // Diagnostic label
        DipLabel DiagsLabel;

        /// <summary>
        /// Scale applied to the whole layout so the 240 by 386 unit design fits the screen. myTop
        /// is the background image's vertical offset, read by its Y constraint on each layout pass.
        /// </summary>
        double myScale;
        double myTop;

        public FilterPage()
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            Title = "Filter";
            BackgroundColor = Color.FromHex("f5f4f4");

            double screenHeight = App.ScreenSize.Height;
            double screenWidth = App.ScreenSize.Width;

            // Makes height the longer side, so the scale comes out the same in landscape and in
            // portrait.
            if (screenHeight < screenWidth)
            {
                screenHeight = App.ScreenSize.Width;    // iOS fix
                screenWidth = App.ScreenSize.Height;
            }
            if (screenHeight == 0)                       // minimal size tablet- use a default 
            {
                screenHeight = 640;
                screenWidth = 480;
            }
            // Takes the smaller of the width fit and the height fit, each less 0.1, and caps it at
            // 1.6. For a 360 by 640 screen, 360/240 - 0.1 = 1.4 and (640 - 50)/386 - 0.1 ≈ 1.43,
            // so the scale is 1.4.
            myScale = (screenWidth / 240 - 0.1);
            if (((screenHeight - 50) / 386 - 0.1) < myScale)
                myScale = ((screenHeight - 50) / 386 - 0.1);
            if (myScale > 1.6)
                myScale = 1.6;
            // Adds 22 to the offset for each 0.1 of scale above 1, plus 6 on a 320 by 480 screen
            // or 2 otherwise. A scale of 1.4 gives 22 * 4 + 2 = 90, and a scale of 0.9 gives 22 *
            // -1 + 2 = -20.
            myTop = 22 * ((myScale - 1) * 10) + ((screenHeight == 480) && (screenWidth == 320) ? 6 : 2);

            // Create the relative layout
            var relLayout = new RelativeLayout
            {
                Scale = myScale,
                HeightRequest = (386 * myScale) + 40,
                VerticalOptions = LayoutOptions.Fill
            };

            // Measures the background image's requested width against the layout's current size.
            // The X constraint below uses it to centre the image: half the parent width minus half
            // the image width.
            Func<RelativeLayout, double> MainImageWidth = parent =>
            {
                double w = MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
                return w;
            };

            // main image background
            relLayout.Children.Add(MainImage = new Image { Source = "main_screen_blank.png" },
                        Constraint.RelativeToParent((parent) =>
                        {
                            return (parent.Width / 2) - MainImageWidth(parent) / 2;
                        }),
                        Constraint.RelativeToParent((parent) =>
                        {
                            return myTop;
                        })
                    );

            // title button, tapping it goes back
            var backBtn = new Image
            {
                Source = "button_red_title_2.png"
            };
            // This child and those below sit at fixed offsets from the background image's
            // position, in unscaled layout units. They therefore move with the image when it is
            // centred or shifted by myTop.
            relLayout.Children.Add(backBtn,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 5;
                })
            );
            var goBackGesture = new TapGestureRecognizer();
            goBackGesture.Tapped += (s, e) =>
            {
                Navigation.PopAsync();
            };
            backBtn.GestureRecognizers.Add(goBackGesture);

            // title label
            var titleLabel = new DipLabel
            {
                Text = "Filter",
                FontSize = 24,
                TextColor = Color.White,
                Margin = new Thickness(5, 5, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // The title label takes the back button's full bounds and shares its tap recognizer,
            // so tapping either the text or the image pops the page.
            relLayout.Children.Add(titleLabel, Constraint.RelativeToView(backBtn, (parent, sibling) =>
            {
                return sibling.X;
            }),
                Constraint.RelativeToView(backBtn, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                Constraint.RelativeToView(backBtn, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                Constraint.RelativeToView(backBtn, (parent, sibling) =>
                {
                    return sibling.Height;
                })
            );
            titleLabel.GestureRecognizers.Add(goBackGesture);

            //Filter life blurb frame
            var blurbFrame = new Image
            {
                Source = "blurb_frame_3.png"
            };
            relLayout.Children.Add(blurbFrame,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                 {
                     return sibling.X + 5;
                 }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 58;
                })
            );

            //Diagnostics from message
            DiagsLabel = new DipLabel
            {
                Text = "Filter life here"
                ,
                FontSize = new XOnPlatform<int>
                {
                    iOS = 32,
                    Android = 32,
                    WinPhone = 32,
                    Windows = 10
                }
            ,
                TextColor = Color.White,
                Margin = new Thickness(5, 3, 5, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            // The diagnostics label takes the blurb frame's bounds, so its text is drawn over that
            // image.
            relLayout.Children.Add(DiagsLabel, Constraint.RelativeToView(blurbFrame, (parent, sibling) =>
            {
                return sibling.X;
            }),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) =>
                {
                    return sibling.Y;
                }),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) =>
                {
                    return sibling.Width;
                }),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) =>
                {
                    return sibling.Height;
                })
            );

            // home button
            var homeBtn = new Image
            {
                Source = "button_blue_home.png"
            };
            relLayout.Children.Add(homeBtn,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
            );
            var goHomeGesture = new TapGestureRecognizer();
            goHomeGesture.Tapped += (s, e) =>
            {
                Navigation.PopToRootAsync();
            };
            homeBtn.GestureRecognizers.Add(goHomeGesture);

            // (?) help button
            var helpBtn = new Image
            {
                Source = "button_blue_help.png"
            };
            // Placed 117 units right of the home button, on the same row 267 units below the image
            // top.
            relLayout.Children.Add(helpBtn,
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.X + 5 + 117;
                }),
                Constraint.RelativeToView(MainImage, (parent, sibling) =>
                {
                    return sibling.Y + 267;
                })
            );
            var goHelpGesture = new TapGestureRecognizer();
            goHelpGesture.Tapped += async (s, e) =>
            {
                // Settings.HelpText is written before ShowHelpPage is constructed on the next
                // line, so it already holds this page's text when that page is built.
                Settings.HelpText = "This screen shows the filter life remaining as a percentage from 0 to 100.";
                await Navigation.PushAsync(new ShowHelpPage());
            };
            helpBtn.GestureRecognizers.Add(goHelpGesture);

            //Format the display
            FormatDisplay();

            //Needed to create the page
            var view = new ScrollView();  // have to start with a scrollview
            // The scaled layout sits in a StackLayout inside a ScrollView, so the content can
            // scroll on screens shorter than its HeightRequest.
            var stackLayout = new StackLayout();
            stackLayout.Children.Add(relLayout);
            view.Content = stackLayout;
            Content = view;

            // The flag only skips the refresh while the page is hidden; the timer stops once the
            // hidden page has been popped and so has no parent.
            UpdateTimerEnabled = true;
            // FormatDisplay has already run once above, so the label shows current data before
            // this first two-second tick. Returning false from the callback ends the timer.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
            {
                if (UpdateTimerEnabled)
                    FormatDisplay();
                return UpdateTimerEnabled || Parent != null;
            });

        }
        /// <summary>
        /// Call any time anything on page needs to be redisplayed
        /// </summary>
        void FormatDisplay()
        {
            // Split the data from the cloud
            string[] tData = Settings.CloudData.Split(',');
            // Skips the update when the cloud data holds too few fields, for example an empty
            // string that splits into a single element, or when the filter field is not a number.
            if (tData.Length > (byte)SystemData.FilterPerUsed && int.TryParse(tData[(byte)SystemData.FilterPerUsed], out int filterUsed))
            {
                //Diagnostics display
                // The field holds the percentage of filter used, so life is 100 minus it. A used
                // value of 35 shows "Life: 65%".
                DiagsLabel.Text = string.Format("\n\n      Life: {0}%\n", 100 - filterUsed);
            }
        }

        /// <summary>
        /// Indented temps for easy reading
        /// </summary>
        /// <param name="temp"></param>
        /// <returns></returns>
        string FormatTemp(int temp)
        {
            string tempStr;
            // Maps a reading to at most three characters. Values of -127 or below show "--",
            // values from -126 to -10 show "Lo", values from -9 to 99 show the number and 100 or
            // more shows "Hi". For example, -40 gives "Lo", 25 gives "25" and 150 gives "Hi".
            if (temp <= -127)
                tempStr = "--";
            else if (temp < -9)
                tempStr = "Lo";
            else if (temp == -9)
                tempStr = temp.ToString();
            else if (temp <= 99)
                tempStr = temp.ToString();
            else
                tempStr = "Hi";
            return tempStr;
        }

        /// <summary>
        /// Updates image only if new one or ones different
        /// </summary>
        /// <param name="img"></param>
        /// <param name="source"></param>
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            var current = img.Source as FileImageSource;
            // Compares file names, so the source is reassigned only when the image already has a
            // file source naming a different file. An image whose source is null or not a file
            // source is left as it is.
            if (current != null && current.File != source.File)
                img.Source = source;
        }

        #region Enumerations
        /// <summary>
        /// Positions of fields in the comma-separated Settings.CloudData. FormatDisplay casts
        /// FilterPerUsed to byte to get index 23, so that data needs at least 24 fields.
        /// </summary>
        enum SystemData : byte          // T_Data array of bytes
        {
            BToast = 0,
            ATU = 1,
            SetTemp = 2,
            RoomTemp = 3,
            RoofTemp = 4,
            RemoteTemp = 5,
            VentLevel = 6,
            FanBars = 7,
            TempTextColor = 8,
            NSR = 9,
            PurgeArrow = 10,
            RoofArrow = 11,
            RoomArrow = 12,
            RecircArrow = 13,
            Zone1Mode = 14,
            Zone2Mode = 15,
            Options1 = 16,
            SystemStatus = 17,
            ExtRoofTemp = 18,
            RoomHumidity = 19,
            RoofHumidity = 20,
            RoomCO2 = 21,
            RoomVOC = 22,
            FilterPerUsed = 23,
            Flags = 24
        };

        /// <summary>
        /// Positions within a second record, numbered from zero in the same way as SystemData.
        /// </summary>
        enum CloudDiags : byte          // D_Data array of bytes
        {
            KeypadTemp = 0,
            RemoteTemp = 1,
            Motor1Temp = 2,
            Motor1Speed = 3,
            Motor2Temp = 4,
            Motor2Speed = 5,
            SummerKit1Temp = 6,
            SummerKit2Temp = 7,
            SummerKitFlags = 8,
            PurgeTemp = 9,
            HeatTransTemp = 10,
            HeatTransSpeed = 11,
            SeasonFlags = 12,
            CO2 = 13,
            VOC = 14,
            TestData1 = 15,
            TestData2 = 16,
            TestData3 = 17,
            TestData4 = 18
        };

        /// <summary>
        /// Each value is a single bit, so both states fit in one byte; 0x03 has both
        /// SummerKit1State and SummerKit2State set.
        /// </summary>
        enum SummerKitFlags : byte
        {
            SummerKit1State = 0x01,         // result in byte 8 flags
            SummerKit2State = 0x02
        };

        /// <summary>
        /// Single-bit masks like SummerKitFlags; a byte of 0x00 has neither Summer nor Winter set.
        /// </summary>
        enum SeasonFlags : byte
        {
            Summer = 0x01,          // result in byte 12 flags
            Winter = 0x02
        };
        #endregion

        protected override void OnDisappearing()
        {
            // Clearing the flag stops refreshes while another page covers this one. The timer
            // keeps ticking as long as the page still has a parent.
            UpdateTimerEnabled = false;
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            // Setting the flag again resumes refreshes from the next tick, for example after
            // returning from the help page, because the timer keeps running while the page is in
            // the stack.
            UpdateTimerEnabled = true;
            base.OnAppearing();
        }

    }
}
