/*
 * Sets up the mod's MelonLoader preferences and its BoneMenu pages, and runs the mod's per-frame
 * hooks. On start it installs Harmony patches and creates its preference entries in one category,
 * and only then builds the menu, because the menu reads those entries for its starting values.
 * Each menu callback follows the same pattern: write the preference, save, rename its own element,
 * and pass the change to ships through World.Do or World.Each. Setters such as SetCabin,
 * SetLaunchMusic and ShowMusicVolume let other code push values back into menu elements, and
 * _menuQuiet stops those elements' callbacks from echoing the change. Update, fixed update and
 * late update work all goes through Guard, which shares one error cooldown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Pool;
using Il2CppUltEvents;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.RPC;
using LabFusion.Player;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

[assembly: MelonInfo(typeof(StationShip.StationMod), "StationShip", StationShip.StationMod.Version, "StationShip")]

namespace StationShip
{
    public class StationMod : MelonMod
    {
        /// <summary>
        /// Used both in the MelonInfo assembly attribute and in the load message, so the two always
        /// report the same string.
        /// </summary>
        internal const string Version = "1.6.2";
        internal static MelonPreferences_Entry<int> PrefMethod;
        internal static MelonPreferences_Entry<int> PrefMaxShips;

        /// <summary>
        /// Falls back to 2 when read before OnInitializeMelon has created the entry, and always
        /// goes through ShipSpace.ClampMax, so a hand-edited preferences file can't bypass the
        /// limit.
        /// </summary>
        internal static int MaxShips { get { return ShipSpace.ClampMax(PrefMaxShips != null ? PrefMaxShips.Value : 2); } }
        internal static MelonPreferences_Entry<float> PrefHeight;
        internal static MelonPreferences_Entry<float> PrefCraneSpeed;
        internal static MelonPreferences_Entry<float> PrefFlySpeed;
        internal static MelonPreferences_Entry<float> PrefMusicVolume;
        internal static MelonPreferences_Entry<float> PrefMusicMine;
        internal static MelonPreferences_Entry<float> PrefMachine;
        internal static MelonPreferences_Entry<int> PrefPadSpeed;
        internal static MelonPreferences_Entry<int> PrefAimStep;
        internal static MelonPreferences_Entry<int> PrefPcQuality;
        internal static MelonPreferences_Entry<int> PrefPcFps;
        internal static MelonPreferences_Entry<int> PrefPcMonitor;
        /// <summary>
        /// Indexed by PrefPcMonitor's value, 0 or 1, which is why every use clamps that value to
        /// 0..1 first.
        /// </summary>
        static readonly string[] PcMonWords = { "DESKTOP + SHIP STATUS", "MOVIE" };
        /// <summary>
        /// These elements are kept so their callbacks can rename them after a change; PcModeName
        /// and PcPickList also reach them from outside PcMenu.
        /// </summary>
        static FunctionElement _pcModeItem, _pcQualItem, _pcFpsItem, _pcMonItem;
        /// <summary>
        /// The "pick a window" sub-page, emptied and filled again by PcPickList each time the list
        /// is refreshed.
        /// </summary>
        static Page _pcPick;
        internal static MelonPreferences_Entry<string> PrefMusic;
        internal static MelonPreferences_Entry<string> PrefMusicFolder;
        internal static MelonPreferences_Entry<bool> PrefMusicDirect, PrefSpeakerEffect, PrefMusicLaunch;
        internal static MelonPreferences_Entry<int> PrefLightMode, PrefLightColor;
        internal static MelonPreferences_Entry<int> PrefAggression;
        internal static MelonPreferences_Entry<float> PrefFishCount, PrefCabinLight;
        internal static MelonPreferences_Entry<bool> PrefPiranhaDamage, PrefTankLedLink, PrefCabinNight;
        static FunctionElement _aggrItem;
        static FunctionElement _movieSoundItem;
        internal static MelonPreferences_Entry<int> PrefMovieSound;
        static FloatElement _cabinItem;
        /// <summary>
        /// Indexed by the ShockMode value as an int, 0 to 3; the Trap getter clamps to this range
        /// before any lookup.
        /// </summary>
        static readonly string[] TrapWords = { "OFF", "Stun", "Hurt", "Lethal" };
        /// <summary>
        /// Indexed by PrefPanelLights, 0 to 3, in the order given in that entry's description.
        /// </summary>
        static readonly string[] PanelWords = { "Rainbow", "Status only", "Sync with speakers", "Off" };
        static FunctionElement _songItem, _lightItem, _colorItem;
        static BoolElement _launchItem;
        static FloatElement _volItem;
        /// <summary>
        /// Set to true only while code sets a menu element's Value directly; the callbacks of the
        /// song, volume and cabin elements return early while it is set, so a pushed value is not
        /// saved again or sent back out to ships.
        /// </summary>
        static bool _menuQuiet;

        internal static MelonPreferences_Entry<bool> PrefSafety, PrefBlastHurtMe, PrefBlastPushMe, PrefBlastPushObjects, PrefBlastKillNpcs, PrefBlastHurtOthers;
        internal static MelonPreferences_Entry<float> PrefDamage, PrefLaserRadius;

        // TALK
        internal static MelonPreferences_Entry<string> PrefTalkMic;
        internal static MelonPreferences_Entry<bool> PrefLaserShake;
        internal static MelonPreferences_Entry<bool> PrefTalk, PrefHearSelf, PrefVoiceLines;
        internal static MelonPreferences_Entry<bool> PrefNetDebug;
        internal static MelonPreferences_Entry<string> PrefShipCode;
        internal static MelonPreferences_Entry<bool> PrefLockOnSpawn;
        internal static MelonPreferences_Entry<bool> PrefOwnerNeedsCode;
        internal static MelonPreferences_Entry<bool> PrefCarry;
        internal static MelonPreferences_Entry<int> PrefPanelLights, PrefShockTrap;
        static FunctionElement _trapItem;
        /// <summary>
        /// Before PrefShockTrap exists this returns mode 2, the same as the entry's default, and
        /// afterwards any stored value is clamped into 0..3, so the TrapWords lookup below can't go
        /// out of range.
        /// </summary>
        internal static ShockMode Trap { get { return (ShockMode)Mathf.Clamp(PrefShockTrap != null ? PrefShockTrap.Value : 2, 0, 3); } }
        static FunctionElement _codeItem;
        static Page _accessPage;
        /// <summary>
        /// Goes up by one on each real change to the safety setting, so code holding an older count
        /// can tell that the setting changed since it last looked.
        /// </summary>
        internal static int SafetyVersion;
        static BoolElement _safetyItem;
        /// <summary>
        /// Time.unscaledTime until which Guard skips every guarded step after an exception.
        /// </summary>
        static float _errorUntil;
        /// <summary>
        /// Counts every caught exception; only the first eight get logged.
        /// </summary>
        static int _errors;
        static FunctionElement _lightsItem;
        static Page _moviePick;
        /// <summary>
        /// Hours and minutes chosen on the Movies page, stored here until "Jump to that time" is
        /// pressed.
        /// </summary>
        static int _jumpH;
        static int _jumpM;

        internal static RideMethod Method { get { return RideMethod.C_Seats; } }
        internal static float CraneSpeed
        {
            // Returns 1 before the entry exists, otherwise the stored value clamped to 1..4, the
            // same range as the crane speed slider.
            get { return PrefCraneSpeed == null ? 1f : Mathf.Clamp(PrefCraneSpeed.Value, 1f, 4f); }
        }
        /// <summary>
        /// Has no null check, so it may only be read after OnInitializeMelon has created
        /// PrefHeight; the load message reads it only after that point.
        /// </summary>
        internal static float Height { get { return Mathf.Clamp(PrefHeight.Value, 20f, 1000f); } }

        /// <summary>
        /// Shared by the safety menu toggle and by any other code that changes safety, so the menu
        /// check box stays in line with the preference either way.
        /// </summary>
        internal static void SetSafety(bool on)
        {
            // Returning when nothing changes avoids a needless save and version bump; if setting
            // _safetyItem.Value below calls SetSafety back, this check also ends that second call
            // right away, because the preference already matches.
            if (PrefSafety.Value == on) return;
            PrefSafety.Value = on;
            MelonPreferences.Save();
            SafetyVersion++;
            if (_safetyItem != null) _safetyItem.Value = on;
        }

        /// <summary>
        /// The order matters: the preference entries have to exist before Menu() runs, because the
        /// menu builders read their .Value for starting values and labels.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // The Harmony patches go in first, before any preference or menu work.
            ButtonGate.Install(HarmonyInstance);
            FishTank.Install(HarmonyInstance);
            var cfg = MelonPreferences.CreateCategory("StationShip");
            PrefMethod = cfg.CreateEntry("RideMethod", 1,
                "0 = A game's ground, 1 = B same-step shift, 2 = C plain move");
            PrefHeight = cfg.CreateEntry("Height", 480f, "Metres above the launch spot");
            PrefCraneSpeed = cfg.CreateEntry("CraneSpeed", 1f,
                "Launch Tower: 1 = slow and heavy, 4 = fast, for testing");
            PrefFlySpeed = cfg.CreateEntry("FlyMaxSpeed", 60f,
                "Max flight speed: m/s on the button pad's VERY FAST. " +
                "FAST is 2/3 of it, MEDIUM 1/3, SLOW 1/12, VERY SLOW 1/24");
            PrefCarry = cfg.CreateEntry("CarryInFlight", true,
                "On (default): in manual flight you keep your place in the ship when it " +
                "speeds up, slows down or turns, and you turn with it. Off: as before 1.6.2e, " +
                "only the floor carries you");
            PrefPadSpeed = cfg.CreateEntry("PadSpeed", 2,
                "Button pad flight speed: 0 very slow, 1 slow, 2 medium, 3 fast, 4 very fast");
            PrefAimStep = cfg.CreateEntry("PadAimSpeed", 1,
                "Button pad aim speed: 0 slow, 1 medium, 2 fast");
            PrefPcQuality = cfg.CreateEntry("PcScreenQuality", 1,
                "PC screen on the gaming PC's monitor: 0 low 854x480, 1 medium 1280x720, 2 high 1920x1080");
            PrefPcFps = cfg.CreateEntry("PcScreenFps", 1, "PC screen frames a second: 0 = 10, 1 = 15, 2 = 20, 3 = 30");
            PrefPcMonitor = cfg.CreateEntry("PcMonitor", 0, "The gaming PC's monitor while the PC screen is off: 0 desktop with the ship's status, 1 the movie corner's movie");
            PrefMusic = cfg.CreateEntry("LaunchMusic", "House",
                "The song: one from the pack, or a file's name from the Music folder. The jukebox changes it too");
            // The default folder sits inside MelonLoader's UserData directory, built with
            // Path.Combine so the separators match the platform.
            PrefMusicFolder = cfg.CreateEntry("MusicFolder",
                Path.Combine(MelonEnvironment.UserDataDirectory, "MeridianArk", "Music"),
                "Your own songs for the jukebox: MP3, WAV, M4A, WMA or FLAC");
            PrefMachine = cfg.CreateEntry("MachineSounds", 40f, "Crane and rocket stand sounds, in percent");
            PrefMusicLaunch = cfg.CreateEntry("MusicAtLaunch", true, "Play the song at LAUNCH TOWER, with its drop at liftoff");
            PrefMusicVolume = cfg.CreateEntry("LaunchMusicVolume", 80f,
                "Launch music volume in percent, shared with the whole lobby");
            PrefMusicMine = cfg.CreateEntry("MyMusicVolume", 100f,
                "Your own share of the launch music, in percent. Only you hear this change");
            PrefMusicDirect = cfg.CreateEntry("MusicOnDirect", false,
                "Play the launch music on LAUNCH DIRECT too");
            PrefSpeakerEffect = cfg.CreateEntry("SpeakerEffect", true,
                "On: music and the ship's voice sound like they come out of the ship's speakers. Off: clean");
            PrefLightMode = cfg.CreateEntry("SpeakerLights", 0,
                "0 pulse to music, 1 rainbow, 2 solid color, 3 off");
            PrefLightColor = cfg.CreateEntry("SpeakerLightColor", 4, "The solid color, 0 to 6");
            PrefFishCount = cfg.CreateEntry("FishCount", 8f, "Piranhas in the tank, 4 to 12");
            PrefAggression = cfg.CreateEntry("FishAggression", 1, "0 calm, 1 normal, 2 savage");
            PrefMovieSound = cfg.CreateEntry("MovieSound", 0,
                "Movie sound: 0 screen only (fades with distance), 1 whole ship (heard anywhere aboard, from the speaker nearest you)");
            PrefPiranhaDamage = cfg.CreateEntry("PiranhaDamage", true, "Piranha bites hurt you");
            PrefTankLedLink = cfg.CreateEntry("TankLedLink", false, "The tank's LEDs follow the speaker lights");
            PrefCabinLight = cfg.CreateEntry("CabinLight", 100f, "Cabin lights in percent, shared with the lobby");
            PrefCabinNight = cfg.CreateEntry("CabinNight", false, "Cabin lights on dim blue");
            PrefSafety = cfg.CreateEntry("Safety", true, "On: no firing within 30 m of the ship");
            PrefBlastHurtMe = cfg.CreateEntry("BlastHurtsMe", false, "Laser and warhead can hurt or kill you");
            PrefBlastPushMe = cfg.CreateEntry("BlastPushesMe", false, "Warhead: the shockwave throws your own player");
            PrefBlastPushObjects = cfg.CreateEntry("BlastPushesObjects", true, "Warhead: the shockwave throws objects and NPCs");
            PrefBlastKillNpcs = cfg.CreateEntry("BlastKillsNpcs", true, "Laser and warhead damage NPCs");
            PrefBlastHurtOthers = cfg.CreateEntry("BlastHurtsOtherPlayers", true,
                "When you fire: laser and warhead damage other players through Fusion, if the lobby allows it");
            PrefTalk = cfg.CreateEntry("LiveTalk", false,
                "TALK button: your voice from the sky while held, Fusion lobbies only");
            PrefHearSelf = cfg.CreateEntry("HearMyself", false,
                "Test: while TALK is held, your own voice comes back to you from the loudspeaker");
            PrefTalkMic = cfg.CreateEntry("ShipMicrophone", "",
                "Mic used while TALK is held. Empty = the same mic as Fusion");
            PrefNetDebug = cfg.CreateEntry("NetDebug", false,
                "The console's FLIGHT LOG screen shows the lobby: who runs the ship, requests, ignored messages");
            PrefLaserShake = cfg.CreateEntry("LaserShake", true,
                "A light view shake and controller rumble at the laser's first hit and stop, within 160 m");
            PrefDamage = cfg.CreateEntry("Damage", 100f, "Laser and warhead, 100 = lethal");
            PrefVoiceLines = cfg.CreateEntry("BroadcastVoiceLines", true,
                "Off: the ship says nothing when you fire, and BROADCAST stays silent. The countdown stays");
            PrefLaserRadius = cfg.CreateEntry("LaserRadius", 4f, "Laser: metres around the beam's ground point");
            PrefMaxShips = cfg.CreateEntry("MaxShips", 2,
                "How many Meridian Arks may exist at once, 1 to 8. One more is despawned with a message");
            PrefShipCode = cfg.CreateEntry("ShipCode", "1234", "Your ships' 4-digit keypad code");
            PrefLockOnSpawn = cfg.CreateEntry("LockOnSpawn2", false, "On: your ships start locked: only you, and players who type the code, can use launch, flight, weapons, broadcast, EJECT and the pod. Off (default): they start unlocked. LOCK MY SHIP locks everyone, you too, until the code is typed");
            PrefOwnerNeedsCode = cfg.CreateEntry("OwnerNeedsCode", false, "You need the code on your own ships too");
            PrefPanelLights = cfg.CreateEntry("PanelLights", 0, "Keypad lights: 0 rainbow, 1 status only, 2 sync with speakers, 3 off");
            // The keypad code is cleaned before LockMenu reads its characters one by one, so the
            // four digit sliders can index positions 0 to 3 of it.
            PrefShipCode.Value = KeyLock.Clean(PrefShipCode.Value);
            // Hands the same category to ShipEq, so its entries are stored next to these.
            ShipEq.Init(cfg);
            // Created after ShipEq.Init but still before Menu(); the Trap getter falls back to 2
            // for any read made before this line.
            PrefShockTrap = cfg.CreateEntry("ShockTrap", 2,
                "3 wrong codes on your ships' keypads: 0 off, 1 stun (knockback, short ragdoll, no damage), 2 hurt (about half health, never kills), 3 lethal");
            // Runs on every level load: it refreshes the ship microphone and tells ArkBus that a
            // level has loaded.
            Hooking.OnLevelLoaded += _ => { TalkMic.Refresh(); ArkBus.Loaded(); };
            ArkNet.Init(HarmonyInstance);
            Menu();
            // The format string puts Method in {0} and the height, with no decimals, in {1}; for
            // example 480 shows as "480 m".
            LoggerInstance.Msg(string.Format(
                "StationShip " + Version + " loaded: flight, lab console, target beacons, laser and warhead. Ride method {0}, height {1:F0} m.",
                Method, Height));
        }

        /// <summary>
        /// Writes every MelonPreferences category to disk; each menu callback calls it right after
        /// setting a value, so changes survive a restart.
        /// </summary>
        static void Save() { MelonPreferences.Save(); }

        /// <summary>
        /// Builds the keypad sub-page under the given page: the code display, four digit sliders,
        /// lock options, the shock trap cycler, the access list page and the panel lights cycler.
        /// </summary>
        static void LockMenu(Page page)
        {
            Page keyPage = page.CreatePage("Ship lock (keypad)", new Color(1f, 0.3f, 0.3f));
            // The element is kept so SetDigit can rename it whenever a digit changes.
            _codeItem = keyPage.CreateFunction("My ship code: " + PrefShipCode.Value, Color.white, () =>
                World.Notify("Your code is " + PrefShipCode.Value + ". Change a digit below"));
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied first so each slider's lambda captures its own
                // index; a captured loop variable would be 4 by the time any lambda ran, which is
                // past the end of the code.
                int idx = i;
                // Subtracting '0' turns the digit character into its number, for example '7'
                // becomes 7, which gives the slider its starting value in the 0..9 range.
                keyPage.CreateInt("Code digit " + (idx + 1), Color.cyan, PrefShipCode.Value[idx] - '0', 1, 0, 9,
                    v => SetDigit(idx, v));
            }
            keyPage.CreateBool("Lock on spawn (off = unlocked)", Color.yellow, PrefLockOnSpawn.Value,
                v => { PrefLockOnSpawn.Value = v; Save(); World.Each(s => s.KeySendSettings()); });
            keyPage.CreateBool("Owner needs code too", Color.yellow, PrefOwnerNeedsCode.Value,
                v => { PrefOwnerNeedsCode.Value = v; Save(); World.Each(s => s.KeySendSettings()); });
            keyPage.CreateFunction("Unlock my ship", Color.green, () => World.Do(s =>
            {
                // Unlocking is refused here, before any request goes out, when IOwnIt is false for
                // the ship World.Do supplied; locking has no such check.
                if (!s.IOwnIt) World.Notify("Only the player who spawned this ship can unlock it");
                else s.Ask("KeyUnlock");
            }));
            keyPage.CreateFunction("Lock my ship", Color.red, () => World.Do(s => s.Ask("KeyLock")));
            keyPage.CreateFunction("Lock state of the nearest ship", Color.white, () => World.Do(s => World.Notify(s.LockWord)));
            _trapItem = keyPage.CreateFunction("Shock trap: " + TrapWords[(int)Trap], new Color(0.5f, 0.8f, 1f), () =>
            {
                // Steps through the four modes and wraps around: from Lethal (3), (3 + 1) % 4
                // gives 0, which is OFF.
                PrefShockTrap.Value = ((int)Trap + 1) % TrapWords.Length;
                Save();
                if (_trapItem != null) _trapItem.ElementName = "Shock trap: " + TrapWords[(int)Trap];
                World.Each(s => s.KeySendSettings());
            });
            // Starts with only a refresh entry; RefreshAccess fills in the player rows when it is
            // pressed.
            _accessPage = keyPage.CreatePage("Players with access", Color.cyan, 0);
            _accessPage.CreateFunction("Refresh this list", Color.white, RefreshAccess);
            // The starting label clamps the stored value, but the callback indexes PanelWords with
            // the new value directly, since (value + 1) % 4 is always 0..3 for a value that isn't
            // negative.
            _lightsItem = keyPage.CreateFunction("Panel lights: " + PanelWords[Mathf.Clamp(PrefPanelLights.Value, 0, 3)], Color.cyan,
                () => { PrefPanelLights.Value = (PrefPanelLights.Value + 1) % PanelWords.Length; Save(); if (_lightsItem != null) _lightsItem.ElementName = "Panel lights: " + PanelWords[PrefPanelLights.Value]; });
        }

        /// <summary>
        /// Replaces the digit at position i and keeps the other three; v is clamped to 0..9 so the
        /// new character is always a digit.
        /// </summary>
        static void SetDigit(int i, int v)
        {
            var cs = PrefShipCode.Value.ToCharArray();
            // Adds the number to '0' to get a digit character, for example 5 becomes '5'.
            cs[i] = (char)('0' + Mathf.Clamp(v, 0, 9));
            PrefShipCode.Value = new string(cs);
            Save();
            if (_codeItem != null) _codeItem.ElementName = "My ship code: " + PrefShipCode.Value;
            // Every ship is sent the new code through KeySendSettings, the same way the lock
            // toggles do it.
            World.Each(s => s.KeySendSettings());
        }

        /// <summary>
        /// Builds the access page again from nothing each time it runs, so removed players don't
        /// stay listed.
        /// </summary>
        static void RefreshAccess()
        {
            if (_accessPage == null) return;
            _accessPage.RemoveAll();
            // RemoveAll also removed the refresh entry, so it is added back first, which keeps it
            // at the top.
            _accessPage.CreateFunction("Refresh this list", Color.white, RefreshAccess);
            World.Do(s =>
            {
                var list = s.AccessList();
                // When the list is empty, a gray entry that does nothing takes the place of the
                // player rows.
                if (list.Count == 0) { _accessPage.CreateFunction("(nobody but the owner)", Color.gray, () => { }); return; }
                foreach (var p in list)
                {
                    // The byte id and the name are copied into locals for the Remove entry's
                    // lambda; the id is what KeyRemove is sent with.
                    byte who = p.Item1; string nm = p.Item2;
                    // After the remove request the page is rebuilt at once, so that player's entry
                    // goes away.
                    _accessPage.CreateFunction("Remove " + nm, Color.red, () => { s.Ask("KeyRemove", who); RefreshAccess(); });
                }
            });
        }

        /// <summary>
        /// Builds the "Station Ship" root page; the sub-page builders for the PC screen, lock, talk
        /// mic, tank, movies and ShipEq are called from within it.
        /// </summary>
        static void Menu()
        {
            // BoneLib.BoneMenu's Page.Root is the top of the game's mod menu, and this page is
            // added under it.
            var root = Page.Root.CreatePage("Station Ship", new Color(0.4f, 0.8f, 1f));
            root.CreateFunction("LAUNCH DIRECT", Color.green, () => World.Do(s => s.Ask("Launch")));
            root.CreateFunction("LAUNCH TOWER", new Color(1f, 0.6f, 0.1f), () => World.Do(s => s.Ask("TowerGo")));
            root.CreateFunction("LOAD (crane only)", new Color(1f, 0.6f, 0.1f), () => World.Do(s => s.Ask("TowerLoad")));
            root.CreateFunction("ABORT", Color.red, () => World.Do(s => s.Ask("FlightAbort")));
            root.CreateFunction("Release seatbelt", Color.yellow, () => World.Do(s => s.ReleaseBelt()));
            // The arguments are the start value, step, minimum and maximum; 12 to 120 in steps of
            // 12 gives ten settings.
            root.CreateFloat("Max flight speed", Color.cyan, PrefFlySpeed.Value, 12f, 12f, 120f,
                v => { PrefFlySpeed.Value = v; Save(); });
            root.CreateBool("Hold me in place in flight", Color.cyan, PrefCarry.Value,
                v => { PrefCarry.Value = v; Save(); });
            PcMenu(root);
            root.CreateFloat("Crane speed", new Color(1f, 0.6f, 0.1f), CraneSpeed, 1f, 1f, 4f,
                v => { PrefCraneSpeed.Value = v; Save(); });
            root.CreateFunction("LAND", Color.yellow, () => World.Do(s => s.Ask("Land")));
            root.CreateFunction("STOP (hover here)", Color.red, () => World.Do(s => s.Ask("Stop")));
            root.CreateFunction("Back to the ship", Color.white, () => World.Do(s => s.BackAboard()));
            root.CreateFunction("Reset ship (everyone)", Color.red, () => World.Do(s => s.Ask("ResetShip")));
            root.CreateFunction("Airlock: inner door open/close", new Color(0.3f, 0.7f, 1f),
                () => World.Do(s => s.Ask("AirRoom")));
            root.CreateFunction("Airlock: EJECT", Color.red, () => World.Do(s => s.Ask("AirEject")));
            root.CreateFunction("Escape pod: LAUNCH", Color.red, () => World.Do(s => s.Ask("PodLaunch")));
            root.CreateFunction("Escape pod: return to ship", new Color(0.3f, 0.7f, 1f), () => World.Do(s => s.Ask("PodReturn")));
            root.CreateFunction("Escape pod: board (backup)", new Color(0.3f, 0.7f, 1f), () => World.Do(s => s.BoardPod()));
            root.CreateFunction("Escape pod: release my belt", Color.yellow, () => World.Do(s => s.ReleasePodBelt()));
            LockMenu(root);
            // The slider already keeps to 1..8, but the value still goes through
            // ShipSpace.ClampMax, the same as the MaxShips getter.
            root.CreateInt("Max ships", Color.cyan, MaxShips, 1, 1, 8,
                v => { PrefMaxShips.Value = ShipSpace.ClampMax(v); Save(); });
            root.CreateBool("Net debug (console screen)", Color.white, PrefNetDebug.Value,
                v => { PrefNetDebug.Value = v; Save(); });
            root.CreateFunction("Where is my netlog?", Color.white, () =>
                World.Notify(NetLog.Path.Length > 0 ? NetLog.Path : "No netlog yet: it starts with the first lobby event"));
            root.CreateFloat("Height (m)", Color.cyan, Height, 20f, 20f, 1000f,
                v => { PrefHeight.Value = v; Save(); });
            // Passing SetSafety directly keeps the safety logic in one place, the same place other
            // code calls.
            _safetyItem = root.CreateBool("Safety (30 m limit)", Color.yellow, PrefSafety.Value, SetSafety);
            root.CreateBool("Damage NPCs", Color.white, PrefBlastKillNpcs.Value,
                v => { PrefBlastKillNpcs.Value = v; Save(); });
            root.CreateBool("Hurt other players", new Color(1f, 0.4f, 0.4f), PrefBlastHurtOthers.Value,
                v => { PrefBlastHurtOthers.Value = v; Save(); });
            root.CreateBool("Can hurt you", Color.white, PrefBlastHurtMe.Value,
                v => { PrefBlastHurtMe.Value = v; Save(); });
            root.CreateBool("Shockwave pushes me", Color.white, PrefBlastPushMe.Value,
                v => { PrefBlastPushMe.Value = v; Save(); });
            root.CreateBool("Shockwave pushes objects", Color.white, PrefBlastPushObjects.Value,
                v => { PrefBlastPushObjects.Value = v; Save(); });
            root.CreateFloat("Damage (100 = lethal)", Color.red, PrefDamage.Value, 10f, 10f, 100f,
                v => { PrefDamage.Value = v; Save(); });
            // The start value is the stored radius, 4 by default, stepping by half a metre between
            // 1 and 15.
            root.CreateFloat("Laser radius (m)", Color.red, PrefLaserRadius.Value, 0.5f, 1f, 15f,
                v => { PrefLaserRadius.Value = v; Save(); });
            root.CreateFloat("Machine sounds (%)", Color.white, PrefMachine.Value, 10f, 0f, 100f,
                v => { PrefMachine.Value = v; Save(); });

            root.CreateBool("Broadcast voice lines", Color.green, PrefVoiceLines.Value,
                v => { PrefVoiceLines.Value = v; Save(); });
            root.CreateBool("TALK button (live voice)", Color.green, PrefTalk.Value,
                v => { PrefTalk.Value = v; Save(); });
            TalkMic.Menu(root);
            root.CreateBool("Hear myself (test)", Color.green, PrefHearSelf.Value,
                v => { PrefHearSelf.Value = v; Save(); });
            root.CreateBool("Laser shake", Color.red, PrefLaserShake.Value,
                v => { PrefLaserShake.Value = v; Save(); });


            TankMenu(root);

            Page musicPage = root.CreatePage("Launch music", new Color(0.3f, 1f, 0.7f));
            // The song list is read from disk before the song label is built, so World.NextSong
            // has something to step through.
            SongBook.Refresh();
            _songItem = musicPage.CreateFunction("Song: " + PrefMusic.Value.ToUpperInvariant(),
                Color.green, () => { SetMusic(World.NextSong(PrefMusic.Value)); World.Each(s => s.MusicFromPref(true)); });
            _launchItem = musicPage.CreateBool("Play at launch", Color.green, PrefMusicLaunch.Value,
                v => { if (_menuQuiet) return; PrefMusicLaunch.Value = v; Save(); World.Each(s => s.MusicLaunchSet(v)); });
            musicPage.CreateFunction("Refresh my songs folder", Color.yellow, () =>
            {
                SongBook.Refresh(); World.Each(s => s.MusicRefresh());
                World.Notify(SongBook.Songs.Count + " songs in " + SongBook.Folder);
            });
            _volItem = musicPage.CreateFloat("Volume, everyone (%)", Color.green, PrefMusicVolume.Value, 10f, 0f, 100f,
                v => { if (_menuQuiet) return; PrefMusicVolume.Value = v; Save(); World.Each(s => s.MusicVolumeSet(v)); });
            musicPage.CreateFloat("My music volume (%)", Color.white, PrefMusicMine.Value, 10f, 0f, 100f,
                v => { PrefMusicMine.Value = v; Save(); });
            musicPage.CreateBool("Play on LAUNCH DIRECT too", Color.white, PrefMusicDirect.Value,
                v => { PrefMusicDirect.Value = v; Save(); });
            musicPage.CreateBool("Speaker effect", Color.white, PrefSpeakerEffect.Value,
                v => { PrefSpeakerEffect.Value = v; Save(); World.Each(s => s.SpeakerEffect(v)); });

            _lightItem = musicPage.CreateFunction("Speaker lights: " + SpeakerLight.Modes[Mathf.Clamp(PrefLightMode.Value, 0, 3)],
                Color.cyan, () => SetLights((PrefLightMode.Value + 1) % SpeakerLight.Modes.Length, PrefLightColor.Value));
            _colorItem = musicPage.CreateFunction("Solid color: " + SpeakerLight.ColorNames[Mathf.Clamp(PrefLightColor.Value, 0, 6)],
                Color.cyan, () => SetLights(PrefLightMode.Value, (PrefLightColor.Value + 1) % SpeakerLight.ColorNames.Length));
            MovieMenu(root);
            ShipEq.Menu(root);
        }

        /// <summary>
        /// Builds the PC screen sub-page: three notes that only show a message, the off, desktop
        /// and window choices, and cyclers for quality, frames a second and the monitor while off.
        /// </summary>
        static void PcMenu(Page page)
        {
            Page pcPage = page.CreatePage("PC screen", new Color(0.75f, 0.45f, 1f));
            pcPage.CreateFunction("NOTE: shows YOUR OWN screen", Color.yellow, () =>
                World.Notify("PC screen copies your own desktop or one window onto the gaming PC's monitor"));
            pcPage.CreateFunction("Only YOU see it. Nothing is sent", Color.yellow, () =>
                World.Notify("Only you see the PC screen. Other players never do: nothing is sent"));
            pcPage.CreateFunction("It is OFF every time you start", Color.yellow, () =>
                World.Notify("The PC screen is off at every start, until you turn it on here"));
            _pcModeItem = pcPage.CreateFunction("PC screen: OFF", Color.white, () =>
            {
                // IntPtr.Zero is passed because the Off and Desktop kinds don't need a window
                // handle; only the window picker passes a real one.
                PcScreen.Set(PcScreen.Kind.Off, IntPtr.Zero);
                PcModeName(); World.Notify("PC screen off");
            });
            pcPage.CreateFunction("Show: whole desktop", new Color(0.75f, 0.45f, 1f), () =>
            {
                PcScreen.Set(PcScreen.Kind.Desktop, IntPtr.Zero);
                PcModeName(); World.Notify("PC screen: your whole desktop, on your game only");
            });
            _pcPick = pcPage.CreatePage("Show: pick a window", new Color(0.75f, 0.45f, 1f));
            _pcPick.CreateFunction("Refresh the list", Color.yellow, PcPickList);
            _pcQualItem = pcPage.CreateFunction("Quality: " + PcScreen.Qualities[PcScreen.Quality].Item1, Color.cyan, () =>
            {
                // Moves to the next quality step and wraps around, then restarts the capture; the
                // label and the message are built from PcScreen.Quality again afterwards.
                PrefPcQuality.Value = (PcScreen.Quality + 1) % PcScreen.Qualities.Length; Save();
                PcScreen.Restart();
                var qs = PcScreen.Qualities[PcScreen.Quality];
                _pcQualItem.ElementName = "Quality: " + qs.Item1;
                // Item1 of the tuple is the name, Item2 and Item3 the width and height, for
                // example "medium (1280x720)".
                World.Notify("PC screen quality " + qs.Item1 + " (" + qs.Item2 + "x" + qs.Item3 + ")");
            });
            _pcFpsItem = pcPage.CreateFunction("Frames a second: " + PcScreen.Fps, Color.cyan, () =>
            {
                // Clamps the stored value before stepping, so a bad value still lands in range;
                // with four steps, 3 wraps to 0.
                PrefPcFps.Value = (Mathf.Clamp(PrefPcFps.Value, 0, PcScreen.FpsSteps.Length - 1) + 1) % PcScreen.FpsSteps.Length;
                Save(); PcScreen.Restart();
                _pcFpsItem.ElementName = "Frames a second: " + PcScreen.Fps;
            });
            _pcMonItem = pcPage.CreateFunction("Monitor when off: " + PcMonWords[Mathf.Clamp(PrefPcMonitor.Value, 0, 1)], Color.green, () =>
            {
                // Switches between 0 and 1; clamping first turns any other stored value into 0 or
                // 1 before the switch.
                PrefPcMonitor.Value = (Mathf.Clamp(PrefPcMonitor.Value, 0, 1) + 1) % 2; Save();
                _pcMonItem.ElementName = "Monitor when off: " + PcMonWords[PrefPcMonitor.Value];
                World.Notify("Gaming PC monitor: " + PcMonWords[PrefPcMonitor.Value] +
                    (PrefPcMonitor.Value == 1 ? " (pick and play in Movies)" : ""));
            });
            // Gives the off state first, then any text in PcScreen.Problem, and only otherwise
            // reports the screen as on.
            pcPage.CreateFunction("Is it working?", Color.white, () =>
                World.Notify(PcScreen.Mode == PcScreen.Kind.Off ? "PC screen is off"
                    : (PcScreen.Problem.Length > 0 ? "PC SCREEN UNAVAILABLE: " + PcScreen.Problem
                    : "PC screen is on (" + PcScreen.Word + "). Only you can see it")));
        }

        /// <summary>
        /// Shared by the off, desktop and window choices so the mode label always shows
        /// PcScreen.Word after a change, with a turn-off hint whenever the mode isn't Off.
        /// </summary>
        static void PcModeName()
        {
            if (_pcModeItem != null) _pcModeItem.ElementName = "PC screen: " + PcScreen.Word +
                (PcScreen.Mode == PcScreen.Kind.Off ? "" : " (press to turn off)");
        }

        /// <summary>
        /// Replaces the window list with a fresh one each time. If listing the windows throws, a
        /// warning is logged and the page is left holding only its refresh entry.
        /// </summary>
        static void PcPickList()
        {
            if (_pcPick == null) return;
            _pcPick.RemoveAll();
            _pcPick.CreateFunction("Refresh the list", Color.yellow, PcPickList);
            List<ValueTuple<IntPtr, string>> wl;
            try { wl = PcCapture.Windows(); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] PC SCREEN: couldn't list windows: " + e.Message); return; }
            foreach (var w in wl)
            {
                IntPtr hw = w.Item1; string title = w.Item2;
                // Titles longer than 40 characters are cut to their first 40 for the menu label;
                // the full title isn't used anywhere else here.
                string label = title.Length > 40 ? title.Substring(0, 40) : title;
                _pcPick.CreateFunction(label, Color.white, () =>
                {
                    // The handle copied for this row says which window is captured.
                    PcScreen.Set(PcScreen.Kind.Window, hw);
                    PcModeName(); World.Notify("PC screen: that window, on your game only");
                });
            }
            MelonLogger.Msg("[StationShip] PC SCREEN: " + wl.Count + " windows listed in BoneMenu");
        }

        /// <summary>
        /// Builds the Movies sub-page. The movie list is read once here, and again whenever
        /// "Refresh movies folder" is pressed.
        /// </summary>
        static void MovieMenu(Page page)
        {
            Page moviePage = page.CreatePage("Movies", new Color(0.9f, 0.5f, 1f));
            MovieFiles.Refresh();
            moviePage.CreateFunction("Refresh movies folder", Color.yellow, () =>
            {
                MovieFiles.Refresh();
                BuildMoviePick();
                World.Notify(MovieFiles.Names.Count.ToString() + " movies in " + MovieFiles.Folder);
            });
            _moviePick = moviePage.CreatePage("Pick a movie", Color.white);
            BuildMoviePick();
            moviePage.CreateFunction("Play / pause", Color.green, () => World.Do(s => s.Ask("Movie", 1f, 0f, 0f)));
            moviePage.CreateFloat("Volume (%)", Color.green, 80f, 10f, 0f, 100f,
                v => World.Do(s => s.Ask("Movie", 10f, v / 100f, 0f)));
            moviePage.CreateInt("Jump to: hours", Color.cyan, 0, 1, 0, 9, v => _jumpH = v);
            moviePage.CreateInt("Jump to: minutes", Color.cyan, 0, 1, 0, 59, v => _jumpM = v);
            moviePage.CreateFunction("Jump to that time", Color.cyan,
                () => World.Do(s => s.Ask("Movie", 4f, _jumpH * 3600f + _jumpM * 60f)));
            moviePage.CreateFunction("Screen on / off", Color.white, () => World.Do(s => s.Ask("Movie", 8f)));
            // Indexed by PrefMovieSound, 0 or 1; the lambda below holds on to this local array.
            string[] where = { "SCREEN ONLY", "WHOLE SHIP" };
            _movieSoundItem = moviePage.CreateFunction("Movie sound: " + where[Mathf.Clamp(PrefMovieSound.Value, 0, 1)],
                new Color(0.9f, 0.5f, 1f), () =>
                {
                    // Switches between 0 and 1 and wraps around, so the where lookup stays in
                    // range.
                    PrefMovieSound.Value = (PrefMovieSound.Value + 1) % 2; Save();
                    _movieSoundItem.ElementName = "Movie sound: " + where[PrefMovieSound.Value];
                    World.Notify("Movie sound: " + where[PrefMovieSound.Value]);
                });
        }

        /// <summary>
        /// Rebuilds the pick page from MovieFiles.Names. When there are no files, one gray entry
        /// says where to put them and does nothing when pressed.
        /// </summary>
        static void BuildMoviePick()
        {
            if (_moviePick == null) return;
            _moviePick.RemoveAll();
            if (MovieFiles.Names.Count == 0)
            {
                _moviePick.CreateFunction("(no movies: put files in UserData/MeridianArk/Movies)", Color.gray, () => { });
                return;
            }
            foreach (string name in MovieFiles.Names)
            {
                // The loop variable is captured, which is safe with foreach, so each entry asks
                // for its own movie by name.
                _moviePick.CreateFunction(name, Color.white, () => World.Do(s => s.AskMovie(name)));
            }
        }

        /// <summary>
        /// Builds the piranha tank and cabin light sub-pages; both are added under the page passed
        /// in.
        /// </summary>
        static void TankMenu(Page page)
        {
            string[] words = { "CALM", "NORMAL", "SAVAGE" };
            Page tankPage = page.CreatePage("Piranha tank", new Color(1f, 0.35f, 0.2f));
            tankPage.CreateFloat("Fish", Color.white, PrefFishCount.Value, 1f, 4f, 12f,
                v => { PrefFishCount.Value = v; Save(); World.Each(s => s.Fish?.ApplyCount()); });
            tankPage.CreateFunction("Restock fish", Color.green, () => World.Do(s => s.Fish?.RestockAll()));
            tankPage.CreateBool("Piranha damage", Color.red, PrefPiranhaDamage.Value,
                v => { PrefPiranhaDamage.Value = v; Save(); });
            _aggrItem = tankPage.CreateFunction("Aggression: " + words[Mathf.Clamp(PrefAggression.Value, 0, 2)],
                new Color(1f, 0.6f, 0.1f), () => { PrefAggression.Value = (PrefAggression.Value + 1) % 3; Save();
                    _aggrItem.ElementName = "Aggression: " + words[PrefAggression.Value]; });
            tankPage.CreateBool("Tank LEDs follow speaker lights", Color.cyan, PrefTankLedLink.Value,
                v => { PrefTankLedLink.Value = v; Save();
                    // Only switching the link off changes the LEDs: they go back to a fixed light
                    // blue, scaled by 1.2 so the blue channel reaches 1.2.
                    if (!v) World.Each(s => s.Fish?.SetLeds(new Color(0.1f, 0.75f, 1f) * 1.2f)); });
            Page cabinPage = page.CreatePage("Cabin lights", new Color(1f, 0.9f, 0.6f));
            _cabinItem = cabinPage.CreateFloat("Brightness (%)", Color.white, PrefCabinLight.Value, 10f, 10f, 100f,
                v => { if (!_menuQuiet) World.Each(s => s.DimSet(v / 100f, false, share: true)); });
            cabinPage.CreateFunction("100%", Color.white, () => World.Each(s => s.DimSet(1f, false, share: true)));
            cabinPage.CreateFunction("60%", Color.white, () => World.Each(s => s.DimSet(0.6f, false, share: true)));
            cabinPage.CreateFunction("30%", Color.white, () => World.Each(s => s.DimSet(0.3f, false, share: true)));
            // NIGHT sends brightness 0.25 together with the night flag set to true.
            cabinPage.CreateFunction("NIGHT", Color.cyan, () => World.Each(s => s.DimSet(0.25f, true, share: true)));
        }

        /// <summary>
        /// Stores brightness and night mode, then moves the slider without setting off its
        /// callback; an exception from setting the element is ignored, and _menuQuiet is cleared
        /// either way.
        /// </summary>
        internal static void SetCabin(float percent, bool night)
        {
            PrefCabinLight.Value = percent; PrefCabinNight.Value = night; Save();
            if (_cabinItem == null) return;
            _menuQuiet = true; try { _cabinItem.Value = percent; } catch { }
            _menuQuiet = false;
        }

        /// <summary>
        /// Indexes the name arrays directly, so callers have to pass an in-range mode and color;
        /// both menu cyclers produce them with modulo.
        /// </summary>
        static void SetLights(int mode, int color)
        {
            PrefLightMode.Value = mode; PrefLightColor.Value = color;
            Save();
            if (_lightItem != null) _lightItem.ElementName = "Speaker lights: " + SpeakerLight.Modes[mode];
            if (_colorItem != null) _colorItem.ElementName = "Solid color: " + SpeakerLight.ColorNames[color];
            World.Each(s => s.LightsSet(mode, color));
        }

        /// <summary>
        /// Saves the song name and shows it in upper case on the song element; unlike the menu's
        /// song button, it doesn't tell the ships.
        /// </summary>
        internal static void SetMusic(string word)
        {
            PrefMusic.Value = word; Save();
            if (_songItem != null) _songItem.ElementName = "Song: " + word.ToUpperInvariant();
        }

        /// <summary>
        /// Lets other code change the launch music setting; the check box is updated under
        /// _menuQuiet so its callback doesn't send the value back to every ship.
        /// </summary>
        internal static void SetLaunchMusic(bool on)
        {
            PrefMusicLaunch.Value = on; Save();
            if (_launchItem == null) return;
            _menuQuiet = true;
            try { _launchItem.Value = on; } catch { }
            _menuQuiet = false;
        }

        /// <summary>
        /// Saves a light mode and relabels the menu without calling LightsSet on the ships, unlike
        /// SetLights.
        /// </summary>
        internal static void ShowLights(int mode)
        {
            PrefLightMode.Value = mode; Save();
            if (_lightItem != null) _lightItem.ElementName = "Speaker lights: " + SpeakerLight.Modes[mode];
        }

        /// <summary>
        /// Saves a volume that came from elsewhere, then moves the slider quietly through
        /// ShowMusicVolume.
        /// </summary>
        internal static void SetMusicVolume(float v)
        {
            PrefMusicVolume.Value = v; Save(); ShowMusicVolume(v);
        }

        /// <summary>
        /// Moves the slider only, with no save and nothing sent to ships; errors from setting the
        /// element are ignored.
        /// </summary>
        internal static void ShowMusicVolume(float v)
        {
            if (_volItem == null) return;
            _menuQuiet = true;
            try { _volItem.Value = v; } catch { }
            _menuQuiet = false;
        }


        /// <summary>
        /// Stops the ship microphone and closes the net log when the game quits.
        /// </summary>
        public override void OnApplicationQuit() { TalkMic.End(); NetLog.Close(); }

        /// <summary>
        /// Each step is guarded on its own, but they all share one cooldown, so an error in any of
        /// them also pauses the others for that second.
        /// </summary>
        public override void OnUpdate() { Guard(ImpactShake.Update); Guard(World.Update); Guard(ButtonGate.TipStep); }
        public override void OnFixedUpdate() { Guard(World.PhysicsStep); }
        public override void OnLateUpdate() { Guard(World.LateUpdate); Guard(ImpactShake.LateUpdate); }
        /// <summary>
        /// Runs a step unless the cooldown is on. After an exception, every guarded step is skipped
        /// for one second of unscaled time, for example an error at 10.0 s skips them all until
        /// 11.0 s. Unscaled time keeps the pause the same length when the game slows or pauses
        /// time.
        /// </summary>
        internal static void Guard(Action a)
        {
            if (Time.unscaledTime < _errorUntil) return;
            try { a(); }
            catch (Exception e)
            {
                // One broken frame must not freeze the game: skip this step a moment and carry on.
                if (_errors++ < 8) MelonLogger.Warning("[StationShip] " + e);
                _errorUntil = Time.unscaledTime + 1f;
            }
        }
    }
}
