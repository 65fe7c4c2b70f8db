/*
 * Holds the plugin's configuration as static fields with built-in defaults, which other code such
 * as Helper reads directly. Initialize loads plugins\Seatbelt.ini, passes each field's current
 * value as the fallback, and then logs every value. Code that reads a setting before Initialize
 * runs sees the defaults. Volume is not written back to its own field: it goes through SetVolume
 * into the fractional _volume, and VolumePercentage converts that to and from a whole percentage.
 */
using NAudio.Wave;
using Rage;
using Keys = System.Windows.Forms.Keys;

namespace Seatbelt.Essential
{
    /// <summary>
    /// The class is not declared static, but every member is static, so callers never need an
    /// instance.
    /// </summary>
    class Settings
    {
        internal static Keys SeatbeltKey = Keys.LControlKey;
        internal static ControllerButtons SeatbeltControllerKey = ControllerButtons.DPadUp;
        internal static bool AllowController = true;
        internal static bool PressToFasten = false;

        internal static bool SeatbeltInteractionAnimation = true;
        internal static bool LeaveDoorOpenOnQuickExit = true;
        internal static bool ControllerVibration = true;
        internal static int Volume = 100;
        internal static bool DisableChime = false;
        /// <summary>
        /// These names must match keys in Helper.GenerateMappingDictionary and .wav file names
        /// under plugins\Seatbelt Media\Chimes, Fastening and Unfastening.
        /// Helper.VerifyDependencies builds its paths from them, lists any missing file and unloads
        /// the plugin.
        /// </summary>
        internal static string ChimeSound = "CHIME_FORD";
        internal static string FastenSound = "SEATBELT_FASTEN";
        internal static string UnfastenSound = "SEATBELT_UNFASTEN";

        internal static bool SeatbeltIndicator = true;
        internal static decimal IndicatorScale = 1;
        internal static int IndicatorXOffset = 1500;
        internal static int IndicatorYOffset = 750;

        internal static bool FailedExitNotification = false;
        internal static bool TooFastNotification = false;
        internal static bool SeatbeltInteractionNotification = false;
        /// <summary>
        /// When this is true, Helper.LogToDiscord returns without posting anything.
        /// </summary>
        internal static bool DisableAutomaticErrorReporting = false;
        /// <summary>
        /// Initialize reads neither EarlyAccess nor EarlyAccessVersion, so both keep these values.
        /// EarlyAccess makes UpdateChecker report Unstable. It also lets Helper.LogToDiscord post
        /// when the versions differ, with EarlyAccessVersion appended to the reported version.
        /// </summary>
        internal static bool EarlyAccess = false;
        internal static string EarlyAccessVersion = "-beta";

