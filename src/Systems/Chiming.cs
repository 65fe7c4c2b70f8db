using System;
using System.Threading;
using System.IO;
using NAudio.Wave;
using Rage;
using Seatbelt.Essential;
using Seatbelt.Other;


namespace Seatbelt.Systems
{
    /// <summary>
    /// Starts the chime fiber; the engine, speed and fastened checks it makes are listed on the
    /// lines below.
    /// </summary>
    internal static class Chiming
    {
        internal static void Initialize()
        {
            // Without this file no reader or output device is created, and the loop below never
            // starts a chime because it checks for the same file.
            if (File.Exists(@"plugins\Seatbelt Media\Chimes\" + Settings.ChimeSound + ".wav"))
            {
                Helper.audioFileReader = new AudioFileReader(@"plugins\Seatbelt Media\Chimes\" + Settings.ChimeSound + ".wav");
                Helper.outputDevice = new WaveOutEvent();
                // Starts at -1. If a later MmException is caught, it becomes 0 and this method
                // runs again on that device.
                Helper.outputDevice.DeviceNumber = deviceNumber;
                Helper.audioFileReader.Volume = Settings._volume;
            }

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
                            && !Helper.isBlacklistedVehicle
                            && File.Exists(@"plugins\Seatbelt Media\Chimes\" + Settings.ChimeSound + ".wav"))
                        {
                            // Starting needs at least 11.363636 and stopping needs at most
                            // 2.2727273, so speeds in between never toggle the chime. With speed
                            // in m/s scaled by 2.2, that is 25 and 5. The isChiming check stops a
                            // second Init while one loop is already playing. A disabled chime never
                            // starts.
                            if (Helper.MainPlayer.CurrentVehicle.Speed >= 11.363636f && !Helper.isChiming && !Helper.isSeatbeltFastened && !Settings.DisableChime)
                            {
                                // This sets the reader to the vehicle's linked chime before it is
                                // wrapped, or to the chime from the settings without a link.
                                XMLReader.GetLinkedChime();

                                // Set the stream as looped
                                var loopStream = new InfiniteLoopStream(Helper.audioFileReader);

                                // Initialize the output device and start playback
                                Helper.outputDevice.Init(loopStream);
                                Helper.outputDevice.Play();

                                Helper.isChiming = true;
                                Helper.requestedStop = false; // Reset the flag
                                Game.LogTrivial("Starting chime");

                            }
                            else if (Helper.MainPlayer.CurrentVehicle.Speed <= 2.2727273f && Helper.isChiming)
                            {
                                // This only sets a flag. Playback stops once InfiniteLoopStream
                                // reaches the end of the clip, so the chime always finishes its
                                // current pass.
                                Helper.requestedStop = true; // Set the flag to stop the playback
                            }
                        }

                        if (Helper.isChiming)
                        {
                            // Leaving the car, dying, turning off the engine or being in a non-car
                            // all request a stop even when the speed check above cannot run.
                            if ((Helper.MainPlayer.IsOnFoot || Helper.MainPlayer.IsDead) ||
                           (Helper.MainPlayer.IsInAnyVehicle(false) && !Helper.MainPlayer.CurrentVehicle.IsEngineOn) ||
                           (Helper.MainPlayer.IsInAnyVehicle(false) && !Helper.MainPlayer.CurrentVehicle.IsCar))
                                Helper.requestedStop = true;
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Do nothing
                }
                catch (NAudio.MmException ex)
                {
                    // Any MmException ends the loop. When the default device failed, the chime
                    // starts again on the alternative device.
                    if (deviceNumber == -1) // Default device (-1) failed
                    {
                        Game.LogTrivial(ex.ToString());
                        Game.LogTrivial("Error occurred with default device ID (-1). Trying alternative device.");
                        deviceNumber = 0; // Alternative device
                        Game.LogTrivial("Utilizing secondary device ID 0");
                        Initialize();
                    }
                    else // Both device IDs failed
                    {
                        Game.LogTrivial("Error occurred with secondary device ID (0)");
                        Helper.LogException(ex, "Chiming.Initialize() GF1 (Device ID: 0)");
                    }
                }
                catch (Exception e)
                {
                    Helper.LogException(e, "Chiming.Initialize() GF1");
                }
            }, "Chiming.Initialize() GF1");
        }

        

        // The purpose is to increment on device id errors
        private static int deviceNumber = -1;
    }
}
