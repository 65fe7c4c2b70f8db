using NAudio.Wave;
using Rage;
using Rage.Native;
using RAGENativeUI.Elements;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;

namespace Seatbelt.Essential
{
    internal static class Helper
    {
        internal static readonly string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        internal static bool isSeatbeltFastened = false;
        internal static bool isChiming = false;
        internal static bool isIndicatorShowing = false;
        internal static bool requestedStop = false;
        internal static bool allowFastening = false;
        internal static uint startedApplyingTime = 0;
        internal static List<string> blacklistedVehicles = new List<string>();
        internal static readonly List<string> missingFiles = new List<string>();

        internal static WaveOutEvent outputDevice;
        internal static AudioFileReader audioFileReader;
        internal static SoundPlayer Fasten;
        internal static SoundPlayer Unfasten;

        internal static TimerBarPool progressBarPool = new TimerBarPool();
        internal static BarTimerBar progressBar = new BarTimerBar("Fastening seatbelt...");
        internal static Texture SymbolTexture;

        /// <summary>
        /// Gets the main player
        /// </summary>
        internal static Ped MainPlayer { get { return Game.LocalPlayer.Character; } }

        /// <summary>
        /// Checks if the disabled vehicle exit control was just pressed.
        /// </summary>
        internal static bool exitKeyDown
        {
            get
            {
                return NativeFunction.Natives.IsDisabledControlJustPressed<bool>(0, 75);
            }
        }

        /// <summary>
        /// Checks if the vehicle is in the blacklist.
        /// </summary>
        internal static bool isBlacklistedVehicle { get { return blacklistedVehicles.Contains(MainPlayer.CurrentVehicle.Model.Name); } }

        /// <summary>
        /// Creates a new instance of <see cref="Random"/> seeded with the current millisecond.
        /// </summary>
        internal static Random Rand { get { return new Random(DateTime.Now.Millisecond); } }

        /// <summary>
        /// Checks whether if the assembly version is the required version or not.<br />
        /// If not, display it to the player that the assembly requires be updated and unload the plugin.<br />
        /// Returns true or false depending on whether the assembly version is outdated or not.
        /// </summary>
        internal static bool OutdatedAudioLibrary()
        {
            string audioLibraryVersion = FileVersionInfo.GetVersionInfo($"NAudio.dll").FileVersion;
            audioLibraryVersion = audioLibraryVersion.Remove(audioLibraryVersion.Length - 2, 2);
            // On a mismatch the plugin unloads itself here, but the method still returns true so
            // the caller can stop its own startup.
            if (audioLibraryVersion != "2.2.1")
            {
                Game.DisplayNotification("commonmenu", "mp_alerttriangle", assemblyName, "~r~Missing files!",
                                    $"You are using NAudio ~r~v{audioLibraryVersion}~s~! You need NAudio ~g~v2.2.1~s~ to use Seatbelt!");
                Game.LogTrivial($"Player is using NAudio {audioLibraryVersion} instead of required NAudio v2.2.1");
                Game.UnloadActivePlugin();
            }
            return audioLibraryVersion != "2.2.1";
        }

