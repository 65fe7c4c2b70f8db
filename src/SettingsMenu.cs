/*
 * Builds and shows an in-game settings menu for the seatbelt plugin, opened by a console command.
 * The first call creates every menu and item and wires their handlers. It starts one fiber that
 * drives the menu pool each frame. Later calls only make the main menu visible again. Edits are
 * staged on the menu items and in the static flags, and the indicator scrollers also write into
 * Essential.Settings at once. Only the Actions item's "Save" writes plugins\Seatbelt.ini and
 * rebuilds the chime reader. "Revert" and "Reset to default" only change what the items show and
 * stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Rage;
using Rage.Attributes;
using Rage.Native;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace Seatbelt
{
    /// <summary>
    /// Static holder for the settings menus, so every call of the console command shares one set of
    /// menus, items and staged values.
    /// </summary>
    internal class SettingsMenu
    {
        /// <summary>
        /// One pool holds all six menus so that a single ProcessMenus call per frame draws them and
        /// handles their input.
        /// </summary>
        private static readonly MenuPool mainMenuPool = new MenuPool();
        /// <summary>
        /// The subtitle is built from the update checker's version fields once, when the class's
        /// static fields are first set up; it does not refresh on later openings.
        /// </summary>
        private static readonly UIMenu mainMenu = new UIMenu("Seatbelt", $"~y~v{Essential.UpdateChecker.LocalVersion}~s~ ({Essential.UpdateChecker.versionState})");
        private static UIMenu controlMenu = new UIMenu("Control", "Change the control settings.");
        private static readonly UIMenu generalMenu = new UIMenu("General", "Change general settings.");
        private static readonly UIMenu audioMenu = new UIMenu("Audio", "Change the audio settings.");
        private static readonly UIMenu indicatorMenu = new UIMenu("Indicator", "Change the indicator settings.");
        private static readonly UIMenu notificationsMenu = new UIMenu("Notifications", "Change the notification settings.");

        /// <summary>
        /// Items on the main menu that open the submenus; they are bound to their menus near the
        /// end of the first-time setup.
        /// </summary>
        private static readonly UIMenuItem controlMenuBindItem = new UIMenuItem("Control", "Change the control settings.");
        private static readonly UIMenuItem generalMenuBindItem = new UIMenuItem("General", "Change general settings.");
        private static readonly UIMenuItem audioMenuBindItem = new UIMenuItem("Audio", "Change the audio settings.");
        private static readonly UIMenuItem indicatorMenuBindItem = new UIMenuItem("Indicator", "Change the indicator settings.");
        private static readonly UIMenuItem notificationsMenuBindItem = new UIMenuItem("Notifications", "Change the notification settings.");
        /// <summary>
        /// Staged key choices. They are written to the ini only when the matching Assigned flag is
        /// true, which a capture or "Reset to default" sets and "Revert" clears.
        /// </summary>
        private static Keys newKeybind;
        private static ControllerButtons newControllerKeybind;

        private static bool newKeybindAssigned = false;
        private static bool newControllerKeybindAssigned = false;
        /// <summary>
        /// Set by the scrollers' IndexChanged handlers; Save writes a sound entry to the ini only
        /// when its flag is true.
        /// </summary>
        private static bool newChimeSoundAssigned = false;
        private static bool newFastenSoundAssigned = false;
        private static bool newUnfastenSoundAssigned = false;

        /// <summary>
        /// Internal rather than local so that code outside this class can reach the sound
        /// scrollers; they are assigned only during the first-time setup.
        /// </summary>
        internal static UIMenuListScrollerItem<string> ChimeSound;
        internal static UIMenuListScrollerItem<string> FastenSound;
        internal static UIMenuListScrollerItem<string> UnfastenSound;

        /// <summary>
        /// Guards the one-time construction below, so handlers are not attached twice and a second
        /// menu-processing fiber is never started.
        /// </summary>
        private static bool firstTime = true;

        [ConsoleCommand(Description = "Change the settings for Seatbelt.")]
        public static void Command_OpenSeatbeltSettings()
        {
            // Everything inside this block runs on the first call only; later calls skip straight
            // to showing the main menu.
            if (firstTime)
            {
                // Mouse input and the menus' own control blocking are turned off for all six
                // menus, so game controls are not suppressed merely because a menu is open.
                mainMenu.MouseControlsEnabled = false;
                mainMenu.ControlDisablingEnabled = false;

                controlMenu.MouseControlsEnabled = false;
                controlMenu.ControlDisablingEnabled = false;

                generalMenu.MouseControlsEnabled = false;
                generalMenu.ControlDisablingEnabled = false;

                indicatorMenu.MouseControlsEnabled = false;
                indicatorMenu.ControlDisablingEnabled = false;

                audioMenu.MouseControlsEnabled = false;
                audioMenu.ControlDisablingEnabled = false;

                notificationsMenu.MouseControlsEnabled = false;
                notificationsMenu.ControlDisablingEnabled = false;


                // The two key items show the current binding in their right label and start a key
                // capture when activated.
                var SeatbeltKey = new UIMenuItem("Seatbelt Key", "Change the key that you interact with.\n\n[~b~Enter~s~]: Change key");
                var SeatbeltControllerKey = new UIMenuItem("Seatbelt Controller Key", "Change the controller key that you interact with.\n\n[~b~Enter~s~]: Change key");
                var AllowController = new UIMenuCheckboxItem("Allow Controller", Essential.Settings.AllowController, "Allows the controller to fasten or unfasten.");
                var PressToFasten = new UIMenuCheckboxItem("Press To Fasten", Essential.Settings.PressToFasten, "Press to fasten your seatbelt instead of holding it.");

                var SeatbeltInteractionAnimation = new UIMenuCheckboxItem("Seatbelt Interaction Animation", Essential.Settings.SeatbeltInteractionAnimation, "Show fasten/unfasten animations.");
                var LeaveDoorOpenOnQuickExit = new UIMenuCheckboxItem("Leave Door Open On Quick Exit", Essential.Settings.LeaveDoorOpenOnQuickExit, "Leaves the door open when you exit quickly.");
                var ControllerVibration = new UIMenuCheckboxItem("Controller Vibration", Essential.Settings.ControllerVibration, "Vibrates the controller when interacting.");

                // Volume scrolls from 0 to 100 in steps of 5; its value is read only when Save
                // runs.
                var Volume = new UIMenuNumericScrollerItem<int>("Volume", "The volume of the chime.\n\n[~b~Enter~s~]: Change value", 0, 100, 5);
                var DisableChime = new UIMenuCheckboxItem("Disable Chime", Essential.Settings.DisableChime, "Disables the seatbelt chime.");
                // The friendly names in these lists must match what
                // Essential.Helper.GetActiveAudioName returns for the Friendly type, because
                // SelectedItem is set from that call below.
                ChimeSound = new UIMenuListScrollerItem<string>("Chime Sound", "Change the chime that you have.\n\n[~b~Enter~s~]: Preview",
                    new[]{ "Aston Martin", "Audi", "BMW", "BMW 2", "Chevrolet", "Chrysler", "Dodge", "Ford", "Ford 2",
                                "Hyundai", "Mazda", "Mazda 2", "Mercedes", "Subaru", "Tesla", "Misc 1" });

                FastenSound = new UIMenuListScrollerItem<string>("Fasten Sound", "Change the fasten sound.\n\n[~b~Enter~s~]: Preview",
                    new[]{ "Fasten 1", "Fasten 2" });

                UnfastenSound = new UIMenuListScrollerItem<string>("Unfasten Sound", "Change the unfasten sound.\n\n[~b~Enter~s~]: Preview",
                    new[] { "Unfasten 1", "Unfasten 2" });

                var SeatbeltIndicator = new UIMenuCheckboxItem("Seatbelt Indicator", Essential.Settings.SeatbeltIndicator, "Shows a seatbelt indicator when the seatbelt is not fastened.");
                // Scale runs from 0.1 to 2 in steps of 0.1 as a double; Settings holds it as
                // decimal, so it is cast in both directions.
                var IndicatorScale = new UIMenuNumericScrollerItem<double>("Indicator Scale", "The size of the indicator.\n\n[~b~Enter~s~]: Change value", 0.1, 2, 0.1);
                // Offsets are whole numbers, 0 to 7680 horizontally and 0 to 4320 vertically, in
                // steps of 1; the onscreen-keyboard handler below checks typed values against
                // these same bounds.
                var IndicatorXOffset = new UIMenuNumericScrollerItem<int>("Indicator X Offset", "The horizontal position of the indicator.\n\n[~b~Enter~s~]: Change value", 0, 7680, 1);
                var IndicatorYOffset = new UIMenuNumericScrollerItem<int>("Indicator Y Offset", "The vertical position of the indicator.\n\n[~b~Enter~s~]: Change value", 0, 4320, 1);

                var FailedExitNotification = new UIMenuCheckboxItem("Failed Exit Notification", Essential.Settings.FailedExitNotification, "Shows a notification when you tried to exit the vehicle.");
                var TooFastNotification = new UIMenuCheckboxItem("Too Fast Notification", Essential.Settings.TooFastNotification, "Shows a notification when you are going too fast.");
                var SeatbeltInteractionNotification = new UIMenuCheckboxItem("Seatbelt Interaction Notification", Essential.Settings.SeatbeltInteractionNotification, "Shows a notification when you fasten or unfasten your seatbelt.");

                // Sound
                ChimeSound.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) =>
                {
                    // Only marks the chime as changed; the new name is worked out from the
                    // scroller when Save runs.
                    newChimeSoundAssigned = true;
                };
                FastenSound.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) =>
                {
                    newFastenSoundAssigned = true;
                };
                UnfastenSound.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) =>
                {
                    newUnfastenSoundAssigned = true;
                };

                // Indicator
                IndicatorScale.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) => { Essential.Settings.IndicatorScale = (decimal)IndicatorScale.Value; };
                // Offsets go into Essential.Settings as soon as they change, before any Save. This
                // is why Revert restores them from the saved copies below, not from Settings.
                IndicatorXOffset.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) => { Essential.Settings.IndicatorXOffset = IndicatorXOffset.Value; };
                IndicatorYOffset.IndexChanged += (UIMenuScrollerItem sender, int oldIndex, int newIndex) => { Essential.Settings.IndicatorYOffset = IndicatorYOffset.Value; };

                // Sync every control with the current settings, so the menu opens showing the
                // active configuration, not the constructor defaults.
                SeatbeltKey.RightLabel = Essential.Settings.SeatbeltKey.ToString();
                SeatbeltControllerKey.RightLabel = Essential.Settings.SeatbeltControllerKey.ToString();
                AllowController.Checked = Essential.Settings.AllowController;
                PressToFasten.Checked = Essential.Settings.PressToFasten;
                SeatbeltInteractionAnimation.Checked = Essential.Settings.SeatbeltInteractionAnimation;
                LeaveDoorOpenOnQuickExit.Checked = Essential.Settings.LeaveDoorOpenOnQuickExit;
                ControllerVibration.Checked = Essential.Settings.ControllerVibration;
                SeatbeltIndicator.Checked = Essential.Settings.SeatbeltIndicator;
                IndicatorScale.Value = (double)Essential.Settings.IndicatorScale;
                IndicatorXOffset.Value = Essential.Settings.IndicatorXOffset;
                IndicatorYOffset.Value = Essential.Settings.IndicatorYOffset;
                Volume.Value = Essential.Settings.VolumePercentage;
                DisableChime.Checked = Essential.Settings.DisableChime;
                // The sound scrollers are selected by the friendly name of the active sound, which
                // has to be one of the strings in their lists.
                ChimeSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Chime, Essential.Helper.RetrieveType.Friendly);
                FastenSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Fasten, Essential.Helper.RetrieveType.Friendly);
                UnfastenSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Unfasten, Essential.Helper.RetrieveType.Friendly);
                FailedExitNotification.Checked = Essential.Settings.FailedExitNotification;
                TooFastNotification.Checked = Essential.Settings.TooFastNotification;
                SeatbeltInteractionNotification.Checked = Essential.Settings.SeatbeltInteractionNotification;

                // Fasten and unfasten share one preview handler that switches on the selected
                // text; the chime gets its own handler because its file path is built from a
                // helper lookup.
                var menuListScrollers = new UIMenuListScrollerItem<string>[]
                {
                    FastenSound, UnfastenSound
                };

                // ">>>" marks these items as the way into a submenu.
                controlMenuBindItem.RightLabel = ">>>";
                generalMenuBindItem.RightLabel = ">>>";
                audioMenuBindItem.RightLabel = ">>>";
                indicatorMenuBindItem.RightLabel = ">>>";
                notificationsMenuBindItem.RightLabel = ">>>";

                // Play audio when changing sound
                ChimeSound.Activated += (UIMenu menu, UIMenuItem item) =>
                {
                    // Preview plays "Chimes/" plus the name that Essential.Helper.GetSelectedItem
                    // maps from the selected friendly name, plus ".wav".
                    Essential.Helper.Play("Chimes/" + Essential.Helper.GetSelectedItem(Essential.Helper.SoundType.Chime, ChimeSound.SelectedItem) + ".wav");
                };
                foreach (var menuItem in menuListScrollers)
                {
                    // The foreach variable is a fresh variable on each pass, so each handler reads
                    // the SelectedItem of its own scroller.
                    menuItem.Activated += (UIMenu menu, UIMenuItem item) =>
                    {
                        // The text picks a fixed file; a selected value that matches none of these
                        // cases plays nothing.
                        switch (menuItem.SelectedItem)
                        {
                            case "Fasten 1":
                                Essential.Helper.Play("Fastening/SEATBELT_FASTEN.wav");
                                break;
                            case "Fasten 2":
                                Essential.Helper.Play("Fastening/SEATBELT_FASTEN_02.wav");
                                break;
                            case "Unfasten 1":
                                Essential.Helper.Play("Unfastening/SEATBELT_UNFASTEN.wav");
                                break;
                            case "Unfasten 2":
                                Essential.Helper.Play("Unfastening/SEATBELT_UNFASTEN_02.wav");
                                break;
                        }
                    };
                }

                // Keys that cannot become the seatbelt key. Escape is on the list so it is never
                // assigned, but it is left out of the "blacklisted" notice because it cancels the
                // capture.
                Keys[] keyBlacklist = { Keys.Escape, Keys.F, Keys.P, Keys.Enter, Keys.M, Keys.W, Keys.A, Keys.S, Keys.D, Keys.F4, Keys.V, Keys.Space, Keys.F1 };
                SeatbeltKey.Activated += (UIMenu menu, UIMenuItem item) =>
                {
                    // Each activation has its own stop flag and starts its own fiber, so the
                    // capture loop runs beside the menu instead of blocking it.
                    bool stop = false;
                    // Every Keys enum value is tested on each frame; the first pressed key that is
                    // allowed, in enum order, wins.
                    IEnumerable<Keys> allKeys = Enum.GetValues(typeof(Keys)).Cast<Keys>();

                    GameFiber.StartNew(delegate ()
                    {
                        while (true)
                        {
                            // Yields once per frame; without it the loop would never let the game
                            // run.
                            GameFiber.Yield();

                            // The prompt and alert badge are set again on every frame while
                            // waiting, so the blank label stays in place until a key or Escape
                            // ends the capture.
                            SeatbeltKey.Text = "Press a key you want to use";
                            SeatbeltKey.RightLabel = "";
                            SeatbeltKey.RightBadge = UIMenuItem.BadgeStyle.Alert;
                            // Turns off game control actions for this frame only, so it is
                            // repeated each frame to keep the pressed key from also acting in the
                            // game.
                            NativeFunction.Natives.DisableAllControlActions(2);

                            // This foreach has no braces: its body is the if/else-if, and the
                            // break inside leaves only the key scan, not the while loop.
                            foreach (Keys key in allKeys)
                            if (Game.IsKeyDown(key) && !Game.IsKeyDownRightNow(Keys.Escape) && !keyBlacklist.Contains(key))
                            {
                                // Valid key
                                newKeybind = key;
                                // Staged only; the ini and Essential.Settings are left unchanged
                                // until Save.
                                newKeybindAssigned = true;
                                SeatbeltKey.RightLabel = newKeybind.ToString();
                                Game.DisplayNotification($"~b~{key}~s~ will be the interaction key\n\n(~g~Save~s~ to apply changes)");
                                stop = true;
                                break;
                            }
                            else if (Game.IsKeyDown(key) && keyBlacklist.Contains(key) && key != Keys.Escape)
                            {
                                // A held blacklisted key gets this notice, and the capture keeps
                                // waiting for an allowed key.
                                Game.DisplayNotification($"~b~{key}~s~ is ~r~blacklisted");
                            }

                            // Finishing happens on the same pass as an assignment, or on the pass
                            // after Escape. After Escape, newKeybindAssigned is unchanged, so the
                            // label falls back to the previously staged key or, if none, the saved
                            // key.
                            if (stop)
                            {
                                SeatbeltKey.Text = "Seatbelt Key";
                                SeatbeltKey.RightBadge = UIMenuItem.BadgeStyle.None;
                                SeatbeltKey.RightLabel = newKeybindAssigned ? newKeybind.ToString() : Essential.Settings.SeatbeltKey.ToString();
                                break;
                            }

                            // Escape sets stop only; the loop exits on the next frame through the
                            // block above, which resets the text and badge and picks the right
                            // label.
                            if (Game.IsKeyDown(Keys.Escape))
                            {
                                Game.DisplayNotification($"Did not assign a new key");
                                SeatbeltKey.RightLabel = Essential.Settings.SeatbeltKey.ToString(); // Reset back to current Keys if new input is not given
                                stop = true;
                            }
                        }
                    });
                };
                // Same capture flow as the keyboard key, but there is no blacklist here: any
                // pressed controller button is accepted while Escape is not held.
                SeatbeltControllerKey.Activated += (UIMenu menu, UIMenuItem item) =>
                {
                    bool stop = false;
                    // Every ControllerButtons value is tested each frame, and the first one that
                    // is down is taken.
                    IEnumerable<ControllerButtons> allKeys = Enum.GetValues(typeof(ControllerButtons)).Cast<ControllerButtons>();
                    GameFiber.StartNew(delegate ()
                    {
                        while (true)
                        {
                            GameFiber.Yield();
                            SeatbeltControllerKey.Text = "Press a key you want to use";
                            SeatbeltControllerKey.RightLabel = "";
                            SeatbeltControllerKey.RightBadge = UIMenuItem.BadgeStyle.Alert;
                            NativeFunction.Natives.DisableAllControlActions(2);


                            foreach (ControllerButtons key in allKeys)
                            {
                                // Holding Escape blocks assignment on that frame, so Escape
                                // cancels even if a button is down at the same time.
                                if (Game.IsControllerButtonDown(key) && !Game.IsKeyDownRightNow(Keys.Escape))
                                {
                                    // Valid key
                                    newControllerKeybind = key;
                                    newControllerKeybindAssigned = true;
                                    SeatbeltControllerKey.RightLabel = newControllerKeybind.ToString();
                                    Game.DisplayNotification($"~b~{key}~s~ will be the controller interaction key\n\n(~g~Save~s~ to apply changes)");
                                    stop = true;
                                    break;
                                }
                            }
                            // Ends capture on assignment, or on the frame after Escape, and
                            // restores the label text and badge.
                            if (stop)
                            {
                                SeatbeltControllerKey.Text = "Seatbelt Controller Key";
                                SeatbeltControllerKey.RightBadge = UIMenuItem.BadgeStyle.None;
                                SeatbeltControllerKey.RightLabel = newControllerKeybindAssigned ? newControllerKeybind.ToString() : Essential.Settings.SeatbeltControllerKey.ToString();
                                break;
                            }
                            // Escape only arms the stop; the block above finishes the capture on
                            // the next frame.
                            if (Game.IsKeyDown(Keys.Escape))
                            {
                                Game.DisplayNotification($"Did not assign a new key");
                                SeatbeltControllerKey.RightLabel = Essential.Settings.SeatbeltControllerKey.ToString(); // Reset back to current Keys if new input is not given
                                stop = true;
                            }
                        }
                    });
                };


                // Enter on an offset scroller opens the game's onscreen keyboard, so an exact
                // value can be typed instead of scrolled one step at a time.
                foreach (var numericItem in new[] { IndicatorXOffset, IndicatorYOffset})
                {
                    numericItem.Activated += (UIMenu menu, UIMenuItem item) =>
                    {
                        try
                        {
                            // The last argument caps the input at 20 characters.
                            NativeFunction.Natives.DisplayOnscreenKeyboard(false, "", "", "", "", "", "", 20);
                            // UpdateOnscreenKeyboard returns 0 while the keyboard is still being
                            // edited. Activated runs during the pool's processing on the
                            // ProcessMenus fiber, so this wait also holds up menu processing until
                            // the keyboard closes.
                            while (NativeFunction.Natives.UpdateOnscreenKeyboard<int>() == 0)
                            {
                                GameFiber.Yield();
                            }
                            // A null result, for example from a closed keyboard, becomes an empty
                            // string, which int.Parse rejects with a FormatException.
                            string input = NativeFunction.Natives.GetOnscreenKeyboardResult<string>() ?? "";
                            // Worked example for X: "800" is applied; "9000" fails the bound check
                            // and reaches the "7680 or lower" notice; "abc" throws FormatException
                            // at whichever int.Parse runs first and shows "Invalid input".
                            if (Essential.Helper.IsInputValid(input) && int.Parse(input) <= numericItem.Maximum && int.Parse(input) >= numericItem.Minimum)
                            {
                                // Setting Value raises IndexChanged, which writes the offset into
                                // Essential.Settings straight away.
                                numericItem.Value = int.Parse(input);
                            }
                            else if (int.Parse(input) > numericItem.Maximum)
                            {
                                Game.DisplayNotification($"Value must be {numericItem.Maximum} or lower");
                            }
                            else if (int.Parse(input) < numericItem.Minimum)
                            {
                                Game.DisplayNotification($"Value must be {numericItem.Minimum} or higher");
                            }
                        }
                        catch (FormatException)
                        {
                            // Text that is not a number ends up here.
                            Game.DisplayNotification("Invalid input");
                        }
                        catch (Exception e)
                        {
                            // Any other exception, such as an OverflowException from a number too
                            // large for int, is logged with this context tag and not shown to the
                            // player.
                            Essential.Helper.LogException(e, "SettingsMenu.numericItem.Activated");
                        }
                    };
                }

                // One scroller holds all three actions; activating it runs whichever action is
                // currently selected.
                var actionsButton = new UIMenuListScrollerItem<string>("Actions", "Save or reset the settings", new[] { "Save", "Revert", "Reset to default" });
                actionsButton.RightBadge = UIMenuItem.BadgeStyle.Alert;
                actionsButton.HighlightedForeColor = Color.FromArgb(220, 220, 220);
                actionsButton.BackColor = Color.DarkOliveGreen;
                actionsButton.HighlightedBackColor = Color.FromArgb(64, 81, 35);

                // Store previous config
                int savedVolume = Essential.Settings.VolumePercentage;
                decimal savedIndicatorScale = Essential.Settings.IndicatorScale;
                int savedIndicatorXOffset = Essential.Settings.IndicatorXOffset;
                int savedIndicatorYOffset = Essential.Settings.IndicatorYOffset;
                // This try surrounds only the attaching of the handler; exceptions thrown later
                // while the handler runs are not caught here.
                try
                {
                    actionsButton.Activated += (UIMenu menu, UIMenuItem item) =>
                    {
                        // Save
                        if (actionsButton.SelectedItem == "Save")
                        {
                            // The ini path is relative to the game's working directory.
                            InitializationFile ini = new InitializationFile("plugins\\Seatbelt.ini");
                            // Key entries are written only when a key was staged, so an untouched
                            // key keeps whatever the ini already holds.
                            if (newKeybindAssigned)
                            {
                                ini.Write("Control", "SeatbeltKey", $" {newKeybind}");
                            }

                            if (newControllerKeybindAssigned)
                            {
                                ini.Write("Control", "SeatbeltControllerKey", $" {newControllerKeybind}");
                            }
                            // Each value is written with a leading space, and booleans in lower
                            // case, for example " true".
                            ini.Write("Control", "AllowController", " " + AllowController.Checked.ToString().ToLower());
                            ini.Write("Control", "PressToFasten", " " + PressToFasten.Checked.ToString().ToLower());

                            ini.Write("General", "SeatbeltInteractionAnimation", " " + SeatbeltInteractionAnimation.Checked.ToString().ToLower());
                            ini.Write("General", "LeaveDoorOpenOnQuickExit", " " + LeaveDoorOpenOnQuickExit.Checked.ToString().ToLower());
                            ini.Write("General", "ControllerVibration", " " + ControllerVibration.Checked.ToString().ToLower());

                            ini.Write("Audio", "Volume", $" {Volume.Value}");
                            ini.Write("Audio", "DisableChime", " " + DisableChime.Checked.ToString().ToLower());
                            // Set active sound
                            if (newChimeSoundAssigned)
                            {
                                // The ini receives the name that GetActiveAudioName returns for
                                // the SelectedItem retrieve type, which may differ from the
                                // friendly name shown in the scroller.
                                ini.Write("Audio", "ChimeSound", " " + Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Chime, Essential.Helper.RetrieveType.SelectedItem));
                                Game.LogTrivial(Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Chime, Essential.Helper.RetrieveType.SelectedItem));
                            }

                            if (newFastenSoundAssigned)
                            {
                                ini.Write("Audio", "FastenSound", " " + Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Fasten, Essential.Helper.RetrieveType.SelectedItem));
                            }

                            if (newUnfastenSoundAssigned)
                            {
                                ini.Write("Audio", "UnfastenSound", " " + Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Unfasten, Essential.Helper.RetrieveType.SelectedItem));
                            }

                            ini.Write("Indicator", "SeatbeltIndicator", " " + SeatbeltIndicator.Checked.ToString().ToLower());
                            // Scale and offsets are always written, because their live edits have
                            // already changed Settings and must be persisted to match.
                            ini.Write("Indicator", "IndicatorScale", $" {IndicatorScale.Value}");
                            ini.Write("Indicator", "IndicatorXOffset", $" {IndicatorXOffset.Value}");
                            ini.Write("Indicator", "IndicatorYOffset", $" {IndicatorYOffset.Value}");

                            // Update store of auto reverting values
                            savedVolume = Volume.Value;
                            // After these assignments, a later Revert returns to the values just
                            // saved instead of those from when the menu was first built.
                            savedIndicatorScale = (decimal)IndicatorScale.Value;
                            savedIndicatorXOffset = IndicatorXOffset.Value;
                            savedIndicatorYOffset = IndicatorYOffset.Value;

                            ini.Write("Notifications", "FailedExitNotification", " " + FailedExitNotification.Checked.ToString().ToLower());
                            ini.Write("Notifications", "TooFastNotification", " " + TooFastNotification.Checked.ToString().ToLower());
                            ini.Write("Notifications", "SeatbeltInteractionNotification", " " + SeatbeltInteractionNotification.Checked.ToString().ToLower());

                            // Settings are refreshed only after every ini write above, followed by
                            // the dependency check.
                            Essential.Settings.Initialize();

                            Essential.Helper.VerifyDependencies();
                            // A new reader is built so the chosen chime and volume apply
                            // immediately, without reloading the plugin. The old reader is
                            // released first unless the chime is playing it.
                            if (!Essential.Helper.isChiming)
                                Essential.Helper.audioFileReader?.Dispose();
                            Essential.Helper.audioFileReader = new NAudio.Wave.AudioFileReader("plugins\\Seatbelt Media\\Chimes\\" + Essential.Settings.ChimeSound + ".wav");
                            // The new reader takes its volume from Settings after the refresh, so
                            // the saved Volume value applies to the next chime.
                            Essential.Helper.audioFileReader.Volume = Essential.Settings._volume;
                            Game.LogTrivial("Saved succesfully!");
                            Game.DisplayNotification("~b~Saved~s~ the settings");
                            // Ends the handler once the save succeeds.
                            return;
                        }
                        // Revert
                        else if (actionsButton.SelectedItem == "Revert")
                        {
                            // Revert copies Settings back into the items, except volume and the
                            // indicator values, which come from the saved copies because their
                            // Settings may already hold unsaved live edits.
                            SeatbeltKey.RightLabel = Essential.Settings.SeatbeltKey.ToString();
                            SeatbeltControllerKey.RightLabel = Essential.Settings.SeatbeltControllerKey.ToString();
                            // A key staged by capture or by Reset is dropped, so Save keeps the
                            // saved keys.
                            newKeybindAssigned = false;
                            // Clears the controller key stage as well, so a later Save leaves the
                            // controller binding in the ini as it is.
                            newControllerKeybindAssigned = false;
                            AllowController.Checked = Essential.Settings.AllowController;
                            PressToFasten.Checked = Essential.Settings.PressToFasten;
                            SeatbeltInteractionAnimation.Checked = Essential.Settings.SeatbeltInteractionAnimation;
                            LeaveDoorOpenOnQuickExit.Checked = Essential.Settings.LeaveDoorOpenOnQuickExit;
                            ControllerVibration.Checked = Essential.Settings.ControllerVibration;
                            // Volume comes from the saved copy, which matches the last Save.
                            Volume.Value = savedVolume;
                            DisableChime.Checked = Essential.Settings.DisableChime;
                            // Sound scrollers go back to the friendly names of the active sounds;
                            // whether their changed flags are also cleared depends on whether
                            // setting SelectedItem raises IndexChanged.
                            ChimeSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Chime, Essential.Helper.RetrieveType.Friendly);
                            FastenSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Fasten, Essential.Helper.RetrieveType.Friendly);
                            UnfastenSound.SelectedItem = Essential.Helper.GetActiveAudioName(Essential.Helper.SoundType.Unfasten, Essential.Helper.RetrieveType.Friendly);

                            SeatbeltIndicator.Checked = Essential.Settings.SeatbeltIndicator;
                            // The saved decimal scale is converted back to the scroller's double.
                            IndicatorScale.Value = (double)savedIndicatorScale;
                            IndicatorXOffset.Value = savedIndicatorXOffset;
                            IndicatorYOffset.Value = savedIndicatorYOffset;

                            FailedExitNotification.Checked = Essential.Settings.FailedExitNotification;
                            TooFastNotification.Checked = Essential.Settings.TooFastNotification;
                            SeatbeltInteractionNotification.Checked = Essential.Settings.SeatbeltInteractionNotification;

                            // Only the menu items and staged keys change here; nothing is written
                            // to disk.
                            Game.LogTrivial("The settings were reverted to previous settings");
                            Game.DisplayNotification("commonmenu", "shop_tick_icon", Essential.Helper.assemblyName, "~b~Information", "The settings were reverted to previous settings");
                        }
                        // Reset
                        else if (actionsButton.SelectedItem == "Reset to default")
                        {
                            // Default keys are staged exactly as a capture would stage them, so a
                            // following Save writes both to the ini.
                            SeatbeltKey.RightLabel = "LControlKey";
                            newKeybind = Keys.LControlKey;
                            newKeybindAssigned = true;
                            SeatbeltControllerKey.RightLabel = "DPadUp";
                            newControllerKeybind = ControllerButtons.DPadUp;
                            newControllerKeybindAssigned = true;
                            // These defaults only set the items; like the keys, they take effect
                            // only when Save runs.
                            AllowController.Checked = true;
                            PressToFasten.Checked = false;

                            SeatbeltInteractionAnimation.Checked = true;
                            LeaveDoorOpenOnQuickExit.Checked = true;
                            ControllerVibration.Checked = true;

                            Volume.Value = 100;
                            DisableChime.Checked = false;
                            // These defaults must be entries in the scrollers' lists for the
                            // selection to match.
                            ChimeSound.SelectedItem = "Ford";
                            FastenSound.SelectedItem = "Fasten 1";
                            UnfastenSound.SelectedItem = "Unfasten 1";

                            SeatbeltIndicator.Checked = true;
                            // Setting the indicator values raises IndexChanged, which also writes
                            // them into Essential.Settings live before any Save.
                            IndicatorScale.Value = 1;
                            IndicatorXOffset.Value = 1500;
                            IndicatorYOffset.Value = 750;

                            FailedExitNotification.Checked = false;
                            TooFastNotification.Checked = false;
                            SeatbeltInteractionNotification.Checked = false;

                            // The message states that the defaults stay unsaved until "Save" is
                            // chosen.
                            Game.LogTrivial("The settings were reset, but not saved");
                            Game.DisplayNotification("commonmenu", "shop_tick_icon", Essential.Helper.assemblyName, "~b~Information", "The settings were reset, but not saved.");
                        }
                    };
                }
                catch (Exception e) { Essential.Helper.LogException(e, "SettingsMenu.actionsButton"); }

                // All menus are added to the pool before binding, so the pool processes the
                // submenus too.
                mainMenuPool.Add(new[] { mainMenu, controlMenu, generalMenu, audioMenu, indicatorMenu, notificationsMenu });

                // Binding makes each ">>>" item open its submenu and lets back navigation return
                // to the main menu.
                mainMenu.BindMenuToItem(controlMenu, controlMenuBindItem);
                mainMenu.BindMenuToItem(generalMenu, generalMenuBindItem);
                mainMenu.BindMenuToItem(audioMenu, audioMenuBindItem);
                mainMenu.BindMenuToItem(indicatorMenu, indicatorMenuBindItem);
                mainMenu.BindMenuToItem(notificationsMenu, notificationsMenuBindItem);
                // The order here is the order shown in the menu; the Actions scroller sits last,
                // below the submenu links.
                mainMenu.AddItems(new UIMenuItem[] { controlMenuBindItem, generalMenuBindItem, audioMenuBindItem, indicatorMenuBindItem, notificationsMenuBindItem, actionsButton });

                // The submenus are filled in the same order as their items were described above.
                controlMenu.AddItems(new UIMenuItem[] { SeatbeltKey, SeatbeltControllerKey, AllowController, PressToFasten });
                generalMenu.AddItems(new UIMenuItem[] { SeatbeltInteractionAnimation, LeaveDoorOpenOnQuickExit, ControllerVibration });
                audioMenu.AddItems(new UIMenuItem[] { Volume, DisableChime, ChimeSound, FastenSound, UnfastenSound });
                indicatorMenu.AddItems(new UIMenuItem[] { SeatbeltIndicator, IndicatorScale, IndicatorXOffset, IndicatorYOffset });
                notificationsMenu.AddItems(new UIMenuItem[] { FailedExitNotification, TooFastNotification, SeatbeltInteractionNotification });

                // Started once only; a second call would create another fiber that also processes
                // the pool every frame.
                GameFiber.StartNew(ProcessMenus);
                // Cleared only after all wiring is done.
                firstTime = false;
            }

            // Runs on every call, including the first, so the command always opens the main menu.
            mainMenu.Visible = true;
            Game.LogTrivial("Opened Seatbelt menu");
        }

        /// <summary>
        /// Processes the menu pool once per frame for as long as the plugin runs; it is started
        /// only once, from the first-time setup.
        /// </summary>
        private static void ProcessMenus()
        {
            while (true)
            {
                // Yielding first hands control back to the game each frame, so this endless loop
                // does not stall the game.
                GameFiber.Yield();
                mainMenuPool.ProcessMenus();
            }
        }
    }
}
