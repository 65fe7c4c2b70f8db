using System.IO;
using System.Linq;
using Xunit;

namespace Seatbelt.Tests
{
    public class StartTests : GameTests
    {
        [Fact]
        public void LoadingLogsTheSettingsAndVehiclesAndStartsTheSystems()
        {
            GameRun game = Game(vehicles: LinkedVehicles).Play("EnterVehicle SEDAN", "Wait 100");
            Assert.True(game.Has("[log] Initialized settings"));
            Assert.True(game.Has("[log] CHIME_AUDI: SPORT"));
            Assert.True(game.Has("[log] Blacklisted vehicles: BUS"));
            // With no Indicator section in the ini, the symbol is drawn at 1500,750 in a 97x120
            // box. Other tests check scaled and moved values against these numbers.
            Assert.True(game.Has("[screen] SeatbeltSymbol.png at 1500,750 size 97x120"));
            Assert.False(game.Has("Missing files!"));
        }

        [Fact]
        public void AMissingSoundIsListedAndThePluginUnloads()
        {
            GameRun game = Game();
            // The sound is deleted under both separator spellings, so it is absent however the
            // path resolves. Deleting a name that is not present does not throw.
            File.Delete(game.PathOf("plugins/Seatbelt Media/Fastening/SEATBELT_FASTEN.wav"));
            File.Delete(game.PathOf(@"plugins\Seatbelt Media\Fastening\SEATBELT_FASTEN.wav"));
            game.Play("EnterVehicle SEDAN", "Wait 100", "OpenSeatbeltSettings");
            Assert.True(game.Has("[notification] Seatbelt | ~r~Missing files! | You are missing: ~y~- SEATBELT_FASTEN.wav"));
            Assert.True(game.Has("[log] Plugin was stopped or unloaded"));
            // The plugin stops before it draws anything, and its console command is no longer
            // registered.
            Assert.False(game.Has("SeatbeltSymbol.png at"));
            Assert.True(game.Has("[host] OpenSeatbeltSettings: Unknown command"));
        }

        [Fact]
        public void SettingsAreReadFromTheIniAndAMisspelledValueKeepsTheRestAtTheirDefaults()
        {
            GameRun game = Game("[Control]\nSeatbeltKey = K\n[Audio]\nVolume=53\nChimeSound=CHIME_TESLA\n[Indicator]\nIndicatorScale=1.5\n").Play();
            Assert.True(game.Has("[log] SeatbeltKey: K"));
            Assert.True(game.Has("[log] Volume: 53"));
            Assert.True(game.Has("[log] ChimeSound: CHIME_TESLA"));
            Assert.True(game.Has("[log] IndicatorScale: 1.5"));

            // The misspelled boolean ture suppresses the Initialized settings log. The SeatbeltKey
            // value read before it still shows as K in the menu, while Volume shows its default of
            // 100.
            game = Game("[Control]\nSeatbeltKey=K\nAllowController=ture\n").Play("OpenSeatbeltSettings", "Wait 100", "Press Enter", "Press Back", "Press Down", "Press Down", "Press Enter");
            Assert.True(game.Has("You have something misspelled in the ~y~Seatbelt.ini"));
            Assert.False(game.Has("Initialized settings"));
            Assert.True(game.Has("[menu] > Seatbelt Key K"));
            Assert.True(game.Has("[menu] > Volume < 100 >"));
        }

        [Fact]
        public void TheUpdateCheckTellsLatestOutdatedAndNetworkError()
        {
            // The served version 1.0.0 yields the up-to-date greeting, while 2.0.0 yields the
            // update offer. With nothing served, which is the Play() case, the check reports a
            // network error.
            Assert.True(Game().Play("ServeUpdate 1.0.0", "LoadPlugin Seatbelt.dll", "Wait 300").Has("| ~y~v1.0.0 ~c~by Obraro | Putting seatbelt on..."));
            Assert.True(Game().Play("ServeUpdate 2.0.0", "LoadPlugin Seatbelt.dll", "Wait 300").Has("| Found update ~g~v2.0.0 ~s~available for you!"));
            Assert.True(Game().Play().Has("| ~r~Possible network error."));
        }

