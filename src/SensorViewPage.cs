using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.IO;

using CYTATOR.Helpers;

namespace CYTATOR
{
    //***********************************************************************
    class SensorViewPage : ContentPage
    {
        /// <summary>
        /// Index positions of diagnostic fields. The value order is fixed by the numbered comments.
        /// </summary>
        enum CloudDiags : byte
        {
            KeypadTemp,                        //0
            RemoteTemp,                        //1  remote temp The RC
            Motor1Temp,                        //2
            Motor1Speed,                       //3
            Motor2Temp,                        //4
            Motor2Speed,                       //5
            SummerKit1Temp,                    //6  summer bypass temps
            SummerKit2Temp,                    //7
            SummerKitFlags,                    //8
            PurgeTemp,                         //9  purge air temperature     (Analog In 11)
            HeatTransTemp,                     //10  heat transfer unit temp  (Analog In 12)
            HeatTransSpeed,                    //11
            SeasonFlags,                       //12
            CO2,                               //13
            VOC,                               //14
            TestData1,                         //15
            TestData2,                         //16
            TestData3,                         //17
            TestData4,                         //18
        }
        /// <summary>
        /// Bit flags, so both kits can be set at once.
        /// </summary>
        enum SummerKitFlags : byte
        {
            SummerKit1State = 0x01,
            SummerKit2State = 0x02,
        }

        //* Winter events can be turned off, but not ignored, when in summer. Use 0
        //* summer mode then set to 1 to show bypass, heat transfer and purge air.
        enum SeasonFlags : byte
        {
            /// <summary>
            /// Summer and Winter are separate bits, so a value may hold either, both, or neither.
            /// </summary>
            Summer = 0x01,
            Winter = 0x02,
        }


        /// <summary>
        /// Field positions inside the comma-separated CloudData record read by FormatDisplay.
        /// </summary>
        enum SystemData : byte
        {
            BToast,               //0    buzzer command
            ATU,                  //1    android to unit communication
            SetTemp,              //2    set point temp index (off, -,-,-,-, heat, 60,61,....., cool, 80,81,-,-,-)
            RoomTemp,             //3    room temperature
            RoofTemp,             //4    outside / roof temperature
            RemoteTemp,           //5    room 3 temperaure
            VentLevel,            //6    0 to 7 Bars
            FanBars,              //7    Vent bars lit
            TempTextColor,        //8    * temperature text color index
            NSR,                  //9    * next service reminder index
            PurgeArrow,           //10   * arrows
            RoofArrow,            //11
            RoomArrow,            //12
            RecircArrow,          //13
            Zone1Mode,            //14
            Zone2Mode,            //15
            Options1,             //16   0x01-not used, buzzer type, 0=When turned on, 1 = press up, down or on, 
            //                     //     0x02-1 = display cents on temp readout
            SystemStatus,        //17 bit flag bit 0= summer or winter mode, heat=0 or cool = 1, keypad enable, or disable, 
            //                    ///   remote fan boost enable or disable temp set lock out 
            ExtRoofTemp,         //18   20-11-33 extern temperature of roof for estimating the purge air tempertaure
            RoomHumidity,        //19
            RoofHumidity,        //20 
            RoomCO2,             //21 you know what this is,
            RoomVOC,             //22
            FilterPerUsed,       //23 percent of filter life used
            Flags,               //24 0x01 Reset Filter, 0x02 Reset Service, 0x0c use F/C (0=C, 1=Auto, 2=F)
        }
        /// ///////////////////////////////////////////////////////////////////////////////////
        Image MainImage;
        bool UpdateTimerEnabled;
        double myScale;
        double myTop;

        DipLabel DiagsLabel;

