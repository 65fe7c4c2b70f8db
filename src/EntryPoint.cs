/*
 * Starts and stops the plugin. Main exits early when files are missing or the audio library is
 * outdated; otherwise it loads settings, update checks and XML data before starting each subsystem
 * in turn and registering the progress bar. OnUnload announces the unload, resets the player's
 * vehicle flags if the belt is fastened, and releases the audio device.
 */
using Rage;
using Seatbelt.Other;
using Seatbelt.Essential;
using Seatbelt.Systems;
using NAudio.Wave;
using System.Threading;
using System.Windows.Forms;
using System;

namespace Seatbelt
{
    public static class EntryPoint
    {
        public static void Main()
        {
            try
            {
                // Returning here skips every initializer below, so no subsystem starts with
                // missing dependencies.
                if (Helper.missingFiles.Count > 0 || Helper.OutdatedAudioLibrary())
                    return;

                // Settings load first, so the initializers after it run once settings are loaded.
                Settings.Initialize();
                UpdateChecker.Initialize();
                XMLReader.Initialize();
                Helper.VerifyDependencies();
                Helper.InitializeFreezeFix();
                Testing.Initalize();
                Toggling.Initialize();
                Chiming.Initialize();
                Symbol.Initialize();
                Ejection.Initialize();
                Helper.progressBarPool.Add(Helper.progressBar);
            }
            catch (ThreadAbortException) { }
            catch (Exception e) { Helper.LogException(e, "EntryPoint.Main()"); }
        }

        public static void OnUnload(bool Exit)
        {
            try
            {
                Game.LogTrivial("Plugin was stopped or unloaded");
                Game.DisplayNotification("commonmenu", "shop_garage_icon_a", Helper.assemblyName, "~y~Unloaded", "By Jordan Example.");
                // Sets both flags back to true only while the belt is recorded as fastened.
                if (Helper.isSeatbeltFastened)
                {
                    Helper.MainPlayer.CanBePulledOutOfVehicles = true;
                    Helper.MainPlayer.CanFlyThroughWindshields = true;
                }
                // The device is stopped before it is disposed, and this step is skipped when no
                // device exists.
                if (Helper.outputDevice != null)
                {
                    Helper.outputDevice.Stop();
                    Helper.outputDevice.Dispose();
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception) { }
        }
    }
}