        /// <summary>
        /// Gathers every missing file into missingFiles before reporting, so the player sees all of
        /// them in one notification rather than one per restart. The sound and image paths come
        /// from Settings, so Settings.Initialize must run first.
        /// </summary>
        internal static void VerifyDependencies()
        {
            if (!File.Exists("NAudio.dll"))
            {
                missingFiles.Add("NAudio.dll");
            }

            if (!File.Exists("NAudio.Core.dll"))
            {
                missingFiles.Add("NAudio.Core.dll");
            }

            if (!File.Exists("NAudio.WinMM.dll"))
            {
                missingFiles.Add("NAudio.WinMM.dll");
            }

            if (!File.Exists("NAudio.Wasapi.dll"))
            {
                missingFiles.Add("NAudio.Wasapi.dll");
            }

            // Each sound name from the ini is used as a file name without its extension, so a
            // value that does not match a file on disk shows up as missing.
            if (File.Exists($@"plugins\Seatbelt Media\Chimes\{Settings.ChimeSound}.wav"))
            {
                Fasten = new SoundPlayer($@"plugins\Seatbelt Media\Chimes\{Settings.ChimeSound}.wav");
            }
            else
            {
                missingFiles.Add($"{Settings.ChimeSound}.wav");
            }

            if (File.Exists($@"plugins\Seatbelt Media\Fastening\{Settings.FastenSound}.wav"))
            {
                // The fastening sound is assigned to Fasten after the chime block, so when both
                // files exist Fasten ends up holding this one.
                Fasten = new SoundPlayer($@"plugins\Seatbelt Media\Fastening\{Settings.FastenSound}.wav");
            }
            else
            {
                missingFiles.Add($"{Settings.FastenSound}.wav");
            }

            if (File.Exists($@"plugins\Seatbelt Media\Unfastening\{Settings.UnfastenSound}.wav"))
            {
                Unfasten = new SoundPlayer($@"plugins\Seatbelt Media\Unfastening\{Settings.UnfastenSound}.wav");
            }
            else
            {
                missingFiles.Add($"{Settings.UnfastenSound}.wav");
            }

            if (File.Exists(@"plugins\Seatbelt Media\Images\SeatbeltSymbol.png"))
            {
                SymbolTexture = Game.CreateTextureFromFile(@"plugins\Seatbelt Media\Images\SeatbeltSymbol.png");
            }
            else
            {
                missingFiles.Add("SeatbeltSymbol.png");
            }

            // The header text is stripped again when logging, so the log holds only the list of
            // files.
            string missingMessage = "You are missing:\n~y~";
            // If any file is missing, the plugin is unloaded. Sound players and the texture that
            // did load are left assigned.
            if (missingFiles.Count > 0)
            {
                foreach (string file in missingFiles)
                {
                    missingMessage += $"- {file}\n";
                }
                Game.DisplayNotification("commonmenu", "mp_alerttriangle", assemblyName, "~r~Missing files!", missingMessage);
                Game.LogTrivial($"Missing files: {missingMessage.Replace("You are missing:\n~y~", "")}");
                Game.UnloadActivePlugin();
            }
        }

        internal static void InitializeFreezeFix()
        {
            // The two natives are called once and their results are discarded. Any exception they
            // throw is swallowed, so this never stops startup.
            try
            {
                NativeFunction.Natives.IsDisabledControlJustPressed<bool>(0, 75);
                NativeFunction.Natives.IsUsingKeyboardAndMouse<bool>(0);
            }
            catch (Exception) { return; }
        }

        /// <summary>
        /// Retrieves the position in front of the specified ped.
        /// </summary>
        /// <param name="ped"></param>
        /// <param name="offset"></param>
        /// <returns>
        /// A position in front of the specified ped.
        /// </returns>
        internal static Vector3 GetFrontOffset(Ped ped, float offset)
        {
            // The unit vector runs from the ped's rear to its front. Scaling it by offset and
            // adding FrontPosition gives a point that far beyond the front. A negative offset
            // moves the point back toward the ped.
            Vector3 direction = ped.FrontPosition - ped.RearPosition;
            direction.Normalize();
            return direction * offset + ped.FrontPosition;
        }

        /// <summary>
        /// Logs an exception output, as well as the stack trace and send to Discord webhook.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="location"></param>
        internal static void LogException(Exception ex, string location)
        {
            // The exception is logged locally and shown to the player before the network report,
            // so a failed POST still leaves a record.
            Game.LogTrivial($"{ex} at {location}");
            Game.DisplayNotification("commonmenu", "mp_alerttriangle", assemblyName,
                                      "~r~Issue detected!", "Please report the issue to Obraro.");
            LogToDiscord(ex, location);
        }