        public SensorViewPage()
        {
            // This keeps the layout inside the iOS safe area, clear of notches and the status bar.
            this.On<iOS>().SetUseSafeArea(true);

            Title = "Sensor View";
            BackgroundColor = Color.FromHex("f5f4f4");

            //->set the scale
            
            double height = App.ScreenSize.Height;
            double width = App.ScreenSize.Width;

            // After this, height is always the longer side, so the same scale results in either
            // orientation.
            if (height < width)                       //-> re-orient for horizontal
            {
                height = App.ScreenSize.Width;
                width = App.ScreenSize.Height;
            }

            // When the screen size is not yet known, a 640 x 480 screen is assumed.
            if (height == 0)
            {
                height = 640.0;
                width = 480.0;
            }



            // The scale fits a 240 x 386 design into the screen. For 320 x 480: width gives
            // 320/240 - 0.1 = 1.233 and height gives (480 - 50)/386 - 0.1 = 1.014. The smaller
            // value, 1.014, wins.
            myScale = width / 240.0 - 0.1;

            if ( (height - 50)/386.0 - 0.1 < myScale)
                myScale = (height - 50) / 386.0 - 0.1;

            // The scale is capped so large tablets do not blow the layout up past 1.6x.
            if (myScale > 1.6)
                myScale = 1.6;




            // The top offset grows 22 units per 0.1 of scale above 1, and shrinks below 1. At
            // scale 1.014 on 480 x 320 this gives about 22 * 0.14 + 6 = 9.1.
            myTop = 22.0 * ( (myScale - 1) * 10 )  + (  (height == 480 && width == 320) ? 6 : 2);

            //* Page & Layout

            RelativeLayout relLayout = new RelativeLayout
            {
                Scale = myScale,
                HeightRequest = 386 * myScale + 40,
            };
            // Fill lets the layout stretch inside the StackLayout held by the ScrollView.
            relLayout.VerticalOptions = LayoutOptions.Fill;

            // This measures Children[0], which works only while the background image is the first
            // child added to relLayout.
            Func<RelativeLayout, double> MainImageWidth = (parent) => { return (relLayout.Children[0].Measure(relLayout.Width, relLayout.Height).Request.Width); };

            //* Background image

            relLayout.Children.Add(
                    MainImage = new Image { Source = "main_screen_blank.png" },
                    Constraint.RelativeToParent((parent) => { return ((parent.Width / 2) - MainImageWidth(parent) /2); }),
                    Constraint.RelativeToParent((parent) =>{ return myTop;}));

            //* [BACK] Button

            Image btnBack;
            // The back button and the later images are positioned from MainImage's origin, so
            // moving the background moves them with it.
            relLayout.Children.Add(
                    btnBack = new Image { Source = "button_red_title_2.png" },
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 5));

            var touch = new TapGestureRecognizer();
            touch.Tapped += (s, e) => { Navigation.PopAsync(); };
            btnBack.GestureRecognizers.Add(touch);      //-> add a [BACK] arrow touch

            //* Title Text

            DipLabel titleLabel;
            relLayout.Children.Add(
                titleLabel = new DipLabel { Text = "Sensor Info", FontSize = 24, TextColor = Color.White, Margin = new Thickness(5, 5, 5, 5), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
                    Constraint.RelativeToView(btnBack, (parent, sibling) => { return sibling.X; }),
                    Constraint.RelativeToView(btnBack, (parent, sibling) => { return sibling.Y; }),
                    Constraint.RelativeToView(btnBack, (parent, sibling) => { return sibling.Width; }),
                    Constraint.RelativeToView(btnBack, (parent, sibling) => { return sibling.Height; })
            );
            // The title reuses the back-button recognizer, so tapping the title also pops the
            // page. touch is reassigned afterwards, so the home and help handlers are separate
            // recognizers.
            titleLabel.GestureRecognizers.Add(touch);


            Image blurbFrame;
            relLayout.Children.Add(
                    blurbFrame = new Image { Source = "blurb_frame_3.png" },
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 58)
                    );