        [Fact]
        public void AnErrorIsReportedOnlyFromThePublishedVersionWithReportingOn()
        {
            string[] script = { "ServeUpdate 1.0.0", "LoadPlugin Seatbelt.dll", "Wait 300" };
            // An unclosed Vehicles element is malformed XML. Reading it throws the XmlException
            // whose type and location appear in the report.
            GameRun game = Game(vehicles: "<Vehicles>").Play(script);
            Assert.True(game.Has("[notification] Seatbelt | ~r~Issue detected!"));
            Assert.True(game.Has("[webhook] Seatbelt v1.0.0: **Exception Type**```fix System.Xml.XmlException```"));
            Assert.True(game.Has("**Location** ```prolog XMLReader.Initialize()```"));
            Assert.True(game.Has("[log] Sent exception message to Discord webhook"));

            // No report is sent when DisableAutomaticErrorReporting is set, or when the served
            // version differs from the running one. The same failing vehicles.xml is used in both
            // cases, so these settings are the only difference.
            Assert.False(Game("[Other]\nDisableAutomaticErrorReporting=true\n", "<Vehicles>").Play(script).Has("[webhook]"));
            script[0] = "ServeUpdate 2.0.0";
            Assert.False(Game(vehicles: "<Vehicles>").Play(script).Has("[webhook]"));
        }

        [Fact]
        public void UnloadingRestoresTheProtectionsEndsTheFibersAndClosesTheAudioDevice()
        {
            // The belt is fastened before the unload. Afterwards, the status line must show both
            // protections back to True, and pressing the key must no longer unfasten anything.
            GameRun game = Game().Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 1600", "Release LControlKey", "UnloadPlugin Seatbelt.dll", "Status", "Press LControlKey", "Wait 100", "OpenSeatbeltSettings");
            Assert.True(game.Has("[notification] Seatbelt | ~y~Unloaded | By Jordan Example."));
            Assert.Contains("CanBePulledOutOfVehicles True, CanFlyThroughWindshields True", game.Lines.Single(line => line.StartsWith("[status]")));
            Assert.False(game.Has("Seatbelt unfastened"));
            Assert.True(game.Has("[host] OpenSeatbeltSettings: Unknown command"));

            game = Game().Play("EnterVehicle SEDAN", "Speed 15", "Wait 300", "UnloadPlugin Seatbelt.dll", "Wait 100");
            // Speed 15 starts the chime. Unloading while it sounds must notify first and close the
            // audio device afterwards.
            Assert.Equal(new[] { "Starting chime", "Unloaded", "[audio] device closed" }, game.Sequence("Starting chime", "Unloaded", "[audio] device closed"));
        }
    }

    public class FasteningTests : GameTests
    {
        [Fact]
        public void HoldingTheKeyOrButtonFastensAndAnEarlyReleaseCancels()
        {
            // The script holds the key for 500 ms, which cancels. It then holds for 1600 ms, which
            // fastens. A single press unfastens, and holding DPadUp, the default controller key,
            // fastens again. A status line follows each change of state.
            GameRun game = Game().Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 500", "Release LControlKey", "Wait 100",
                "Hold LControlKey", "Wait 1600", "Release LControlKey", "Status", "Press LControlKey", "Wait 100", "Status",
                "Hold DPadUp", "Wait 1600", "Release DPadUp", "Status");
            Assert.Equal(new[] { "Fastening cancelled", "Seatbelt fastened", "[status]", "Seatbelt unfastened", "[status]", "Seatbelt fastened", "[status]" },
                game.Sequence("Fastening cancelled", "Seatbelt fastened", "Seatbelt unfastened", "[status]"));
            string[] status = game.Lines.Where(line => line.StartsWith("[status]")).ToArray();
            Assert.Contains("CanBePulledOutOfVehicles False, CanFlyThroughWindshields False", status[0]);
            Assert.Contains("CanBePulledOutOfVehicles True, CanFlyThroughWindshields True", status[1]);
            Assert.Contains("CanBePulledOutOfVehicles False, CanFlyThroughWindshields False", status[2]);
            // The prefix "[screen] Fastening seatbelt... " is 31 characters long, so Substring(31)
            // leaves the number with its percent sign. The first ten readings must never decrease,
            // and the highest must reach at least 95.
            int[] percents = game.Lines.Where(line => line.StartsWith("[screen] Fastening seatbelt... ")).Select(line => int.Parse(line.Substring(31).TrimEnd('%'))).ToArray();
            Assert.True(percents.Take(10).SequenceEqual(percents.Take(10).OrderBy(percent => percent)) && percents.Max() >= 95);
        }

