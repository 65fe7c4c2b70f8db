using System;
using System.Threading;
using Rage;
using Rage.Native;
using Seatbelt.Essential;

namespace Seatbelt.Systems
{
    /// <summary>
    /// Throws an unbelted player out of a non-blacklisted vehicle when its health drops sharply at
    /// speed.
    /// </summary>
    internal static class Ejection
    {
        internal static void Initialize()
        {
            // This starts at 0, so the first frame in a vehicle cannot trigger because health
            // cannot be below -30. It is refreshed on every frame in a vehicle and set back to 0
            // on foot, so only a drop within one frame in the same vehicle counts.
            float lastHealth = 0f;
            
            GameFiber.StartNew(delegate ()
            {
                try
                {
                    while (true)
                    {
                        GameFiber.Yield();
                        if (Helper.MainPlayer.IsInAnyVehicle(false))
                        {
                            if (!Helper.isSeatbeltFastened)
                            {
                                if (!Helper.isBlacklistedVehicle)
                                {
                                    // A drop of more than 30 health in one frame while at 10 or
                                    // more counts as a crash. For example, 1000 to 960 at speed 12
                                    // ejects the player.
                                    if (Helper.MainPlayer.CurrentVehicle.Health < lastHealth - 30f && Helper.MainPlayer.CurrentVehicle.Speed >= 10f)
                                    {
                                        lastHealth = Helper.MainPlayer.CurrentVehicle.Health;
                                        // Moving the player 3 units ahead takes them out of the
                                        // seat before the 4000 ms ragdoll.
                                        Helper.MainPlayer.Position = Helper.GetFrontOffset(Helper.MainPlayer, 3f);
                                        NativeFunction.Natives.SetPedToRagdoll(Helper.MainPlayer, 4000, 4000, 0, false, false, false);
                                        Helper.isSeatbeltFastened = false;
                                        Game.LogTrivial("Player has been ejected");
                                    }
                                }
                            }
                            // The player may no longer be in a vehicle after the ejection,
                            // so this is checked again before reading CurrentVehicle.
                            if (Helper.MainPlayer.IsInAnyVehicle(false))
                                lastHealth = Helper.MainPlayer.CurrentVehicle.Health;
                        }
                        else
                            lastHealth = 0f;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Do nothing
                }
                catch (Exception e)
                {
                    Helper.LogException(e, "Ejection.Initialize() GF1");
                }
            }, "Ejection.Initialize() GF1");
        }
    }
}
