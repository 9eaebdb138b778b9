/*
 * Builds a menu page: a background image with seven image buttons, five of them with text labels
 * laid over them, all scaled as one block to fit the screen and placed in a scroll view. The
 * constructor works out a scale and a top offset from the screen size. It positions every button
 * at a fixed offset from the background image and wires each tap to a navigation call. Each
 * labelled button shares a single tap recognizer with its label. A one-second timer, paused by
 * OnDisappearing and reset and resumed by OnAppearing, goes back to the root page after 180 ticks
 * counted while the page is shown.
 */
using CYTATOR.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;

namespace CYTATOR
{
    /// <summary>
    /// Every control is built in the constructor. The overrides only switch the fallback timer on
    /// and off, so per-visit state lives in the timer fields alone.
    /// </summary>
    class MainMenuPage : ContentPage
    {
		/// <summary>
		/// Counts the timer ticks seen while the page is shown. OnAppearing sets it back to 0, so
		/// each new visit restarts the 180-tick count.
		/// </summary>
		int FallbackTimer;
		/// <summary>
		/// Read by the width constraint lambda, so it must be assigned before the layout first
		/// measures its children.
		/// </summary>
		Xamarin.Forms.Image MainImage;
		/// <summary>
		/// Starts false, so ticks that arrive before the first OnAppearing only check whether the
		/// page has a parent.
		/// </summary>
		bool FallbackTimerEnabled ;
		/// <summary>
		/// Visual scale for the whole layout. It is capped by both screen dimensions and never
		/// exceeds 1.6.
		/// </summary>
		double myScale;
		/// <summary>
		/// Y position of the background image inside the layout. It is derived from myScale and is
		/// negative when myScale is below 1.
		/// </summary>
		double myTop;

        public MainMenuPage()
        {
            // Keeps the iOS content inside the safe area, clear of notches and status bars.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            Title = "Menu";
			BackgroundColor = Color.FromHex("f5f4f4");

			// Set on construction, so SETTINGS marks the menu as the last page built, even
			// before it appears.
			CYTATOR.Helpers.Settings.PageReturnCode = (int)PageReturnCode.SETTINGS; //menu page

			// Both values may be 0 if the screen size is unknown, which is handled below.
			double height = App.ScreenSize.Height;
			double width = App.ScreenSize.Width;

			// Swaps the values so height is always the longer side. The layout is then sized for
			// portrait whatever the orientation at construction.
			if (height < width) {
				height = App.ScreenSize.Width;
				width = App.ScreenSize.Height;
			}

			// With no screen size, sizing falls back to 640 by 480. A zero height would otherwise
			// give a negative scale.
			if (height == 0) {
				height = 640;
				width = 480;
			}

			// Fits the 240-unit-wide design to the width. For example, a width of 480 gives 1.9.
			myScale = (width / 240) - 0.1;

			// Takes the smaller of the width fit and a height fit against 386 units after keeping
			// 50 back. At 640 by 480 the height fit gives 590/386 - 0.1 ≈ 1.43, which replaces
			// 1.9.
			if (((height - 50 )/386) - 0.1 < myScale) {
				myScale = ((height - 50)/386) - 0.1;
			}

			if (myScale > 1.6) {
				myScale = 1.6;
			}

			// Each 0.1 of scale above 1 moves the image 22 units lower. For a scale of 1.43 the
			// result is 22 × 4.3 + 2 ≈ 96, and for a scale of 0.9 it is -20.
			myTop = 22 * ((myScale - 1) * 10) + 2; 

			// Only an exact 480 by 320 screen gets 6 instead of 2. There the scale is about 1.014,
			// so myTop is about 9.1.
			if (height == 480 && width == 320) {
				myTop = 22 * ((myScale - 1) * 10) + 6; 
			}

			//------------------main screen---------------
            var relLayout = new RelativeLayout
            {
				Scale = myScale,
				HeightRequest = 386 * myScale + 40,
				VerticalOptions = LayoutOptions.Fill
            };

			// The parent argument is ignored. The image is measured against relLayout's current
			// size, so the result tracks the layout's actual bounds.
			Func<RelativeLayout, double> MainImageWidth = (parent) =>
			{
				return MainImage.Measure(relLayout.Width, relLayout.Height).Request.Width;
			};

			// Centres the image horizontally by subtracting half its measured width from half the
			// parent's width.
			Func<RelativeLayout, double> xmainImage = (parent) =>
			{
				return parent.Width/2 - MainImageWidth(parent)/2;
			};

			MainImage = new Xamarin.Forms.Image { Source = ImageSource.FromFile("main_screen_blank.png") };

			// Null width and height constraints leave the image at its own requested size.
			relLayout.Children.Add(MainImage,
 			   Constraint.RelativeToParent(xmainImage),
 			   Constraint.RelativeToParent(parent => myTop),
	    			null,
			  	null
				);

            //------------------Back button---------------
			var button_back = new Xamarin.Forms.Image
            {
				Source = ImageSource.FromFile("button_red_title_2.png"),

            };

			// Like every button below, this is placed at a fixed unscaled offset from the
			// background image's position, so the whole group moves with it and the layout's Scale
			// enlarges them together.
			relLayout.Children.Add(button_back,
					Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 5),
					null,
			                    null);

