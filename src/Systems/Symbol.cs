/*
 * Shows a seatbelt warning texture by subscribing DrawIndicator to Game.RawFrameRender, with
 * Helper.isIndicatorShowing recording whether it is subscribed. A fiber decides on each tick: in a
 * running car, unbelted, not blacklisted and with the indicator setting on, the symbol stays lit
 * at low speed and blinks while the chime plays; otherwise it is cleared. Toggling also calls
 * ClearIndicator as soon as fastening completes.
 */
using System;
using System.Drawing;
using System.Threading;
using Rage;
using Seatbelt.Essential;

namespace Seatbelt.Systems
{
    internal static class Symbol
    {
        internal static void DrawIndicator(object sender, GraphicsEventArgs e)
        {
            // The rectangle is 97 by 120 times the scale at the configured offsets; a scale of 0.5
            // gives 48.5 by 60.
            e.Graphics.DrawTexture(Helper.SymbolTexture, new RectangleF(Settings.IndicatorXOffset, Settings.IndicatorYOffset, 97f * (float)Settings.IndicatorScale, 120f * (float)Settings.IndicatorScale));
        }

        internal static void Initialize()
        {
            GameFiber.StartNew(delegate ()
            {
                try
                {
                    while (true)
                    {
                        GameFiber.Yield();
                        if (Helper.MainPlayer.IsInAnyVehicle(false)
                            && Helper.MainPlayer.CurrentVehicle.IsCar
                            && Helper.MainPlayer.CurrentVehicle.IsEngineOn
                            && !Helper.isSeatbeltFastened
                            && !Helper.isBlacklistedVehicle
                            && Settings.SeatbeltIndicator)
                        {
                            // 2.2727273 times 2.2 is 5, the same threshold at which Chiming
                            // requests the chime stop.
                            if (Helper.MainPlayer.CurrentVehicle.Speed <= 2.2727273f)
                            {
                                ShowIndicator();
                            }
                            else if (Helper.isChiming)
                            {
                                // Above that speed the symbol only blinks while the chime plays;
                                // with no chime, nothing changes and it keeps its previous state.
                                ShowIndicator();
                                // These waits hold this fiber for a full 1.5 second blink, so
                                // conditions are checked again only between blinks.
                                GameFiber.Wait(750);
                                ClearIndicator();
                                GameFiber.Wait(750);
                            }
                        }
                        else if (Helper.isIndicatorShowing)
                            ClearIndicator();
                    }
                }
                catch (ThreadAbortException)
                {
                    // Do nothing
                }
                catch (Exception e)
                {
                    Helper.LogException(e, "Symbol.Initialize() GF1");
                }
            }, "Symbol.Initialize() GF1");
        }

        internal static void ShowIndicator()
        {
            // The flag keeps DrawIndicator from being subscribed a second time on later ticks.
            if (!Helper.isIndicatorShowing)
            {
                Game.RawFrameRender += DrawIndicator;
                Helper.isIndicatorShowing = true;
            }
        }

        internal static void ClearIndicator()
        {
            // Unsubscribes without checking the flag; callers in Symbol and Toggling check
            // isIndicatorShowing first.
            Game.RawFrameRender -= DrawIndicator;
            Helper.isIndicatorShowing = false;
        }
    }
}