            // The label takes the frame's position and size, so its text wraps inside the frame
            // image.
            relLayout.Children.Add(
                DiagsLabel = new DipLabel
                {
                    Text = "Sensors here",
                    FontSize = new XOnPlatform<int> { iOS = 14, Android = 14, WinPhone = 14, Windows = 10 },
                    TextColor = Color.White,
                    Margin = new Thickness(5, 3, 5, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                },
                Constraint.RelativeToView(blurbFrame, (parent, sibling) => sibling.X ),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) => sibling.Y ),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) => sibling.Width ),
                Constraint.RelativeToView(blurbFrame, (parent, sibling) => sibling.Height ) );



            //* [HOME] Button

            Image btnHome;
            relLayout.Children.Add(
                    btnHome = new Image { Source = "button_blue_home.png" },
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267));

            // A new recognizer is created here. Reusing the back one would make home also pop a
            // single page.
            touch = new TapGestureRecognizer();
            touch.Tapped += (s, e) => { Navigation.PopToRootAsync(); };
            btnHome.GestureRecognizers.Add(touch);

            //* [HELP] Button

            Image btnHelp;
            relLayout.Children.Add(
                    btnHelp = new Image { Source = "button_blue_help.png" },
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 122),
                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267));

            touch = new TapGestureRecognizer();
            touch.Tapped += async (s, e) =>
            {
                // The help page reads its text from Settings, so it must be set before the push.
                Settings.HelpText = "This is where you can see your system’s real time measure of Temperature, Humidity and Air Quality in the room in which your touch screen controller is located.";
                await Navigation.PushAsync(new ShowHelpPage());
            };

            btnHelp.GestureRecognizers.Add(touch);      //-> add a [HELP] touch

 
            // This fills the label now, since the first timer tick comes only after two seconds.
            FormatDisplay();

            //-> scroll view

            Content = new Xamarin.Forms.ScrollView()
                {
                    Content = new StackLayout(){Children = {relLayout}}
                };

            //* start a timer to update the display

            UpdateTimerEnabled = true;
            // The flag only pauses refreshes while the page is hidden, and OnAppearing resumes
            // them on the same timer; the timer stops once the hidden page has been popped and so
            // has no parent.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
                {
                    if (!UpdateTimerEnabled)
                        return (Parent != null);
                    FormatDisplay();
                    return (true);
                });
        }

        //*----------------------------------------------------------------------------
        //* Format and display the current system sensor data

        void FormatDisplay()
        {
            // CloudData is a comma-separated record whose field positions follow the SystemData
            // enum order, so the enum must not be reordered.
            string[] cloudData = Settings.CloudData.Split(',');
            // Needs at least 23 comma fields (index 0 to RoomVOC = 22) before any SystemData index
            // is read; shorter data leaves the label showing its previous text.
            if (cloudData.Length > (int)SystemData.RoomVOC)
            {
                //* Display the temp string

                string diags = string.Format(
                    "Temperatures\n" +
                    "  Room: {1}C\n" +
                    "  Roof: {2}C\n\n" +
                    "Humidity\n" +
                    "  Room: {3}%\n\n" +
                    "Room Air Quality\n" +
                    "  eCO2: {5} ppm\n" +
                    "  VOC: {6} ppb\n",
                    Settings.SetTemp,
                    FormatTemp(Settings.HouseTemp),
                    FormatTemp(Settings.RoofTemp),
                    FormatHumidity(Int32.Parse(cloudData[(int)SystemData.RoomHumidity])),
                    FormatHumidity(Int32.Parse(cloudData[(int)SystemData.RoofHumidity])),
                    Int32.Parse(cloudData[(int)SystemData.RoomCO2]),
                    Int32.Parse(cloudData[(int)SystemData.RoomVOC]));

                DiagsLabel.Text = diags;
            }
        }

        string FormatTemp(int temp)
        {
            // -127 and below is shown as no reading. Above 99 shows "Hi", and -10 down to -126
            // shows "Lo". For example, 100 gives "Hi", -10 gives "Lo", and -9 gives "-9".
            if (temp <= -127)
                return ("--");
            if (temp > 99)
                return ("Hi");
            if (temp < -9)
                return ("Lo");
            return (temp.ToString());
        }

        string FormatHumidity(int humidity)
        {
            // Zero or negative humidity is shown as no reading, and anything over 99 is clamped to
            // 100.
            if (humidity <= 0)
                return ("--");
            if (humidity > 99)
                return ("100");
            return (humidity.ToString());
        }

        //*----------------------------------------------------------------------------
        //* set an image if it's source is changing (by file)
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            FileImageSource existingSource = img.Source as FileImageSource;
            // Only a current file source whose file name differs is replaced. A null or non-file
            // current source is left unchanged, which avoids needless image reloads.
            if (existingSource != null && existingSource.File != source.File)
            {
                img.Source = source;
            }
        }

        protected override void OnDisappearing()
        {
            // Clearing this before the base call stops refreshes once the page is hidden, while
            // the timer itself keeps running until the page has been popped.
            UpdateTimerEnabled = false;     //-> Turn off the update timer

            base.OnDisappearing();
        }


        protected override void OnAppearing()
        {
            // This re-enables refreshing for the timer started in the constructor, so no second
            // timer is started.
            UpdateTimerEnabled = true;          //-> Turn on the update timer
            base.OnAppearing();
        }
    }

}
