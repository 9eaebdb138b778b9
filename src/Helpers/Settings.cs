// Helpers/Settings.cs
using System;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

/***
 * Settings Helper - simplying persistant storage for application variables
 * 
 * Defines all of the variables and defaults to store in this helper. New values should have a 
 *      'LIVE' entry - applies to the current release of the app
 *      'NEW' entry - for alpha/beta version to apply when we are ready to update the keys of the settings variables so existing users
 *                    will see these values when app is loaded
 * 
 *  note: seemed like a neater way to encapsulate these values and not repeat the namespace for every piece of app code that wants to 
 *           work with 'Settings' as compared to using the 'Properties' library and using App.Current.Properties[n]
 * 
 * */

namespace CYTATOR.Helpers
{
    /// <summary>
    /// Members take the values 0 upward in declaration order (UNKNOWN is 0, SETTINGS is 6).
    /// Settings.PageReturnCode persists these ints, so inserting or reordering members changes the
    /// meaning of values already stored on a device.
    /// </summary>
    enum PageReturnCode
    {
        /// <summary>
        /// UNKNOWN is 0, which matches the stored default, so a device that never wrote the key
        /// reads back UNKNOWN.
        /// </summary>
        UNKNOWN,
        MAIN,
        REGISTER_NEW,
        LOGIN,
        REGISTRATION,
        TANKVIEW,
        SETTINGS,
    }

    /// <summary>
    /// RegMode stores these as ints counted from 0 in declaration order, so the order of members is
    /// part of the persisted format.
    /// </summary>
    enum RegistrationMode
    {
        RESET,
        NEW,
        ADD,
        CHANGE,
        REGISTERED
    }

    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// As a const, this value is copied into every calling assembly at compile time, so
        /// changing it needs those callers rebuilt. No unit is stated in this class.
        /// </summary>
        public const Int32 Cloud_Update_Timeout = 10;
        /* class variables to avoid Magic Strings */
        public const string PW_SaltStr = "<PASSWORD_SALT>";


        /// <summary>
        /// Every getter and setter goes through here, and CrossSettings.Current is fetched on each
        /// access rather than held. This class caches no values, so a write is seen by the next
        /// read from anywhere in the app.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        /// <summary>
        /// Unlike the keyed settings, this is a plain auto-property held only in memory. It starts
        /// at TimeSpan.Zero on each launch, is never written to the store, and Clear() leaves it
        /// untouched.
        /// </summary>
        public static TimeSpan LastUpdatedTime { get; set; }
        #region Setting Constants
        
        /// <summary>
        /// Each key string is paired with the default below it. Keys must stay unique, because two
        /// properties sharing a key would read and overwrite each other. Renaming a key strands the
        /// old stored value, and users see the default again.
        /// </summary>
        private const string sGen4 = "gen4";
        /// <summary>
        /// Defaults are only returned, never written, when a key is absent, so Contains("gen4")
        /// stays false until the Gen4 setter runs.
        /// </summary>
        private static readonly bool sGen4Default = true;

        /// <summary>
        /// First reads true until a caller stores false, and reads true again after Clear().
        /// </summary>
        private const string sFirst = "first";
        private static readonly bool sFirstDefault = true;

        private const string sHost = "hosturl";
        private static readonly string sHostDefault = "devicecloud.example";

		private const string sUID = "uid";
		private static readonly string sUIDDefault = "xxsxxsxxsxx";

        private const string sSID = "sid";
        private static readonly string sSIDDefault = "1";

		private const string sSubHost = "iotsss";
		private static readonly string sSubHostDefault = "iots/cytator_ks7hy5";

        private const string sPoll = "poll";
        /// <summary>
        /// Reading PollTime before any write gives 20000. No unit is defined here.
        /// </summary>
        private static readonly int sPollDefault = 20000;

        private const string sSoftVer = "softver";
        private static readonly string sSoftVerDefault = "Unknown";

        private const string sGetHash = "gethash";
        private static readonly string sGetHashDefault = "<GET_HASH_KEY>";
		
        private const string sName = "name";
		private static readonly string sNameDefault = string.Empty;

        private const string sEmail = "email";
        private static readonly string sEmailDefault = string.Empty;

        private const string sPassword = "password";
        private static readonly string sPasswordDefault = string.Empty;

        private const string sSaltedPassword = "saltedpassword";
        private static readonly string sSaltedPasswordDefault = string.Empty;

        private const string sTimeZone = "tz";
		private static readonly string sTimeZoneDefault = string.Empty;

		private const string sCloudData = "clouddata";
		private static readonly string sCloudDataDefault = string.Empty;

