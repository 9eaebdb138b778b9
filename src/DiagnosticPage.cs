/*
 * Shows a diagnostics screen: a scaled panel image with back and home buttons and a text block
 * filled from stored settings. The constructor places every view relative to MainImage, calls
 * FormatDisplay once, then starts a two-second timer that calls it again. FormatDisplay splits the
 * comma-separated DiagnosticData and CloudData settings, indexes them with the CloudDiags and
 * SystemData enums, and writes one multi-line string to DiagsLabel. OnAppearing and OnDisappearing
 * share UpdateTimerEnabled with the timer to pause and resume that refresh.
 */
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace CYTATOR
{
	using System;

	using Xamarin.Forms;
	using Xamarin.Forms.PlatformConfiguration;

	class DiagnosticPage : ContentPage
	{
		/// <summary>
		/// Layout anchor: the other images take their X and Y from its position plus fixed offsets,
		/// and its measured width drives horizontal centering.
		/// </summary>
		Image MainImage ;

	    /// <summary>
	    /// Read by the refresh timer; OnAppearing sets it and OnDisappearing clears it.
	    /// </summary>
	    bool UpdateTimerEnabled;
	    /// <summary>
	    /// Set once in the constructor from the screen size and capped at 1.6; myTop is derived
	    /// from it.
	    /// </summary>
	    double myScale = 0 ;
	    double myTop = 0 ;

	    /// <summary>
	    /// Each value is the index of its field in the comma-separated DiagnosticData setting, so
	    /// the order must match that data: KeypadTemp is field 0, SeasonFlags 12, VOC 14,
	    /// RestartCounter 16.
	    /// </summary>
	    enum CloudDiags : byte
	    {
	        KeypadTemp,
	        RemoteTemp,
	        Motor1Temp,
	        Motor1Speed,
	        Motor2Temp,
	        Motor2Speed,
	        SummerKit1Temp,
	        SummerKit2Temp,
	        SummerKitFlags,
	        PurgeTemp,
	        HeatTransTemp,
	        HeatTransSpeed,
	        SeasonFlags,
	        CO2,
	        VOC,
	        PowerupCounter,
	        RestartCounter,
	        Diags,
	        TestData1,
	        TestData2,
	        TestData3,
	        TestData4,
	    }

	    /// <summary>
	    /// Masks for the SummerKitFlags field; a set bit shows that kit as Outside, a clear bit as
	    /// Roof.
	    /// </summary>
	    enum SummerKitFlags : byte
	    {
	        SummerKit1State = 0x01,
	        SummerKit2State = 0x02,
	    }

	    /// <summary>
	    /// Masks for the SeasonFlags field, tested separately, so Summer and Winter can both show
	    /// Yes or both No.
	    /// </summary>
	    enum SeasonFlags : byte
	    {
	        Summer = 0x01,
	        Winter = 0x02,
	    }

	    /// <summary>
	    /// Indexes into the comma-separated CloudData setting; only RoomHumidity (19), RoofHumidity
	    /// (20) and FilterPerUsed (23) are read here.
	    /// </summary>
	    enum SystemData : byte
	    {
	        BToast,
	        ATU,
	        SetTemp,
	        RoomTemp,
	        RoofTemp,
	        RemoteTemp,
	        VentLevel,
	        FanBars,
	        TempTextColor,
	        NSR,
	        PurgeArrow,
	        RoofArrow,
	        RoomArrow,
	        RecircArrow,
	        Zone1Mode,
	        Zone2Mode,
	        Options1,
	        SystemStatus,
	        ExtRoofTemp,
	        RoomHumidity,
	        RoofHumidity,
	        RoomCO2,
	        RoomVOC,
	        FilterPerUsed,
	        Flags,
	    };

	    /// <summary>
	    /// Created before the first FormatDisplay call, which writes its Text; until valid data
	    /// arrives it keeps the placeholder.
	    /// </summary>
	    private DipLabel DiagsLabel;
		public DiagnosticPage()
		{
			On<iOS>().SetUseSafeArea (true);

			Title = "Diagnostics";
			BackgroundColor = Color.FromHex("f5f4f4");

			// pageW ends up with the larger screen dimension and pageH the smaller, so sizing is
			// the same in portrait and landscape.
			double pageW = App.ScreenSize.Height;
			double pageH = App.ScreenSize.Width;

			if (pageW < pageH)
			{
				pageW = App.ScreenSize.Width;
				pageH = App.ScreenSize.Height;
			}

			// A zero width means no screen size is known yet, so 640x480 is assumed.
			if (pageW == 0)
			{
				pageW = 640;
				pageH = 480;
			}

			// The smaller of two fits is used: 240 units of height, or 386 units of width plus a
			// 50-unit margin, each less 0.1. For 640x480: 1.9 versus 590/386-0.1 ≈ 1.43, so 1.43.
			myScale = pageH / 240 - 0.1;

			if ((pageW - 50) / 386 - 0.1 < myScale)
				myScale = (pageW - 50) / 386 - 0.1;

			if (myScale > 1.6)
				myScale = 1.6;

			// For 640x480 this gives 22*4.29+2 ≈ 96; only a 480x320 screen adds 6 instead of 2
			// (scale ≈ 1.01, myTop ≈ 9). A scale of 0.9 gives -20.
			myTop = 22 * ((myScale - 1) * 10) + ((pageW == 480 && pageH == 320) ? 6 : 2);

	        // HeightRequest follows the same scale, 386*myScale+40, about 591 for 640x480.
	        var relLayout = new RelativeLayout
	        {
	            Scale = myScale,
	            HeightRequest = 386 * myScale + 40,
	            VerticalOptions = LayoutOptions.Fill,
	        };

	        // The lambda reads the MainImage field when the constraint runs, after the Add below
	        // has assigned it, and measures the image against relLayout's current size.
	        Func<RelativeLayout, double> MainImageWidth = null;

	        MainImageWidth = (parent) =>
	        {
	            return MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
	        };

	        relLayout.Children.Add(MainImage = new Image
	            {
	                Source = "main_screen_blank.png",
	            },
	            Constraint.RelativeToParent((parent) =>
	            {
	                // Centers the image: in a parent 800 wide with an image measuring 386, X = 400
	                // - 193 = 207.
	                return parent.Width / 2 - MainImageWidth(parent) / 2;
	            }),
	            Constraint.RelativeToParent((parent) =>
	            {
	                return myTop;
	            })
	        );

	        {
	            // The back button sits 5 units in from MainImage's top-left corner.
	            View backButton;
	            relLayout.Children.Add(backButton = new Image
	                {
	                    Source = "button_red_title_2.png",
	                },
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.X + 5;
	                }),
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.Y + 5;
	                })
	            );

	            // This recognizer is also attached to the title label, so a tap on either the text
	            // or the button pops a single page.
	            var tapGestureRecognizer = new TapGestureRecognizer();
	            tapGestureRecognizer.Tapped += (s, e) =>
	            {
	                Navigation.PopAsync();
	            };
	            backButton.GestureRecognizers.Add(tapGestureRecognizer);

	            View dummyLabel;
	            // The title gets the button's exact X, Y, width and height, so its centered text
	            // lies over the button image.
	            relLayout.Children.Add(dummyLabel = new DipLabel
	                {
	                    Text = "Diagnostics",
	                    FontSize = 24,
                        TextColor = Color.White,
	                    Margin = new Thickness(5, 5, 5, 5),
	                    HorizontalOptions = LayoutOptions.Center,
	                    VerticalOptions = LayoutOptions.Center,
	                },
	                Constraint.RelativeToView(backButton, (parent, sibling) =>
	                {
	                    return sibling.X;
	                }),
	                Constraint.RelativeToView(backButton, (parent, sibling) =>
	                {
	                    return sibling.Y;
	                }),
	                Constraint.RelativeToView(backButton, (parent, sibling) =>
	                {
	                    return sibling.Width;
	                }),
	                Constraint.RelativeToView(backButton, (parent, sibling) =>
	                {
	                    return sibling.Height;
	                })
	            );

	            dummyLabel.GestureRecognizers.Add(tapGestureRecognizer);

	            // RelativeToView receives the view object itself, so reusing dummyLabel for new
	            // views leaves earlier constraints tied to the views they were built with. This
	            // frame sits 58 units below MainImage's top.
	            relLayout.Children.Add(dummyLabel = new Image
	                {
	                    Source = "blurb_frame_3.png",
	                },
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.X + 5;
	                }),
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.Y + 58;
	                })
	            );

	            // DiagsLabel copies the frame's bounds, so the diagnostics text is drawn inside
	            // the frame image.
	            relLayout.Children.Add(DiagsLabel = new DipLabel
	                {
	                    Text = "Diags here",
	                    FontSize = new XOnPlatform<int>
	                    {
	                        iOS = 11,
	                        Android = 11,
	                        WinPhone = 11,
	                        Windows = 10
	                    },
                        TextColor = Color.White,
	                    Margin = new Thickness(5, 3, 5, 0),
	                    HorizontalOptions = LayoutOptions.Start,
	                    VerticalOptions = LayoutOptions.Start,
	                },
	                Constraint.RelativeToView(dummyLabel, (parent, sibling) =>
	                {
	                    return sibling.X;
	                }),
	                Constraint.RelativeToView(dummyLabel, (parent, sibling) =>
	                {
	                    return sibling.Y;
	                }),
	                Constraint.RelativeToView(dummyLabel, (parent, sibling) =>
	                {
	                    return sibling.Width;
	                }),
	                Constraint.RelativeToView(dummyLabel, (parent, sibling) =>
	                {
	                    return sibling.Height;
	                })
	            );

	            // Home button at offset (5, 267) from MainImage.
	            relLayout.Children.Add(dummyLabel = new Image
	                {
	                    Source = "button_blue_home.png",
	                },
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.X + 5;
	                }),
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.Y + 267;
	                })
	            );
	            // A second recognizer is needed because this tap pops to the root; reassigning the
	            // variable leaves the first one on the back button and title.
	            tapGestureRecognizer = new TapGestureRecognizer();
	            tapGestureRecognizer.Tapped += (s, e) =>
	            {
	                Navigation.PopToRootAsync();
	            };
	            dummyLabel.GestureRecognizers.Add(tapGestureRecognizer);

	            // Sits beside the home button; no recognizer is added to it.
	            relLayout.Children.Add(dummyLabel = new Image
	                {
	                    Source = "button_blue_half.png",
	                },
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.X + 122;
	                }),
	                Constraint.RelativeToView(MainImage, (parent, sibling) =>
	                {
	                    return sibling.Y + 267;
	                })
	            );
	        }
	        // Fills the label once now; if DiagnosticData is still too short, the placeholder
	        // stays until a later tick finds enough fields.
	        FormatDisplay();

	        var scrollView = new ScrollView();
	        scrollView.Content = new StackLayout { Children = { relLayout } };
	        Content = scrollView;

	        UpdateTimerEnabled = true;
	        // While the page is hidden the flag only skips the redraw; the timer stops once the
	        // hidden page has been popped and so has no parent.
	        Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
	        {
	            if (!UpdateTimerEnabled)
	                return Parent != null;

	            // Each enabled tick rebuilds the whole text from current settings; returning true
	            // keeps the timer running.
	            FormatDisplay();

	            return true;
	        });
	    }

        /// <summary>
        /// Each call replaces the label text wholesale; when the length check below fails, the
        /// label keeps whatever it showed before.
        /// </summary>
        void FormatDisplay()
        {
            // Nothing is drawn unless DiagnosticData has at least SeasonFlags + 1 fields, which
            // covers every CloudDiags field the older text reads. A field that is not an integer
            // makes int.Parse throw.
            var cloudDiags = Helpers.Settings.DiagnosticData.Split(new char[] { ',' });
            var systemData = Helpers.Settings.CloudData.Split(new char[] { ',' });

            if (cloudDiags.Length >= (int)CloudDiags.SeasonFlags + 1)
            {
                string buildString = "";
                string resetText = "";

                // Both counters need 17 fields (RestartCounter + 1); with fewer, resetText stays
                // empty and the Gen4 vent line ends at the level.
                if (cloudDiags.Length >= (int)CloudDiags.RestartCounter + 1)
                {
                    resetText = string.Format(" - Reset: {0}, {1}", int.Parse(cloudDiags[(int)CloudDiags.PowerupCounter]), int.Parse(cloudDiags[(int)CloudDiags.RestartCounter]));
                }

                // Zone 2 falls back to Zone 1's mode when Zone2Mode is 0; Zone1Mode 2 with
                // Zone2Mode 0 labels Motor 2 as Heating.
                int z2Mode = Helpers.Settings.Zone2Mode == 0 ? Helpers.Settings.Zone1Mode : Helpers.Settings.Zone2Mode;
                // The Gen4 text also reads DiagnosticData up to VOC and CloudData up to
                // FilterPerUsed, so shorter data gets the older text. Its format items are numbered
                // by argument position, not by where they appear in the text; for example, {25}
                // through {28} follow {24}.
                if (Helpers.Settings.Gen4 && cloudDiags.Length > (int)CloudDiags.VOC && systemData.Length > (int)SystemData.FilterPerUsed)
                {
                    // Mode 3 is Cooling, 2 Heating and anything else Venting, so mode 0 shows
                    // Venting here but Cooling in the older text. Filter is 100 minus
                    // FilterPerUsed: 30 prints Filter: 70%, a non-number prints --%. CO2 and VOC
                    // print exactly as parsed.
                    buildString = string.Format("Room: {0}C, {25}% - Roof: {1}C, {26}%\nSet: {2}C - Vent: {3}{27}\nKeypad: {4}C\nRemote: {5}C\nCO2: {6} ppm - VOC: {7} ppb\nMotor 1: {8}C, {9}%, {10}\nMotor 2: {11}C, {12}%, {13}" +
                                                "\nSummer 1: {14}C, {15}\nSummer 2: {16}C, {17}\nPurge: {18}C\nAir Trans: {19}C, {20}%, {21}\nSummer: {22}\nWinter: {23}" +
                                                "\nInternet: {24}, Filter: {28}%\n",
                                FormatTemp(Helpers.Settings.HouseTemp), FormatTemp(Helpers.Settings.RoofTemp), Helpers.Settings.SetTemp, Helpers.Settings.VentLevel,
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.KeypadTemp])),
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.RemoteTemp])),
                                int.Parse(cloudDiags[(int)CloudDiags.CO2]),
                                int.Parse(cloudDiags[(int)CloudDiags.VOC]),
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.Motor1Temp])),
                                int.Parse(cloudDiags[(int)CloudDiags.Motor1Speed]),
                                Helpers.Settings.Zone1Mode == 3 ? "Cooling" : Helpers.Settings.Zone1Mode == 2 ? "Heating" : "Venting",
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.Motor2Temp])),
                                int.Parse(cloudDiags[(int)CloudDiags.Motor2Speed]),
                                z2Mode == 3 ? "Cooling" : z2Mode == 2 ? "Heating" : "Venting",
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.SummerKit1Temp])),
                                (int.Parse(cloudDiags[(int)CloudDiags.SummerKitFlags]) & (int)SummerKitFlags.SummerKit1State) != 0 ? "Outside" : "Roof",
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.SummerKit2Temp])),
                                (int.Parse(cloudDiags[(int)CloudDiags.SummerKitFlags]) & (int)SummerKitFlags.SummerKit2State) != 0 ? "Outside" : "Roof",
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.PurgeTemp])),
                                FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.HeatTransTemp])),
                                int.Parse(cloudDiags[(int)CloudDiags.HeatTransSpeed]),
                                int.Parse(cloudDiags[(int)CloudDiags.HeatTransSpeed]) > 0 ? ((Helpers.Settings.HTMode == 1) ? "Heating" : "Cooling") : "Stopped",
                                (int.Parse(cloudDiags[(int)CloudDiags.SeasonFlags]) & (int)SeasonFlags.Summer) != 0 ? "Yes" : "No",
                                (int.Parse(cloudDiags[(int)CloudDiags.SeasonFlags]) & (int)SeasonFlags.Winter) != 0 ? "Yes" : "No",
                                Plugin.Connectivity.CrossConnectivity.Current.IsConnected ? "Yes" : "No",
                                FormatHumidity(int.Parse(systemData[(int)SystemData.RoomHumidity])),
                                FormatHumidity(int.Parse(systemData[(int)SystemData.RoofHumidity])),
                                resetText,
                                int.TryParse(systemData[(int)SystemData.FilterPerUsed], out int filterUsed) ? (100 - filterUsed).ToString() : "--"
                    );
                }
                else
                {
                    // In this text mode 1 is Venting, 2 Heating and anything else Cooling. Air
                    // Trans shows Stopped unless HeatTransSpeed is above 0, then Heating when
                    // HTMode is 1 and Cooling otherwise, as in the Gen4 text.
                    buildString = string.Format("Room: {0}C - Roof: {1}C\nSet: {2}C - Vent: {3}\nKeypad: {4}C\nRemote: {5}C\nMotor 1: {6}C, {7}%, {8}\nMotor 2: {9}C, {10}%, {11}" +
                        "\nSummer 1: {12}C, {13}\nSummer 2: {14}C, {15}\nPurge: {16}C\nAir Trans: {17}C, {18}%, {19}\nSummer: {20}\nWinter: {21}" +
                        "\nInternet: {22}\n",
                        FormatTemp(Helpers.Settings.HouseTemp), FormatTemp(Helpers.Settings.RoofTemp), Helpers.Settings.SetTemp, Helpers.Settings.VentLevel,
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.KeypadTemp])), FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.RemoteTemp])),
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.Motor1Temp])),
                        int.Parse(cloudDiags[(int)CloudDiags.Motor1Speed]),
                        Helpers.Settings.Zone1Mode == 1 ? "Venting" : Helpers.Settings.Zone1Mode == 2 ? "Heating" : "Cooling",
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.Motor2Temp])),
                        int.Parse(cloudDiags[(int)CloudDiags.Motor2Speed]),
                        z2Mode == 1 ? "Venting" : z2Mode == 2 ? "Heating" : "Cooling",
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.SummerKit1Temp])),
                        (int.Parse(cloudDiags[(int)CloudDiags.SummerKitFlags]) & (int)SummerKitFlags.SummerKit1State) != 0 ? "Outside" : "Roof",
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.SummerKit2Temp])),
                        (int.Parse(cloudDiags[(int)CloudDiags.SummerKitFlags]) & (int)SummerKitFlags.SummerKit2State) != 0 ? "Outside" : "Roof",
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.PurgeTemp])),
                        FormatTemp(int.Parse(cloudDiags[(int)CloudDiags.HeatTransTemp])),
                        int.Parse(cloudDiags[(int)CloudDiags.HeatTransSpeed]),
                        int.Parse(cloudDiags[(int)CloudDiags.HeatTransSpeed]) > 0 ? ((Helpers.Settings.HTMode == 1) ? "Heating" : "Cooling") : "Stopped",
                        (int.Parse(cloudDiags[(int)CloudDiags.SeasonFlags]) & (int)SeasonFlags.Summer) != 0 ? "Yes" : "No",
                        (int.Parse(cloudDiags[(int)CloudDiags.SeasonFlags]) & (int)SeasonFlags.Winter) != 0 ? "Yes" : "No",
                        Plugin.Connectivity.CrossConnectivity.Current.IsConnected ? "Yes" : "No"
                        );
                }

                DiagsLabel.Text = buildString;
            }
        }

	    /// <summary>
	    /// At or below -127 prints --, -126 to -10 prints Lo, above 99 prints Hi, and -9 to 99
	    /// prints the number; -12 gives Lo, 100 gives Hi.
	    /// </summary>
	    string FormatTemp(int temp)
	    {
	        if (temp <= -127)
	            return "--";

	        if (temp < -9)
	            return "Lo";

	        if (temp > 99)
	            return "Hi";

	        return temp.ToString();
	    }

	    /// <summary>
	    /// Zero or below prints --, above 99 prints 100; 150 gives 100.
	    /// </summary>
	    string FormatHumidity(int humidity)
	    {
	        if (humidity <= 0)
	            return "--";

	        if (humidity > 99)
	            return "100";

	        return humidity.ToString();
	    }

        /// <summary>
        /// Swaps the image only when its current source is a FileImageSource naming a different
        /// file; a null or non-file current source is left alone. source must be non-null whenever
        /// the image already has a file source, since its File is read.
        /// </summary>
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            var sourceImage = img.Source as FileImageSource;
            if (sourceImage != null)
            {
                if (sourceImage.File != source.File)
                {
                    img.Source = source;
                }
            }
        }

	    /// <summary>
	    /// Clearing the flag leaves the timer running but skips its redraws while the page is
	    /// covered.
	    /// </summary>
	    protected override void OnDisappearing()
	    {
	        UpdateTimerEnabled = false;
	        
	        base.OnDisappearing();
	    }

	    /// <summary>
	    /// Nothing is redrawn here; the next tick, up to two seconds later, refreshes the text.
	    /// </summary>
	    protected override void OnAppearing()
	    {
	        UpdateTimerEnabled = true;

	        base.OnAppearing();
	    }

	}
}
