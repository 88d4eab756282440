/*
 * Entry point of the mod: it installs patches, registers every setting in one preferences
 * category, hooks level loads, starts networking, then builds the in-game menu tree. Most menu
 * callbacks write a preference and save it. They then either push the change to every ship through
 * World.Each or pass a named request with five numeric arguments to the ship chosen by World.Do
 * through Ask. Static setters let ship code mirror changes back into menu widgets, and the
 * _menuQuiet flag stops those widget updates from re-broadcasting. The per-frame hooks run world
 * code through Guard, which pauses and rate-limits logging after exceptions.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// Settings live in static preference fields so other classes can read them directly. Widget
    /// fields are kept so labels and values can be updated after the menu is built.
    /// </summary>
    public class StationMod : MelonMod
    {
        internal const string Version = "1.6.1";
        /// <summary>
        /// These entries are null until OnInitializeMelon creates them, which is why some
        /// properties below fall back to a default when an entry is null.
        /// </summary>
        internal static MelonPreferences_Entry<int> PrefMethod, PrefMaxShips, PrefShockTrap, PrefLightMode, PrefLightColor, PrefAggression, PrefMovieSound, PrefPanelLights;
        internal static MelonPreferences_Entry<float> PrefHeight, PrefCraneSpeed, PrefFlySpeed, PrefAimSpeed, PrefMusicVolume, PrefMusicMine, PrefMachine, PrefFishCount,
            PrefCabinLight;
        internal static MelonPreferences_Entry<bool> PrefSpeakerEffect, PrefMusicLaunch,
            PrefPiranhaDamage, PrefTankLedLink, PrefCabinNight, PrefMusicDirect;
        internal static MelonPreferences_Entry<string> PrefMusic;
        internal static MelonPreferences_Entry<string> PrefMusicFolder;
        /// <summary>
        /// Uses 2 when the entry doesn't exist yet, and passes the result through
        /// ShipSpace.ClampMax either way.
        /// </summary>
        internal static int MaxShips => ShipSpace.ClampMax(PrefMaxShips != null ? PrefMaxShips.Value : 2);
        /// <summary>
        /// The clamp keeps the cast inside 0..3, so TrapWords[(int)Trap] is always a valid index.
        /// For example, a stored 7 becomes 3, which shows as "Lethal".
        /// </summary>
        internal static ShockMode Trap => (ShockMode)Mathf.Clamp(PrefShockTrap != null ? PrefShockTrap.Value : 2, 0, 3);
        /// <summary>
        /// The index order follows the integer values that Trap casts to ShockMode.
        /// </summary>
        private static readonly string[] TrapWords = new[] { "OFF", "Stun", "Hurt", "Lethal" };
        /// <summary>
        /// Indexed directly by PrefPanelLights, which the menu cycles modulo 4.
        /// </summary>
        private static readonly string[] PanelWords = new[] { "Rainbow", "Status only", "Sync with speakers", "Off" };
        internal static RideMethod Method => RideMethod.C_Seats;
        /// <summary>
        /// Falls back to 1 before init. Otherwise the stored value is kept within the slider's own
        /// 1..4 range.
        /// </summary>
        internal static float CraneSpeed => PrefCraneSpeed == null ? 1f : Mathf.Clamp(PrefCraneSpeed.Value, 1f, 4f);
        /// <summary>
        /// Only readable after OnInitializeMelon has created PrefHeight. The clamp matches the menu
        /// slider's 20..1000 range.
        /// </summary>
        internal static float Height => Mathf.Clamp(PrefHeight.Value, 20f, 1000f);

        /// <summary>
        /// The early return makes a repeated call with the same value do nothing. This matters
        /// because _safetyItem's own callback is SetSafety. SafetyVersion only rises on a real
        /// change, so readers can detect a change by comparing the counter.
        /// </summary>
        internal static void SetSafety(bool on)
        {
            if (PrefSafety.Value == on) return;
            PrefSafety.Value = on;
            MelonLoader.MelonPreferences.Save();
            SafetyVersion++;
            if (_safetyItem != null) _safetyItem.Value = on;
        }

        /// <summary>
        /// Bumped once per actual safety change by SetSafety. It starts at 0.
        /// </summary>
        internal static int SafetyVersion;
        /// <summary>
        /// Assigned in Menu. Until then SetSafety only updates the preference.
        /// </summary>
        private static BoneLib.BoneMenu.BoolElement _safetyItem;
        internal static MelonPreferences_Entry<bool> PrefSafety, PrefBlastHurtMe, PrefBlastPushMe, PrefBlastPushObjects, PrefBlastKillNpcs, PrefBlastHurtOthers;
        internal static MelonPreferences_Entry<float> PrefDamage, PrefLaserRadius;
        internal static MelonPreferences_Entry<string> PrefTalkMic;
        internal static MelonPreferences_Entry<bool> PrefLaserShake;
        internal static MelonPreferences_Entry<bool> PrefTalk, PrefHearSelf, PrefVoiceLines;
        internal static MelonPreferences_Entry<bool> PrefNetDebug;
        internal static MelonPreferences_Entry<string> PrefShipCode;
        internal static MelonPreferences_Entry<bool> PrefLockOnSpawn;
        internal static MelonPreferences_Entry<bool> PrefOwnerNeedsCode;

        /// <summary>
        /// Stored so the cycling buttons can rename themselves after each click.
        /// </summary>
        private static FunctionElement _aggrItem;
        private static FunctionElement _trapItem;
        private static FunctionElement _codeItem;
        /// <summary>
        /// Sub-page that RefreshAccess empties and rebuilds.
        /// </summary>
        private static Page _accessPage;

        /// <summary>
        /// Order matters here. Entries must exist before Menu reads their values, and the ship code
        /// is cleaned before LockMenu reads its first four characters as digits.
        /// </summary>
        public override void OnInitializeMelon()
        {
            ThumbGate.Install(HarmonyInstance);
            ButtonGate.Install(HarmonyInstance);
            FishTank.Install(HarmonyInstance);
            // Every entry below, plus the ones ShipEq.Init adds, is stored under this one
            // category.
            var cat = MelonPreferences.CreateCategory("StationShip");
            PrefMethod = cat.CreateEntry("RideMethod", 1,
                "0 = A game's ground, 1 = B same-step shift, 2 = C plain move");
            PrefHeight = cat.CreateEntry("Height", 480f, "Metres above the launch spot");
            PrefCraneSpeed = cat.CreateEntry("CraneSpeed", 1f, "Launch Tower: 1 = slow and heavy, 4 = fast, for testing");
            PrefFlySpeed = cat.CreateEntry("FlyMaxSpeed", 60f, "Max flight speed: m/s with the console's SPEED knob on FAST. MEDIUM is a third of it, SLOW a twelfth");
            PrefMusic = cat.CreateEntry("LaunchMusic", "House", "The song: one from the pack, or a file's name from the Music folder. The jukebox changes it too");
            PrefMusicFolder = cat.CreateEntry("MusicFolder",
                Path.Combine(MelonEnvironment.UserDataDirectory, "MeridianArk", "Music"),
                "Your own songs for the jukebox: MP3, WAV, M4A, WMA or FLAC");
            PrefMachine = cat.CreateEntry("MachineSounds", 40f, "Crane and rocket stand sounds, in percent");
            PrefMusicLaunch = cat.CreateEntry("MusicAtLaunch", true, "Play the song at LAUNCH TOWER, with its drop at liftoff");
            PrefMusicVolume = cat.CreateEntry("LaunchMusicVolume", 80f, "Launch music volume in percent, shared with the whole lobby");
            PrefMusicMine = cat.CreateEntry("MyMusicVolume", 100f, "Your own share of the launch music, in percent. Only you hear this change");
            PrefMusicDirect = cat.CreateEntry("MusicOnDirect", false, "Play the launch music on LAUNCH DIRECT too");
            PrefSpeakerEffect = cat.CreateEntry("SpeakerEffect", true,
                "On: music and the ship's voice sound like they come out of the ship's speakers. Off: clean");
            PrefLightMode = cat.CreateEntry("SpeakerLights", 0, "0 pulse to music, 1 rainbow, 2 solid color, 3 off");
            PrefLightColor = cat.CreateEntry("SpeakerLightColor", 4, "The solid color, 0 to 6");
            PrefFishCount = cat.CreateEntry("FishCount", 8f, "Piranhas in the tank, 4 to 12");
            PrefAggression = cat.CreateEntry("FishAggression", 1, "0 calm, 1 normal, 2 savage");
            PrefMovieSound = cat.CreateEntry("MovieSound", 0, "Movie sound: 0 screen only (fades with distance), 1 whole ship (heard anywhere aboard, from the speaker nearest you)");
            PrefPiranhaDamage = cat.CreateEntry("PiranhaDamage", true, "Piranha bites hurt you");
            PrefTankLedLink = cat.CreateEntry("TankLedLink", false, "The tank's LEDs follow the speaker lights");
            PrefCabinLight = cat.CreateEntry("CabinLight", 100f, "Cabin lights in percent, shared with the lobby");
            PrefCabinNight = cat.CreateEntry("CabinNight", false, "Cabin lights on dim blue");
            PrefAimSpeed = cat.CreateEntry("AimSpeed", 40f, "How fast the joystick moves the crosshair, in percent");
            PrefSafety = cat.CreateEntry("Safety", true, "On: no firing within 30 m of the ship");
            PrefBlastHurtMe = cat.CreateEntry("BlastHurtsMe", false, "Laser and warhead can hurt or kill you");
            PrefBlastPushMe = cat.CreateEntry("BlastPushesMe", false, "Warhead: the shockwave throws your own player");
            PrefBlastPushObjects = cat.CreateEntry("BlastPushesObjects", true, "Warhead: the shockwave throws objects and NPCs");
            PrefBlastKillNpcs = cat.CreateEntry("BlastKillsNpcs", true, "Laser and warhead damage NPCs");
            PrefBlastHurtOthers = cat.CreateEntry("BlastHurtsOtherPlayers", true, "When you fire: laser and warhead damage other players through Fusion, if the lobby allows it");
            PrefTalk = cat.CreateEntry("LiveTalk", false, "TALK button: your voice from the sky while held, Fusion lobbies only");
            PrefHearSelf = cat.CreateEntry("HearMyself", false, "Test: while TALK is held, your own voice comes back to you from the loudspeaker");
            PrefTalkMic = cat.CreateEntry("ShipMicrophone", "", "Mic used while TALK is held. Empty = the same mic as Fusion");
            PrefNetDebug = cat.CreateEntry("NetDebug", false, "The console's FLIGHT LOG screen shows the lobby: who runs the ship, requests, ignored messages");
            PrefLaserShake = cat.CreateEntry("LaserShake", true, "A light view shake and controller rumble at the laser's first hit and stop, within 160 m");
            PrefDamage = cat.CreateEntry("Damage", 100f, "Laser and warhead, 100 = lethal");
            PrefVoiceLines = cat.CreateEntry("BroadcastVoiceLines", true, "Off: the ship says nothing when you fire, and BROADCAST stays silent. The countdown stays");
            PrefLaserRadius = cat.CreateEntry("LaserRadius", 4f, "Laser: metres around the beam's ground point");
            PrefMaxShips = cat.CreateEntry("MaxShips", 2, "How many Meridian Arks may exist at once, 1 to 8. One more is despawned with a message");
            PrefShipCode = cat.CreateEntry("ShipCode", "1234", "Your ships' 4-digit keypad code");
            PrefLockOnSpawn = cat.CreateEntry("LockOnSpawn2", false, "On: your ships start locked: only you, and players who type the code, can use launch, flight, weapons, broadcast, EJECT and the pod. Off (default): they start unlocked. LOCK MY SHIP locks everyone, you too, until the code is typed");
            PrefOwnerNeedsCode = cat.CreateEntry("OwnerNeedsCode", false, "You need the code on your own ships too");
            PrefPanelLights = cat.CreateEntry("PanelLights", 0, "Keypad lights: 0 rainbow, 1 status only, 2 sync with speakers, 3 off");
            // Runs before LockMenu, which indexes characters 0 to 3 of this string.
            PrefShipCode.Value = KeyLock.Clean(PrefShipCode.Value);
            // ShipEq registers its own entries in the same category.
            ShipEq.Init(cat);
            PrefShockTrap = cat.CreateEntry("ShockTrap", 2, "3 wrong codes on your ships' keypads: 0 off, 1 stun (knockback, short ragdoll, no damage), 2 hurt (about half health, never kills), 3 lethal");
            // On every level load, the talk microphone and ArkBus are refreshed.
            BoneLib.Hooking.OnLevelLoaded += _ => { TalkMic.Refresh(); ArkBus.Loaded(); };
            ArkNet.Init(HarmonyInstance);
            // Built last, because widget start values and callbacks read the entries created
            // above.
            Menu();
            LoggerInstance.Msg($"StationShip {Version} loaded: flight, lab console, target beacons, laser and warhead. Ride method {Method}, height {Height:F0} m.");
        }

        /// <summary>
        /// Writes all MelonPreferences to disk, not only this category.
        /// </summary>
        private static void Save() => MelonPreferences.Save();

        // keypad: your code, the lock defaults, and who has access.
        private static void LockMenu(Page page)
        {
            // Builds the keypad sub-page. Changes to code, lock defaults and shock trap are resent
            // to every ship through KeySendSettings.
            var p = page.CreatePage("Ship lock (keypad)", new Color(1f, 0.3f, 0.3f));
            _codeItem = p.CreateFunction("My ship code: " + PrefShipCode.Value, Color.white,
                () => World.Notify("Your code is " + PrefShipCode.Value + ". Change a digit below"));
            // k is a per-iteration copy. Capturing i would leave every callback seeing 4 after the
            // loop, which is past the end of the code string.
            for (int i = 0; i < 4; i++)
            {
                int k = i;
                // The start value is the digit character minus '0'. For example, "1234"[2] is '3',
                // giving 3. The slider steps by 1 from 0 to 9.
                p.CreateInt("Code digit " + (k + 1), Color.cyan, PrefShipCode.Value[k] - '0', 1, 0, 9, v => SetDigit(k, v));
            }
            p.CreateBool("Lock on spawn (off = unlocked)", Color.yellow, PrefLockOnSpawn.Value, v =>
            {
                PrefLockOnSpawn.Value = v; Save();
                World.Each(s => s.KeySendSettings());
            });
            p.CreateBool("Owner needs code too", Color.yellow, PrefOwnerNeedsCode.Value, v =>
            {
                PrefOwnerNeedsCode.Value = v; Save();
                World.Each(s => s.KeySendSettings());
            });
            // The owner check happens locally before anything is sent, so a non-owner only gets a
            // notice.
            p.CreateFunction("Unlock my ship", Color.green, () => World.Do(s =>
            {
                if (!s.IOwnIt) { World.Notify("Only the player who spawned this ship can unlock it"); return; }
                s.Ask("KeyUnlock", 0, 0, 0, 0, 0);
            }));
            // Unlike unlock, this sends the request with no local owner check.
            p.CreateFunction("Lock my ship", Color.red, () => World.Do(s => s.Ask("KeyLock", 0, 0, 0, 0, 0)));
            p.CreateFunction("Lock state of the nearest ship", Color.white, () => World.Do(s => World.Notify(s.LockWord)));
            // The next value comes from the clamped Trap, modulo 4. For example, Lethal (3)
            // becomes (3+1)%4 = 0, which is OFF. A stored 7 also goes to 0.
            _trapItem = p.CreateFunction("Shock trap: " + TrapWords[(int)Trap], new Color(0.5f, 0.8f, 1f), () =>
            {
                PrefShockTrap.Value = ((int)Trap + 1) % TrapWords.Length;
                Save();
                if (_trapItem != null) _trapItem.ElementName = "Shock trap: " + TrapWords[(int)Trap];
                World.Each(s => s.KeySendSettings());
            });
            // Holds only a refresh button until RefreshAccess fills it from the nearest ship.
            _accessPage = p.CreatePage("Players with access", Color.cyan);
            _accessPage.CreateFunction("Refresh this list", Color.white, RefreshAccess);
            // The label clamps the stored value to 0..3. The click cycles modulo 4, so 3 wraps to
            // 0 (Rainbow).
            _lightsItem = p.CreateFunction("Panel lights: " + PanelWords[Mathf.Clamp(PrefPanelLights.Value, 0, 3)],
                Color.cyan, () =>
                {
                    PrefPanelLights.Value = (PrefPanelLights.Value + 1) % PanelWords.Length;
                    Save();
                    if (_lightsItem != null) _lightsItem.ElementName = "Panel lights: " + PanelWords[PrefPanelLights.Value];
                });
        }

        /// <summary>
        /// Replaces one character of the stored code. For example, code "1234" with i=1 and v=7
        /// becomes "1734". The clamp keeps the written character a digit.
        /// </summary>
        private static void SetDigit(int i, int v)
        {
            var chars = PrefShipCode.Value.ToCharArray();
            chars[i] = (char)('0' + Mathf.Clamp(v, 0, 9));
            PrefShipCode.Value = new string(chars);
            Save();
            if (_codeItem != null) _codeItem.ElementName = "My ship code: " + PrefShipCode.Value;
            World.Each(s => s.KeySendSettings()); // every panel gets the new reference at once
        }

        /// <summary>
        /// RemoveAll also removes the refresh button, so it is recreated first. The list then comes
        /// from the ship World.Do picks.
        /// </summary>
        private static void RefreshAccess()
        {
            if (_accessPage == null) return;
            _accessPage.RemoveAll();
            _accessPage.CreateFunction("Refresh this list", Color.white, RefreshAccess);
            World.Do(s =>
            {
                var list = s.AccessList();
                // An empty list shows a grey entry that does nothing when clicked.
                if (list.Count == 0) { _accessPage.CreateFunction("(nobody but the owner)", Color.gray, () => { }); return; }
                // Each entry is a byte id and a display name. The id is copied into w so every
                // button sends its own player with KeyRemove, then rebuilds the page.
                foreach (var (who, name) in list)
                {
                    byte w = who;
                    _accessPage.CreateFunction("Remove " + name, Color.red, () => { s.Ask("KeyRemove", w, 0, 0, 0, 0); RefreshAccess(); });
                }
            });
        }

        private static FunctionElement _lightsItem;

        /// <summary>
        /// Builds the root page. Buttons send lobby requests with Ask, using all-zero arguments
        /// when a command has none. Sliders and toggles write a preference and save it.
        /// </summary>
        private static void Menu()
        {
            var page = Page.Root.CreatePage("Station Ship", new Color(0.4f, 0.8f, 1f));
            page.CreateFunction("LAUNCH DIRECT", Color.green, () => World.Do(s => s.Ask("Launch", 0, 0, 0, 0, 0)));
            page.CreateFunction("LAUNCH TOWER", new Color(1f, 0.6f, 0.1f), () => World.Do(s => s.Ask("TowerGo", 0, 0, 0, 0, 0)));
            page.CreateFunction("LOAD (crane only)", new Color(1f, 0.6f, 0.1f), () => World.Do(s => s.Ask("TowerLoad", 0, 0, 0, 0, 0)));
            page.CreateFunction("ABORT", Color.red, () => World.Do(s => s.Ask("FlightAbort", 0, 0, 0, 0, 0)));
            // Calls the ship directly rather than sending a named request.
            page.CreateFunction("Release seatbelt", Color.yellow, () => World.Do(s => s.ReleaseBelt()));
            // The arguments are start value, step, minimum and maximum. Flight speed moves in 12
            // m/s steps between 12 and 120.
            page.CreateFloat("Max flight speed", Color.cyan, PrefFlySpeed.Value, 12f, 12f, 120f, v => { PrefFlySpeed.Value = v; Save(); });
            page.CreateFloat("Aim speed (%)", Color.cyan, PrefAimSpeed.Value, 10f, 10f, 100f, v => { PrefAimSpeed.Value = v; Save(); });
            // Starts from the clamped CraneSpeed, so an out-of-range stored value shows within
            // 1..4.
            page.CreateFloat("Crane speed", new Color(1f, 0.6f, 0.1f), CraneSpeed, 1f, 1f, 4f, v => { PrefCraneSpeed.Value = v; Save(); });
            page.CreateFunction("LAND", Color.yellow, () => World.Do(s => s.Ask("Land", 0, 0, 0, 0, 0)));
            page.CreateFunction("STOP (hover here)", Color.red, () => World.Do(s => s.Ask("Stop", 0, 0, 0, 0, 0)));
            page.CreateFunction("Back to the ship", Color.white, () => World.Do(s => s.BackAboard()));
            page.CreateFunction("Reset ship (everyone)", Color.red, () => World.Do(s => s.Ask("ResetShip", 0, 0, 0, 0, 0)));
            page.CreateFunction("Airlock: inner door open/close", new Color(0.3f, 0.7f, 1f), () => World.Do(s => s.Ask("AirRoom", 0, 0, 0, 0, 0)));
            page.CreateFunction("Airlock: EJECT", Color.red, () => World.Do(s => s.Ask("AirEject", 0, 0, 0, 0, 0)));
            page.CreateFunction("Escape pod: LAUNCH", Color.red, () => World.Do(s => s.Ask("PodLaunch", 0, 0, 0, 0, 0)));
            page.CreateFunction("Escape pod: return to ship", new Color(0.3f, 0.7f, 1f), () => World.Do(s => s.Ask("PodReturn", 0, 0, 0, 0, 0)));
            page.CreateFunction("Escape pod: board (backup)", new Color(0.3f, 0.7f, 1f), () => World.Do(s => s.BoardPod()));
            page.CreateFunction("Escape pod: release my belt", Color.yellow, () => World.Do(s => s.ReleasePodBelt()));
            LockMenu(page);
            // The chosen value passes through ShipSpace.ClampMax again before it is stored.
            page.CreateInt("Max ships", Color.cyan, MaxShips, 1, 1, 8, v => { PrefMaxShips.Value = ShipSpace.ClampMax(v); Save(); });
            page.CreateBool("Net debug (console screen)", Color.white, PrefNetDebug.Value, v => { PrefNetDebug.Value = v; Save(); });
            // NetLog.Path is empty until the first lobby event, which is when the fallback message
            // shows.
            page.CreateFunction("Where is my netlog?", Color.white,
                () => World.Notify(NetLog.Path.Length > 0 ? NetLog.Path : "No netlog yet: it starts with the first lobby event"));
            page.CreateFloat("Height (m)", Color.cyan, Height, 20f, 20f, 1000f, v => { PrefHeight.Value = v; Save(); });
            // The element is kept so SetSafety can move this toggle when safety changes from
            // elsewhere.
            _safetyItem = page.CreateBool("Safety (30 m limit)", Color.yellow, PrefSafety.Value, SetSafety);
            page.CreateBool("Damage NPCs", Color.white, PrefBlastKillNpcs.Value, v => { PrefBlastKillNpcs.Value = v; Save(); });
            page.CreateBool("Hurt other players", new Color(1, 0.4f, 0.4f), PrefBlastHurtOthers.Value, v => { PrefBlastHurtOthers.Value = v; Save(); });
            page.CreateBool("Can hurt you", Color.white, PrefBlastHurtMe.Value, v => { PrefBlastHurtMe.Value = v; Save(); });
            page.CreateBool("Shockwave pushes me", Color.white, PrefBlastPushMe.Value, v => { PrefBlastPushMe.Value = v; Save(); });
            page.CreateBool("Shockwave pushes objects", Color.white, PrefBlastPushObjects.Value, v => { PrefBlastPushObjects.Value = v; Save(); });
            page.CreateFloat("Damage (100 = lethal)", Color.red, PrefDamage.Value, 10f, 10f, 100f, v => { PrefDamage.Value = v; Save(); });
            // Steps by 0.5 m between 1 and 15 m around the beam's ground point.
            page.CreateFloat("Laser radius (m)", Color.red, PrefLaserRadius.Value, 0.5f, 1f, 15f, v => { PrefLaserRadius.Value = v; Save(); });
            page.CreateFloat("Machine sounds (%)", Color.white, PrefMachine.Value, 10f, 0f, 100f, v => { PrefMachine.Value = v; Save(); });
            page.CreateBool("Broadcast voice lines", Color.green, PrefVoiceLines.Value, v => { PrefVoiceLines.Value = v; Save(); });
            page.CreateBool("TALK button (live voice)", Color.green, PrefTalk.Value, v => { PrefTalk.Value = v; Save(); });
            TalkMic.Menu(page);
            page.CreateBool("Hear myself (test)", Color.green, PrefHearSelf.Value, v => { PrefHearSelf.Value = v; Save(); });
            page.CreateBool("Laser shake", Color.red, PrefLaserShake.Value, v => { PrefLaserShake.Value = v; Save(); });
            TankMenu(page);
            var music = page.CreatePage("Launch music", new Color(0.3f, 1f, 0.7f));
            // The songs folder is scanned once here, before the music page's buttons are created.
            SongBook.Refresh();
            _songItem = music.CreateFunction("Song: " + PrefMusic.Value.ToUpperInvariant(), Color.green,
                () =>
                {
                    // World.NextSong returns the song after the current one. SetMusic stores it
                    // and relabels the button, then each ship reloads the song from the
                    // preference.
                    SetMusic(World.NextSong(PrefMusic.Value));
                    World.Each(s => s.MusicFromPref(true));
                });
            _launchItem = music.CreateBool("Play at launch", Color.green, PrefMusicLaunch.Value, v =>
            {
                // Returns while SetLaunchMusic is moving the toggle, so a change that arrived from
                // a ship isn't sent back out again.
                if (_menuQuiet) return;
                PrefMusicLaunch.Value = v; Save();
                World.Each(s => s.MusicLaunchSet(v));
            });
            music.CreateFunction("Refresh my songs folder", Color.yellow,
                () => { SongBook.Refresh(); World.Each(s => s.MusicRefresh()); World.Notify($"{SongBook.Songs.Count} songs in {SongBook.Folder}"); });
            // Same guard as the launch toggle. When ShowMusicVolume sets this slider, the callback
            // skips MusicVolumeSet.
            _volItem = music.CreateFloat("Volume, everyone (%)", Color.green, PrefMusicVolume.Value, 10f, 0f, 100f, v =>
            {
                if (_menuQuiet) return;
                PrefMusicVolume.Value = v; Save();
                World.Each(s => s.MusicVolumeSet(v));
            });
            // Only saved locally, with no World.Each call, so the setting stays with this player.
            music.CreateFloat("My music volume (%)", Color.white, PrefMusicMine.Value, 10f, 0f, 100f, v => { PrefMusicMine.Value = v; Save(); });
            music.CreateBool("Play on LAUNCH DIRECT too", Color.white, PrefMusicDirect.Value, v => { PrefMusicDirect.Value = v; Save(); });
            music.CreateBool("Speaker effect", Color.white, PrefSpeakerEffect.Value, v =>
            {
                PrefSpeakerEffect.Value = v; Save();
                World.Each(s => s.SpeakerEffect(v));
            });
            // The label clamps the stored mode to 0..3. Clicking passes the next mode, modulo the
            // number of modes, to SetLights with the current color.
            _lightItem = music.CreateFunction("Speaker lights: " + SpeakerLight.Modes[Mathf.Clamp(PrefLightMode.Value, 0, 3)], Color.cyan,
                () => SetLights((PrefLightMode.Value + 1) % SpeakerLight.Modes.Length, PrefLightColor.Value));
            // Cycles the color index modulo the number of color names and keeps the current mode.
            _colorItem = music.CreateFunction("Solid color: " + SpeakerLight.ColorNames[Mathf.Clamp(PrefLightColor.Value, 0, 6)], Color.cyan,
                () => SetLights(PrefLightMode.Value, (PrefLightColor.Value + 1) % SpeakerLight.ColorNames.Length));
            MovieMenu(page);
            ShipEq.Menu(page);
        }

        /// <summary>
        /// _moviePick is rebuilt whenever the folder is refreshed. _jumpH and _jumpM hold the
        /// slider values until the jump button is pressed.
        /// </summary>
        private static Page _moviePick;
        private static int _jumpH, _jumpM;
        private static FunctionElement _movieSoundItem;

        // Movie player. The screen shows whichever file the lobby says, so everyone sees the same.
        private static void MovieMenu(Page page)
        {
            var m = page.CreatePage("Movies", new Color(0.9f, 0.5f, 1f));
            MovieFiles.Refresh();
            m.CreateFunction("Refresh movies folder", Color.yellow, () =>
            {
                MovieFiles.Refresh();
                BuildMoviePick();
                World.Notify($"{MovieFiles.Names.Count} movies in {MovieFiles.Folder}");
            });
            _moviePick = m.CreatePage("Pick a movie", Color.white);
            BuildMoviePick();
            // The first number selects the movie action. This file uses 1 for play/pause, 4 for
            // jump, 8 for the screen toggle and 10 for volume.
            m.CreateFunction("Play / pause", Color.green, () => World.Do(s => s.Ask("Movie", 1, 0, 0, 0, 0)));
            // Starts at 80 and isn't tied to a preference. The percent becomes a fraction, so 80
            // is sent as 0.8.
            m.CreateFloat("Volume (%)", Color.green, 80, 10, 0, 100, v => World.Do(s => s.Ask("Movie", 10, v / 100f, 0, 0, 0)));
            m.CreateInt("Jump to: hours", Color.cyan, 0, 1, 0, 9, v => _jumpH = v);
            m.CreateInt("Jump to: minutes", Color.cyan, 0, 1, 0, 59, v => _jumpM = v);
            // The time is sent in seconds. For example, 1 hour 30 minutes is 1*3600 + 30*60 =
            // 5400.
            m.CreateFunction("Jump to that time", Color.cyan, () => World.Do(s => s.Ask("Movie", 4, _jumpH * 3600f + _jumpM * 60f, 0, 0, 0)));
            m.CreateFunction("Screen on / off", Color.white, () => World.Do(s => s.Ask("Movie", 8, 0, 0, 0, 0)));
            // Indexed by PrefMovieSound: 0 is screen only, 1 is whole ship. Clicking toggles
            // modulo 2.
            var where = new[] { "SCREEN ONLY", "WHOLE SHIP" };
            _movieSoundItem = m.CreateFunction("Movie sound: " + where[Mathf.Clamp(PrefMovieSound.Value, 0, 1)],
                new Color(0.9f, 0.5f, 1f), () =>
                {
                    PrefMovieSound.Value = (PrefMovieSound.Value + 1) % 2;
                    Save();
                    _movieSoundItem.ElementName = "Movie sound: " + where[PrefMovieSound.Value];
                    World.Notify("Movie sound: " + where[PrefMovieSound.Value]);
                });
        }

        /// <summary>
        /// Does nothing until MovieMenu has created the page. Each call empties the page and lists
        /// the current names again.
        /// </summary>
        private static void BuildMoviePick()
        {
            if (_moviePick == null) return;
            _moviePick.RemoveAll();
            if (MovieFiles.Names.Count == 0)
            {
                // Shown when the folder scan found nothing. The button does nothing when clicked.
                _moviePick.CreateFunction("(no movies: put files in UserData/MeridianArk/Movies)", Color.gray, () => { });
                return;
            }
            // clicking a name shows this screen whole, for everyone, with the right file
            foreach (string f in MovieFiles.Names)
            {
                // Each button's closure keeps its own file name for AskMovie.
                string name = f;
                _moviePick.CreateFunction(name, Color.white, () => World.Do(s => s.AskMovie(name)));
            }
        }

        private static FloatElement _cabinItem;

        private static FunctionElement _songItem;
        private static FunctionElement _lightItem, _colorItem;
        private static BoolElement _launchItem;
        private static FloatElement _volItem;
        /// <summary>
        /// Set to true only while code assigns a widget value, so that widget's callback can ignore
        /// the assignment.
        /// </summary>
        private static bool _menuQuiet;

        // "Piranha tank" menu: stock, aggression, damage, LEDs, and cabin light.
        private static void TankMenu(Page page)
        {
            // Indexed by PrefAggression, which the button cycles modulo 3. For example, SAVAGE (2)
            // wraps to CALM.
            var words = new[] { "CALM", "NORMAL", "SAVAGE" };
            var tank = page.CreatePage("Piranha tank", new Color(1f, 0.35f, 0.2f));
            // Steps by 1 between 4 and 12 fish. Ships without a tank are skipped by the
            // null-conditional.
            tank.CreateFloat("Fish", Color.white, PrefFishCount.Value, 1f, 4f, 12f, v =>
            {
                PrefFishCount.Value = v; Save();
                World.Each(s => s.Fish?.ApplyCount());
            });
            tank.CreateFunction("Restock fish", Color.green, () => World.Do(s => s.Fish?.RestockAll()));
            tank.CreateBool("Piranha damage", Color.red, PrefPiranhaDamage.Value, v => { PrefPiranhaDamage.Value = v; Save(); });
            _aggrItem = tank.CreateFunction("Aggression: " + words[Mathf.Clamp(PrefAggression.Value, 0, 2)], new Color(1f, 0.6f, 0.1f),
                () =>
                {
                    PrefAggression.Value = (PrefAggression.Value + 1) % 3; Save();
                    _aggrItem.ElementName = "Aggression: " + words[PrefAggression.Value];
                });
            tank.CreateBool("Tank LEDs follow speaker lights", Color.cyan, PrefTankLedLink.Value, v =>
            {
                PrefTankLedLink.Value = v; Save();
                // Switching the link off sets every tank's LEDs to a fixed cyan at 1.2 times
                // intensity. Switching it on only saves the setting.
                if (!v) World.Each(s => s.Fish?.SetLeds(new Color(0.10f, 0.75f, 1f) * 1.2f));
            });
            var cab = page.CreatePage("Cabin lights", new Color(1f, 0.9f, 0.6f));
            // This callback doesn't write PrefCabinLight. It passes a fraction to each ship, for
            // example 60 becomes 0.6, and SetCabin is the method that stores the preference.
            _cabinItem = cab.CreateFloat("Brightness (%)", Color.white, PrefCabinLight.Value, 10f, 10f, 100f, v =>
            {
                if (!_menuQuiet) World.Each(s => s.DimSet(v / 100f, false, true));
            });
            cab.CreateFunction("100%", Color.white, () => World.Each(s => s.DimSet(1f, false, true)));
            cab.CreateFunction("60%", Color.white, () => World.Each(s => s.DimSet(0.6f, false, true)));
            cab.CreateFunction("30%", Color.white, () => World.Each(s => s.DimSet(0.3f, false, true)));
            // Night mode uses 25% brightness with the night flag set.
            cab.CreateFunction("NIGHT", Color.cyan, () => World.Each(s => s.DimSet(0.25f, true, true)));
        }

        // clicking a cabin light button also moves the menu's slider
        internal static void SetCabin(float percent, bool night)
        {
            // Stores brightness and night mode, then moves the slider with _menuQuiet set so its
            // callback doesn't send DimSet again. The empty catch ensures the flag is always reset
            // to false.
            PrefCabinLight.Value = percent;
            PrefCabinNight.Value = night;
            Save();
            if (_cabinItem == null) return;
            _menuQuiet = true;
            try { _cabinItem.Value = percent; } catch { }
            _menuQuiet = false;
        }

        // Clicking a lights setting shows it here too.
        private static void SetLights(int mode, int color)
        {
            // Values aren't clamped here. Both callers pass indices already reduced modulo their
            // array lengths.
            PrefLightMode.Value = mode;
            PrefLightColor.Value = color;
            Save();
            // Both labels are updated before the ships are told, so the menu matches the new mode
            // and color.
            if (_lightItem != null) _lightItem.ElementName = "Speaker lights: " + SpeakerLight.Modes[mode];
            if (_colorItem != null) _colorItem.ElementName = "Solid color: " + SpeakerLight.ColorNames[color];
            World.Each(s => s.LightsSet(mode, color));
        }

        /// <summary>
        /// Stores the song name and shows it in upper case on the song button. It doesn't notify
        /// any ship.
        /// </summary>
        internal static void SetMusic(string word)
        {
            PrefMusic.Value = word; Save();
            if (_songItem != null) _songItem.ElementName = "Song: " + word.ToUpperInvariant();
        }

        /// <summary>
        /// Same quiet-update pattern as SetCabin. The toggle's callback returns early, so ships
        /// aren't notified a second time.
        /// </summary>
        internal static void SetLaunchMusic(bool on)
        {
            PrefMusicLaunch.Value = on; Save();
            if (_launchItem == null) return;
            _menuQuiet = true;
            try { _launchItem.Value = on; } catch { }
            _menuQuiet = false;
        }

        // Clicking a panel button shows the light setting here too.
        internal static void ShowLights(int mode)
        {
            // Only the mode label changes. The color label and the ships are left alone.
            PrefLightMode.Value = mode; Save();
            if (_lightItem != null) _lightItem.ElementName = "Speaker lights: " + SpeakerLight.Modes[mode];
        }

        /// <summary>
        /// Stores and saves the value, then moves the slider quietly.
        /// </summary>
        internal static void SetMusicVolume(float v) { PrefMusicVolume.Value = v; Save(); ShowMusicVolume(v); }

        internal static void ShowMusicVolume(float v)
        {
            if (_volItem == null) return;
            _menuQuiet = true; // moving the slider must not echo back into the lobby
            try { _volItem.Value = v; } catch { }
            _menuQuiet = false;
        }

        /// <summary>
        /// Shuts down the talk microphone and closes the network log when the game exits.
        /// </summary>
        public override void OnApplicationQuit() { TalkMic.End(); NetLog.Close(); }

        /// <summary>
        /// Each call is guarded on its own. Guard's pause is shared, though, so an exception in one
        /// call also skips the calls after it for one second.
        /// </summary>
        public override void OnUpdate()
        {
            Guard(ImpactShake.Update);
            Guard(World.Update);
            Guard(ButtonGate.TipStep);
        }

        /// <summary>
        /// Runs the physics-rate ship step under the same error pause.
        /// </summary>
        public override void OnFixedUpdate() => Guard(World.PhysicsStep);

        public override void OnLateUpdate()
        {
            Guard(World.LateUpdate);
            Guard(ImpactShake.LateUpdate);
        }

        /// <summary>
        /// Exceptions are caught so a failing step doesn't break the game loop. After one, every
        /// guarded call is skipped for one unscaled second; for example, an error at t=10.0 stops
        /// all guarded calls until t=11.0. Only the first 8 exceptions are logged, and later ones
        /// are silent.
        /// </summary>
        internal static void Guard(Action a)
        {
            if (Time.unscaledTime < _errorUntil) return;
            try { a(); } catch (Exception e) { if (_errors++ < 8) MelonLogger.Warning("[StationShip] " + e); _errorUntil = Time.unscaledTime + 1f; }
        }

        /// <summary>
        /// Unscaled time until which guarded calls are skipped. It starts at 0, so nothing is
        /// skipped at first.
        /// </summary>
        private static float _errorUntil;
        /// <summary>
        /// Counts logged exceptions. It keeps rising after 8, but nothing more is logged.
        /// </summary>
        private static int _errors;
    }
}