		private const string sVerCode = "vercode";
		private static readonly string sVerCodeDefault = string.Empty;

		private const string sDiagnosticData = "diags";
		private static readonly string sDiagnosticDataDefault = string.Empty;

        private const string sDiagnosticData2 = "diags2";
        private static readonly string sDiagnosticData2Default = string.Empty;

        // App Specific Settings
        private const string sRegMode = "regmode";
        /// <summary>
        /// The enum is cast to int (0) because RegMode is an int property. Callers cast to and from
        /// RegistrationMode themselves, and nothing checks that a stored number is a defined
        /// member.
        /// </summary>
        private static readonly int sRegModeDefault = (int)RegistrationMode.RESET;

        private const string sSetTemp = "settemp";
        /// <summary>
        /// No property in this class clamps or validates, so SetTemp persists any int, negatives
        /// included.
        /// </summary>
        private static readonly int sSetTempDefault = 21;

        private const string sHomeDepth = "depth";
        private static readonly int sHomeDepthDefault = 1;

        /// <summary>
        /// Unlike most keys, this is a public, non-readonly field. Assigning it from outside
        /// changes the key that VentLevel reads and writes for the rest of the process, and any
        /// value stored under the previous key stays where it was.
        /// </summary>
        public static string sVentLevel = "vent";
        private static readonly int sVentLevelDefault = 3;

        /// <summary>
        /// NewVentLevel uses its own key, so writing one vent level never changes the other. Both
        /// start at 3.
        /// </summary>
        public static string sNewVentLevel = "newvent";
        private static readonly int sNewVentLevelDefault = 3;

        private const string sHouseTemp = "housetemp";
        private static readonly int sHouseTempDefault = 21;

        private const string sRoofTemp = "rooftemp";
        /// <summary>
        /// RoofTemp's default of 28 deliberately differs from HouseTemp's 21, so the two fall back
        /// to different values when unset.
        /// </summary>
        private static readonly int sRoofTempDefault = 28;

        private const string sFanBars = "fanbars";
        private static readonly int sFanBarsDefault = 0;

        private const string sZone1Mode = "z1mode";
        private static readonly int sZone1ModeDefault = 0;

        private const string sZone2Mode = "z2mode";
        private static readonly int sZone2ModeDefault = 0;

        private const string sHTMode = "htmode";
        private static readonly int sHTModeDefault = 0;

        private const string sBurntToastEnabled = "burnttoast";
        private static readonly bool sBurntToastEnabledDefault = false;

        private const string sPowerOn = "power";
        /// <summary>
        /// PowerOn defaults to true, so the unit reads as on until some caller records otherwise.
        /// </summary>
        private static readonly bool sPowerOnDefault = true;

        // indicator of filter replace in progress
        private const string sFilterReplace = "filter";
        /// <summary>
        /// Because this flag persists, a true left set survives an app restart until a caller
        /// clears it.
        /// </summary>
        private static readonly bool sFilterReplaceDefault = false;

        private const string sPageReturnCode = "pagecode";
        /// <summary>
        /// The global:: qualification is needed because, inside Settings, a bare PageReturnCode
        /// binds to the Int32 property of that name declared in this class rather than to the enum.
        /// </summary>
        private static readonly int sPageReturnCodeDefault = (int)global::CYTATOR.Helpers.PageReturnCode.UNKNOWN;

        private const string sCloudStatus = "cloudalert";
        /// <summary>
        /// CloudStatus starts at 0, and nothing here restricts which ints callers store.
        /// </summary>
        private static readonly int sCloudStatusDefault = 0;

        private const string sSelectedTank = "seltank";
        /// <summary>
        /// SelectedTank starts at 0, and nothing here maps that number to a particular tank.
        /// </summary>
        private static readonly int sSelectedTankDefault = 0;


        private const string sAutoRefresh = "autorefresh";
        /// <summary>
        /// AutoRefresh defaults to true, so refreshing is on until the user turns it off.
        /// </summary>
        private static readonly bool sAutoRefreshDefault = true;

        private const string sOnlyUseWifi = "onlywifi";
        private static readonly bool sOnlyUseWifiDefault = false;

        private const string sTankViewDefault = "tankview";
        private static readonly bool sTankViewDefaultDefault = false;

        private const string sLastWasTankView = "lastwastankview";
        private static readonly bool sLastWasTankViewDefault = false;

        private const string sAllowOneRefresh = "allonerefresh";
        /// <summary>
        /// AllowOneRefresh is persisted like any other flag, so resetting it after use is the
        /// caller's job; this class never resets it.
        /// </summary>
        private static readonly bool sAllowOneRefreshDefault = false;

