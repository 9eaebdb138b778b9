/*
 * Shows a ventilation controller's status screen and turns taps on it into control requests sent
 * through the cloud. The constructor places every image and label on one scaled RelativeLayout,
 * each at a fixed offset from MainImage, and starts the timers. The poll timer calls GetCloudData,
 * which calls GetCloudHtmlPage, which feeds LoadDisplayItems; that method parses "Key=value" lines
 * into Helpers.Settings and the widgets. Taps record a requested value in a Setting<T> tracker and
 * call StartSendDeviceControl, and the send timer later batches every flagged setting into one
 * IoTSendControl request. After a successful send, DeviceChangePending keeps polling fast until
 * the cloud reports each new value or 80 seconds pass. RegistrationInactive, set by
 * CheckRegistration and OnAppearing, blocks taps, polling and sends until the device is
 * registered.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using System.IO;
using System.Net;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System.Threading.Tasks;

namespace CYTATOR
{
    public class MainPage : ContentPage
    {
        /// <summary>
        /// Set true when the system status code is 53 or 54, and false when it is 0. While it is
        /// true, a set "filter=" flag does not swap the alert icon back to the filter icon.
        /// </summary>
        public bool Alert { get; private set; }

        /// <summary>
        /// Only DoDemoTemp assigns CurrentMode, and SetPowerState compares it with Cooling.
        /// </summary>
        enum Mode { Venting, Heating, Cooling }
        /// <summary>
        /// Tells ToolbarOnSelect which toolbar action to run.
        /// </summary>
        enum Toolbar : int { Setup, Refresh, About }
        /// <summary>
        /// Bit flags inside the Options1 field of the "data=" record, each a single power of two
        /// tested with &amp;. Example: a field value of 48 is 16 + 32, so HeatOn and ForceHeat are
        /// both set and LoadDisplayItems reads full mode rather than eco mode.
        /// </summary>
        enum Options1 : byte { Zone1Flash = 1, Zone2Flash = 2, NightMode = 4, ATUInstalled = 8, HeatOn = 16, ForceHeat = 32 }

        /// <summary>
        /// Source of IoTGetData for fetching the status page and IoTSendControl for sending
        /// changes.
        /// </summary>
        Cloud CloudAccess = new Cloud();
        /// <summary>
        /// The last non-empty page fetched. It is parsed again whenever a fetch is skipped or
        /// fails, so the age and status text keep moving. While it is still empty, LoadDisplayItems
        /// shows the "No data available" status.
        /// </summary>
        string LastHTMLPage = "";

        /// <summary>
        /// Starts true, so taps, sends and data fetches are ignored until CheckRegistration reports
        /// Registered or OnAppearing handles a REGISTRATION return.
        /// </summary>
        bool RegistrationInactive = true;
        /// <summary>
        /// Checked at the start of each poll tick. It is cleared while login or registration is
        /// pending or the account is inactive.
        /// </summary>
        bool PollTimerEnabled = true;

        Image BurntToastImage, PowerButtonImage, Zone1ModeImage, Zone2ModeImage, RoofRoomArrowImage,
            OutsideRoomArrowImage, RecircImage, HTImage, NightSkyImage, FilterReplaceImage;
        /// <summary>
        /// The page's Content; it wraps relLayout so that a pull gesture runs RefreshCommand.
        /// </summary>
        Refractored.XamForms.PullToRefresh.PullToRefreshLayout RefreshView;
        /// <summary>
        /// Declared as View because only visibility and layout are needed; the actual objects are
        /// Images.
        /// </summary>
        View MainImage, FanLevel1Image, FanLevel2Image, FanLevel3Image, FanLevel4Image, FanLevel5Image, CloudIcon,
             RoofOutsideArrowImage, SKImage, ATUImage;

        DipLabel SetTempLabel, RoomTempLabel, RoofTempLabel, VentLevelLabel, ToastLabel, CloudStatusLabel;
        
        /// <summary>
        /// Stays at its default (Venting) unless DoDemoTemp runs.
        /// </summary>
        Mode CurrentMode;
        /// <summary>
        /// Flipped by a tap handler. When power is on, SetPowerState uses it as the visibility of
        /// the secondary icons.
        /// </summary>
        bool HideControls;
        ActivityIndicator BusyIndicator;
        Image Toast, CloudStatusIcon, ATUSunImage, WifiSignalLevelIcon;

        /// <summary>
        /// PollTimer drives fetching, SendDeviceControlTimer batches user changes into one request,
        /// and ToastTimer fades the toast out after its display time.
        /// </summary>
        Timer PollTimer, SendDeviceControlTimer, ToastTimer;
        /// <summary>
        /// Both hold time since the Unix epoch. LastChangeTime marks the last send and bounds the
        /// 80 s wait for confirmation; LastGC_Time limits GC.Collect to once a minute.
        /// </summary>
        TimeSpan LastChangeTime, LastGC_Time;

        string HtmlPage;
        /// <summary>
        /// useCloudWaitRetry lets a poll-triggered fetch that fails all its attempts wait for the
        /// next tick instead of reporting failure. isUpdating stops a second fetch from starting
        /// while one runs. AllowOneNonWifiUpdate lets exactly one fetch through when OnlyUseWifi is
        /// set and no WiFi is available.
        /// </summary>
        bool useCloudWaitRetry, isUpdating, AllowOneNonWifiUpdate;
        /// <summary>
        /// GetCloudDataRetry counts attempts within one fetch (at most 3). WaitRetryCnt counts
        /// fetches that failed completely and is reset only by a success.
        /// </summary>
        int WaitRetryCnt, GetCloudDataRetry;
        /// <summary>
        /// True from a successful send until the cloud data matches every changed setting or 80 s
        /// pass. Meanwhile polling runs every 5 s, and each poll tick fetches even when AutoRefresh
        /// is off.
        /// </summary>
        bool DeviceChangePending;

        /// <summary>
        /// Parsed from the "WiFi=" line. LoadDisplayItems overwrites it with 1 when the cloud data
        /// is stale.
        /// </summary>
        int SystemWiFiSignalLevel;
        /// <summary>
        /// Blink phase driven by the 200 ms timer; the flashing icons copy it.
        /// </summary>
        bool FlashState;
        /// <summary>
        /// The last "Time=" value seen; NewCloudData is true when the latest page carried a
        /// different time.
        /// </summary>
        int LastCloudDataTime;
        bool NewCloudData;
        /// <summary>
        /// Layout scale chosen once in the constructor from the screen size; ShowToast also uses
        /// it.
        /// </summary>
        readonly double myScale;

        /// <summary>
        /// While a flag is set, the blink timer drives that zone icon's visibility instead of
        /// LoadDisplayItems.
        /// </summary>
        bool Zone1ModeFlash, Zone2ModeFlash;

        /// <summary>
        /// Positions of fields in the comma-split "data=" record, cast to byte to index the array.
        /// For example, sd[(byte)CloudData.SetTemp] is sd[2]. SystemStatus, at index 17, is the
        /// highest index read, which is why at least 18 fields are required.
        /// </summary>
        enum CloudData : byte
        {
            BToast,
            ATU,
            SetTemp,
            RoomTemp,
            RoofTemp,
            RemoteTemp,
            VentLevel,
            FanBars,
            TempTextColor,  //1=green (room), 2=blue (buiding), 3=red (heating), 4=purple (cooling)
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
            RoomVOC,
            RoomCo2,
            FilterPerUsed,
            Flags,
        };
        /// <summary>
        /// Tracks one user-changeable setting from the tap through sending to confirmation by the
        /// cloud. HasChanged stays true from the tap until a cloud record reports NewValue.
        /// SendRequired stays true until the send timer has handled it. StartValue is the value
        /// before the first change that has not yet been sent.
        /// </summary>
        class Setting<T> where T : IComparable
        {
            public bool HasChanged { get; set; } = false;
            public bool SendRequired { get; set; } = false;
            /// <summary>
            /// A change that returns to where it started is not sent. Example: set temperature 21,
            /// tapped up to 22 and back down to 21 within the 2 s window, gives NewValue 21, equal
            /// to StartValue 21, so no "&amp;stemp" goes out.
            /// </summary>
            public bool HasChangedFromStart { get { return NewValue.CompareTo(StartValue) != 0; } }
            public T StartValue { get; set; }
            public T NewValue { get; set; }
            /// <summary>
            /// Snapshot taken just before a settings-style page opens. OnAppearing compares it with
            /// the page's New* value to detect an edit.
            /// </summary>
            public T OldValue { get; set; }
            /// <summary>
            /// Updated with the value from each parsed cloud record.
            /// </summary>
            public T LastCloudValue { get; set; }
        }
        Setting<bool> Power = new Setting<bool>(), BurntToast = new Setting<bool>(), AirTransfer = new Setting<bool>(),
                ATU_EcoMode = new Setting<bool>(), ATU_FullMode = new Setting<bool>(), NightMode = new Setting<bool>();
        /// <summary>
        /// Integer settings: the requested set temperature and vent level.
        /// </summary>
        Setting<int> VentLevel = new Setting<int>(), SetTemp = new Setting<int>();

        /// <summary>
        /// Set from the "MDiags=" line, and cleared when that line is absent. The room temperature
        /// tap opens the diagnostic page only while it is true.
        /// </summary>
        bool DiagnosticsEnabled = false;
        /// <summary>
        /// ManualRefresh makes a failed fetch show "Refresh Failed!". ToolbarSelected ignores
        /// toolbar taps while one is still being handled.
        /// </summary>
        bool ManualRefresh, ToolbarSelected;
        /// <summary>
        /// The last system status code read from the cloud record. The blink timer flashes the
        /// cloud icon only when this is 0 and the cloud status is not 0.
        /// </summary>
        byte SystemStatus;
        /// <summary>
        /// myTop is the main image's top offset in layout units. MainImageTop records the image's
        /// laid-out Y, and ShowToast uses it to place the toast.
        /// </summary>
        double myTop, MainImageTop;
        /// <summary>
        /// Counts 200 ms ticks through a 7-tick blink cycle.
        /// </summary>
        int FlashCnt;

        /// <summary>
        /// Builds the scaled layout, wires every tap, creates the toast, poll, blink and send
        /// timers, and resets the local mode flags. It then schedules one registration check and
        /// fetch 500 ms later.
        /// </summary>
        public MainPage()
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            
            // Works in portrait terms, so h is always the longer side whatever the current
            // orientation.
            double h = App.ScreenSize.Height, w = App.ScreenSize.Width;
            if (h < w)
            {
                h = App.ScreenSize.Width;
                w = App.ScreenSize.Height;
            }
            // A zero screen size falls back to 640 x 480, which keeps the scale calculation below
            // finite.
            if (h == 0 )
            {
                h = 640;
                w = 480;
            }
            // The design is 240 units wide and 386 tall plus 50 of chrome. The scale fits both
            // dimensions less a 0.1 margin and is capped at 1.6. Example: 360 x 640 gives 360/240
            // - 0.1 = 1.4 and 590/386 - 0.1 ≈ 1.43, so myScale is 1.4.
            myScale = w / 240 - 0.1;
            if ((h - 50) / 386 - 0.1 < myScale) myScale = (h - 50) / 386 - 0.1;
            if (myScale > 1.6) myScale = 1.6;
            // The top offset grows by 22 for each 0.1 of scale above 1, plus 2 (or 6 on a 320 x
            // 480 screen). Example: scale 1.4 gives 22 * 4 + 2 = 90; scale 0.9 gives -20.
            myTop = 22 * ((myScale - 1) * 10) + ((h == 480 && w == 320) ? 6: 2);
            // Scale is applied to the whole layout, so every child offset below is written in
            // unscaled design units.
            RelativeLayout relLayout = new RelativeLayout() { HeightRequest = 386 * myScale + 40, Scale = myScale, VerticalOptions = LayoutOptions.StartAndExpand };

            RelativeLayout IPhoneXrelLayout = new RelativeLayout() { HeightRequest = 386 * myScale + 40, Scale = myScale, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.StartAndExpand };

            // Measures MainImage so its X constraint can centre it: half the parent width minus
            // half the image width.
            Func<RelativeLayout, double> MainImageWidth = (parent) => MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;

            // MainImage is the anchor for the layout. Every later child is placed with
            // RelativeToView from its X and Y, so moving it moves everything.
            relLayout.Children.Add(MainImage = new Image() { Source = "main_screen_status2.png", VerticalOptions = LayoutOptions.CenterAndExpand },
                Constraint.RelativeToParent((parent) => parent.Width / 2 - MainImageWidth(parent) / 2),
                Constraint.RelativeToParent((parent) => myTop),
                null,
                null);

            // The Y callback also stores the image's laid-out Y in MainImageTop as a side effect
            // of layout, which ShowToast reads later.
            relLayout.Children.Add(new Image() { Source = "clock_background.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 84),
                Constraint.RelativeToView(MainImage, (parent, sibling) => { MainImageTop = sibling.Y; return sibling.Y + 5; }),
                null,
                null);

            new TapGestureRecognizer().Tapped += (s, e) =>
                {
                    // Only while powered on, a tap flips HideControls and shows or hides the
                    // secondary icons together.
                    if (Helpers.Settings.PowerOn)
                    {
                        HideControls = !HideControls;

                        ATUImage.IsVisible = NightSkyImage.IsVisible = SKImage.IsVisible = HTImage.IsVisible = FilterReplaceImage.IsVisible = RoofOutsideArrowImage.IsVisible =
                        OutsideRoomArrowImage.IsVisible = RecircImage.IsVisible = Zone2ModeImage.IsVisible = HideControls;
                        // The small sun icon appears only in Layout2, and only when the ATU icon
                        // is shown.
                        ATUSunImage.IsVisible = Helpers.Settings.Layout2 && ATUImage.IsVisible;
                    }
                };

            View UpButtonImage;
            // All three bottom buttons sit at offset 252; the set temperature label sits between
            // the up and down buttons.
            relLayout.Children.Add(UpButtonImage = new Image() { Source = "button_up.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 252),
                null,
                null);
            TapGestureRecognizer UpButton_TapRec = new TapGestureRecognizer();
            UpButton_TapRec.Tapped += (s, e) =>
                {
                    // Up taps are ignored while boost (burnt toast) is on, while power is off, or
                    // before registration.
                    if (!Helpers.Settings.BurntToastEnabled && Helpers.Settings.PowerOn && !RegistrationInactive)
                        if (!Helpers.Settings.NightMode)
                        {
                            // Outside night mode, raises the set temperature by one, up to 30.
                            // Example: 29 becomes 30 and is sent; a press at 30 does nothing.
                            if (Helpers.Settings.SetTemp < 30)
                            {
                                SetTemp.NewValue = 0;
                                SetTemp.HasChanged = true;
                                // StartValue is captured only when no send is pending, so several
                                // taps within the 2 s window are compared against the value before
                                // the first tap.
                                if (!SetTemp.SendRequired) SetTemp.StartValue = Helpers.Settings.SetTemp;
                                SetTemp.NewValue = ++Helpers.Settings.SetTemp;
                                SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                                SetTemp.SendRequired = true;
                                // Arms the send timer; changes flagged before it fires are sent
                                // together in one request.
                                StartSendDeviceControl();
                            }
                        }
                        else
                        {
                            // In night mode a press only leaves night mode. StartValue true and
                            // NewValue false make HasChangedFromStart true, so the send timer
                            // emits "1,0".
                            NightMode.NewValue = false;
                            NightMode.StartValue = true;
                            NightMode.HasChanged = true;
                            Helpers.Settings.NightMode = false;
                            SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                            NightMode.SendRequired = true;
                            // Turns the label back on, because the blink timer may have hidden it
                            // while it was flashing "18".
                            SetTempLabel.IsVisible = true;
                            StartSendDeviceControl();
                        }
                };
            UpButtonImage.GestureRecognizers.Add(UpButton_TapRec);

            View DownButtonImage;
            relLayout.Children.Add(DownButtonImage = new Image() { Source = "button_down.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 118),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 252),
                null,
                null);
            TapGestureRecognizer DownButton_TapRec = new TapGestureRecognizer();
            DownButton_TapRec.Tapped += (s, e) =>
            {
                if (!Helpers.Settings.BurntToastEnabled && Helpers.Settings.PowerOn && !RegistrationInactive)
                {
                    if (!Helpers.Settings.NightMode)
                    {
                        // The lower limit is 14. Example: 15 becomes 14; a press at 14 does
                        // nothing.
                        if (Helpers.Settings.SetTemp > 14)
                        {
                            SetTemp.NewValue = 0;
                            SetTemp.HasChanged = true;
                            if (!SetTemp.SendRequired) SetTemp.StartValue = Helpers.Settings.SetTemp;
                            SetTemp.NewValue = --Helpers.Settings.SetTemp;
                            SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                            SetTemp.SendRequired = true;
                            StartSendDeviceControl();
                        }
                    }
                    else
                    {
                        NightMode.NewValue = false;
                        NightMode.StartValue = true;
                        NightMode.HasChanged = true;
                        Helpers.Settings.NightMode = false;
                        SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                        NightMode.SendRequired = true;
                        SetTempLabel.IsVisible = true;
                        StartSendDeviceControl();
                    }
                }
            };
            DownButtonImage.GestureRecognizers.Add(DownButton_TapRec);

            // Gen4 systems show a max-fan button in this place; others show the burnt toast
            // button. LoadDisplayItems decides Gen4 from the record length.
            relLayout.Children.Add(BurntToastImage = new Image() { Source = Helpers.Settings.Gen4 ? "button_max_fan_up_small.png" : "button_burnt_toast_off.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 177),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 252),
                null,
                null);
            TapGestureRecognizer BurntToast_TapRec = new TapGestureRecognizer();
            BurntToast_TapRec.Tapped += (s, e) =>
                {
                    // Unlike the temperature buttons, this toggle works while boost is on, so the
                    // same button turns it off again.
                    if (Helpers.Settings.PowerOn && !RegistrationInactive)
                    {
                        BurntToast.NewValue = !Helpers.Settings.BurntToastEnabled;
                        BurntToast.HasChanged = true;
                        if (!BurntToast.SendRequired) BurntToast.StartValue = Helpers.Settings.BurntToastEnabled;
                        Helpers.Settings.BurntToastEnabled = BurntToast.NewValue;
                        BurntToast.SendRequired = true;
                        StartSendDeviceControl();
                        // Updates the button image and hides the set temperature label at once,
                        // without waiting for the cloud to confirm.
                        SetBurntToastState();
                    }
                };
            BurntToastImage.GestureRecognizers.Add(BurntToast_TapRec);

            relLayout.Children.Add(SetTempLabel = new DipLabel() { Text = "--", TextColor = Color.FromHex("786a6b"),
                FontFamily = new XOnPlatform<string>() {Android = "leviathanhtfblack.ttf#Leviathan HTF-Black", iOS ="Leviathan HTF-Black",
                        WinPhone="/Assets/Fonts/leviathanhtfblack.ttf#Leviathan HTF-Black", Windows="Leviathan HTF"}, FontSize = 30d,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 64),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 258),
                Constraint.Constant(52),
                Constraint.Constant(40));

            View VentBaseImage;
            relLayout.Children.Add(VentBaseImage = new Image() { Source = "vent_base.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 64),
                null,
                null);
            // Opening the vent page snapshots the current vent level, ATU modes and night mode
            // into OldValue and the New* settings. When the SETTINGS return code arrives,
            // OnAppearing compares the two to find what was edited.
            TapGestureRecognizer VentLevel_TapRec = new TapGestureRecognizer();
            VentLevel_TapRec.Tapped += async (s, e) =>
            {
                if (!RegistrationInactive && Helpers.Settings.PowerOn)
                {
                    VentLevel.OldValue = Helpers.Settings.NewVentLevel = Helpers.Settings.VentLevel;
                    ATU_EcoMode.OldValue = Helpers.Settings.NewATU_EcoMode = Helpers.Settings.ATU_EcoMode;
                    ATU_FullMode.OldValue = Helpers.Settings.NewATU_FullMode = Helpers.Settings.ATU_FullMode;
                    NightMode.OldValue = Helpers.Settings.NewNightMode = Helpers.Settings.NightMode;
                    await Navigation.PushAsync(new VentLevelPage());
                }
            };
            VentBaseImage.GestureRecognizers.Add(VentLevel_TapRec);

            relLayout.Children.Add(VentLevelLabel = new DipLabel() { Text = "-", TextColor = Color.FromHex("786a6b"),
                FontFamily = new XOnPlatform<string>() {Android = "leviathanhtfblack.ttf#Leviathan HTF-Black", iOS ="Leviathan HTF-Black",
                        WinPhone="/Assets/Fonts/leviathanhtfblack.ttf#Leviathan HTF-Black", Windows="Leviathan HTF"}, FontSize = 30,
                HorizontalOptions = LayoutOptions.Center,  VerticalOptions = LayoutOptions.Center },
                Constraint.RelativeToView(VentBaseImage, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(VentBaseImage, (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(VentBaseImage, (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(VentBaseImage, (parent, sibling) => sibling.Height));
            // The same recognizer is added to the label because the label covers the whole vent
            // image and would otherwise take the taps.
            VentLevelLabel.GestureRecognizers.Add(VentLevel_TapRec);

            relLayout.Children.Add(RoomTempLabel = new DipLabel() { Text = "--", TextColor = Color.FromHex("bbd148"),
                FontFamily = new XOnPlatform<string>() {Android = "leviathanhtfblack.ttf#Leviathan HTF-Black", iOS ="Leviathan HTF-Black",
                        WinPhone="/Assets/Fonts/leviathanhtfblack.ttf#Leviathan HTF-Black", Windows="Leviathan HTF"}, FontSize = 60,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 70),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 160),
                Constraint.Constant(100),
                Constraint.Constant(70));

            TapGestureRecognizer RoomTempLabel_TapRec = new TapGestureRecognizer();
            RoomTempLabel_TapRec.Tapped += async (s, e) =>
            {
                // Opens the diagnostic page only when the cloud has enabled diagnostics and a full
                // "diags=" record has been stored.
                if (!RegistrationInactive && DiagnosticsEnabled && Helpers.Settings.DiagnosticData != string.Empty)
                        await Navigation.PushAsync(new DiagnosticPage());
            };
            RoomTempLabel.GestureRecognizers.Add(RoomTempLabel_TapRec);

            relLayout.Children.Add(RoofTempLabel = new DipLabel()
            {
                Text = "--",
                TextColor = Color.FromHex("bbd148"),
                FontFamily = new XOnPlatform<string>()
                {
                    Android = "leviathanhtfblack.ttf#Leviathan HTF-Black",
                    iOS = "Leviathan HTF-Black",
                    WinPhone = "/Assets/Fonts/leviathanhtfblack.ttf#Leviathan HTF-Black",
                    Windows = "Leviathan HTF"
                },
                FontSize = 42,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 80),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 88),
                Constraint.Constant(80),
                Constraint.Constant(52));

            relLayout.Children.Add(PowerButtonImage = new Image() { Source = "button_power_unlocked_down.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 5),
                null,
                null);
            TapGestureRecognizer PowerButton_TapRec = new TapGestureRecognizer();
            PowerButton_TapRec.Tapped += (s, e) =>
            {
                if (!RegistrationInactive)
                {
                    // The power toggle needs only registration, so it also works while power is
                    // off.
                    Power.NewValue = !Helpers.Settings.PowerOn;
                    Power.HasChanged = true;
                    if (!Power.SendRequired) Power.StartValue = Helpers.Settings.PowerOn;
                    Helpers.Settings.PowerOn = Power.NewValue;
                    // When turning on, the poll interval drops to 250 ms so fresh data follows
                    // quickly.
                    if (Power.NewValue) PollTimer.Interval = 250;
                    Power.SendRequired = true;
                    StartSendDeviceControl();
                    // Shows or hides the controls immediately from the requested state, before the
                    // cloud confirms it.
                    SetPowerState();
                }
            };
            PowerButtonImage.GestureRecognizers.Add(PowerButton_TapRec);

            View MenuButtonImage;
            relLayout.Children.Add(MenuButtonImage = new Image() { Source = "menu_button.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 160),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 5),
                null,
                null);
            TapGestureRecognizer MenuButton_TapRec = new TapGestureRecognizer();
            MenuButton_TapRec.Tapped += async (s, e) =>
            {
                // Makes the same snapshot as the vent level tap, so edits made from the menu are
                // detected the same way on return.
                if (!RegistrationInactive && Helpers.Settings.PowerOn)
                { 
                    VentLevel.OldValue = Helpers.Settings.NewVentLevel = Helpers.Settings.VentLevel;
                    ATU_EcoMode.OldValue = Helpers.Settings.NewATU_EcoMode = Helpers.Settings.ATU_EcoMode;
                    ATU_FullMode.OldValue = Helpers.Settings.NewATU_FullMode = Helpers.Settings.ATU_FullMode;
                    NightMode.OldValue = Helpers.Settings.NewNightMode = Helpers.Settings.NightMode;
                    await Navigation.PushAsync(new MainMenuPage());
                }
            };
            MenuButtonImage.GestureRecognizers.Add(MenuButton_TapRec);

            relLayout.Children.Add(new Image() { Source = "vent3.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 43),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 64),
                null,
                null);

            // The zone and status icons start hidden; LoadDisplayItems shows them once data
            // arrives and power is on.
            relLayout.Children.Add(Zone1ModeImage = new Image() { Source = "icon_vent.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 89),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 44),
                null,
                null);

            relLayout.Children.Add(Zone2ModeImage = new Image() { Source = "icon_heat.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 122),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 44),
                null,
                null);

            relLayout.Children.Add(RecircImage = new Image() { Source = "recirc3_blue_icon.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 49),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 130),
                null,
                null);

            relLayout.Children.Add(RoofRoomArrowImage = new Image() { Source = "arrow_roof_room_green2.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 170),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 133),
                null,
                null);

            relLayout.Children.Add(OutsideRoomArrowImage = new Image() { Source = "arrow_outside_room_blue.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 173),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 181),
                null,
                null);

            relLayout.Children.Add(RoofOutsideArrowImage = new Image() { Source = "arrow_roof_outside2.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 172),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 89),
                null,
                null);
            
            relLayout.Children.Add(FilterReplaceImage = new Image() { Source = "icon_filter.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 182),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 62),
                null,
                null);

            // The HT/AT icon and the next two icons take one of two positions depending on
            // Layout2. It is read inside the constraint, so it is evaluated at each layout pass.
            relLayout.Children.Add(HTImage = new Image() { Source = Helpers.Settings.Gen4 ? "at_icon.png" : "ht_icon.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + (Helpers.Settings.Layout2 ? 49 : 209)),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + (Helpers.Settings.Layout2 ? 166 : 208)),
                null,
                null);

            relLayout.Children.Add(SKImage = new Image() { Source = "sk_icon.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + (Helpers.Settings.Layout2 ? 177 : 209)),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + (Helpers.Settings.Layout2 ? 210 : 222)),
                null,
                null);
            
            relLayout.Children.Add(ATUImage = new Image() { Source = "atu2_icon.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + (Helpers.Settings.Layout2 ? 59 : 209)),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + (Helpers.Settings.Layout2 ? 112 : 236)),
                null,
                null);
            TapGestureRecognizer ATU_TapRec = new TapGestureRecognizer();
            ATU_TapRec.Tapped += async (s, e) =>
            {
                if (!RegistrationInactive && Helpers.Settings.PowerOn)
                {
                    VentLevel.OldValue = Helpers.Settings.NewVentLevel = Helpers.Settings.VentLevel;
                    ATU_EcoMode.OldValue = Helpers.Settings.NewATU_EcoMode = Helpers.Settings.ATU_EcoMode;
                    ATU_FullMode.OldValue = Helpers.Settings.NewATU_FullMode = Helpers.Settings.ATU_FullMode;
                    NightMode.OldValue = Helpers.Settings.NewNightMode = Helpers.Settings.NightMode;
                    await Navigation.PushAsync(new ATUModePage());
                }
            };
            ATUImage.GestureRecognizers.Add(ATU_TapRec);

            relLayout.Children.Add(ATUSunImage = new Image() { Source = "icon_heat_small.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 68),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 96),
                null,
                null);

            relLayout.Children.Add(NightSkyImage = new Image() { Source = "icon_moon.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 158),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 97),
                null,
                null);

            // The five fan bars share an X and stack upward 11 units apart, from 212 to 168.
            // FanSpeedBar lights the lowest ones first.
            relLayout.Children.Add(FanLevel1Image = new Image() { Source = "fanspeed_block_on.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 212),
                null,
                null);

            relLayout.Children.Add(FanLevel2Image = new Image() { Source = "fanspeed_block_on.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 201),
                null,
                null);

            relLayout.Children.Add(FanLevel3Image = new Image() { Source = "fanspeed_block_on.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 190),
                null,
                null);

            relLayout.Children.Add(FanLevel4Image = new Image() { Source = "fanspeed_block_on.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 179),
                null,
                null);

            relLayout.Children.Add(FanLevel5Image = new Image() { Source = "fanspeed_block_on.png", IsVisible = false },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 168),
                null,
                null);

            relLayout.Children.Add(CloudIcon = new Image() { Source = "icon_cloud.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 163),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 225),
                null,
                null);

            // The WiFi icon sits 26 units below the cloud status icon. It starts on the
            // weakest-signal image until data is parsed.
            relLayout.Children.Add(WifiSignalLevelIcon = new Image() { Source = "wifi_signal_0x.png", WidthRequest = 24, HeightRequest = 24},
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 163 + 34),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 325 + 26),
                null,
                null);

            relLayout.Children.Add(CloudStatusIcon = new Image() { Source = "green_tick_4.png", WidthRequest = 24, HeightRequest = 24 },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 163 + 34),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 325),
                null,
                null);

            relLayout.Children.Add(new DipLabel() { Text = "System Status", FontAttributes = FontAttributes.Bold, FontSize = 12, TextColor = Color.Gray, Margin = 10d, WidthRequest = 180 },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 311),
                null,
                null);

            relLayout.Children.Add(CloudStatusLabel = new DipLabel() { Text = "Checking registration...", FontSize = new XOnPlatform<int>() { Android = 12, iOS = 12, WinPhone = 12, Windows = 11 }, TextColor = Color.Gray, Margin = 10d, WidthRequest = 180 },
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 325),
                null,
                null);

            // Centres the toast horizontally by measuring it, in the same way as MainImage.
            Func<RelativeLayout, double> ToastWidth = (parent) => Toast.Measure(relLayout.Width, relLayout.Height).Request.Width;
            relLayout.Children.Add(Toast = new Image() { Source = "ToastBackground3.png" },
                Constraint.RelativeToView(MainImage, (parent, sibling) => parent.Width / 2 - ToastWidth(parent) / 2),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y),
                null,
                null);

            // The label copies the toast's bounds, so the text stays centred on the background
            // image.
            relLayout.Children.Add(ToastLabel = new DipLabel() { Text = "Starting...", FontSize = 12, TextColor = Color.White, Margin = new Thickness(20,2,20,2), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, HorizontalTextAlignment = TextAlignment.Center },
                Constraint.RelativeToView(Toast, (parent, sibling) => sibling.X),
                Constraint.RelativeToView(Toast, (parent, sibling) => sibling.Y),
                Constraint.RelativeToView(Toast, (parent, sibling) => sibling.Width),
                Constraint.RelativeToView(Toast, (parent, sibling) => sibling.Height));
            // A 10 ms fade to 0 hides the toast from the start while keeping it in the layout.
            Toast.FadeTo(0, 10, null);
            ToastLabel.FadeTo(0, 10, null);

            ToastTimer = new Timer(0, 0);
            // Fades both parts out over 500 ms; ShowToast sets the interval and starts the timer.
            ToastTimer.Elapsed += (sender, args) =>
            {
                Toast.FadeTo(0, 500, null);
                ToastLabel.FadeTo(0, 500, null);
            };

            relLayout.Children.Add(BusyIndicator = new ActivityIndicator() { Color = Color.FromHex("0073b5"), HeightRequest = 31, WidthRequest = 72},
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 84),
                Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 22),
                null,
                null);
            // Shows the busy spinner for the first 2 seconds.
            SetBusyIndicator(true, 2000);

            TapGestureRecognizer CloudStatus_TapRec = new TapGestureRecognizer();
            CloudStatus_TapRec.Tapped += (s, e) =>
            {

            };
            MainImage.GestureRecognizers.Add(CloudStatus_TapRec);

            // A scroll view and stack layout inside the pull-to-refresh layout let the gesture
            // work on the fixed-size relLayout.
            RefreshView = new Refractored.XamForms.PullToRefresh.PullToRefreshLayout()
            {
                Content = new ScrollView { Content = new StackLayout { Children = { relLayout } } },
            };

            AbsoluteLayout.SetLayoutBounds(RefreshView, new Rectangle(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout NoRefreshLayout = new AbsoluteLayout()
            {
                Children = { RefreshView },
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            NoRefreshLayout.Children.Add(IPhoneXrelLayout);

            // A pull shows a toast and stops the refresh spinner after 1.5 s. When registered it
            // fetches once, even off WiFi, with ManualRefresh set so a failure is reported;
            // otherwise it checks registration again.
            RefreshView.RefreshCommand = new Command(() =>
            {
                ShowToast("Refreshing...", 2000);
                SetRefreshingIndicator(1500);
                if (!RegistrationInactive)
                {
                    PollTimer.Interval = PollTimer.Reload;
                    AllowOneNonWifiUpdate = true;
                    ManualRefresh = true;
                    GetCloudData();
                }
                else
                {
                    CheckRegistration();
                }
            });
            RefreshView.IsPullToRefreshEnabled = true;
            Content = RefreshView;

            Title = "CYTATOR Home Ventilation";
            BackgroundColor = Color.FromHex("f5f4f4");
            Icon = "cytator_icon.png";

            // Both toolbar items go through ToolbarOnSelect, which ignores a second selection
            // while one is in progress.
            ToolbarItems.Add(new ToolbarItem("Refresh",
                new XOnPlatform<string>() {
                    Android="ic_refresh_white_24dp.png",
                    iOS="ic_refresh_white.png",
                    Windows="ic_refresh_white_24dp_1x.png",
                    WinPhone ="ic_refresh_white_24dp_1x.png"
                },
                        () => { ToolbarOnSelect(Toolbar.Refresh); }));
            ToolbarItems.Add(new ToolbarItem("Setup", new XOnPlatform<string>()
            {
                Android = "ic_settings_white_24dp.png",
                iOS = "ic_settings_white.png",
                Windows = "ic_settings_white_24dp_1x.png",
                WinPhone = "ic_settings_white_24dp_1x.png"
            }, () => { ToolbarOnSelect(Toolbar.Setup); }));

            // An empty DiagnosticData keeps the diagnostic page closed until a valid "diags=" line
            // arrives. AllowOneRefresh lets the first poll fetch even when AutoRefresh is off, and
            // the mode flags are reset so cloud data sets them.
            Helpers.Settings.DiagnosticData = "";

            Helpers.Settings.AllowOneRefresh = true;

            Helpers.Settings.NightMode = false;
            Helpers.Settings.ATU_EcoMode = false;
            Helpers.Settings.ATU_FullMode = false;
            Helpers.Settings.BurntToastEnabled = false;

            // The first period comes from the stored PollTime; an "MPoll=" line can change it
            // later.
            PollTimer = new Timer(Helpers.Settings.PollTime, Helpers.Settings.PollTime);
            PollTimer.Start();
            PollTimerEnabled = true;
            PollTimer.Elapsed += delegate
            {
                // Unregistered ticks re-check registration. Registered ticks fetch when a one-off
                // refresh, AutoRefresh or a pending change calls for it. Otherwise they re-parse
                // the cached page, which updates the age and status text without using the
                // network.
                if (PollTimerEnabled)
                    if (!RegistrationInactive)
                        if (Helpers.Settings.AllowOneRefresh || Helpers.Settings.AutoRefresh || DeviceChangePending)
                        {
                            useCloudWaitRetry = true;
                            GetCloudData();
                        }
                        else
                        {
                            LoadDisplayItems(LastHTMLPage);
                        }
                    else
                        CheckRegistration();
            };
            // Blink timer. FlashCnt counts 1 to 5 with FlashState true (1 s), then 6 and 7 with it
            // false (0.4 s); at 7 it resets to 0. Visibility changes only when the phase flips.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () => 
            {
                bool OldState = FlashState;
                FlashState = ++FlashCnt <= 5;
                if (FlashCnt > 6) FlashCnt = 0;
                if (OldState != FlashState)
                {
                    FilterReplaceImage.IsVisible = Helpers.Settings.FilterReplace ? FlashState : false;
                    // The cloud icon flashes while the cloud status is a warning or alert and the
                    // system reports no fault; otherwise it stays visible.
                    CloudIcon.IsVisible = Helpers.Settings.CloudStatus > 0 && SystemStatus == 0 ? FlashState : true;
                    if (Zone1ModeFlash) Zone1ModeImage.IsVisible = FlashState;
                    if (Zone2ModeFlash) Zone2ModeImage.IsVisible = FlashState;
                    // In night mode the set temperature label is replaced by a flashing "18",
                    // unless boost is on.
                    if (Helpers.Settings.NightMode && !Helpers.Settings.BurntToastEnabled)
                    {
                        SetTempLabel.Text = "18";
                        SetTempLabel.IsVisible = FlashState;
                    }
                }
                return true;
            });

            // A one-shot check 500 ms after construction. CheckRegistration is async void, so the
            // test below sees RegistrationInactive as it stood when that call first yielded;
            // isUpdating stops a second fetch.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                CheckRegistration();
                if (!RegistrationInactive)
                {
                    AllowOneNonWifiUpdate = true;
                    GetCloudData();
                }
                return false;
            });

            #region Device Setting Send Timer
            // The timer that batches changes; StartSendDeviceControl arms it at 2000 ms.
            SendDeviceControlTimer = new Timer(2000, 0);
            // Collects every setting flagged SendRequired into one request. Plain settings become
            // "&name=value" pairs in xdata. Extended controls go into one "&xctrl=" list of
            // "id,value" pairs: 1 night mode, 2 ATU eco, 3 ATU full, 4 air transfer. Example: set
            // temperature 22 with night mode turned off gives "&stemp=22&xctrl=1,0".
            SendDeviceControlTimer.Elapsed += async (sender, args) =>
            {
                string xdata = "";
                string xctrl = "";
                if (SetTemp.SendRequired)
                {
                    // A value back at its start is not sent. Its HasChanged is cleared only when
                    // no earlier change is waiting for confirmation, so that wait is not cut
                    // short.
                    if (SetTemp.HasChangedFromStart) xdata += "&stemp=" + SetTemp.NewValue;
                    else if (!DeviceChangePending) SetTemp.HasChanged = false;
                    SetTemp.SendRequired = false;
                }
                if (VentLevel.SendRequired)
                {
                    if (VentLevel.HasChangedFromStart) xdata += "&vlevel=" + VentLevel.NewValue;
                    else if (!DeviceChangePending) VentLevel.HasChanged = false;
                    VentLevel.SendRequired = false;
                }
                if (Power.SendRequired)
                {
                    if (Power.HasChangedFromStart) xdata += "&pwr=" + (Power.NewValue ? "1" : "0");
                    else if (!DeviceChangePending) Power.HasChanged = false;
                    Power.SendRequired = false;
                }
                if (BurntToast.SendRequired)
                {
                    if (BurntToast.HasChangedFromStart) xdata += "&btoast=" + (BurntToast.NewValue ? "1" : "0");
                    else if (!DeviceChangePending) BurntToast.HasChanged = false;
                    BurntToast.SendRequired = false;
                }
                if (NightMode.SendRequired)
                {
                    if (NightMode.HasChangedFromStart)
                    {
                        if (xctrl == "") xctrl = "&xctrl="; else xctrl += ",";
                        xctrl += "1," + (NightMode.NewValue ? "1" : "0");
                    }
                    else if (!DeviceChangePending) NightMode.HasChanged = false;
                    NightMode.SendRequired = false;
                }
                // ATU modes are sent without a start-value check. Each is held back while the
                // other mode is currently on; its SendRequired then stays set and it is considered
                // again on the next run.
                if (ATU_EcoMode.SendRequired && !Helpers.Settings.ATU_FullMode)
                {
                    if (xctrl == "") xctrl = "&xctrl="; else xctrl += ",";
                    xctrl += "2," + (ATU_EcoMode.NewValue ? "1" : "0");
                    ATU_EcoMode.SendRequired = false;
                }
                if (ATU_FullMode.SendRequired && !Helpers.Settings.ATU_EcoMode)
                {
                    if (xctrl == "") xctrl = "&xctrl="; else xctrl += ",";
                    xctrl += "3," + (ATU_FullMode.NewValue ? "1" : "0");
                    ATU_FullMode.SendRequired = false;
                }
                // Air transfer always sends the fixed pair "4,0".
                if (AirTransfer.SendRequired)
                {
                    if (AirTransfer.HasChangedFromStart)
                    {
                        if (xctrl == "") xctrl = "&xctrl="; else xctrl += ",";
                        xctrl += "4,0";
                    }
                    else if (!DeviceChangePending) AirTransfer.HasChanged = false;
                    AirTransfer.SendRequired = false;
                }
                // Nothing flagged, or everything returned to its start value, means no network
                // call.
                if (xdata + xctrl != "")
                {
                    // Records the send time in Unix seconds, so LoadDisplayItems can measure the
                    // 80 s confirmation window against the current time.
                    TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
                    LastChangeTime = timeSpan;
                    string result = await CloudAccess.IoTSendControl(xdata + xctrl);
                    // Success is recognised only by the text "Update successful" in the reply;
                    // anything else shows the failure toast and leaves DeviceChangePending as it
                    // was.
                    if (result.IndexOf("Update successful") >= 0)
                    {
                        ShowToast("Change sent", 3000);
                        DeviceChangePending = true;
                        // Speeds polling to 5 s (only if the normal period is longer) so
                        // confirmation is seen sooner.
                        if (Helpers.Settings.PollTime > 5000) PollTimer.Change(5000, 5000);
                    }
                    else
                    {
                        ShowToast("Change failed to send!", 3000);
                    }
                }
            };
            #endregion
        }

        /// <summary>
        /// Stops polling and taps, then shows the login page modally. When it disappears,
        /// OnAppearing runs again and acts on the PageReturnCode that the page left.
        /// </summary>
        private async void Login()
        {
            RegistrationInactive = true;
            PollTimerEnabled = false;
            NavigationPage page = new NavigationPage(new LoginPage())
            {
                BarTextColor = Color.White,
                BarBackgroundColor = Color.FromHex("#2196f3")
            };
            page.Disappearing += (sender, e) => { OnAppearing(); };
            await Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Same modal pattern as Login, for the registration page, but it leaves the polling flags
        /// unchanged.
        /// </summary>
        private async void NewRegistration()
        {
            NavigationPage page = new NavigationPage(new RegistrationPage())
            {
                BarTextColor = Color.White,
                BarBackgroundColor = Color.FromHex("#2196f3")
            };
            page.Disappearing += (sender, e) => { OnAppearing(); };
            await Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Asks the registration service for this device's state, then enables polling, reports an
        /// inactive account, or opens login or registration. Each state other than Registered stops
        /// polling and sets cloud status 2.
        /// </summary>
        private async void CheckRegistration()
        {
            Registration registration = new Registration();
            RegisteredState thisRegistrationStatus = await registration.GetRegistrationStatus();
            switch (thisRegistrationStatus)
            {
                case RegisteredState.Registered:
                    // Registered: resets the poll period, enables taps and polling, fetches once
                    // even off WiFi, and redraws for the stored power state.
                    PollTimer.Interval = PollTimer.Reload;
                    RegistrationInactive = false;
                    PollTimerEnabled = true;
                    AllowOneNonWifiUpdate = true;
                    ShowToast("Loading cloud data...", 2000);
                    GetCloudData();
                    SetPowerState();
                    break;
                case RegisteredState.Inactive:
                    PollTimerEnabled = false;
                    SetCloudStatus("Your account in not activated! Please contact CYTATOR to activate your account");
                    Helpers.Settings.CloudStatus = 2;
                    SetCloudStatusIcon(2);
                    // The alert is raised from a 100 ms one-shot timer rather than directly inside
                    // this async method.
                    Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                        {
                            DisplayAlert("Account Not Activated", "Your account is not activated. Please contact CYTATOR to activate your account.", "OK");
                            return false;
                        });
                break;
                case RegisteredState.NotRegistered:
                case RegisteredState.AlreadyRegistered:
                    // RESET marks a fresh device. An already-registered account with no email
                    // gets CHANGE, which opens the registration form instead of login.
                    if (thisRegistrationStatus == RegisteredState.NotRegistered) Helpers.Settings.RegMode = (int)Helpers.RegistrationMode.RESET;
                    else if (registration.Email == "") Helpers.Settings.RegMode = (int)Helpers.RegistrationMode.CHANGE;
                    // When the status is AlreadyRegistered and an email is on file, RegMode keeps
                    // its earlier value, and that value alone chooses the page below.
                    bool AlreadyRegistered = thisRegistrationStatus == RegisteredState.AlreadyRegistered;
                    PollTimerEnabled = false;
                    SetCloudStatus(AlreadyRegistered ? "Login or add new device required" : "This device is not registered! Please fill out the registration form to register");
                    Helpers.Settings.CloudStatus = 2;
                    SetCloudStatusIcon(2);
                    // CHANGE opens the registration form; any other mode opens login. OnAppearing
                    // runs when the modal page disappears.
                    NavigationPage page;
                    if (Helpers.Settings.RegMode == (int)Helpers.RegistrationMode.CHANGE)
                        page = new NavigationPage(new RegistrationPage())
                        {
                            BarTextColor = Color.White,
                            BarBackgroundColor = Color.FromHex("#2196f3")
                        };
                    else
                        page = new NavigationPage(new LoginPage())
                        {
                            BarTextColor = Color.White,
                            BarBackgroundColor = Color.FromHex("#2196f3")
                        };
                    page.Disappearing += (sender, e) => { OnAppearing(); };
                    await Navigation.PushModalAsync(page);
                    break;
                // Any other result only reports that the service is unavailable;
                // RegistrationInactive keeps its value, so a later poll tick tries again.
                default:
                    SetCloudStatus("Cloud service not available! Please check your options for internet access");
                    Helpers.Settings.CloudStatus = 2;
                    SetCloudStatusIcon(2);
                    break;
            }
        }

        /// <summary>
        /// Parses the status page and updates settings and widgets. Each key is found at its first
        /// occurrence, and its value runs to the next "\n", so every value must be followed by a
        /// newline. Connection and age status come first, then service settings, then the power and
        /// device records, and finally confirmation of pending changes.
        /// </summary>
        private void LoadDisplayItems(string htmlPage)
        {
            int ps;
            string tempPS, subStr;
            // Current time in Unix seconds, compared with the page's "Time=" stamp and with
            // LastChangeTime.
            TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int curHTMLtime = (int)timeSpan.TotalSeconds;
            double elapsedSeconds;

            // A page that is empty, carries the no-data marker, or lacks "Time=" only sets the
            // alert status; the display keeps its previous values.
            if (htmlPage == "" || htmlPage.IndexOf("*No data found") > 0 || htmlPage.IndexOf("Time=") < 0)
            {
                CloudStatusLabel.Text = "No data available! Please check that your CYTATOR system is connected to the internet";
                Helpers.Settings.CloudStatus = 2;
                SetCloudStatusIcon(2);
                return;
            }
            subStr = "WiFi=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                SystemWiFiSignalLevel = int.Parse(tempPS);
            }
            subStr = "Time=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                ps = int.Parse(tempPS);
                NewCloudData = LastCloudDataTime != ps;
                LastCloudDataTime = ps;
                bool WifiConnected = false;
                if (CrossConnectivity.Current.IsConnected)
                    foreach (ConnectionType connectionType in CrossConnectivity.Current.ConnectionTypes)
                    {
                        if (connectionType == ConnectionType.WiFi) WifiConnected = true;
                    }
                // Treated as available when connected and either WiFi-only is off or WiFi is up.
                // It also counts as available whenever AutoRefresh is off.
                bool ConnectionAvailable = ((CrossConnectivity.Current.IsConnected && ((Helpers.Settings.OnlyUseWifi == false) || WifiConnected)) || (Helpers.Settings.AutoRefresh == false));
                // Data counts as current when it is under 10 minutes (600 s) old. Example:
                // Time=1000 read at 1700 is 700 s old, so it is stale and ts is "11 minutes".
                bool DataValid = ps + 600 > curHTMLtime;
                int Mins = (curHTMLtime - ps) / 60, Hrs = Mins / 60, Days = Hrs / 24;
                // The age is given in days from 24 hours, hours from 1 hour, and minutes below
                // that. Example: 90000 s gives Mins 1500, Hrs 25, Days 1, so "1 day".
                string ts = Hrs > 0 ? (Days > 0 ? (Days == 1 ? "1 day" : Days.ToString() + " days") : (Hrs == 1 ? "1 hour" : Hrs.ToString() + " hours")) : Mins.ToString() + " minutes";

                // The status byte selects the icon in SetCloudStatusIcon: 0 green tick, 1 red
                // exclamation, 2 alert triangle.
                byte CloudStatus = (byte)(ConnectionAvailable ? 0 : 1);
                byte WifiLevel = (byte)SystemWiFiSignalLevel;
                string StatusText = ConnectionAvailable ? "Normal" : "Not available for auto refresh";
                if (DataValid == false)
                {
                    CloudStatus = 1;
                    StatusText = "The displayed information is more than " + ts + " old";
                }
                // The cloud stamp is more than 600 s older than this app's last successful fetch,
                // which means the device stopped reporting. Example: last fetch at 5000 and
                // Time=4300 gives 4900 < 5000, so status 2 and WiFi level 1.
                if (ps + 600 < (int)Helpers.Settings.LastUpdatedTime.TotalSeconds)
                {
                    CloudStatus = 2;
                    WifiLevel = 1;
                    StatusText = "Cloud data not updating! Check your CYTATOR system is connected to the internet";
                }
                // WifiLevel is written back over the parsed WiFi level, so the stale-cloud
                // override also changes the stored signal level.
                SystemWiFiSignalLevel = WifiLevel;
                CloudStatusLabel.Text = StatusText;
                Helpers.Settings.CloudStatus = CloudStatus;
                SetCloudStatusIcon(CloudStatus);
                SetWifiLevelIcon(SystemWiFiSignalLevel);
            }

            // The cloud sets the poll period. When it changes, the timer restarts at it, or at
            // 5000 ms while a change awaits confirmation.
            subStr = "MPoll=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                int newPollTime = int.Parse(tempPS);
                if (Helpers.Settings.PollTime != newPollTime) PollTimer.Change(DeviceChangePending ? 5000 : newPollTime, DeviceChangePending ? 5000 : newPollTime);
                Helpers.Settings.PollTime = newPollTime;
            }
            // Host, sub-host, id and firmware version are copied into settings as text, unchecked.
            subStr = "Host=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                Helpers.Settings.Host = tempPS;
            }
            subStr = "HostSub=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                Helpers.Settings.SubHost = tempPS;
            }
            subStr = "Sid=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                Helpers.Settings.SID = tempPS;
            }
            subStr = "FVer=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                Helpers.Settings.SoftVer = tempPS;
            }
            subStr = "MDiags=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                // Any non-zero value enables diagnostics; a missing line disables them.
                DiagnosticsEnabled = int.Parse(tempPS) != 0;
            }
            else DiagnosticsEnabled = false;

            subStr = "pwr=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                bool newState = tempPS != "0";
                // While the user's power change awaits confirmation, a matching cloud value only
                // ends the wait and a different one is ignored. Otherwise the cloud value replaces
                // the local one. The same pattern follows for each setting in the record.
                if (Power.HasChanged)
                {
                    if (newState == Power.NewValue) Power.HasChanged = false;
                }
                else if (newState != Helpers.Settings.PowerOn)
                {
                    Helpers.Settings.PowerOn = newState;
                    SetPowerState();
                }
                Power.LastCloudValue = newState;
            }

            subStr = "filter=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                bool newState = tempPS != "0";
                Helpers.Settings.FilterReplace = newState;
                // When no alert is active, a set filter flag restores the filter icon; during an
                // alert the smoke or CO2 icon is kept.
                if (newState && !Alert) SetImageIfChanging(FilterReplaceImage, "icon_filter.png");
            }
            subStr = "data=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                string[] sd = tempPS.Split(new char[]{ ',' });
                var AllFieldsSet = true;
                foreach (string tstr in sd) if (tstr == "") AllFieldsSet = false;
                byte TempByte;
                // A record is used only if it has at least the 18 fields read below (an older
                // unit's record) and none of them is empty. Anything shorter or with blanks is
                // ignored whole.
                if (sd.Length >= 18 && AllFieldsSet)
                {
                    // More than 18 fields marks a Gen4 system. A change of type redraws the boost
                    // button, but only while power is on.
                    bool WasGen4 = Helpers.Settings.Gen4;
                    Helpers.Settings.Gen4 = sd.Length > 18;
                    if (WasGen4 != Helpers.Settings.Gen4) if (Helpers.Settings.PowerOn) SetBurntToastState();
                    Helpers.Settings.CloudData = tempPS;
                    bool BurntToastOn = sd[(byte)CloudData.BToast] != "0";
                    if (BurntToast.HasChanged)
                    {
                        if (BurntToastOn == BurntToast.NewValue) BurntToast.HasChanged = false;
                    }
                    else if (Helpers.Settings.BurntToastEnabled != BurntToastOn)
                    {
                        Helpers.Settings.BurntToastEnabled = BurntToastOn;
                        if (Helpers.Settings.PowerOn) SetBurntToastState();
                    }
                    BurntToast.LastCloudValue = BurntToastOn;

                    // Eco mode is HeatOn without ForceHeat, and full mode is both. Example:
                    // Options1 16 gives eco, 48 gives full, and 32 alone gives neither.
                    bool ATU_Eco = (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.HeatOn) != 0 && (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.ForceHeat) == 0;
                    if (ATU_EcoMode.HasChanged)
                    {
                        if (ATU_Eco == ATU_EcoMode.NewValue) ATU_EcoMode.HasChanged = false;
                    }
                    else Helpers.Settings.ATU_EcoMode = ATU_Eco;

                    bool ATU_Full = (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.HeatOn) != 0 && (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.ForceHeat) != 0;
                    if (ATU_FullMode.HasChanged)
                    {
                        if (ATU_Full == ATU_FullMode.NewValue) ATU_FullMode.HasChanged = false;
                    }
                    else Helpers.Settings.ATU_FullMode = ATU_Full;

                    bool NightModeOn = (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.NightMode) != 0;
                    if (NightMode.HasChanged)
                    {
                        if (NightModeOn == NightMode.NewValue) NightMode.HasChanged = false;
                    }
                    else if (Helpers.Settings.NightMode != NightModeOn)
                    {
                        Helpers.Settings.NightMode = NightModeOn;
                        // Leaving night mode from the cloud restores the numeric set temperature
                        // in place of the flashing "18".
                        if (!NightModeOn)
                        {
                            SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                            if (Helpers.Settings.PowerOn)
                                if (!Helpers.Settings.BurntToastEnabled) SetTempLabel.IsVisible = true;
                        }
                    }
                    NightMode.LastCloudValue = NightModeOn;

                    TempByte = byte.Parse(sd[(byte)CloudData.SetTemp]);
                    // A cloud set temperature is shown only when no local change is waiting and
                    // night mode is off.
                    if (SetTemp.HasChanged)
                    {
                        if (TempByte == SetTemp.NewValue) SetTemp.HasChanged = false;
                    }
                    else
                    {
                        Helpers.Settings.SetTemp = TempByte;
                        if (!Helpers.Settings.NightMode)
                        {
                            SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                            if (Helpers.Settings.PowerOn)
                                if (!Helpers.Settings.BurntToastEnabled) SetTempLabel.IsVisible = true;
                        }
                    }
                    SetTemp.LastCloudValue = TempByte;

                    TempByte = byte.Parse(sd[(byte)CloudData.VentLevel]);
                    if (VentLevel.HasChanged)
                    {
                        if (TempByte == VentLevel.NewValue) VentLevel.HasChanged = false;
                    }
                    else
                    {
                        Helpers.Settings.VentLevel = TempByte;
                        VentLevelLabel.Text = TempByte.ToString();
                    }
                    VentLevel.LastCloudValue = TempByte;

                    // ATInstalled is fixed true, so any full record clears a pending air transfer
                    // change.
                    bool ATInstalled = true;
                    if (AirTransfer.HasChanged)
                    {
                        if (ATInstalled) AirTransfer.HasChanged = false;
                    }
                    AirTransfer.LastCloudValue = false;

                    // System status is read only when this call set the status text to "Normal",
                    // that is, with a usable connection and data under 10 minutes old.
                    if (CloudStatusLabel.Text == "Normal")
                    {
                        SystemStatus = byte.Parse(sd[(byte)CloudData.SystemStatus]);
                        switch (SystemStatus)
                        {
                            // Status 0 clears the alert and, if the filter flag is set, reports
                            // that the filter needs replacing.
                            case 0:
                                {
                                    Alert = false;
                                    if (Helpers.Settings.FilterReplace)
                                    {
                                        SetCloudStatus("Your filter needs replacing!");
                                        SetCloudStatusIcon(2);
                                    }
                                    break;
                                }
                            // Codes 53 and 54 reuse the filter icon slot for a smoke or CO2 icon
                            // and set FilterReplace so the blink timer flashes it.
                            case 53:
                                {
                                    SetCloudStatus("Your system is reporting a smoke alert!");
                                    SetImageIfChanging(FilterReplaceImage, "icon_smoke.png");
                                    Helpers.Settings.FilterReplace = true;
                                    Alert = true;
                                    SetCloudStatusIcon(2);
                                    break;
                                }
                            case 54:
                                {
                                    SetCloudStatus("Your system is reporting a high CO2 alert!");
                                    SetImageIfChanging(FilterReplaceImage, "icon_co2.png");
                                    Helpers.Settings.FilterReplace = true;
                                    Alert = true;
                                    SetCloudStatusIcon(2);
                                    break;
                                }
                            // Any other code is shown as a number for the service agent; Alert
                            // keeps its previous value.
                            default:
                                {
                                    SetCloudStatus("Your system is reporting an error code of " + SystemStatus + "! Please contact your service agent.");
                                    SetCloudStatusIcon(2);
                                    break;
                                }
                        }
                    }
                    // Temperatures are signed bytes; -127 or lower is shown as "--".
                    Helpers.Settings.HouseTemp = sbyte.Parse(sd[(byte)CloudData.RoomTemp]);
                    Helpers.Settings.RoofTemp = sbyte.Parse(sd[(byte)CloudData.RoofTemp]);
                    RoomTempLabel.Text = Helpers.Settings.HouseTemp > -127 ? Helpers.Settings.HouseTemp.ToString() : "--";
                    RoofTempLabel.Text = Helpers.Settings.RoofTemp > -127 ? Helpers.Settings.RoofTemp.ToString() : "--";
                    // Any colour code other than 1, 2 or 3 falls through to the last colour.
                    RoofTempLabel.TextColor = RoomTempLabel.TextColor =
                        byte.Parse(sd[(byte)CloudData.TempTextColor]) == 1  //1=green (room), 2=blue (buiding), 3=red (heating), 4=purple (cooling)
                        ? Color.FromHex("bbd148")
                        : byte.Parse(sd[(byte)CloudData.TempTextColor]) == 2
                        ? Color.FromHex("0073b5")
                        : byte.Parse(sd[(byte)CloudData.TempTextColor]) == 3
                        ? Color.FromHex("db1921")
                        : Color.FromHex("db8cd6");
                    // With power off no fan bars are lit. The level is saved so SetPowerState can
                    // show it again after power-on.
                    FanSpeedBar(Helpers.Settings.PowerOn ? int.Parse(sd[(byte)CloudData.FanBars]) : 0, true);
                    // Roof arrow 1 is green, 2 is blue, and anything else is red. For the zone
                    // icons, 1 is vent, 2 is heat, and anything else is cool.
                    SetImageIfChanging(RoofRoomArrowImage, byte.Parse(sd[(byte)CloudData.RoofArrow]) == 1 ? "arrow_roof_room_green2.png" :
                        byte.Parse(sd[(byte)CloudData.RoofArrow]) == 2 ? "arrow_roof_room_blue2.png" : "arrow_roof_room_red2.png");
                    SetImageIfChanging(OutsideRoomArrowImage, byte.Parse(sd[(byte)CloudData.RoomArrow]) == 1 ? "arrow_outside_room_green.png" : "arrow_outside_room_blue.png");
                    Helpers.Settings.Zone1Mode = byte.Parse(sd[(byte)CloudData.Zone1Mode]);
                    SetImageIfChanging(Zone1ModeImage, Helpers.Settings.Zone1Mode == 1 ? "icon_vent.png" : Helpers.Settings.Zone1Mode == 2 ? "icon_heat.png" : "icon_cool.png");
                    Helpers.Settings.Zone2Mode = byte.Parse(sd[(byte)CloudData.Zone2Mode]);
                    SetImageIfChanging(Zone2ModeImage, Helpers.Settings.Zone2Mode == 1 ? "icon_vent.png" : Helpers.Settings.Zone2Mode == 2 ? "icon_heat.png" : "icon_cool.png");
                    // The low 7 bits of RecircArrow are the HT mode; the top bit selects the HS
                    // icon. Example: 0x81 (129) gives mode 1 with the red recirc icon and the HS
                    // icon.
                    Helpers.Settings.HTMode = byte.Parse(sd[(byte)CloudData.RecircArrow]) & 0x7F;
                    SetImageIfChanging(RecircImage, Helpers.Settings.HTMode == 1 ? "recirc3_red_icon.png" : "recirc3_blue_icon.png");
                    SetImageIfChanging(HTImage, (byte.Parse(sd[(byte)CloudData.RecircArrow]) & 0x80) !=0 ? "hs_icon.png" : Helpers.Settings.Gen4 ? "at_icon.png" : "ht_icon.png");
                    Helpers.Settings.ATUInstalled = true;
                    // Icon visibility is applied only with power on; otherwise SetPowerState's
                    // hidden state stands.
                    if (Helpers.Settings.PowerOn)
                    {
                        NightSkyImage.IsVisible = byte.Parse(sd[(byte)CloudData.NSR]) != 0;
                        RoofOutsideArrowImage.IsVisible = byte.Parse(sd[(byte)CloudData.PurgeArrow]) != 0;
                        RoofRoomArrowImage.IsVisible = byte.Parse(sd[(byte)CloudData.RoofArrow]) != 0;
                        OutsideRoomArrowImage.IsVisible = byte.Parse(sd[(byte)CloudData.RoomArrow]) != 0;
                        RecircImage.IsVisible = (byte.Parse(sd[(byte)CloudData.RecircArrow]) & 0x7F) != 0;
                        HTImage.IsVisible = (byte.Parse(sd[(byte)CloudData.RecircArrow]) & 0x7F) != 0;
                        ATUImage.IsVisible = byte.Parse(sd[(byte)CloudData.ATU]) != 0;
                        ATUSunImage.IsVisible = Helpers.Settings.Layout2 && ATUImage.IsVisible;
                        SKImage.IsVisible = byte.Parse(sd[(byte)CloudData.RoomArrow]) != 0;
                        Zone1ModeFlash = (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.Zone1Flash) != 0;
                        Zone2ModeFlash = (byte.Parse(sd[(byte)CloudData.Options1]) & (byte)Options1.Zone2Flash) != 0;
                        // While zone 1 flashes, the blink timer owns its visibility. Zone 2's
                        // visibility is set here, and a hidden zone 2 stops flashing.
                        if (!Zone1ModeFlash) Zone1ModeImage.IsVisible = byte.Parse(sd[(byte)CloudData.Zone1Mode]) != 0;
                        Zone2ModeImage.IsVisible = byte.Parse(sd[(byte)CloudData.Zone2Mode]) != 0;
                        if (!Zone2ModeImage.IsVisible) Zone2ModeFlash = false;
                    }
                }
            }
            subStr = "diags=";
            if ((ps = htmlPage.IndexOf(subStr)) >= 0)
            {
                tempPS = htmlPage.Substring(ps + subStr.Length).Substring(0, htmlPage.Substring(ps + subStr.Length).IndexOf("\n"));
                string[] d = tempPS.Split(new char[] { ',' });
                var AllFieldsSet = true;
                foreach (string tstr in d) if (tstr == "") AllFieldsSet = false;
                // Diagnostics are stored only from a record of at least 20 fields with none empty;
                // shorter records leave the last good one in place.
                if (d.Length >= 20 && AllFieldsSet) Helpers.Settings.DiagnosticData = tempPS;
            }
            if (DeviceChangePending)
            {
                // Seconds since the last send, both measured from the Unix epoch.
                elapsedSeconds = curHTMLtime - LastChangeTime.TotalSeconds;
                // The wait ends when every tracker's HasChanged is clear, meaning the cloud
                // matched, or after 80 s, by && before ||. Example: a send at 1000 still
                // unconfirmed at 1085 ends with "Change delivery failed!".
                if (!SetTemp.HasChanged && !VentLevel.HasChanged && !Power.HasChanged && !BurntToast.HasChanged &&
                    !ATU_EcoMode.HasChanged && !ATU_FullMode.HasChanged && !NightMode.HasChanged && !AirTransfer.HasChanged || elapsedSeconds >= 80)
                {
                    DeviceChangePending = AirTransfer.HasChanged = NightMode.HasChanged = ATU_FullMode.HasChanged = ATU_EcoMode.HasChanged =
                    BurntToast.HasChanged = Power.HasChanged = VentLevel.HasChanged = SetTemp.HasChanged = false;
                    // Clears every change flag and returns polling to the normal period after a 5
                    // s first interval.
                    PollTimer.Change(5000, Helpers.Settings.PollTime);
                    ShowToast(elapsedSeconds < 80 ? "Change delivered" : "Change delivery failed!", 3000);
                }
            }
            // GC.Collect runs at most once per 60 s, and only when a page is parsed.
            elapsedSeconds = curHTMLtime - LastGC_Time.TotalSeconds;
            if (elapsedSeconds >= 60)
            {
                GC.Collect();
                LastGC_Time =  DateTime.UtcNow - new DateTime(1970, 1, 1);
            }
        }

        /// <summary>
        /// Sends a GET through the Begin/End pattern wrapped in FromAsync and reads the body to the
        /// end without using it.
        /// </summary>
        private async void HttpGet(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Method = "GET";
            using (HttpWebResponse response = (HttpWebResponse)await Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, asyncResult => request.EndGetResponse(asyncResult), null))
            {
                new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        /// <summary>
        /// Same request as HttpGet, but reads the body asynchronously and disposes the stream and
        /// reader.
        /// </summary>
        private async void httpRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            using (HttpWebResponse response = (HttpWebResponse)await Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, asyncResult => request.EndGetResponse(asyncResult), null))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        await sr.ReadToEndAsync();
                    }
                }
            }
        }

        private void SetCloudStatus(string s)
        {
            CloudStatusLabel.Text = s;
        }

        /// <summary>
        /// Stops the pull-to-refresh spinner after the given number of milliseconds.
        /// </summary>
        private void SetRefreshingIndicator(int time)
        {
            Device.StartTimer(TimeSpan.FromMilliseconds(time), () =>
            {
                RefreshView.IsRefreshing = false;
                return false;
            });
        }

        /// <summary>
        /// A time of 0 or less leaves the indicator in the requested state with no timeout.
        /// </summary>
        private void SetBusyIndicator(bool state, int time)
        {
            BusyIndicator.IsRunning = state;
            if (time > 0)
                Device.StartTimer(TimeSpan.FromMilliseconds(time), () =>
                {
                    BusyIndicator.IsRunning = false;
                    return false;
                });
        }

        /// <summary>
        /// ToolbarSelected drops taps until this method finishes, including the awaited page push.
        /// The 50 ms delay runs before any action.
        /// </summary>
        private async void ToolbarOnSelect(Toolbar tb)
        {
            if (ToolbarSelected) return;
            ToolbarSelected = true;
            await Task.Delay(50);
            if (tb == Toolbar.Setup)
            {
                // Makes the same snapshot as the vent and menu taps, so OnAppearing can detect
                // edits made on the settings page.
                VentLevel.OldValue = Helpers.Settings.NewVentLevel = Helpers.Settings.VentLevel;
                ATU_EcoMode.OldValue = Helpers.Settings.NewATU_EcoMode = Helpers.Settings.ATU_EcoMode;
                ATU_FullMode.OldValue = Helpers.Settings.NewATU_FullMode = Helpers.Settings.ATU_FullMode;
                NightMode.OldValue = Helpers.Settings.NewNightMode = Helpers.Settings.NightMode;
                await Navigation.PushAsync(new SettingsPage());
            }
            if (tb == Toolbar.Refresh)
            {
                PollTimer.Interval = PollTimer.Reload;
                ShowToast("Refreshing...", 2000);
                // The refresh spinner is shown only on platforms other than iOS; the toast appears
                // everywhere.
                if (Device.RuntimePlatform != Device.iOS)
                {
                    RefreshView.IsRefreshing = true;
                    SetRefreshingIndicator(2000);
                }
                if (!RegistrationInactive)
                {
                    AllowOneNonWifiUpdate = true;
                    ManualRefresh = true;
                    GetCloudData();
                }
                else 
                    CheckRegistration();
            }
            ToolbarSelected = false;
        }

        /// <summary>
        /// Starts one fetch at a time, and only when registered. Off WiFi with WiFi-only set it
        /// re-parses the cached page, unless a one-off non-WiFi update was allowed.
        /// </summary>
        public void GetCloudData()
        {
            if (!isUpdating && !RegistrationInactive)
            {
                isUpdating = true;
                bool WifiConnected = false;
                // Only the connection types are checked here; GetCloudHtmlPage checks that a
                // connection exists.
                foreach (ConnectionType connectionType in CrossConnectivity.Current.ConnectionTypes)
                {
                    if (connectionType == ConnectionType.WiFi) WifiConnected = true;
                }
                if (WifiConnected || (Helpers.Settings.OnlyUseWifi == false) || AllowOneNonWifiUpdate)
                {
                    GetCloudDataRetry = 0;
                    AllowOneNonWifiUpdate = false;
                    GetCloudHtmlPage();
                }
                else
                {
                    LoadDisplayItems(LastHTMLPage);
                    isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Tries up to 3 times, 1 s apart. A success saves and parses the page. After 3 failures a
        /// poll-triggered fetch waits silently for the next tick the first time; the next such
        /// failure gives up. Because WaitRetryCnt resets only on success, later failures give up at
        /// once. isUpdating is cleared on every exit.
        /// </summary>
        async void GetCloudHtmlPage()
        {
            while (true)
            {
                // With no connection the attempt counts as a failure without calling the service.
                HtmlPage = Plugin.Connectivity.CrossConnectivity.Current.IsConnected ? await CloudAccess.IoTGetData() : "";
                if (HtmlPage != "")
                {
                    useCloudWaitRetry = false;
                    ManualRefresh = false;
                    WaitRetryCnt = 0;
                    Helpers.Settings.AllowOneRefresh = false;
                    Helpers.Settings.LastUpdatedTime = DateTime.UtcNow - new DateTime(1970, 1, 1);
                    LastHTMLPage = HtmlPage;
                    LoadDisplayItems(LastHTMLPage);
                    break;
                }
                // GetCloudDataRetry is reset by GetCloudData, so each fetch gets 3 attempts.
                if (++GetCloudDataRetry >= 3)
                {
                    if (useCloudWaitRetry)
                    {
                        if (++WaitRetryCnt >= 2)
                        {
                            useCloudWaitRetry = false;
                            if (ManualRefresh)
                            {
                                ManualRefresh = false;
                                ShowToast("Refresh Failed!", 2000);
                            }
                        }
                        else
                        {
                            //wait for system to get data from cloud
                            break;
                        }
                    }
                    else if (ManualRefresh)
                    {
                        ManualRefresh = false;
                        ShowToast("Refresh Failed!", 2000);
                    }
                    // After giving up, the cached page is parsed so the age and status text still
                    // update.
                    LoadDisplayItems(LastHTMLPage);
                    break;
                }
                await Task.Delay(1000);
            }
            isUpdating = false;
        }

        #region Send Device Control Settings
        /// <summary>
        /// Arms the 2 s send timer when registered. Every setting flagged before it fires is sent
        /// together in one request.
        /// </summary>
        private void StartSendDeviceControl()
        {
            if (!RegistrationInactive)
            {
                SendDeviceControlTimer.Start();
                SendDeviceControlTimer.Interval = 2000;
            }
        }
        #endregion

        #region Toast
        /// <summary>
        /// Places the toast above the bottom of the page, using the height below the main image.
        /// Example: Height 900, MainImageTop 90, toast 30 high, scale 1.4 give 810 - 42 - 5 = 763;
        /// that exceeds 410 + 42, so the toast goes to 390. Empty text fades it out; a positive
        /// time starts the fade-out timer.
        /// </summary>
        private void ShowToast(string text, int time)
        {
            double sY = Height - MainImageTop;
            double posY = sY - Toast.Height * myScale - 5;
            if (posY > 410 + Toast.Height * myScale) posY = 390;
            else if (sY > 386) posY = 335;
            ToastLabel.TranslationY = 
            Toast.TranslationY = posY;
            ToastLabel.Text = text;
            if (text != "")
            {
                Toast.FadeTo(1, 200, null);
                ToastLabel.FadeTo(1, 200, null);
            }
            else
            {
                Toast.FadeTo(0, 500, null);
                ToastLabel.FadeTo(0, 500, null);
            }
            if (time > 0)
            {
                ToastTimer.Interval = time;
                ToastTimer.Start();
            }
        }
        #endregion

        #region Device Image Methods
        /// <summary>
        /// Reassigns only when the current source is a file image with a different file name, which
        /// avoids reloading the same image. Nothing is assigned while the current source is not a
        /// FileImageSource. String arguments convert to FileImageSource implicitly.
        /// </summary>
        void SetImageIfChanging(Image img, FileImageSource source)
        {
            FileImageSource currentSource = img.Source as FileImageSource;
            if (currentSource != null && currentSource.File != source.File)
            {
                img.Source = source;
            }
        }

        /// <summary>
        /// Power off hides every control and bar and turns boost off. An active night mode is
        /// marked as changed with NewValue true and turned off locally, so the power-on branch can
        /// restore it. Power on shows the main labels, lets HideControls decide the secondary
        /// icons, and relights the saved fan level.
        /// </summary>
        void SetPowerState()
        {
            if (!Helpers.Settings.PowerOn)
            {
                SetImageIfChanging(PowerButtonImage, "button_power_unlocked_up.png");
                Zone1ModeImage.IsVisible = RoofTempLabel.IsVisible = RoomTempLabel.IsVisible = VentLevelLabel.IsVisible = 
                    RoofRoomArrowImage.IsVisible = SetTempLabel.IsVisible = false;
                Zone2ModeImage.IsVisible = SKImage.IsVisible = ATUImage.IsVisible = HTImage.IsVisible = FilterReplaceImage.IsVisible = RoofOutsideArrowImage.IsVisible =
                        OutsideRoomArrowImage.IsVisible = RecircImage.IsVisible = NightSkyImage.IsVisible = ATUSunImage.IsVisible = false;
                Zone1ModeFlash = Zone2ModeFlash = false;
                SetImageIfChanging(BurntToastImage, Helpers.Settings.Gen4 ? "button_max_fan_up_small.png" : "button_burnt_toast_off.png");
                Helpers.Settings.BurntToastEnabled = false;
                if (Helpers.Settings.NightMode)
                {
                    NightMode.HasChanged = true;
                    NightMode.NewValue = true;
                    Helpers.Settings.NightMode = false;
                }
                if (CurrentMode == Mode.Cooling) Helpers.Settings.BurntToastEnabled = false;
                FanSpeedBar(0, false);
            }
            else
            {
                SetImageIfChanging(PowerButtonImage, "button_power_unlocked_down.png");
                Zone1ModeImage.IsVisible = RoofTempLabel.IsVisible = RoomTempLabel.IsVisible = VentLevelLabel.IsVisible = true;
                SetTempLabel.IsVisible = !Helpers.Settings.BurntToastEnabled;
                Zone2ModeImage.IsVisible = RoofRoomArrowImage.IsVisible = RoofOutsideArrowImage.IsVisible = SKImage.IsVisible = ATUImage.IsVisible =
                    OutsideRoomArrowImage.IsVisible = RecircImage.IsVisible = HTImage.IsVisible = FilterReplaceImage.IsVisible = NightSkyImage.IsVisible = HideControls;
                ATUSunImage.IsVisible = Helpers.Settings.Layout2 && ATUImage.IsVisible;
                FanSpeedBar(Helpers.Settings.FanBars, false);
                // Restores the night mode saved at power-off and puts back its "18" label.
                if (NightMode.HasChanged)
                {
                    NightMode.HasChanged = false;
                    Helpers.Settings.NightMode = NightMode.NewValue;
                    if (Helpers.Settings.NightMode) SetTempLabel.Text = "18";
                }
            }
        }

        /// <summary>
        /// Gen4 systems use max-fan images and others use burnt toast images. The set temperature
        /// is hidden while either is on.
        /// </summary>
        void SetBurntToastState()
        {
            if (Helpers.Settings.Gen4)
                SetImageIfChanging(BurntToastImage, Helpers.Settings.BurntToastEnabled ? "button_max_fan_down_small.png" : "button_max_fan_up_small.png");
            else
                SetImageIfChanging(BurntToastImage, Helpers.Settings.BurntToastEnabled ? "button_burnt_toast_on.png" : "button_burnt_toast_off.png");
            SetTempLabel.IsVisible = !Helpers.Settings.BurntToastEnabled;
        }

        /// <summary>
        /// Shows fixed sample readings chosen from the set temperature. Above 21 it shows heating
        /// (roof 28, 3 bars), 20 or 21 venting (roof 28, 1 bar), and 19 or below cooling (roof 18,
        /// 5 bars).
        /// </summary>
        private void DoDemoTemp()
        {
            if (Helpers.Settings.SetTemp > 21)
            {
                RoofTempLabel.TextColor = RoomTempLabel.TextColor = Color.FromHex("db1921");
                SetImageIfChanging(RoofRoomArrowImage, "arrow_roof_room_red2.png");
                SetImageIfChanging(Zone1ModeImage, "icon_heat.png");
                CurrentMode = Mode.Heating;
                Helpers.Settings.RoofTemp = 28;
                RoofTempLabel.Text = Helpers.Settings.RoofTemp.ToString();
                FanSpeedBar(3, true);
            }
            else
            {
                if (Helpers.Settings.SetTemp > 19)
                {
                    RoofTempLabel.TextColor = RoomTempLabel.TextColor = Color.FromHex("bbd148");
                    SetImageIfChanging(RoofRoomArrowImage, "arrow_roof_room_green2.png");
                    SetImageIfChanging(Zone1ModeImage, "icon_vent.png");
                    CurrentMode = Mode.Venting;
                    Helpers.Settings.RoofTemp = 28;
                    RoofTempLabel.Text = Helpers.Settings.RoofTemp.ToString();
                    FanSpeedBar(1, true);
                }
                else
                {
                    RoofTempLabel.TextColor = RoomTempLabel.TextColor = Color.FromHex("0073b5");
                    SetImageIfChanging(RoofRoomArrowImage, "arrow_roof_room_blue2.png");
                    SetImageIfChanging(Zone1ModeImage, "icon_cool.png");
                    CurrentMode = Mode.Cooling;
                    Helpers.Settings.RoofTemp = 18;
                    RoofTempLabel.Text = Helpers.Settings.RoofTemp.ToString();
                    FanSpeedBar(5, true);
                }
            }
        }

        /// <summary>
        /// Lights the lowest `level` bars: 0 or less lights none and 5 or more lights all. Example:
        /// 3 shows bars 1 to 3 and hides 4 and 5. Only callers passing save store the level as
        /// FanBars.
        /// </summary>
        private void FanSpeedBar(int level, bool save)
        {
            if (level > 0)
            {
                FanLevel1Image.IsVisible = true;
                if (level > 1) FanLevel2Image.IsVisible = true;
                else FanLevel2Image.IsVisible = FanLevel3Image.IsVisible = FanLevel4Image.IsVisible = FanLevel5Image.IsVisible = false;
                if (level > 2) FanLevel3Image.IsVisible = true; else FanLevel3Image.IsVisible = FanLevel4Image.IsVisible = FanLevel5Image.IsVisible = false;
                if (level > 3) FanLevel4Image.IsVisible = true; else FanLevel4Image.IsVisible = FanLevel5Image.IsVisible = false;
                if (level > 4) FanLevel5Image.IsVisible = true; else FanLevel5Image.IsVisible = false;
            }
            else
            {
                FanLevel1Image.IsVisible = FanLevel2Image.IsVisible = FanLevel3Image.IsVisible = FanLevel4Image.IsVisible = FanLevel5Image.IsVisible = false;
            }
            if (save) Helpers.Settings.FanBars = level;
        }

        /// <summary>
        /// 0 is the green tick, 1 the red exclamation, and any other value the alert triangle.
        /// </summary>
        void SetCloudStatusIcon(byte state)
        {
            SetImageIfChanging(CloudStatusIcon, state == 1 ? "red_exclamation_3.png" : state == 0 ? "green_tick_4.png" : "alert_triangle_2.png");
        }
        #endregion

        /// <summary>
        /// Levels 1 to 4 choose the icons _0x to _3. Any other value, including 0, selects the
        /// full-signal icon, so a missing "WiFi=" line (level 0) shows full signal.
        /// </summary>
        void SetWifiLevelIcon(int systemWiFiSignalLevel)
        {
            switch (systemWiFiSignalLevel)
            {
                case 1:
                    SetImageIfChanging(WifiSignalLevelIcon, "wifi_signal_0x.png");
                    break;
                case 2:
                    SetImageIfChanging(WifiSignalLevelIcon, "wifi_signal_1.png");
                    break;
                case 3:
                    SetImageIfChanging(WifiSignalLevelIcon, "wifi_signal_2.png");
                    break;
                case 4:
                    SetImageIfChanging(WifiSignalLevelIcon, "wifi_signal_3.png");
                    break;
                default:
                    SetImageIfChanging(WifiSignalLevelIcon, "wifi_signal_4.png");
                    break;
            }
        }

        /// <summary>
        /// Runs each time the page appears, and also when a modal login or registration page
        /// disappears. It acts on the PageReturnCode that the other page left behind.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Each case resets the return code to MAIN before acting, so a later reappearance does
            // not repeat the action.
            switch ((Helpers.PageReturnCode)Helpers.Settings.PageReturnCode)
            {
                case Helpers.PageReturnCode.LOGIN:
                    Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.MAIN;
                    Login();
                    break;
                case Helpers.PageReturnCode.REGISTER_NEW:
                    Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.MAIN;
                    NewRegistration();
                    break;
                case Helpers.PageReturnCode.REGISTRATION:
                    Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.MAIN;
                    // Back from registration: polls every 2 s, enables taps, and fetches once even
                    // off WiFi.
                    PollTimer.Interval = 2000;
                    RegistrationInactive = false;
                    PollTimerEnabled = true;
                    AllowOneNonWifiUpdate = true;
                    ShowToast("Loading cloud data...", 2000);
                    GetCloudData();
                    SetPowerState();
                    break;
                case Helpers.PageReturnCode.SETTINGS:
                    Helpers.Settings.PageReturnCode = (int)Helpers.PageReturnCode.MAIN;
                    // Each value whose page copy differs from the snapshot becomes a pending
                    // change. It is applied locally at once and sent on the next run of the send
                    // timer.
                    if (!RegistrationInactive)
                    {
                        if (VentLevel.OldValue != Helpers.Settings.NewVentLevel)
                        {
                            VentLevel.NewValue = Helpers.Settings.NewVentLevel;
                            VentLevel.HasChanged = true;
                            if (!VentLevel.SendRequired) VentLevel.StartValue = Helpers.Settings.VentLevel;
                            Helpers.Settings.VentLevel = Helpers.Settings.NewVentLevel;
                            VentLevelLabel.Text = Helpers.Settings.NewVentLevel.ToString();
                            VentLevel.SendRequired = true;
                            StartSendDeviceControl();
                        }

                        if (ATU_EcoMode.OldValue != Helpers.Settings.NewATU_EcoMode)
                        {
                            ATU_EcoMode.NewValue = Helpers.Settings.NewATU_EcoMode;
                            ATU_EcoMode.HasChanged = true;
                            Helpers.Settings.ATU_EcoMode = Helpers.Settings.NewATU_EcoMode;
                            ATU_EcoMode.SendRequired = true;
                            StartSendDeviceControl();
                        }

                        if (ATU_FullMode.OldValue != Helpers.Settings.NewATU_FullMode)
                        {
                            ATU_FullMode.NewValue = Helpers.Settings.NewATU_FullMode;
                            ATU_FullMode.HasChanged = true;
                            Helpers.Settings.ATU_FullMode = Helpers.Settings.NewATU_FullMode;
                            ATU_FullMode.SendRequired = true;
                            StartSendDeviceControl();
                        }

                        if (NightMode.OldValue != Helpers.Settings.NewNightMode)
                        {
                            NightMode.NewValue = Helpers.Settings.NewNightMode;
                            NightMode.HasChanged = true;
                            // As with the set temperature, StartValue is captured only when no
                            // send is pending. Leaving night mode restores the numeric label if
                            // power is on and boost is off.
                            if (!NightMode.SendRequired) NightMode.StartValue = Helpers.Settings.NightMode;
                            Helpers.Settings.NightMode = Helpers.Settings.NewNightMode;
                            NightMode.SendRequired = true;
                            if (!Helpers.Settings.NightMode)
                                if (Helpers.Settings.PowerOn)
                                    if (!Helpers.Settings.BurntToastEnabled) 
                                    {
                                        SetTempLabel.Text = Helpers.Settings.SetTemp.ToString();
                                        SetTempLabel.IsVisible = true;
                                    }
                            StartSendDeviceControl();
                        }
                    }
                    break;
            }
            // With AutoRefresh on, a 250 ms interval brings fresh data soon after the page
            // reappears.
            if (!RegistrationInactive && Helpers.Settings.AutoRefresh) PollTimer.Interval = 250;
        }
    }
}