        /// <summary>
        /// Initializes all settings into the game reading from the configuration file.
        /// </summary>
        internal static void Initialize()
        {
            try
            {
                // The path is relative to the process working directory, which is the same base
                // Helper uses for plugins\Seatbelt Media.
                InitializationFile initializationFile = new InitializationFile(@"plugins\Seatbelt.ini");
                initializationFile.Create();

                // Each read passes the field's current value as its default, so an absent key
                // keeps the built-in value. For example, with no SeatbeltKey entry the key stays
                // LControlKey.
                SeatbeltKey = initializationFile.ReadEnum("Control", "SeatbeltKey", SeatbeltKey);
                SeatbeltControllerKey = initializationFile.ReadEnum("Control", "SeatbeltControllerKey", SeatbeltControllerKey);
                AllowController = initializationFile.ReadBoolean("Control", "AllowController", AllowController);
                PressToFasten = initializationFile.ReadBoolean("Control", "PressToFasten", PressToFasten);

                SeatbeltInteractionAnimation = initializationFile.ReadBoolean("General", "SeatbeltInteractionAnimation", SeatbeltInteractionAnimation);
                LeaveDoorOpenOnQuickExit = initializationFile.ReadBoolean("General", "LeaveDoorOpenOnQuickExit", LeaveDoorOpenOnQuickExit);
                ControllerVibration = initializationFile.ReadBoolean("General", "ControllerVibration", ControllerVibration);

                // The value read here reaches only _volume, through SetVolume. With Volume=40 in
                // the ini, the Volume field stays 100 and _volume becomes 0.4f.
                SetVolume(initializationFile.ReadInt32("Audio", "Volume", Volume));
                DisableChime = initializationFile.ReadBoolean("Audio", "DisableChime", DisableChime);
                ChimeSound = initializationFile.ReadString("Audio", "ChimeSound", ChimeSound);
                FastenSound = initializationFile.ReadString("Audio", "FastenSound", FastenSound);
                UnfastenSound = initializationFile.ReadString("Audio", "UnfastenSound", UnfastenSound);

                SeatbeltIndicator = initializationFile.ReadBoolean("Indicator", "SeatbeltIndicator", SeatbeltIndicator);
                IndicatorScale = initializationFile.ReadDecimal("Indicator", "IndicatorScale", IndicatorScale);
                IndicatorXOffset = initializationFile.ReadInt32("Indicator", "IndicatorXOffset", IndicatorXOffset);
                IndicatorYOffset = initializationFile.ReadInt32("Indicator", "IndicatorYOffset", IndicatorYOffset);

                FailedExitNotification = initializationFile.ReadBoolean("Notifications", "FailedExitNotification", FailedExitNotification);
                TooFastNotification = initializationFile.ReadBoolean("Notifications", "TooFastNotification", TooFastNotification);
                SeatbeltInteractionNotification = initializationFile.ReadBoolean("Notifications", "SeatbeltInteractionNotification", SeatbeltInteractionNotification);

                DisableAutomaticErrorReporting = initializationFile.ReadBoolean("Other", "DisableAutomaticErrorReporting", DisableAutomaticErrorReporting);

                #region LOGGING
                Game.LogTrivial("========================= SEATBELT SETTING VALUES =========================");
                Game.LogTrivial($"SeatbeltKey: {SeatbeltKey}");
                Game.LogTrivial($"SeatbeltControllerKey: {SeatbeltControllerKey}");
                Game.LogTrivial($"AllowController: {AllowController}");
                Game.LogTrivial($"PressToFasten: {PressToFasten}");

                Game.LogTrivial($"SeatbeltInteractionAnimation: {SeatbeltInteractionAnimation}");
                Game.LogTrivial($"LeaveDoorOpenOnQuickExit: {LeaveDoorOpenOnQuickExit}");
                Game.LogTrivial($"ControllerVibration: {ControllerVibration}");

                // This logs VolumePercentage, which reflects the ini value, and not the Volume
                // field, which still holds its default.
                Game.LogTrivial($"Volume: {VolumePercentage}");
                Game.LogTrivial($"DisableChime: {DisableChime}");
                Game.LogTrivial($"ChimeSound: {ChimeSound}");
                Game.LogTrivial($"FastenSound: {FastenSound}");
                Game.LogTrivial($"UnfastenSound: {UnfastenSound}");

                Game.LogTrivial($"SeatbeltIndicator: {SeatbeltIndicator}");
                Game.LogTrivial($"IndicatorScale: {IndicatorScale}");
                Game.LogTrivial($"IndicatorXOffset: {IndicatorXOffset}");
                Game.LogTrivial($"IndicatorYOffset: {IndicatorYOffset}");

                Game.LogTrivial($"FailedExitNotification: {FailedExitNotification}");
                Game.LogTrivial($"TooFastNotification: {TooFastNotification}");
                Game.LogTrivial($"SeatbeltInteractionNotification: {SeatbeltInteractionNotification}");
                Game.LogTrivial($"DisableAutomaticErrorReporting: {DisableAutomaticErrorReporting}");
                Game.LogTrivial($"EarlyAccess: {EarlyAccess}");
                Game.LogTrivial($"EarlyAccessVersion: {EarlyAccessVersion}");
                Game.LogTrivial("======================= END SEATBELT SETTING VALUES ======================="); 
                #endregion
                Game.LogTrivial("Initialized settings");
            }
            catch (System.FormatException)
            {
                // A malformed value throws part way through the reads. Fields read before it keep
                // their new values, later fields keep their defaults, and the settings log is
                // skipped.
                Game.DisplayNotification("commonmenu", "mp_alerttriangle", Helper.assemblyName,
                                    "~r~Issue", $"You have something misspelled in the ~y~{Helper.assemblyName}.ini");
            }
            catch (System.Exception ex)
            {
                // nameof(Settings) is just "Settings", so the location becomes
                // "Settings.Initialize()". LogException also shows a notification and may post the
                // error to Discord.
                Helper.LogException(ex, $"{nameof(Settings).Replace("Essential.", "")}.{nameof(Initialize)}()");
            }
        }

        /// <summary>
        /// Retrieves the default volume percentage for playing chime sound. Get/Set capable.
        /// </summary>
        public static int VolumePercentage
        {
            // Dividing by 100f keeps the fraction, so 75 becomes 0.75f. Integer division would
            // give 0. The getter multiplies back and rounds to the nearest int.
            get => (int)System.Math.Round(_volume * 100);
            // _volume's initializer runs after Volume's because it comes later in the class, so
            // _volume starts at 1.0f. If it were declared above Volume, it would read 0.
            set => _volume = value / 100f;
        }
        /// <summary>
        /// Holds the volume as a fraction, where 100 percent is 1.0f. Values outside 0 to 100 are
        /// not clamped, so 150 becomes 1.5f. It starts at the default Volume.
        /// </summary>
        public static float _volume = Volume / 100f;

        /// <summary>
        /// Going through the property keeps _volume and VolumePercentage in step. SetVolume(80)
        /// stores 0.8f and logs "Volume set to 80% (0.8f)".
        /// </summary>
        public static void SetVolume(int percentage)
        {
            VolumePercentage = percentage;
            Game.LogTrivial($"Volume set to {VolumePercentage}% ({_volume}f)");
        }
    }
}