        /// <summary>
        /// Used to POST data to a Discord webhook.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="location"></param>
        internal static void LogToDiscord(Exception ex, string location)
        {
            try
            {
                // Reports are sent only when the player has not opted out and is on the published
                // version, or on early access. If the update check failed, OnlineVersion stays
                // empty and nothing is sent unless early access is on.
                if (!Settings.DisableAutomaticErrorReporting)
                {
                    if (UpdateChecker.LocalVersion == UpdateChecker.OnlineVersion || Settings.EarlyAccess)
                    {
                        // Each exception type is sent at most once per session because its name is
                        // added to exceptionBlacklist after a successful POST.
                        // FileNotFoundException is never sent.
                        if (ex.GetType().Name != "FileNotFoundException" && !exceptionBlacklist.Contains(ex.GetType().Name))
                        {
                            // Early access builds report their version with the suffix, for
                            // example "1.2.3-beta".
                            string LocalVersion = Settings.EarlyAccess ? UpdateChecker.LocalVersion + Settings.EarlyAccessVersion : UpdateChecker.LocalVersion;

                            var webHook = "https://discord.com/api/webhooks/WEBHOOK_ID/WEBHOOK_TOKEN";
                            var pair = new NameValueCollection
                        {
                            { "username", $"{assemblyName} v{LocalVersion}" },
                            { "content", $"**Exception Type**" +
                                                $"```fix\n{ex.GetType()}```\n" +
                                                $"**Stack Trace**```\n{ex}\n```\n" +
                                                $"**Message**```\n{ex.Message}\n```\n" +
                                                $"**Location**\n```prolog\n{location}```" }
                        };

                            POST(webHook, pair);
                            // This runs only if POST did not throw. A failed upload is caught
                            // below, so the same type can be tried again later.
                            exceptionBlacklist.Add(ex.GetType().Name);

                            Game.LogTrivial("Sent exception message to Discord webhook");
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                Game.LogTrivial(webException.Message);
            }
            catch (Exception otherException)
            {
                Game.LogTrivial(otherException.Message);
            }
        }

        /// <summary>
        /// Used to encode and POST a Discord webhook message.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="pair"></param>
        public static byte[] POST(string uri, NameValueCollection pair)
        {
            using (WebClient wb = new WebClient())
            {
                // Tildes are removed from the URI before sending. The values are sent
                // form-encoded, and the call blocks until the response arrives.
                return wb.UploadValues(uri.Replace("~", ""), pair);
            }
        }

        /// <summary>
        /// Used to play a .wav file from the main Seatbelt plugin folder.
        /// </summary>
        /// <param name="file"></param>
        public static void Play(string file)
        {
            // The path is relative to the Seatbelt Media folder, for example
            // "Fastening\SEATBELT_FASTEN.wav". If the file is missing, nothing plays and no error
            // is raised.
            if (File.Exists($@"plugins\Seatbelt Media\{file}"))
            {
                SoundPlayer p = new SoundPlayer($@"plugins\Seatbelt Media\{file}");
                // Load reads the file synchronously before Play starts it asynchronously. A new
                // player is created for every call.
                p.Load();
                p.Play();
            }
        }

        /// <summary>
        /// Validates whether the user input on seat belt settings are valid. If not, the value will not be changed.
        /// </summary>
        /// <param name="input"></param>
        internal static bool IsInputValid(string input)
        {
            // Only characters that are digits are accepted, so signs, decimal points and spaces
            // are rejected. An empty string passes because it contains no non-digit character.
            if (input.Where(c => !char.IsDigit(c)).Any())
            {
                Game.DisplayNotification("Invalid input");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Retrieves the active audio name depending on the type of sound and type of retrieval method.<br />
        /// The audio will be converted and returned depending on the type of retrieval method.<br />
        /// For example, if Friendly was used, it'll turn "SEATBELT_FASTEN_02" to "Fasten 2". If Technical was used, it will return "SEATBELT_FASTEN_02".
        /// </summary>
        /// <param name="soundType"></param>
        /// <param name="retrieveType"></param>
        internal static string GetActiveAudioName(SoundType soundType, RetrieveType retrieveType)
        {
            // The mapping holds only the keys for the requested sound type, which decides which of
            // the settings below can match.
            Dictionary<string, string> mapping = GenerateMappingDictionary(soundType);

            switch (retrieveType)
            {
                case RetrieveType.Friendly:
                    // ChimeSound is looked up first for every sound type. Chime keys exist only in
                    // the chime mapping, so for Fasten or Unfasten this lookup misses and the
                    // checks fall through.
                    if (mapping.TryGetValue(Settings.ChimeSound, out string value))
                        return value;
                    else if (mapping.TryGetValue(Settings.FastenSound, out value) && soundType == SoundType.Fasten)
                        return value;
                    else if (mapping.TryGetValue(Settings.UnfastenSound, out value) && soundType == SoundType.Unfasten)
                        return value;
                    // When no setting matches the mapping, for example an ini value not in the
                    // table, the method falls through to the first name after the switch.
                    break;

                case RetrieveType.Technical:
                    switch (soundType)
                    {
                        case SoundType.Chime:
                            return Settings.ChimeSound;
                        case SoundType.Fasten:
                            return Settings.FastenSound;
                        case SoundType.Unfasten:
                            return Settings.UnfastenSound;
                        default:
                            return "Invalid sound type";
                    }

                // Turns the friendly text shown in the menu back into its technical key.
                case RetrieveType.SelectedItem:
                    switch (soundType)
                    {
                        case SoundType.Chime:
                            return GetSelectedItem(soundType, SettingsMenu.ChimeSound.SelectedItem);
                        case SoundType.Fasten:
                            return GetSelectedItem(soundType, SettingsMenu.FastenSound.SelectedItem);
                        case SoundType.Unfasten:
                            return GetSelectedItem(soundType, SettingsMenu.UnfastenSound.SelectedItem);
                        default:
                            return "Invalid sound type";
                    }

                default:
                    return "None";
            }

            // Reached only when Friendly finds no match. It returns the friendly name of the first
            // sound of the requested type.
            return mapping.Values.FirstOrDefault();
        }

        /// <summary>
        /// Retrieves the technical name of the selected item from the settings menu.
        /// </summary>
        /// <param name="soundType"></param>
        /// <param name="friendlyName"></param>
        internal static string GetSelectedItem(SoundType soundType, string friendlyName)
        {
            Dictionary<string, string> mapping = GenerateMappingDictionary(soundType);

            // FirstOrDefault on a dictionary yields a default pair whose Key is null when nothing
            // matches, so the ?? applies for unknown or null friendly names. If two keys shared a
            // friendly name, the first in enumeration order would win.
            return mapping.FirstOrDefault(pair => pair.Value == friendlyName).Key ?? "CHIME_CHEVROLET";
        }

        /// <summary>
        /// Generates a new dictionary used for mapping technical names to friendly names.
        /// </summary>
        /// <param name="soundType"></param>
        internal static Dictionary<string, string> GenerateMappingDictionary(SoundType soundType)
        {
            // An unknown sound type returns this empty dictionary, so every lookup on it misses.
            Dictionary<string, string> mapping = new Dictionary<string, string>();
            switch (soundType)
            {
                case SoundType.Chime:
                    // Keys are the ini and file names, and values are the menu labels. Both sides
                    // must stay unique for the reverse lookup in GetSelectedItem.
                    mapping = new Dictionary<string, string>
                    {
                        {"CHIME_ASTON_MARTIN", "Aston Martin"}, {"CHIME_AUDI", "Audi"},
                        {"CHIME_BMW", "BMW"}, {"CHIME_BMW_02", "BMW 2"},

                        {"CHIME_CHEVROLET", "Chevrolet"}, {"CHIME_CHRYSLER", "Chrysler"},
                        {"CHIME_DODGE", "Dodge"},

                        {"CHIME_FORD", "Ford"}, {"CHIME_FORD_02", "Ford 2"},

                        {"CHIME_HYUNDAI", "Hyundai"},
                        {"CHIME_MAZDA", "Mazda"}, {"CHIME_MAZDA_02", "Mazda 2"},
                        {"CHIME_MERCEDES", "Mercedes"},
                        {"CHIME_SUBARU", "Subaru"}, {"CHIME_TESLA", "Tesla"},
                        {"CHIME_MISC_01", "Misc 1"}
                    };
                    break;
                case SoundType.Fasten:
                    mapping = new Dictionary<string, string>
                    {
                        {"SEATBELT_FASTEN", "Fasten 1"}, {"SEATBELT_FASTEN_02", "Fasten 2"},
                    };
                    break;
                case SoundType.Unfasten:
                    mapping = new Dictionary<string, string>
                    {
                        {"SEATBELT_UNFASTEN", "Unfasten 1"}, {"SEATBELT_UNFASTEN_02", "Unfasten 2"}
                    };
                    break;
                default:
                    Game.LogTrivial("Invalid sound type");
                    break;
            }
            return mapping;
        }

        internal enum SoundType
        {
            Chime,
            Fasten,
            Unfasten
        };

        /// <summary>
        /// Can be Friendly, Technical or SelectedItem
        /// <br />Friendly example: "Fasten 2"
        /// <br />Technical example: "SEATBELT_FASTEN_02"
        /// <br />SelectedItem is reserved for when you just want to retrieve the selected item.
        /// </summary>
        internal enum RetrieveType
        {
            Friendly,
            Technical,
            SelectedItem
        };

        /// <summary>
        /// Holds the exception type names already sent this session. It is only ever added to,
        /// never cleared.
        /// </summary>
        private static readonly List<string> exceptionBlacklist = new List<string>();
    }
}