        private const string sATUInstalled = "atuinst";
        private static readonly bool sATUInstalledDefault = false;

        private const string sATU_EcoMode = "atueco";
        /// <summary>
        /// The eco and full flags use separate keys, and nothing here prevents both from being true
        /// at once.
        /// </summary>
        private static readonly bool sATU_EcoModeDefault = false;

        private const string sATU_FullMode = "atufull";
        private static readonly bool sATU_FullModeDefault = false;

        private const string sNewATU_EcoMode = "newatueco";
        /// <summary>
        /// The New* ATU flags are independent keys from the live ones above; writing one pair does
        /// not copy into the other.
        /// </summary>
        private static readonly bool sNewATU_EcoModeDefault = false;

        private const string sNewATU_FullMode = "newatufull";
        private static readonly bool sNewATU_FullModeDefault = false;

        private const string sNightMode = "night";
        private static readonly bool sNightModeDefault = false;

        private const string sNewNightMode = "newnight";
        /// <summary>
        /// NewNightMode is stored apart from NightMode, and the two change only when each is
        /// written.
        /// </summary>
        private static readonly bool sNewNightModeDefault = false;

        private const string sHelpText = "helptext";
        private static readonly string sHelpTextDefault = string.Empty;

        private const string sLayout2 = "lay2";
        private static readonly bool sLayout2Default = false;
        #endregion

		#region Setting Utilities
		/// <summary>
		/// Clears all settings
		/// </summary>
		public static void Clear()
		{
			// After this, every property in the class reads its declared default until it is
			// written again.
			AppSettings.Clear();
		}

		/// <summary>
		/// Remove desired setting
		/// </summary>
		public static void Remove(string key)
		{
			// Takes the raw key string. Since most key constants are private, outside callers must
			// pass the literal text, or the public sVentLevel/sNewVentLevel fields.
			AppSettings.Remove(key);
		}

		/// <summary>
		/// Checks to see if the key has been added.
		/// </summary>
		public static bool Contains(string key)
		{
			// This is the only way to tell a stored value that equals the default from an absent
			// key, because the getters return the same result in both cases.
			return AppSettings.Contains(key);
		}
		#endregion


		/// <summary>
		/// Gets or sets if gen4 device - original device was gen3 moved to gen4 during wifi certification
		/// </summary>
		public static bool Gen4
		{
			get
			{
				// The type of the default argument (bool here) selects which typed read the plugin
				// performs.
				return AppSettings.GetValueOrDefault(sGen4, sGen4Default);
			}
			set
			{
				// Hands the value to the platform store right away. There is no batching or dirty
				// tracking in this class.
				AppSettings.AddOrUpdateValue(sGen4, value);
			}
		}
        public static bool First
		{
			get
			{
				return AppSettings.GetValueOrDefault(sFirst, sFirstDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sFirst, value);
			}
		}
		public static string Host
		{
			get
			{
				// The stored text is returned exactly as written, with no trimming or URL
				// validation.
				return AppSettings.GetValueOrDefault(sHost, sHostDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sHost, value);
			}
		}
		public static string UID
		{
			get
			{
				// Until a UID is stored, this returns the fixed default rather than null.
				return AppSettings.GetValueOrDefault(sUID, sUIDDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sUID, value);
			}
		}

		public static string SoftVer
		{
			get
			{
				return AppSettings.GetValueOrDefault(sSoftVer, sSoftVerDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sSoftVer, value);
			}
		}
		