        [Fact]
        public void AReleaseOnTheFinishingFrameNeverLeavesAFastenedBeltUndone()
        {
            // A release at 1483 ms, on the frame where fastening would finish, must end as a
            // cancel with the protections left True, never as fastened.
            GameRun game = Game().Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 1483", "Release LControlKey", "Wait 100", "Status");
            Assert.Equal(new[] { "Fastening cancelled", "[status]" }, game.Sequence("Fastening cancelled", "Seatbelt fastened", "[status]"));
            Assert.Contains("CanBePulledOutOfVehicles True, CanFlyThroughWindshields True", game.Lines.Single(line => line.StartsWith("[status]")));
        }

        [Fact]
        public void PressToFastenTogglesTheBeltAtOnce()
        {
            // With PressToFasten on, each press toggles the belt at once, so no progress text is
            // drawn. The 1100 ms wait separates the two presses, so that the second counts as a
            // new toggle.
            GameRun game = Game("[Control]\nPressToFasten=true\n[Notifications]\nSeatbeltInteractionNotification=true\n")
                .Play("EnterVehicle SEDAN", "Press LControlKey", "Status", "Wait 1100", "Press LControlKey", "Status");
            Assert.Equal(new[] { "Seatbelt fastened", "[status]", "Seatbelt unfastened", "[status]" }, game.Sequence("Seatbelt fastened", "Seatbelt unfastened", "[status]"));
            Assert.True(game.Has("[notification] Seatbelt ~b~Fastened") && game.Has("[notification] Seatbelt ~r~Unfastened"));
            Assert.False(game.Has("[screen] Fastening seatbelt"));
        }