			var gestureButton_back = new TapGestureRecognizer();
			// The returned task is not awaited, so the handler returns at once.
			gestureButton_back.Tapped += (s, e) =>
			{
				Navigation.PopAsync();
			};

			button_back.GestureRecognizers.Add(gestureButton_back);

			var label_back = new DipLabel
			                       {
				                       Text = "Menu",
                                       FontSize = 24,
				                       TextColor = Color.White,
				                       Margin = new Thickness(5, 5, 5, 5),
				                       HorizontalOptions = LayoutOptions.Center,
				                       VerticalOptions = LayoutOptions.Center,
			                       };

			// The label is given the button image's exact bounds, so its centred text sits over
			// the button.
			relLayout.Children.Add(label_back,
			                       Constraint.RelativeToView(button_back, (parent, sibling) => sibling.X),
			                       Constraint.RelativeToView(button_back, (parent, sibling) => sibling.Y),
					       Constraint.RelativeToView(button_back, (parent, sibling) => sibling.Width),
			                       Constraint.RelativeToView(button_back, (parent, sibling) => sibling.Height));

			// The same recognizer is attached to the label, so a tap on the text does what a tap
			// on the image does.
			label_back.GestureRecognizers.Add(gestureButton_back);

			//------------------ventilation level---------------
			var button_ventLevel = new Xamarin.Forms.Image
			{
				Source = ImageSource.FromFile("button_grey.png"),

			};

			relLayout.Children.Add(button_ventLevel,
					               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                       Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 58),
					               null,
			                       null);

			var gestureButton_ventLevel = new TapGestureRecognizer();
			gestureButton_ventLevel.Tapped += async (s, e) =>
			{
				await Navigation.PushAsync(new VentLevelPage());
			};
			button_ventLevel.GestureRecognizers.Add(gestureButton_ventLevel);

			var label_ventLevel = new DipLabel
			                       {
				                       Text = "Ventilation Level",
				                       TextColor = Color.White,
				                       Margin = 5,
				                       HorizontalOptions = LayoutOptions.Center,
				                       VerticalOptions = LayoutOptions.Center,
				                       FontSize = 18
			                       };

			relLayout.Children.Add(label_ventLevel,
			                       Constraint.RelativeToView(button_ventLevel, (parent, sibling) => sibling.X),
			                       Constraint.RelativeToView(button_ventLevel, (parent, sibling) => sibling.Y),
					               Constraint.RelativeToView(button_ventLevel, (parent, sibling) => sibling.Width),
			                       Constraint.RelativeToView(button_ventLevel, (parent, sibling) => sibling.Height)
			                      );

