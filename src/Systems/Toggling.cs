/*
 * Runs a fiber that, each tick, handles the seatbelt key, the hold-to-fasten progress bar and the
 * rules for leaving a car while belted. The fiber's captured locals keep state across ticks:
 * pressCount and timerCount for the double-press quick exit, duration for how long fastening
 * takes, and allowNotification for the failed-exit hint. With PressToFasten a press toggles the
 * belt at once; otherwise unfastening is instant and fastening needs the key held until the
 * progress bar fills. The belt state lives in Helper and is shared with Chiming, Symbol and
 * Ejection, and this fiber requests the chime stop and clears the indicator once the belt is
 * fastened.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using RAGENativeUI;
using Rage;
using Rage.Native;
using Seatbelt.Essential;

namespace Seatbelt.Systems
{
    internal static class Toggling
    {
        internal static void Initialize()
        {
            int pressCount = 0;
            int timerCount = 0;
            int duration = 0;
            bool allowNotification = false;

            GameFiber.StartNew(delegate ()
            {
                try
                {
                    while (true)
                    {
                        GameFiber.Yield();
                        // Renewed on every tick while fastened, so the game's own exit control
                        // stays blocked and leaving goes through the double-press logic below.
                        if (Helper.isSeatbeltFastened)
                            Game.DisableControlAction(0, GameControl.VehicleExit, true);

                        if (Helper.MainPlayer.IsInAnyVehicle(false))
                        {
                            // Speed is scaled by 2.2 before the thresholds: a Speed of 20 gives
                            // 44, which falls in the 2250 ms band.
                            float speed = Helper.MainPlayer.CurrentVehicle.Speed * 2.2f;
                            if (speed <= 5f)
                                duration = 1500;
                            else if (speed <= 62f)
                                duration = 2250;
                            else
                                duration = 3000;
                        }

                        if (Helper.MainPlayer.Exists())
                        {
                            // Leaving the car by any route clears the belt, so it never stays
                            // fastened on foot.
                            if (Helper.MainPlayer.IsOnFoot && Helper.isSeatbeltFastened)
                                Helper.isSeatbeltFastened = false;

                            if (Settings.AllowController && UIMenu.IsUsingController)
                                Game.DisableControlAction(0, GameControl.Phone, true);

                            // && binds before ||, so the keyboard key always counts and the
                            // controller button counts only when AllowController is set.
                            bool pressedButton = Game.IsKeyDown(Settings.SeatbeltKey) || Game.IsControllerButtonDown(Settings.SeatbeltControllerKey) && Settings.AllowController;
                            // A frame on which Game.IsKeyDown reports right Alt (RMenu) skips the
                            // toggle.
                            if (Helper.MainPlayer.IsInAnyVehicle(false)
                                && Helper.MainPlayer.CurrentVehicle.IsCar
                                && !Helper.isBlacklistedVehicle
                                && !Game.IsKeyDown(Keys.RMenu))
                            {
                                // pressCount reaches 2 through the quick exit below, so on a later
                                // tick in the car this branch runs as if pressed: the belt is
                                // released in hold mode, toggled in press mode, and the count
                                // reset.
                                if (pressedButton || pressCount == 2)
                                {
                                    // In hold mode this is the zero point of the progress bar
                                    // computed at the percentage update below.
                                    Helper.startedApplyingTime = Game.GameTime;
                                    if (Settings.ControllerVibration && UIMenu.IsUsingController)
                                        NativeFunction.Natives.SetPadShake(0, 2000, Helper.MainPlayer.CurrentVehicle.Speed / 2.2f);

                                    // The sound follows the state before the change; in hold mode
                                    // the Fasten sound starts on the press and is stopped if the
                                    // hold is cancelled.
                                    if (Helper.isSeatbeltFastened)
                                        Helper.Unfasten.Play();
                                    else
                                        Helper.Fasten.Play();

                                    if (Settings.SeatbeltInteractionAnimation)
                                        Helper.MainPlayer.Tasks.PlayAnimation(new AnimationDictionary("clothingtie"), "try_tie_positive_d", 1000, 2f, 1.5f, 0f, AnimationFlags.UpperBodyOnly | AnimationFlags.SecondaryTask);

                                    // Hold mode: unfastening happens at once, while fastening only
                                    // sets allowFastening so the progress block below takes over
                                    // on the next checks.
                                    if (!Settings.PressToFasten)
                                    {
                                        if (Helper.isSeatbeltFastened)
                                        {
                                            Helper.isSeatbeltFastened = false;
                                            Helper.MainPlayer.CanBePulledOutOfVehicles = true;
                                            Helper.MainPlayer.CanFlyThroughWindshields = true;
                                            if (Settings.SeatbeltInteractionNotification)
                                                Game.DisplayNotification("Seatbelt ~r~Unfastened");
                                            Game.LogTrivial("Seatbelt unfastened");
                                        }
                                        else
                                            Helper.allowFastening = true;
                                    }
                                    else
                                    {
                                        // Press mode: the belt flips at once, and the pull-out and
                                        // windshield flags always take the opposite of the new
                                        // state.
                                        Helper.isSeatbeltFastened = !Helper.isSeatbeltFastened;
                                        Helper.MainPlayer.CanBePulledOutOfVehicles = !Helper.isSeatbeltFastened;
                                        Helper.MainPlayer.CanFlyThroughWindshields = !Helper.isSeatbeltFastened;

                                        if (Settings.SeatbeltInteractionNotification)
                                            Game.DisplayNotification("Seatbelt " + (Helper.isSeatbeltFastened ? "~b~Fastened" : "~r~Unfastened"));
                                        Game.LogTrivial("Seatbelt " + (Helper.isSeatbeltFastened ? "fastened" : "unfastened"));

                                        // Fixes chimes constantly playing if fastened very shortly after starting chime
                                        GameFiber.Wait(1000);

                                        if (Helper.isChiming)
                                            Helper.requestedStop = true;
                                    }
                                    pressCount = 0;
                                }
                            }
                            // Runs on every tick while a hold is in progress, redrawing the bar
                            // from the time elapsed since the press.
                            if (Helper.allowFastening && !Settings.PressToFasten)
                            {
                                uint time = Game.GameTime;
                                Helper.progressBarPool.Draw();
                                // With duration 2250 and 1125 ms gone, the bar reads 0.5; it
                                // reaches 1 at 2250 ms.
                                Helper.progressBar.Percentage = (float)(time - Helper.startedApplyingTime) / duration;
                                // Releasing the key, or the controller button when it is allowed,
                                // before the bar fills cancels the fastening. This is checked
                                // first, so a fastening once done stays done.
                                if (!Game.IsKeyDownRightNow(Settings.SeatbeltKey) && !(Settings.AllowController && Game.IsControllerButtonDownRightNow(Settings.SeatbeltControllerKey)))
                                {
                                    Helper.Fasten.Stop();
                                    Helper.allowFastening = false;
                                    Helper.isSeatbeltFastened = false;
                                    Helper.progressBar.Percentage = 0f;
                                    Game.LogTrivial("Fastening cancelled");
                                }
                                else if (Helper.progressBar.Percentage >= 1f)
                                {
                                    // The bar is zeroed so the next fastening starts empty.
                                    Helper.progressBar.Percentage = 0f;
                                    Helper.allowFastening = false;
                                    Helper.MainPlayer.CanBePulledOutOfVehicles = false;
                                    Helper.MainPlayer.CanFlyThroughWindshields = false;

                                    // The indicator is cleared here at once instead of waiting for
                                    // the Symbol fiber's next check.
                                    if (Helper.isIndicatorShowing)
                                    {
                                        Symbol.ClearIndicator();
                                        Game.LogTrivial("Cleared seatbelt indicator");
                                    }

                                    Helper.isSeatbeltFastened = true;
                                    Game.LogTrivial("Seatbelt fastened");
                                    if (Settings.SeatbeltInteractionNotification)
                                        Game.DisplayNotification("Seatbelt ~b~Fastened");

                                    // The stop is carried out by the loop stream when the chime
                                    // clip next reaches its end.
                                    if (Helper.isChiming)
                                        Helper.requestedStop = true;
                                }
                            }
                            if (Helper.MainPlayer.IsInAnyVehicle(false))
                            {
                                if (Helper.isSeatbeltFastened)
                                {
                                    // 15.909091 times 2.2 is 35, the highest speed at which a
                                    // belted exit is allowed.
                                    if (Helper.MainPlayer.CurrentVehicle.Speed <= 15.909091f)
                                    {
                                        // Each exit press adds one; two presses within the window
                                        // trigger the quick exit.
                                        if (Helper.exitKeyDown)
                                            pressCount++;

                                        // The second press must come while timerCount is at most
                                        // 30 ticks after the first; the counter then restarts for
                                        // the next attempt.
                                        if (pressCount == 2 && timerCount <= 30)
                                        {
                                            Game.LogTrivial("Player exiting through quick exit method");
                                            Helper.MainPlayer.Tasks.LeaveVehicle(Settings.LeaveDoorOpenOnQuickExit ? LeaveVehicleFlags.LeaveDoorOpen : LeaveVehicleFlags.None);
                                            timerCount = 0;
                                        }
                                        // timerCount advances only while exactly one press is
                                        // pending, including the tick of that press.
                                        if (pressCount == 1)
                                            timerCount++;

                                        // After 31 pending ticks the lone press is dropped, and
                                        // allowNotification is armed for the next exit press.
                                        if (timerCount > 30)
                                        {
                                            pressCount = 0;
                                            timerCount = 0;
                                            allowNotification = true;
                                        }
                                    }
                                    // Above that speed the exit is refused, and the player is told
                                    // why when the setting is on.
                                    else if (Settings.TooFastNotification && Helper.exitKeyDown)
                                    {
                                        Game.DisplayHelp("~BLIP_INFO_ICON~  You are going ~y~too fast~s~ to exit", 5000);
                                        Game.LogTrivial("Displayed too fast notification");
                                    }

                                    if (Settings.FailedExitNotification)
                                    {
                                        if (Helper.exitKeyDown)
                                        {
                                            // A separate fiber waits 400 ms so this loop keeps
                                            // running; the hint shows only if an earlier lone
                                            // press timed out and arms allowNotification, and
                                            // showing it disarms it again.
                                            GameFiber.StartNew(delegate ()
                                            {
                                                GameFiber.Wait(400);
                                                if (allowNotification)
                                                {
                                                    Game.DisplayHelp("~BLIP_INFO_ICON~  Your seatbelt is ~y~fastened", 5000);
                                                    Game.LogTrivial("Displayed failed exit notification");
                                                    allowNotification = false;
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Do nothing
                }
                catch (Exception e)
                {
                    Helper.LogException(e, "Toggling.Initialize() GF1");
                }
            }, "Toggling.Initialize() GF1");
        }
    }
}
