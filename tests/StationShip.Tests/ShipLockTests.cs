/*
 * Drives the ship's keypad lock through the host's text commands and checks the lines the mod
 * prints and notifies. Each test calls Begin to open a user-data folder, run any setup commands
 * and spawn a ship. Each ends in a finally with End, which puts the lock's prefs back to their
 * defaults and closes the folder, because every test in the "Host" collection shares one loaded
 * mod. Type presses real buttons on a spawned ship's keypad and returns the printed output. Do and
 * Printed capture what menu commands and actions print. One test patches ArkNet.SendTo so the
 * host's reply to another player is recorded instead of sent, then feeds that reply back in as
 * that player's machine would receive it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib.BoneMenu;
using HarmonyLib;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // The ship lock through the host: the "Ship lock (keypad)" menu page and the keypads on the ship.
    [Collection("Host")]
    public class ShipLockTests
    {
        /// <summary>
        /// Menu path of the lock page. Commands are built as "press &lt;path&gt;&lt;item&gt;" and
        /// "set &lt;path&gt;&lt;item&gt; &lt;value&gt;".
        /// </summary>
        private const string Lock = "Station Ship/Ship lock (keypad)/";
        private const string LockIt = "press " + Lock + "Lock my ship", State = "press " + Lock + "Lock state of the nearest ship";
        /// <summary>
        /// The trailing space in each string separates the element name from the value added later,
        /// as in OnSpawn + "on".
        /// </summary>
        private const string OnSpawn = "set " + Lock + "Lock on spawn (off = unlocked) ", Needs = "set " + Lock + "Owner needs code too ";
        /// <summary>
        /// Static and overwritten by every Begin, so it only holds the output of the latest spawn;
        /// the lock-on-spawn test reads the spawn log line from it.
        /// </summary>
        private static string _begun;     // what the mod printed in Begin

        /// <summary>
        /// The exact notification line, newline included, so Notified("LOCKED") never matches
        /// inside "LOCKED, YOU HAVE ACCESS".
        /// </summary>
        private static string Notified(string text) => "[NOTIFY Information] Meridian Ark: " + text + Environment.NewLine;

        /// <summary>
        /// A property, so every read looks the element up again; the cycling loops rely on this to
        /// see the label change after each press.
        /// </summary>
        private static Element Trap => Item(Lock, "Shock trap");

        // Touches the code's digits and ENT on a keypad of the ship, then waits a little as a person would.
        private static string Type(GameObject ship, int pad, string code)
        {
            // Keypad 0 sits on the outside panel, the others directly under Hull. Button names
            // join the pad and the key: pad 1 with digit 5 gives "Btn_KP15", and ENT gives
            // "Btn_KP1ENT".
            Transform kp = ship.transform.Find(pad == 0 ? "Hull/OutsidePanel/Keypad0" : "Hull/Keypad" + pad);
            // The added "E" makes the loop press ENT after the digits. The loop body is only the
            // Touch, so the 20 frames run once after ENT, letting the keypad's answer land inside
            // the captured output.
            return Printed(() => { foreach (char c in code + "E") Host.Touch(kp.Find("Btn_KP" + pad + (c == 'E' ? "ENT" : c.ToString()))); Host.Frames(20); });
        }

        // A user-data folder, the mod loaded, a level, the commands given, and a ship at the origin.
        private static GameObject Begin(out string userData, params string[] before)
        {
            // The folder path goes back to the caller so End can close the same folder.
            userData = Open("Ship lock");
            GameObject ship = null;
            _begun = Printed(() =>
            {
                // The setup commands run before the spawn, so prefs such as lock on spawn are
                // already in place when the ship is made.
                foreach (string l in before) Program.Run(l);
                ship = SpawnShip();
            });
            return ship;
        }

        // The lock's prefs back to their defaults (other tests share the loaded mod), an empty level.
        private static void End(string userData)
        {
            // Restores code 1234, which the other tests type, and turns both switches off. The
            // trap and light elements cycle on each press, so each loop presses until the default
            // label shows, wherever the test left it.
            Printed(() =>
            {
                Do($"set {Lock}Code digit 1 1", $"set {Lock}Code digit 2 2", $"set {Lock}Code digit 3 3", $"set {Lock}Code digit 4 4", OnSpawn + "off", Needs + "off");
                while (Trap.ElementName != "Shock trap: Hurt") Trap.Press();
                Element lights = Item(Lock, "Panel lights");
                while (lights.ElementName != "Panel lights: Rainbow") lights.Press();
            });
            // Closed only after the prefs reset, so the restored values are still written while
            // the folder is open.
            Close(userData);
        }

        [Fact]
        public void CodeDigits_ChangeTheCode_SaveItInThePrefs_AndReachEveryShipAtOnce()
        {
            // Both switches are on, so the first ship spawns locked and its owner has no access;
            // every Granted line below can only come from a typed code.
            GameObject first = Begin(out string userData, OnSpawn + "on", Needs + "on");
            try
            {
                GameObject second = null;
                // A second ship at x = 80, away from the first at the origin, spawned with the old
                // code.
                Printed(() => { second = Host.Spawn("StationShip_MeridianArk", new Vector3(80f, 0f, 0f)); Host.Frames(10); });
                // Only digits 1 and 4 change. Digits 2 and 3 keep their defaults, so 1234 becomes
                // 5239.
                string set = Do($"set {Lock}Code digit 1 5", $"set {Lock}Code digit 4 9", $"press {Lock}My ship code: 5239");
                Assert.Contains("Code digit 4: 9", set);
                Assert.Contains(Notified("Your code is 5239. Change a digit below"), set);
                // The new code is written to the prefs file in the user-data folder.
                Assert.Contains("ShipCode = \"5239\"", File.ReadAllText(Path.Combine(userData, "MelonPreferences.cfg")));
                // Both ships, spawned with the old code, take the new one and no longer the old.
                Assert.Contains("KEYPAD: player 0 at keypad 1: Wrong, 2 tries left", Type(second, 1, "1234"));
                // One wrong try does not block the right code on the next try.
                Assert.Contains("KEYPAD: player 0 at keypad 1: Granted", Type(second, 1, "5239"));
                Assert.Contains("KEYPAD: player 0 at keypad 0: Granted", Type(first, 0, "5239"));
            }
            finally { End(userData); }
        }

        [Fact]
        public void LockMyShip_UnlockMyShip_AndTheLockStateOfTheNearestShip()
        {
            // Default prefs: the ship starts unlocked.
            Begin(out string userData);
            try
            {
                Assert.Contains(Notified("LOCK OFF"), Do(State));
                // Do takes several commands and returns all their output as one string.
                string locked = Do(LockIt, State);
                Assert.Contains(Notified("Ship locked: everyone needs the code now, the owner too"), locked);
                Assert.Contains("KEYPAD: LOCK by player 0: sealed, access list empty", locked);
                Assert.Contains(Notified("LOCKED"), locked);
                // Only the player who spawned the ship may unlock it.
                Station ship = Ship();
                // AskIn with player 1 sends an unlock request as a player who did not spawn the
                // ship.
                Assert.Contains("KEYPAD: player 1 may not use Unlock my ship: no access", Printed(() => ship.AskIn("KeyUnlock", null, 1)));
                Assert.Contains(Notified("LOCKED"), Do(State));
                // The owner's own unlock, pressed from the menu as player 0.
                string unlocked = Do($"press {Lock}Unlock my ship", State);
                Assert.Contains(Notified("Ship unlocked by its owner: everyone may use it"), unlocked);
                Assert.Contains(Notified("LOCK OFF"), unlocked);
            }
            finally { End(userData); }
        }

        [Fact]
        public void LockOnSpawn_StartsTheShipLocked_AndOwnerNeedsCodeTooKeepsTheOwnerOut()
        {
            // Only lock on spawn is on here. Owner needs code stays off until the second step.
            GameObject ship = Begin(out string userData, OnSpawn + "on");
            try
            {
                Assert.Contains("keypad lock: 3 keypads, locked at spawn, owner player 0", _begun);
                // While Owner needs code is off, the owner keeps access on a locked ship.
                Assert.Contains(Notified("LOCKED, YOU HAVE ACCESS"), Do(State));
                // Turning Owner needs code on takes the owner's access away at once, so the launch
                // right after it is refused.
                string needs = Do(Needs + "on", State, "press Station Ship/LAUNCH DIRECT");
                Assert.Contains(Notified("LOCKED"), needs);
                Assert.Contains("KEYPAD: player 0 may not use Launch: no access", needs);
                // The outputs are joined, so Contains finds the countdown after the code typed on
                // keypad 1 gives access back.
                Assert.Contains("LAUNCH IN 5 S", Type(ship, 1, "1234") + Do("press Station Ship/LAUNCH DIRECT"));
            }
            finally { End(userData); }
        }

        [Fact]
        public void Keypad_WrongCodesCount_AndTheRightCodeLetsThePlayerIn()
        {
            GameObject ship = Begin(out string userData);
            try
            {
                Do(LockIt);
                // Three tries to begin with; each wrong code takes one.
                Assert.Contains("KEYPAD: player 0 at keypad 0: Wrong, 2 tries left", Type(ship, 0, "9876"));
                Assert.Contains("KEYPAD: player 0 at keypad 0: Wrong, 1 tries left", Type(ship, 0, "9876"));
                string right = Type(ship, 0, "1234");
                Assert.Contains("KEYPAD: player 0 at keypad 0: Granted", right);
                Assert.Contains(Notified("Access granted: the ship's controls are yours to use"), right);
                // The typed code gives access without unlocking the ship.
                Assert.Contains(Notified("LOCKED, YOU HAVE ACCESS"), Do(State));
            }
            finally { End(userData); }
        }

        [Fact]
        public void ThirdWrongCode_LocksOut_AndTheShockTrapSettingDecides()
        {
            // Each trap setting gets its own Begin and End, so prefs and the level start fresh for
            // every pass.
            foreach (string trap in new[] { "Hurt", "OFF", "Stun", "Lethal" })
            {
                GameObject ship = Begin(out string userData);
                // Inside, the trap element is pressed by its current label until it shows the
                // wanted setting.
                try
                {
                    while (Trap.ElementName != "Shock trap: " + trap) Do($"press {Lock}{Trap.ElementName}");
                    Do(LockIt);
                    // Three wrong codes on the same keypad trip the lockout.
                    string tripped = Type(ship, 1, "9876") + Type(ship, 1, "9876") + Type(ship, 1, "9876");
                    Assert.Contains("KEYPAD: player 0 at keypad 1: Tripped", tripped);
                    // The setting OFF is printed as "Off" in the trap line; the other settings
                    // print as named.
                    Assert.Contains("KEYPAD: SHOCK TRAP at keypad 1 on player 0: " + (trap == "OFF" ? "Off" : trap), tripped);
                    Assert.Contains(Notified("3 wrong codes: locked out for 30 seconds"), tripped);
                    Assert.Equal(trap != "OFF", tripped.Contains("SHOCK TRAP: you were shocked at keypad 1 (" + trap + ")"));
                    // Health from 100: Hurt leaves 50, Lethal leaves 0, and Stun and OFF leave it
                    // at 100.
                    Assert.Equal(trap == "Hurt" ? 50f : trap == "Lethal" ? 0f : 100f, Host.Rig.health.curr_Health);
                    Assert.Equal(trap == "Stun", Host.Rig.physicsRig.ragdolled);
                    if (trap == "Hurt")
                    {
                        // Locked out: the right code isn't taken.
                        string during = Type(ship, 1, "1234") + Do(State);
                        Assert.DoesNotContain("Granted", during);
                        Assert.Contains(Notified("LOCKED"), during);
                    }
                    if (trap == "Stun") Host.Frames(90);     // a stun lasts 1.8 s
                    // After the stun's wait, and at once for every other setting, the rig must be
                    // standing.
                    Assert.False(Host.Rig.physicsRig.ragdolled);
                }
                finally { End(userData); }
            }
        }

        /// <summary>
        /// Static and shared by every run of the test, so it is cleared before the patch goes in.
        /// </summary>
        private static readonly List<ArkWire> Sent = new List<ArkWire>();
        /// <summary>
        /// A Harmony prefix that returns false skips the patched method, so SendTo only records the
        /// message.
        /// </summary>
        private static bool Catch(byte who, ArkWire w) { Sent.Add(w); return false; }

        [Fact]
        public void LockedShip_RefusesItsLockedRequests_WithTheDenyLine_HereAndOnAnotherPlayersMachine()
        {
            Begin(out string userData);
            // A named instance, so the finally removes only this patch.
            var harmony = new Harmony("shiplock.sendto");
            try
            {
                Do(LockIt);
                // Each menu item paired with the request name the deny line uses.
                foreach (var (item, ask) in new[] { ("LAUNCH DIRECT", "Launch"), ("LAUNCH TOWER", "TowerGo"), ("LOAD (crane only)", "TowerLoad"),
                    ("LAND", "Land"), ("STOP (hover here)", "Stop"), ("Airlock: EJECT", "AirEject"), ("Escape pod: LAUNCH", "PodLaunch"),
                    ("Escape pod: return to ship", "PodReturn") })
                    Assert.Contains($"KEYPAD: player 0 may not use {ask}: no access", Do("press Station Ship/" + item));
                // A request outside the locked list still runs.
                Assert.DoesNotContain("no access", Do("press Station Ship/Airlock: inner door open/close"));

                // Player 1's ask: the host's answer to them is caught here, not sent to a lobby, and
                // comes in on their machine for the same ship.
                Station ship = Ship();
                Sent.Clear();
                // Patched after the local presses, so only the reply to player 1 is caught.
                harmony.Patch(AccessTools.Method(typeof(ArkNet), nameof(ArkNet.SendTo)), prefix: new HarmonyMethod(typeof(ShipLockTests), nameof(Catch)));
                Assert.Contains("KEYPAD: player 1 may not use Launch: no access", Printed(() => ship.AskIn("Launch", null, 1)));
                // Exactly one message went out for the refused request.
                ArkWire answer = Assert.Single(Sent);
                Host.Frames(50);
                // KeyNet(0, answer) takes the caught reply in as if it came from player 0, the
                // host.
                string there = Printed(() => ship.KeyNet(0, answer));
                Assert.Contains(Notified("Ship locked: enter the code on a keypad"), there);
                Assert.Contains("KEYPAD: a control needs access", there);
            }
            finally
            {
                // Unpatched before End, so the reset runs with the real SendTo.
                harmony.UnpatchAll("shiplock.sendto");
                End(userData);
            }
        }

        [Fact]
        public void PlayersWithAccess_ListsWhoTypedTheCode_AndRemoveTakesThemOff()
        {
            GameObject ship = Begin(out string userData);
            const string Page = Lock + "Players with access";
            // The page's lines joined with "|" so the whole list compares as one string.
            string Shown() => Do("menu " + Page).Trim().Replace(Environment.NewLine, "|");
            try
            {
                // The list is rebuilt only on Refresh, so it is pressed after every change.
                Do(LockIt, $"press {Page}/Refresh this list");
                Assert.Equal("Refresh this list|(nobody but the owner)", Shown());
                Type(ship, 1, "1234");
                Do($"press {Page}/Refresh this list");
                // After typing the code, the owner, player 0, is listed and can be removed like
                // anyone else.
                Assert.Equal("Refresh this list|Remove P0", Shown());
                string removed = Do($"press {Page}/Remove P0", State);
                Assert.Contains("KEYPAD: the owner removed player 0's access", removed);
                Assert.Equal("Refresh this list|(nobody but the owner)", Shown());
                // With the owner needing the code and its access gone, the state is plain LOCKED
                // again.
                Assert.Contains(Notified("LOCKED"), removed);
            }
            finally { End(userData); }
        }

        [Fact]
        public void PanelLights_RainbowStatusSyncOff_OnTheKeypadsLights()
        {
            GameObject ship = Begin(out string userData);
            // Id of the colour property on the lights' shared material.
            int id = Shader.PropertyToID("_BaseColor");
            // Colour of light i on the strip under Hull/KpRgb1.
            Color Light(int i) => ship.transform.Find("Hull/KpRgb1/Rgb" + i).GetComponent<MeshRenderer>().sharedMaterial.GetColor(id);
            // Pressing the element by its current label moves it to the next mode; 3 frames let
            // the lights update.
            void Next(string now) { Do($"press {Lock}Panel lights: {now}"); Host.Frames(3); }
            Element speakers() => Item("Station Ship/Launch music", "Speaker lights: ");
            // The speaker setting is shared with other tests, so it is saved here and restored in
            // the finally.
            string was = speakers().ElementName;
            try
            {
                Host.Frames(3);
                Assert.NotEqual(Light(0), Light(3));                            // rainbow: hues along the strip
                // Rainbow colours go above 1 in some component.
                Assert.True(Light(0).maxColorComponent > 1f);
                Next("Rainbow");
                // Pressing "Rainbow" moves the mode on to Status only.
                Assert.Equal(new Color(0.2f, 1.2f, 0.35f), Light(0));          // status only: green, the lock is off
                Do(LockIt);
                Host.Frames(3);
                Assert.Equal(new Color(1.2f, 0.1f, 0.07f), Light(0));          // red: no access
                Next("Status only");
                // Sync with speakers: the speakers' colour, here their solid one.
                while (speakers().ElementName != "Speaker lights: SOLID COLOR") Do("press Station Ship/Launch music/" + speakers().ElementName);
                Host.Frames(3);
                // All 6 lights match the speakers' solid colour from SpeakerLight.At, times 1.2.
                for (int i = 0; i < 6; i++) Assert.Equal(SpeakerLight.At(2, i, 0f, -1f, 0f, StationMod.PrefLightColor.Value) * 1.2f, Light(i));
                Next("Sync with speakers");
                // Pressing "Sync with speakers" turns the lights off: one dark colour for the
                // whole strip.
                Assert.Equal(new Color(0.03f, 0.03f, 0.035f), Light(0));       // off: all dark
                Assert.Equal(Light(0), Light(5));
            }
            finally
            {
                while (speakers().ElementName != was) Do("press Station Ship/Launch music/" + speakers().ElementName);
                // End runs after the speakers are restored, so both shared settings are back to
                // how they were.
                End(userData);
            }
        }
    }
}
