/*
 * Asks the LCPDFR download API for the plugin's published version and compares it with the
 * assembly's three-part version. It then shows a notification and logs the outcome. Initialize
 * returns true whenever the two strings differ. Helper.LogToDiscord also reads both strings and
 * posts only when they match or early access is on, so until this check runs no report is sent.
 */
using Rage;
using System;
using System.Net;
using System.Reflection;
using static Seatbelt.Essential.Helper;

namespace Seatbelt.Essential
{
    internal static class UpdateChecker
    {
        internal static string OnlineVersion = string.Empty;
        internal static string LocalVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// The field is typed as Enum and stays null until a download succeeds.
        /// </summary>
        internal static Enum versionState;

        private enum VersionState
        {
            Latest,
            Outdated,
            Unstable
        }

        /// <summary>
        /// Initializes to check if there is an update for the plugin.
        /// </summary>
        internal static bool Initialize()
        {
            #region UPDATECHECKER
            // This sets the process-wide protocol before the request, so it also applies to the
            // later webhook POST in Helper.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                try
                {
                    // Trim strips surrounding whitespace, such as a trailing newline, so the
                    // comparison with LocalVersion is exact.
                    OnlineVersion = wc.DownloadString($"https://www.lcpdfr.com/applications/downloadsng/interface/api.php?do=checkForUpdates&fileId=38733&textOnly=1").Trim();
                    // EarlyAccess takes priority over the comparison and gives Unstable even when
                    // the versions match.
                    versionState = Settings.EarlyAccess ? VersionState.Unstable : 
                                       LocalVersion == OnlineVersion ? VersionState.Latest : VersionState.Outdated;
                }
                catch (WebException ex)
                {
                    // Only WebException is caught. OnlineVersion stays empty and versionState
                    // keeps its previous value, while other exceptions reach the caller.
                    Game.LogTrivial($"Failed to check for updates {ex.Message}");
                }
            }

            switch (versionState)
            {
                case VersionState.Latest:
                    Game.DisplayNotification("commonmenu", "shop_box_tick",
                        assemblyName,
                        $"~y~v{LocalVersion} ~c~by Obraro", "Putting seatbelt on...");
                    break;
                case VersionState.Outdated:
                    Game.DisplayNotification("commonmenu", "mp_alerttriangle", assemblyName,
                                            $"~y~v{LocalVersion} ~c~by Obraro", $"Found update ~g~v{OnlineVersion} ~s~available for you!");
                    break;
                case VersionState.Unstable:
                    Game.DisplayNotification("commonmenu", "shop_box_tick",
                        assemblyName,
                        $"~y~v{LocalVersion}{Settings.EarlyAccessVersion} ~c~by Obraro", "Early access ready for use.");
                    break;
                // This branch is reached when versionState is still null because no download has
                // succeeded.
                default:
                    Game.DisplayNotification("commonmenu", "mp_alerttriangle",
                        assemblyName,
                        $"~y~v{LocalVersion} ~c~by Obraro", "~r~Possible network error.");
                    break;
            }
            Game.LogTrivial($"Version state: {versionState} | Local: v{(Settings.EarlyAccess ? LocalVersion + Settings.EarlyAccessVersion : LocalVersion)} | Online: v{OnlineVersion}");
            // This also returns true when the download failed, because an empty OnlineVersion
            // never equals LocalVersion.
            return LocalVersion != OnlineVersion;
            #endregion
        }
    }
}
