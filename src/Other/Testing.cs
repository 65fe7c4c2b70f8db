/*
 * Only when Settings.EarlyAccess is on, starts a fiber that polls keys every tick as a debug aid:
 * with left Shift held, L flips a local show flag and K writes the seatbelt state, progress bar
 * percentage and fastening start time to the log while the player is in a vehicle.
 */
using System.Windows.Forms;
using Rage;
using Rage.Native;
using Seatbelt.Essential;


namespace Seatbelt.Other
{
    internal static class Testing
    {
        /// <summary>
        /// Reads CurrentVehicle, so it only yields a model display name while the player is in a
        /// vehicle.
        /// </summary>
        internal static string TestModelName => NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(Helper.MainPlayer.CurrentVehicle.Model);

        internal static void Initalize()
        {
            if (Settings.EarlyAccess)
            {
                GameFiber.StartNew(delegate ()
                {
                    bool show = true;
                    while (true)
                    {
                        GameFiber.Yield();

                        // Shift is checked as held right now, while L and K go through IsKeyDown,
                        // so each combination acts on the key press.
                        if (Game.IsKeyDownRightNow(Keys.LShiftKey))
                        {
                            if (Game.IsKeyDown(Keys.L))
                                show = !show;

                            if (Game.IsKeyDown(Keys.K))
                            {
                                if (Helper.MainPlayer.IsInAnyVehicle(false))
                                {
                                    Game.LogTrivial("================================================");
                                    Game.LogTrivial($"isSeatbeltFastened: {Helper.isSeatbeltFastened}");
                                    Game.LogTrivial($"PercentageTimer.Percentage: {Helper.progressBar.Percentage}");
                                    Game.LogTrivial($"startedApplyingTime: {Helper.startedApplyingTime}");
                                    Game.LogTrivial("================================================");
                                }
                            }
                        }
                    }
                }, "Testing.Initialize() GF1");
            }
        }
    }
}