        [Fact]
        public void ABeltedPlayerLeavesOnlyByAQuickDoublePressAtLowSpeed()
        {
            GameRun game = Game("[Notifications]\nFailedExitNotification=true\nTooFastNotification=true\n").Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 1600", "Release LControlKey",
                "Press F", "Wait 1000", "Press F", "Wait 1000", "Status", "Speed 20", "Press F", "Wait 300", "Speed 0", "Press F", "Press F", "Wait 1500", "Status");
            Assert.True(game.Has("[help] ~BLIP_INFO_ICON~  Your seatbelt is ~y~fastened"));
            Assert.True(game.Has("[help] ~BLIP_INFO_ICON~  You are going ~y~too fast~s~ to exit"));
            Assert.Equal(new[] { "[status] in SEDAN", "quick exit method", "[status] on foot, left SEDAN with its door open" },
                game.Sequence("[status] in SEDAN", "quick exit method", "[status] on foot, left SEDAN with its door open"));
        }

        [Fact]
        public void AnUnbeltedCrashEjectsThePlayerAndABeltedOneDoesNot()
        {
            // A health drop from 1000 to 900 at speed 15 while belted leaves the player seated.
            // After unbelting, a drop from 900 to 800 ejects the player and sets the ragdoll
            // state.
            GameRun game = Game().Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 1600", "Release LControlKey", "Speed 15", "Health 900", "Wait 100",
                "Press LControlKey", "Wait 100", "Status", "Health 800", "Wait 100", "Status");
            string[] expected = { "Seatbelt unfastened", "[status] in SEDAN", "Player has been ejected", "[status] on foot, left SEDAN" };
            Assert.Equal(expected, game.Sequence(expected));
            Assert.Contains("ragdoll", game.Lines.Last(line => line.StartsWith("[status]")));
        }
    }

    public class ChimeAndIndicatorTests : GameTests
    {
        [Fact]
        public void TheChimeStartsAboveItsSpeedUnbeltedAndStopsAtEachOfItsCauses()
        {
            // No chime sounds at speed 11.3, but one starts at 11.4. It keeps sounding at 2.3 and
            // stops at 2.2. After that, the chime is started and then stopped by the engine going
            // off, by leaving the vehicle, and by fastening the belt.
            GameRun game = Game().Play("EnterVehicle SEDAN", "Speed 11.3", "Wait 300", "Status", "Speed 11.4", "Wait 300", "Speed 2.3", "Wait 1500", "Status",
                "Speed 2.2", "Wait 1500", "Status", "Speed 15", "Wait 300", "Engine off", "Wait 1500", "Status", "Engine on", "Wait 300", "LeaveVehicle", "Wait 1500", "Status",
                "EnterVehicle SEDAN", "Speed 15", "Wait 300", "Hold LControlKey", "Wait 3000", "Status");
            string[] expected = { "[status]", "Starting chime", "[status]", "Stopped chime", "[status]", "Starting chime", "Stopped chime", "[status]",
                "Starting chime", "Stopped chime", "[status]", "Starting chime", "Seatbelt fastened", "Stopped chime", "[status]" };
            Assert.Equal(expected, game.Sequence("[status]", "Starting chime", "Stopped chime", "Seatbelt fastened"));
            // Each of the four chime starts opens the default device -1 once.
            Assert.Equal(4, game.Count("[audio] device -1 opened"));
        }

        [Fact]
        public void NoChimeWhenDisabledOrBlacklistedAndALinkedVehicleUsesItsOwn()
        {
            Assert.False(Game("[Audio]\nDisableChime=true\n").Play("EnterVehicle SEDAN", "Speed 15", "Wait 500").Has("Starting chime"));
            // BUS is blacklisted, so the sequence starts with SPORT's linked Audi chime. Speed 0
            // and a 1500 ms wait stop that chime before SEDAN falls back to CHIME_FORD.
            GameRun game = Game(vehicles: LinkedVehicles)
                .Play("EnterVehicle BUS", "Speed 15", "Wait 500", "EnterVehicle SPORT", "Speed 15", "Wait 300", "Speed 0", "Wait 1500", "EnterVehicle SEDAN", "Speed 15", "Wait 300");
            Assert.Equal(new[] { "Chime file: CHIME_AUDI.wav", "Starting chime", "Chime file: CHIME_FORD.wav", "Starting chime" },
                game.Sequence("Chime file: CHIME_AUDI.wav", "Chime file: CHIME_FORD.wav", "Starting chime"));
        }

        [Fact]
        public void TheChimeMovesToDeviceZeroWhenTheDefaultDeviceFails()
        {
            // WINMM_FAIL=-1 makes the default device fail to open, so the chime must fall back to
            // device 0 before it starts.
            GameRun game = Game().PlayWith("-1", "EnterVehicle SEDAN", "Speed 15", "Wait 500");
            Assert.Equal(new[] { "Utilizing secondary device ID 0", "[audio] device 0 opened", "Starting chime" },
                game.Sequence("Utilizing secondary device ID 0", "[audio] device 0 opened", "Starting chime"));
        }

        [Fact]
        public void TheIndicatorIsDrawnAtItsSettingsUntilFastenedAndNotWhenOff()
        {
            // A scale of 1.5 turns the default 97x120 box into 145.5x180 at the given offsets.
            // After fastening, nothing is drawn.
            GameRun game = Game("[Indicator]\nIndicatorScale=1.5\nIndicatorXOffset=100\nIndicatorYOffset=200\n").Play("EnterVehicle SEDAN", "Hold LControlKey", "Wait 1600");
            Assert.Equal(new[] { "[screen] SeatbeltSymbol.png at 100,200 size 145.5x180", "Seatbelt fastened", "[screen] nothing drawn" },
                game.Sequence("[screen] SeatbeltSymbol.png at 100,200 size 145.5x180", "Seatbelt fastened", "[screen] nothing drawn"));
            Assert.False(Game("[Indicator]\nSeatbeltIndicator=false\n").Play("EnterVehicle SEDAN", "Wait 300").Has("SeatbeltSymbol.png at"));
        }
    }

    public class SettingsMenuTests : GameTests
    {
        [Fact]
        public void ChangesAreSavedToTheIniAndReadBackOnTheNextLoad()
        {
            // The menu steps change Volume from its default 100 to 95, pick CHIME_FORD_02 and turn
            // on the interaction notification, then save. The plugin is then unloaded and
            // reloaded.
            GameRun game = Game().Play("OpenSeatbeltSettings", "Wait 100", "Press Down", "Press Down", "Press Enter", "Press Left", "Press Down", "Press Down", "Press Right", "Press Back",
                "Press Down", "Press Down", "Press Enter", "Press Down", "Press Down", "Press Enter", "Press Back", "Press Down", "Press Enter", "Wait 100",
                "UnloadPlugin Seatbelt.dll", "LoadPlugin Seatbelt.dll", "Wait 300");
            Assert.True(game.Has("[menu] > Volume < 95 >"));
            Assert.Contains("Volume= 95", game.Ini);
            Assert.Contains("ChimeSound= CHIME_FORD_02", game.Ini);
            Assert.Contains("SeatbeltInteractionNotification= true", game.Ini);
            Assert.True(game.Has("[log] Saved succesfully!"));
            // Each value is logged twice, once from the save and once from the reload, which shows
            // the ini was read back.
            Assert.Equal(2, game.Count("[log] Volume: 95"));
            Assert.Equal(2, game.Count("[log] ChimeSound: CHIME_FORD_02"));
            Assert.Equal(2, game.Count("[log] SeatbeltInteractionNotification: True"));
        }

        [Fact]
        public void CapturedKeysAreStagedUntilSavedDroppedByRevertAndResetToDefault()
        {
            // The script captures F, which is refused as blacklisted, then K. Escape ends a
            // capture without assigning, and DPadDown is staged for the controller. It then
            // reverts, sets values and resets them without saving, so the ini keeps LControlKey
            // and DPadUp.
            GameRun game = Game().Play("OpenSeatbeltSettings", "Wait 100", "Press Enter", "Press Enter", "Press F", "Press K", "Press Enter", "Press Escape", "Wait 100",
                "Press Down", "Press Enter", "Press DPadDown", "Wait 100", "Press Back", "Press Up", "Press Right", "Press Enter", "Press Left", "Press Enter",
                "Press Right", "Press Right", "Press Enter", "Press Left", "Press Left", "Press Enter", "Wait 100");
            Assert.True(game.Has("[notification] ~b~F~s~ is ~r~blacklisted"));
            Assert.True(game.Has("[menu] > Seatbelt Key K"));
            Assert.True(game.Has("[notification] Did not assign a new key"));
            Assert.True(game.Has("[notification] ~b~DPadDown~s~ will be the controller interaction key"));
            Assert.True(game.Has("The settings were reverted to previous settings"));
            Assert.True(game.Has("The settings were reset, but not saved"));
            Assert.False(game.Has("[log] SeatbeltKey: K") || game.Has("[log] SeatbeltControllerKey: DPadDown"));
            Assert.Contains("SeatbeltKey= LControlKey", game.Ini);
            Assert.Contains("SeatbeltControllerKey= DPadUp", game.Ini);
        }

        [Fact]
        public void AnOffsetTypedOnTheKeyboardIsUsedAndAnInvalidOneRefused()
        {
            // The X offset is typed three times: 1234 is accepted, moves the drawn symbol to
            // 1234,750 and shows in the menu. The text abc is rejected as invalid input, and 9000
            // is rejected as above the 7680 limit.
            GameRun game = Game().Play("EnterVehicle SEDAN", "OpenSeatbeltSettings", "Wait 100", "Press Down", "Press Down", "Press Down", "Press Enter", "Press Down", "Press Down",
                "Press Enter", "Type 1234", "Wait 100", "Press Enter", "Type abc", "Press Enter", "Type 9000", "Wait 100");
            Assert.True(game.Has("[menu] > Indicator X Offset < 1234 >"));
            Assert.True(game.Has("[screen] SeatbeltSymbol.png at 1234,750 size 97x120"));
            Assert.True(game.Has("[notification] Invalid input"));
            Assert.True(game.Has("[notification] Value must be 7680 or lower"));
        }
    }
}