		public static string GetHash
		{
			get
			{
				return AppSettings.GetValueOrDefault(sGetHash, sGetHashDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sGetHash, value);
			}
		}
		public static string SID
		{
			get
			{
				return AppSettings.GetValueOrDefault(sSID, sSIDDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sSID, value);
			}
		}
		public static string SubHost
		{
			get
			{
				return AppSettings.GetValueOrDefault(sSubHost, sSubHostDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sSubHost, value);
			}
		}
		public static Int32 PollTime
		{
			get
			{
				// sPollDefault is an int, so the int overload is used, and PollTime must be
				// written as an int to read back consistently.
				return AppSettings.GetValueOrDefault(sPoll, sPollDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(sPoll, value);
			}
		}
        public static string Name
        {
            get
            {
                return AppSettings.GetValueOrDefault(sName, sNameDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sName, value);
            }
        }
        public static string Email
        {
            get
            {
                return AppSettings.GetValueOrDefault(sEmail, sEmailDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sEmail, value);
            }
        }
        public static string Password
        {
            get
            {
                return AppSettings.GetValueOrDefault(sPassword, sPasswordDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sPassword, value);
            }
        }
        public static string SaltedPassword
        {
            get
            {
                // SaltedPassword lives under its own key. Setting Password does not update it, and
                // no hashing or salting happens in this class.
                return AppSettings.GetValueOrDefault(sSaltedPassword, sSaltedPasswordDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sSaltedPassword, value);
            }
        }
        public static string TimeZone
        {
            get
            {
                return AppSettings.GetValueOrDefault(sTimeZone, sTimeZoneDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sTimeZone, value);
            }
        }
        public static string DiagnosticData
        {
            get
            {
                // DiagnosticData and DiagnosticData2 are separate keys, so each holds its own
                // string.
                return AppSettings.GetValueOrDefault(sDiagnosticData, sDiagnosticDataDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sDiagnosticData, value);
            }
        }

		public static string CloudData
		{
			get
			{
				return AppSettings.GetValueOrDefault(sCloudData, sCloudDataDefault);
			}
			set
			{
				// CloudData stores the whole string under one key and does no parsing.
				AppSettings.AddOrUpdateValue(sCloudData, value);
			}
		}
		
		public static string VerCode
		{
			get
			{
				return AppSettings.GetValueOrDefault(sVerCode, sVerCodeDefault);
			}
			set
			{
				// VercodePage compares user input against exactly this stored text.
				AppSettings.AddOrUpdateValue(sVerCode, value);
			}
		}


        public static string DiagnosticData2
        {
            get
            {
                return AppSettings.GetValueOrDefault(sDiagnosticData2, sDiagnosticData2Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sDiagnosticData2, value);
            }
        }

        /* RegistrationCode Values */
        public static int RegMode
        {
            get
            {
                // Returns a raw int. Compare it with, for example,
                // (int)RegistrationMode.REGISTERED.
                return AppSettings.GetValueOrDefault(sRegMode, sRegModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sRegMode, value);
            }
        }

        /* set point temperature */
        public static Int32 SetTemp
        {
            get
            {
                return AppSettings.GetValueOrDefault(sSetTemp, sSetTempDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sSetTemp, value);
            }
        }

        /* home depth */
        public static Int32 HomeDepth
        {
            get
            {
                return AppSettings.GetValueOrDefault(sHomeDepth, sHomeDepthDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sHomeDepth, value);
            }
        }

        /* vent level - live */
        public static Int32 VentLevel
        {
            get
            {
                // The key is read from sVentLevel at call time, so a reassigned field is honoured
                // by the very next get.
                return AppSettings.GetValueOrDefault(sVentLevel, sVentLevelDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sVentLevel, value);
            }
        }

        /* vent level - new */
        public static Int32 NewVentLevel
        {
            get
            {
                return AppSettings.GetValueOrDefault(sNewVentLevel, sNewVentLevelDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sNewVentLevel, value);
            }
        }


        /* house temp */
        public static Int32 HouseTemp
        {
            get
            {
                return AppSettings.GetValueOrDefault(sHouseTemp, sHouseTempDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sHouseTemp, value);
            }
        }

        /* roof temp */
        public static Int32 RoofTemp
        {
            get
            {
                return AppSettings.GetValueOrDefault(sRoofTemp, sRoofTempDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sRoofTemp, value);
            }
        }

        /* number of Fan bars visible */
        public static Int32 FanBars
        {
            get
            {
                return AppSettings.GetValueOrDefault(sFanBars, sFanBarsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sFanBars, value);
            }
        }

        /* zone 1 mode */
        public static Int32 Zone1Mode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sZone1Mode, sZone1ModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sZone1Mode, value);
            }
        }

        /* zone 2 mode */
        public static Int32 Zone2Mode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sZone2Mode, sZone2ModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sZone2Mode, value);
            }
        }

        /* HT mode */
        public static Int32 HTMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sHTMode, sHTModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sHTMode, value);
            }
        }
 
        /* burnt toast enabled flag */
        public static bool BurntToastEnabled
        {
            get
            {
                return AppSettings.GetValueOrDefault(sBurntToastEnabled, sBurntToastEnabledDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sBurntToastEnabled, value);
            }
        }

        /* flag that the last time we checked the unit was on */
        public static bool PowerOn
        {
            get
            {
                return AppSettings.GetValueOrDefault(sPowerOn, sPowerOnDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sPowerOn, value);
            }
        }

        /* filter replace in progress */
        public static bool FilterReplace
        {
            get
            {
                return AppSettings.GetValueOrDefault(sFilterReplace, sFilterReplaceDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sFilterReplace, value);
            }
        }

        /* code of the page to return to */
        public static Int32 PageReturnCode
        {
            get
            {
                // Returns Int32, so callers compare against casts such as
                // (int)PageReturnCode.MAIN. An out-of-range number written earlier comes back
                // unchanged.
                return AppSettings.GetValueOrDefault(sPageReturnCode, sPageReturnCodeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sPageReturnCode, value);
            }
        }

        /* cloud status */
        public static Int32 CloudStatus
        {
            get
            {
                return AppSettings.GetValueOrDefault(sCloudStatus, sCloudStatusDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sCloudStatus, value);
            }
        }

        /* selected tank - Home/Away Active or Away Eco */
        public static Int32 SelectedTank
        {
            get
            {
                return AppSettings.GetValueOrDefault(sSelectedTank, sSelectedTankDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sSelectedTank, value);
            }
        }

        /* automatic refresh true/false */
        public static bool AutoRefresh
        {
            get
            {
                return AppSettings.GetValueOrDefault(sAutoRefresh, sAutoRefreshDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sAutoRefresh, value);
            }
        }

        /* only download over wifi true/false */
        public static bool OnlyUseWifi
        {
            get
            {
                return AppSettings.GetValueOrDefault(sOnlyUseWifi, sOnlyUseWifiDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sOnlyUseWifi, value);
            }
        }

        /* show 'Tank' view on start up - true/false for dash/tank startup */
        public static bool TankViewDefault
        {
            get
            {
                // TankViewDefault decides the startup view: false means dash and true means tank,
                // with false until written.
                return AppSettings.GetValueOrDefault(sTankViewDefault, sTankViewDefaultDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sTankViewDefault, value);
            }
        }

        /* indication to the main page that it was already in 'tank view' this allows the tank view to be measured for figure size */
        public static bool LastWasTankView
        {
            get
            {
                // Defaults to false, so after a fresh install or Clear() the main page acts as if
                // the tank view was not last shown.
                return AppSettings.GetValueOrDefault(sLastWasTankView, sLastWasTankViewDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sLastWasTankView, value);
            }
        }

        /* sometimes we want to over ride the refresh done lockout (swtich between tanks, filter replce etc */
        public static bool AllowOneRefresh
        {
            get
            {
                // Reads false unless a caller has set it and not yet reset it.
                return AppSettings.GetValueOrDefault(sAllowOneRefresh, sAllowOneRefreshDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sAllowOneRefresh, value);
            }
        }

        /* adM/ATU installed flag */
        public static bool ATUInstalled
        {
            get
            {
                return AppSettings.GetValueOrDefault(sATUInstalled, sATUInstalledDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sATUInstalled, value);
            }
        }

        /* AirTap Ultra bypass mode off - ECO - true = On */
        public static bool ATU_EcoMode
        {
            get
            {
                // Each getter reads its own key, so ATU_EcoMode and NewATU_EcoMode can hold
                // different values.
                return AppSettings.GetValueOrDefault(sATU_EcoMode, sATU_EcoModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sATU_EcoMode, value);
            }
        }

        /* AirTap Ultra bypass mode off - BOOST - true = On */
        public static bool ATU_FullMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sATU_FullMode, sATU_FullModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sATU_FullMode, value);
            }
        }

        public static bool NewATU_EcoMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sNewATU_EcoMode, sNewATU_EcoModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sNewATU_EcoMode, value);
            }
        }

        /* AirTap Ultra bypass mode off - BOOST - true = On */
        public static bool NewATU_FullMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sNewATU_FullMode, sNewATU_FullModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sNewATU_FullMode, value);
            }
        }


        public static bool NightMode
        {
            get
            {
                // NightMode is false until written.
                return AppSettings.GetValueOrDefault(sNightMode, sNightModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sNightMode, value);
            }
        }

        /* night mode - new */
        public static bool NewNightMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(sNewNightMode, sNewNightModeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sNewNightMode, value);
            }
        }

        /* script load text */
        public static string HelpText
        {
            get
            {
                // HelpText stores text under a single key, with no size handling in this class.
                return AppSettings.GetValueOrDefault(sHelpText, sHelpTextDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sHelpText, value);
            }
        }

        /* switch between layout1 and layout 2 */
        public static bool Layout2
        {
            get
            {
                // Layout2 reads false until written, so layout 1 is used unless a caller opts in.
                return AppSettings.GetValueOrDefault(sLayout2, sLayout2Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(sLayout2, value);
            }
        }
    }
}
