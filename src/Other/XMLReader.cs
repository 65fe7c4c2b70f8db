/*
 * Loads plugins/Seatbelt Media/vehicles.xml into static fields, logs every chime-to-vehicle link,
 * and adds each BlacklistedVehicles entry to Helper.blacklistedVehicles; any failure while loading
 * is logged rather than thrown. GetLinkedChime then walks the cached chime nodes to pick the chime
 * for the player's current vehicle and opens a new AudioFileReader for it in the shared Helper
 * field with the configured volume. Initialize has to run first for links to apply; until it
 * succeeds the empty node list leaves every vehicle on the settings chime.
 */
using System;
using System.Linq;
using System.Xml;
using NAudio.Wave;
using Rage;
using Seatbelt.Essential;

namespace Seatbelt.Other
{
    internal class XMLReader
    {
        private static XmlElement root;

        private static XmlDocument xmlDoc;

        // This starts empty, so when vehicles.xml does not load no chime is linked.
        private static XmlNodeList vehicleNodes = new XmlDocument().ChildNodes;

        internal static void Initialize()
        {
            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load("plugins/Seatbelt Media/vehicles.xml");

                root = xmlDoc.DocumentElement;

                // Selects every child of any ChimeLink element that has at least one Vehicle
                // child; the child's element name is the chime name, so
                // <Ding><Vehicle>MYCAR</Vehicle></Ding> links chime Ding to model MYCAR.
                vehicleNodes = xmlDoc.SelectNodes("//ChimeLink/*[Vehicle]");
                Game.LogTrivial("===================== LINKED CHIMES =====================");
                foreach (XmlNode chimeNode in vehicleNodes)
                {
                    string chime = chimeNode.Name;

                    XmlNodeList chimeVehicleNodes = chimeNode.SelectNodes("Vehicle");
                    foreach (XmlNode vehicleNode in chimeVehicleNodes)
                    {
                        // Vehicle text is trimmed and blank entries are skipped, the same way
                        // GetLinkedChime reads it.
                        string vehicle = vehicleNode.InnerText.Trim();
                        if (!string.IsNullOrEmpty(vehicle))
                        {
                            Game.LogTrivial($"{chime}: {vehicle}");
                        }
                    }
                }
                Game.LogTrivial("=========================================================");

                // Every child of any BlacklistedVehicles element counts, and its text is added
                // untrimmed.
                foreach (XmlNode item in root.SelectNodes("//BlacklistedVehicles/*"))
                {
                    Helper.blacklistedVehicles.Add(item.InnerText);
                }

                Game.LogTrivial("Blacklisted vehicles: " + string.Join(", ", Helper.blacklistedVehicles));
            }
            catch (Exception e)
            {
                Helper.LogException(e, "XMLReader.Initialize()");
            }
        }

        /// <summary>
        /// Matches by model name against Vehicle text. If several entries match, the last one wins.
        /// A vehicle without a link gets the chime from the settings.
        /// </summary>
        internal static void GetLinkedChime()
        {
            // Starts at the settings chime and is replaced only when a Vehicle entry matches the
            // current model.
            string linkedChime = Settings.ChimeSound;
            foreach (XmlNode chimeNode in vehicleNodes)
            {
                string chime = chimeNode.Name;

                foreach (XmlNode vehicleNode in chimeNode.SelectNodes("Vehicle"))
                {
                    string vehicle = vehicleNode.InnerText.Trim();
                    if (!string.IsNullOrEmpty(vehicle))
                    {
                        Game.LogTrivial($"{chime}: {vehicle}");
                        if (Helper.MainPlayer.IsInAnyVehicle(false))
                        {
                            Model currentModel = Helper.MainPlayer.CurrentVehicle.Model;
                            // Exact, case-sensitive comparison of the model name with the trimmed
                            // Vehicle text.
                            if (currentModel.Name == vehicle)
                            {
                                linkedChime = chime;
                            }
                        }
                    }
                }
            }
            // The caller starts a chime only when none is playing, so the old reader is released.
            Helper.audioFileReader?.Dispose();
            // The file is the chosen name plus .wav in the Chimes folder, whether it came from a
            // link or from Settings.ChimeSound.
            Helper.audioFileReader = new AudioFileReader(@"plugins\Seatbelt Media\Chimes\" + linkedChime + ".wav");
            Helper.audioFileReader.Volume = Settings._volume;
            Game.LogTrivial($"Chime file: {linkedChime}.wav");
        }
    }
}