			label_ventLevel.GestureRecognizers.Add(gestureButton_ventLevel);

			//------------------night mode---------------
			var button_nightMode = new Xamarin.Forms.Image
			{
				Source = ImageSource.FromFile("button_grey.png"),

			};

			relLayout.Children.Add(button_nightMode,
					               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                       Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 110),
					               null,
			                       null);

			var gestureButton_nightMode = new TapGestureRecognizer();
			gestureButton_nightMode.Tapped += async (s, e) =>
			{
				await Navigation.PushAsync(new NightModePage());
			};

			button_nightMode.GestureRecognizers.Add(gestureButton_nightMode);

			var label_nightMode = new DipLabel
			                       {
				                       Text = "Night Mode",
				                       TextColor = Color.White,
				                       Margin = 5,
				                       HorizontalOptions = LayoutOptions.Center,
				                       VerticalOptions = LayoutOptions.Center,
				                       FontSize = 18
			                       };

			relLayout.Children.Add(label_nightMode,
			                       Constraint.RelativeToView(button_nightMode, (parent, sibling) => sibling.X),
			                       Constraint.RelativeToView(button_nightMode, (parent, sibling) => sibling.Y),
					               Constraint.RelativeToView(button_nightMode, (parent, sibling) => sibling.Width),
			                       Constraint.RelativeToView(button_nightMode, (parent, sibling) => sibling.Height)
			                      );

			label_nightMode.GestureRecognizers.Add(gestureButton_nightMode);

			//------------------sensor info---------------
			var button_sensorInfo = new Xamarin.Forms.Image
			{
				Source = ImageSource.FromFile("button_grey.png"),

			};
			relLayout.Children.Add(button_sensorInfo,
					               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                       Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 162),
					               null,
			                       null);

			var gestureButton_sensorInfo = new TapGestureRecognizer();
			gestureButton_sensorInfo.Tapped += async (s, e) =>
			{
                // The setting is checked at tap time, so while it is false the tap does nothing.
                if (Settings.ATUInstalled)
                {
				    await Navigation.PushAsync(new SensorViewPage());
                }
			};

			button_sensorInfo.GestureRecognizers.Add(gestureButton_sensorInfo);

			var label_sensorInfo = new DipLabel
			                       {
				                       Text = "Sensor Info",
				                       TextColor = Settings.ATUInstalled ? Color.White : Color.LightGray,
			                           Margin = 5,
			                           HorizontalOptions = LayoutOptions.Center,
			                           VerticalOptions = LayoutOptions.Center,
			                           FontSize = 18
			                       };

			relLayout.Children.Add(label_sensorInfo,
			                       Constraint.RelativeToView(button_sensorInfo, (parent, sibling) => sibling.X),
			                       Constraint.RelativeToView(button_sensorInfo, (parent, sibling) => sibling.Y),
					               Constraint.RelativeToView(button_sensorInfo, (parent, sibling) => sibling.Width),
			                       Constraint.RelativeToView(button_sensorInfo, (parent, sibling) => sibling.Height)
			                      );

			label_sensorInfo.GestureRecognizers.Add(gestureButton_sensorInfo);

			//------------------filter button---------------
			var button_filter = new Xamarin.Forms.Image
			{
				Source = ImageSource.FromFile("button_grey.png"),

			};

			relLayout.Children.Add(button_filter,
					               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                       Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 214),
					               null,
			                       null);

			var gestureButton_filter = new TapGestureRecognizer();
			gestureButton_filter.Tapped += async (s, e) =>
			{
				await Navigation.PushAsync(new FilterPage());
			};

			button_filter.GestureRecognizers.Add(gestureButton_filter);

			var label_filter = new DipLabel
			                       {
				                       Text = "Filter",
				                       TextColor = Color.White,
			                           Margin = 5,
			                           HorizontalOptions = LayoutOptions.Center,
			                           VerticalOptions = LayoutOptions.Center,
			                           FontSize = 18
			                       };

			relLayout.Children.Add(label_filter,
			                       Constraint.RelativeToView(button_filter, (parent, sibling) => sibling.X),
			                       Constraint.RelativeToView(button_filter, (parent, sibling) => sibling.Y),
					               Constraint.RelativeToView(button_filter, (parent, sibling) => sibling.Width),
			                       Constraint.RelativeToView(button_filter, (parent, sibling) => sibling.Height)
			                      );

			label_filter.GestureRecognizers.Add(gestureButton_filter);

			//------------------------Home-------------
			var button_home = new Xamarin.Forms.Image
            {
				Source = ImageSource.FromFile("button_blue_home.png"),

            };

			relLayout.Children.Add(button_home,
					Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 5),
			                    Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267),
			                    null,
			                    null);

			var gestureButton_home = new TapGestureRecognizer();
			gestureButton_home.Tapped += (s, e) =>
			{
				// Clears every page above the root, this menu included. The task is not awaited.
				Navigation.PopToRootAsync();
			};

			button_home.GestureRecognizers.Add(gestureButton_home);

			//-------------help----------
			var button_help = new Xamarin.Forms.Image
			{
				Source = ImageSource.FromFile("button_blue_help.png"),

			};

			relLayout.Children.Add(button_help,
					               Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.X + 122),
			                       Constraint.RelativeToView(MainImage, (parent, sibling) => sibling.Y + 267),
			                       null,
			                       null);

			var gestureButton_help = new TapGestureRecognizer();
			gestureButton_help.Tapped += async (s, e) =>
			{
				// The text is stored in shared Settings before the help page is created and
				// pushed. Any read of it while that page is built sees this menu's text.
				CYTATOR.Helpers.Settings.HelpText = "Ventilation:\nSet the level of ventilation.\n\nNight mode:\nTurn night mode on or off.\n\nSenser Info:\nShows all of the sensor information.\n\nFilter:\nShows the remaining filter life.";
				await Navigation.PushAsync(new ShowHelpPage());

			};

			button_help.GestureRecognizers.Add(gestureButton_help);

			// The layout's height request can exceed a small screen, so the scroll view lets it be
			// scrolled.
			ScrollView scroller = new ScrollView();

			scroller.Content = new StackLayout
			{
				Children = {
					relLayout
				}
			};

			Content = scroller;

			// One-second tick that counts up only while FallbackTimerEnabled is true. After 180
			// counted ticks (about three minutes) it returns to the root page. Returning false
			// stops this timer for good, so it never restarts for this page instance. While
			// counting is paused it stays alive until the hidden page has been popped and so has
			// no parent.
			Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
			{
				if (!FallbackTimerEnabled)
				{
					// Keeps the timer alive while the hidden page is still in a navigation stack.
					// The page must have a parent by the first tick, or the timer ends before the
					// page is shown.
					return Parent != null;
				}

			// Counting starts from the value OnAppearing left. A timeout therefore needs 180 ticks
			// in a single visit.
			FallbackTimer += 1;
				if (FallbackTimer >= 180)
				{
					// The pop is not awaited, and returning false right after means the timer
					// fires this call only once.
					Navigation.PopToRootAsync();
					return false;
				}

				return true;
			});
        }

		protected override void OnDisappearing()
		{
			// Pausing here means time spent on a pushed child page, such as the help page, does
			// not count toward the timeout.
			FallbackTimerEnabled = false;
			base.OnDisappearing();
		}

		protected override void OnAppearing()
		{
			// Resetting before enabling gives each appearance a full 180 ticks, even after an
			// earlier partial count.
			FallbackTimer = 0 ;
			FallbackTimerEnabled = true;
			base.OnAppearing();
		}
    }
}
