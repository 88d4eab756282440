/*
 * Drives the ship's airlock, escape pod, seats and their on-ship buttons through the host
 * session's text commands, and checks both what the commands print and what the scene shows
 * afterwards. Each test gets a fresh session and ship from the constructor and closes the session
 * in Dispose, so every test starts with the pod docked and both doors shut. Positions are read as
 * the local z of door pivots or as points in the hull's frame. Screen text is checked by sampling
 * the overlay texture against the Glyphs table. Waits are given as frame counts, or to Until as
 * the state-change line a step must print plus a frame limit.
 */
using System;
using Il2CppSLZ.Marrow;
using StationShipHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // The airlock, the escape pod and the seats, driven through the host's commands as a
    // person types them, with a ship spawned at the origin.
    [Collection("Host")]
    public class AirlockAndPodTests : IDisposable
    {
        /// <summary>
        /// Menu commands below are this prefix followed by the item's label.
        /// </summary>
        const string Menu = "press Station Ship/";
        /// <summary>
        /// Returned by Open and handed back to Close in Dispose; the tests never read it
        /// themselves.
        /// </summary>
        readonly string _userData;
        /// <summary>
        /// The spawned ship's Hull; pod, dock and player positions are measured in its frame, and P
        /// searches from its root.
        /// </summary>
        Transform _ship;

        public AirlockAndPodTests()
        {
            _userData = Open("Airlock and pod");
            // xUnit builds a new instance for each test, so each test gets its own freshly spawned
            // ship.
            Printed(() => _ship = World.Deep(SpawnShip().transform, "Hull"));
        }

        public void Dispose() => Close(_userData);

        /// <summary>
        /// Starts from the ship's root rather than from Hull, so parts that are not under Hull are
        /// found too.
        /// </summary>
        Transform P(string name) => World.Deep(_ship.root, name);
        /// <summary>
        /// Door pivots slide along their local z, so this one number tells shut from open.
        /// </summary>
        float Z(string name) => P(name).localPosition.z;
        /// <summary>
        /// Null whenever the player isn't seated, as the release and stand-up checks expect.
        /// </summary>
        static Seat Sat => Host.Rig.activeSeat;

        // Whether the screen (or board) shows the text, in the mod's 5x7 font at that scale, anywhere on it.
        bool Shows(string overlay, string text, int scale) => Shows(P(overlay), text, scale);

        /// <summary>
        /// Tries every spot where the whole text fits: y starts at 7*scale-1 because At reads the
        /// glyph's lower rows below y, and x stops once the last glyph would leave the width. For
        /// DOOR OPEN at scale 1, nine glyphs need x + 53 &lt;= width.
        /// </summary>
        static bool Shows(Transform overlay, string text, int scale)
        {
            // The cast throws unless the overlay's material carries a Texture2D as its main
            // texture.
            var tex = (Texture2D)overlay.GetComponent<MeshRenderer>().material.mainTexture;
            Color32[] px = tex.GetPixels32();
            for (int y = 7 * scale - 1; y < tex.height; y++)
                for (int x = 0; x + text.Length * 6 * scale - scale <= tex.width; x++)
                    if (At(px, tex.width, text, x, y, scale)) return true;
            return false;
        }

        /// <summary>
        /// Matches the text with its top-left at (x, y): glyph c starts 6*scale pixels after the
        /// previous one, its five columns are scale apart, and glyph row r is read r*scale pixels
        /// lower in the texture, one pixel per scaled cell. Each sampled pixel must be lit exactly
        /// where the row string has '1' and unlit elsewhere, so both a missing stroke and stray
        /// light fail the match.
        /// </summary>
        static bool At(Color32[] px, int w, string text, int x, int y, int scale)
        {
            for (int c = 0; c < text.Length; c++)
            {
                // Characters with no entry in Glyphs.Rows are skipped, so their cells match
                // whatever is there.
                if (!Glyphs.Rows.TryGetValue(text[c], out string rows)) continue;
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if (Lit(px[(y - row * scale) * w + x + (c * 6 + col) * scale]) != (rows[row * 5 + col] == '1')) return false;
            }
            return true;
        }

        // Text is drawn bright on a clear or dark board.
        static bool Lit(Color32 c) => c.a > 0 && c.r + c.g + c.b > 200;

        // The outer door is free only with the pod off it: launched and away.
        void PodAway() => Do(Menu + "Escape pod: LAUNCH", "frames 300");

        [Fact]
        public void AirlockInnerDoor_FromTheMenu_SlidesOpenAndShut_AndItsScreensSaySo()
        {
            float shut = Z("AirlockInnerPivot");
            string open = Do(Menu + "Airlock: inner door open/close", "frames 80");
            Assert.Contains("AIRLOCK: INNER DOOR OPENING", open);
            // The open inner door sits 1.681 further along its pivot's z than shut, compared to
            // three decimals.
            Assert.Equal(shut + 1.681f, Z("AirlockInnerPivot"), 3);
            Assert.True(Shows("ModOverlay_AirRoom", "DOOR OPEN", 1));
            // While the inner door is open the tunnel screen shows a prompt; once it is shut it
            // reports the docked pod again at scale 2.
            Assert.True(Shows("ModOverlay_AirTunnel", "CLOSE TO EJECT", 1));

            string close = Do(Menu + "Airlock: inner door open/close", "frames 80");
            Assert.Contains("AIRLOCK: INNER DOOR CLOSING", close);
            Assert.Equal(shut, Z("AirlockInnerPivot"), 3);
            Assert.True(Shows("ModOverlay_AirRoom", "DOOR SHUT", 1));
            Assert.False(Shows("ModOverlay_AirRoom", "DOOR OPEN", 1));
            Assert.True(Shows("ModOverlay_AirTunnel", "POD DOCKED", 2));
        }

        [Fact]
        public void AirlockEject_IsRefused_WithThePodOnTheDoor_OrTheInnerDoorOpen_AndTheDoorButtonCancelsIt()
        {
            // The first refusal comes from the pod, which is docked from the start.
            Assert.Contains("AIRLOCK: ESCAPE POD DOCKED - NO EJECT", Do(Menu + "Airlock: EJECT", "frames 5"));
            PodAway();
            Do(Menu + "Airlock: inner door open/close", "frames 5");
            string refused = Do(Menu + "Airlock: EJECT", "frames 5");
            Assert.Contains("AIRLOCK: CLOSE THE INNER DOOR FIRST", refused);
            // No transition into Count was printed, so the refusal leaves the airlock where it
            // was.
            Assert.DoesNotContain("-> Count", refused);
            // Shut again, but still sliding: refused until it is down.
            Assert.Contains("AIRLOCK: CLOSE THE INNER DOOR FIRST", Do(Menu + "Airlock: inner door open/close", Menu + "Airlock: EJECT"));
            // Eighty frames, the same wait as a full slide in the door test, let the inner door
            // finish closing.
            Do("frames 80");
            Assert.Contains("airlock Idle -> Count", Do(Menu + "Airlock: EJECT", "frames 50"));
            string cancel = Do(Menu + "Airlock: inner door open/close");
            // The door button during the countdown cancels the eject and moves the airlock from
            // Count to InnerOpen.
            Assert.Contains("airlock Count -> InnerOpen", cancel);
            Assert.Contains("AIRLOCK: EJECT CANCELLED FROM INSIDE", cancel);
        }

        [Fact]
        public void AirlockEject_CountsVentsAndCloses_TheOuterDoorOpensAndShuts_AndWhoIsInIsBlownOut()
        {
            PodAway();
            float shut = Z("AirlockOuterPivot");
            // Into the lock: the inner door opened from the cabin, shut from inside; a feeder in there too.
            Do("touch Btn_AIROPEN", "frames 80", "touch Btn_AIRROOM", "frames 80", "spawn food -3 4.4 0.5");
            // Takes the first scene root whose name starts with StationFood_; if there is none,
            // the chained call throws.
            Rigidbody food = Array.Find(SceneManager.GetActiveScene().GetRootGameObjects(), g => g.name.StartsWith("StationFood_"))
                .GetComponentInChildren<Rigidbody>();

            string count = Do(Menu + "Airlock: EJECT", "frames 5");
            Assert.Contains("airlock Idle -> Count", count);
            Assert.Contains("AIRLOCK EJECT IN 3 SECONDS - press OPEN DOOR to stop it", count);
            Assert.True(Shows("ModOverlay_AirTunnel", "EJECT IN 3", 2));

            Assert.Equal(shut, Z("AirlockOuterPivot"), 3);
            // The three-second countdown must end in Vent within 160 frames.
            string vent = Until("airlock Count -> Vent", 160);
            // Forty more frames let the outer door swing open; the door button pressed then gets
            // the cycling message.
            vent += Do("frames 40", Menu + "Airlock: inner door open/close");
            Assert.Contains("AIRLOCK CYCLING - WAIT", vent);
            // The open outer door sits 2.147 further along its pivot's z than shut.
            Assert.Equal(shut + 2.147f, Z("AirlockOuterPivot"), 3);
            Assert.True(Shows("ModOverlay_AirBig", "VENTING", 3));
            Assert.Contains("AIRLOCK: you are being blown out of the ship", vent);
            Assert.Contains("AIRLOCK: blowing out Body", vent);
            // Out through the door on the hull's left, at the wind's 11 m/s.
            foreach (Rigidbody b in new[] { Host.Rig.physicsRig.rbFeet, food })
                Assert.True(_ship.InverseTransformDirection(b.velocity).x < -9f, b.name + " " + b.velocity);

            Until("airlock Vent -> Closing", 160);
            Until("airlock Closing -> Idle", 130);
            Assert.Equal(shut, Z("AirlockOuterPivot"), 3);
            // After the outer door has shut, the feet must lie beyond -7.2 m on the hull's x.
            Assert.True(_ship.InverseTransformPoint(Host.Rig.physicsRig.rbFeet.position).x < -7.2f, "you're in the ship");
        }

        [Fact]
        public void PodLaunch_SealsFliesOutAndLands_ThenOpensItsHatch_AndASecondLaunchIsRefused()
        {
            // Transforms are live, so these two give current positions whenever they are read
            // later.
            Transform pod = P("EscapePod"), dock = P("PodDock");
            string seal = Do(Menu + "Escape pod: LAUNCH", "frames 5");
            Assert.Contains("escape pod Docked -> Sealing", seal);
            Assert.True(Shows("ModOverlay_PodPanel", "SEALING", 2));
            Assert.True(Shows("ModOverlay_PodSign", "POD LAUNCHING", 2));
            Assert.Contains("ESCAPE POD: NOT DOCKED", Do(Menu + "Escape pod: LAUNCH"));

            Until("escape pod Sealing -> Away", 300);
            // Pushed out to the hull's left, then the burn: out and up.
            Do("frames 150");
            // Both points in the hull's frame: 150 frames into Away, the pod must be more than 5 m
            // further along -x than its dock, and higher.
            Vector3 out1 = _ship.InverseTransformPoint(pod.position), from = _ship.InverseTransformPoint(dock.position);
            Assert.True(out1.x < from.x - 5f && out1.y > from.y, "pod at " + out1);
            Until("escape pod Away -> Landed", 500);
            // Landed at world y 0 to one decimal, and more than 20 m further along x than out1.
            Assert.Equal(0f, pod.position.y, 1);
            Assert.True(pod.position.x < out1.x - 20f, "landed at " + pod.position);
            Do("frames 90");
            Assert.True(Shows("ModOverlay_PodPanel", "HATCH OPEN", 1));
            Assert.Contains("ESCAPE POD: NOT DOCKED", Do(Menu + "Escape pod: LAUNCH"));
        }

        [Fact]
        public void PodReturn_FliesBackAndRedocks_RefusedWhileDocked_AndAskedAgainSkipsToTheDock()
        {
            Assert.Contains("ESCAPE POD: ALREADY DOCKED", Do(Menu + "Escape pod: return to ship"));
            Transform pod = P("EscapePod"), dock = P("PodDock");
            Do(Menu + "Escape pod: LAUNCH");
            Until("escape pod Sealing -> Away", 300);
            Do("frames 150");
            // Distance 150 frames into Away; the return must bring the pod within a quarter of it
            // before Redock.
            float far = (pod.position - dock.position).magnitude;
            string back = Do(Menu + "Escape pod: return to ship", "frames 15");
            Assert.Contains("escape pod Away -> Return", back);
            Assert.True(Shows("ModOverlay_PodSign", "POD RETURNING", 2));
            Until("escape pod Return -> Redock", 1000);
            Assert.True((pod.position - dock.position).magnitude < far / 4f, "back at " + pod.position);
            Until("escape pod Redock -> Docked", 300);
            // Redock finishes with the pod within 1 cm of the dock.
            Assert.True((pod.position - dock.position).magnitude < 0.01f);

            // Launched again and called back in flight: a second "return" on the way goes straight to the dock.
            Do(Menu + "Escape pod: LAUNCH");
            Until("escape pod Sealing -> Away", 300);
            Assert.Contains("escape pod Away -> Return", Do(Menu + "Escape pod: return to ship", "frames 50"));
            Assert.Contains("escape pod Return -> Redock", Do(Menu + "Escape pod: return to ship"));
        }

        [Fact]
        public void PodBoard_BeltsYouIntoAPodSeat_ReleaseLetsYouOut_AndBoardingIsRefusedAway()
        {
            string board = Do(Menu + "Escape pod: board (backup)", "frames 5");
            Assert.Contains("escape pod: belted in SeatP", board);
            // StartsWith lets the belt pass whichever SeatP seat it picked.
            Assert.StartsWith("SeatP", Sat.transform.parent.name);
            string release = Do(Menu + "Escape pod: release my belt", "frames 5");
            Assert.Contains("Pod belt released", release);
            Assert.Null(Sat);
            // A second release with no belt on prints nothing at all.
            Assert.Equal("", Do(Menu + "Escape pod: release my belt"));

            // Out of the pod (a launch belts in whoever is in it), and the pod away.
            Do("look SeatQ0");
            PodAway();
            Assert.Contains("The escape pod isn't docked", Do(Menu + "Escape pod: board (backup)"));
            Assert.Null(Sat);
        }

        [Fact]
        public void Seats_HoldBToSitAndToStand_AndThePodBeltHoldsYouInFlight()
        {
            Do("look SeatQ0");
            // SitHint is a single scene root shared by all seats, shown while the player looks at
            // one.
            Transform hint = Array.Find(SceneManager.GetActiveScene().GetRootGameObjects(), g => g.name == "SitHint").transform;
            Assert.True(hint.gameObject.activeSelf && Shows(hint, "TO SIT", 2));
            // A 55-frame hold is past the one-second hold needed to sit; the 40-frame hold below
            // is under it.
            string sit = Do("hold B 55");
            Assert.Contains("SIT: you sat down on SeatQ0", sit);
            Assert.Equal("SeatQ0", Sat.transform.parent.name);
            string stand = Do("hold B 55");
            Assert.Contains("SIT: you stood up from SeatQ0, placed 0.75 m in front of it", stand);
            Assert.Null(Sat);
            // Let go before the second: a hold shorter than a second doesn't sit you.
            Assert.DoesNotContain("SIT:", Do("look SeatQ1", "hold B 40"));

            // Sitting in SeatP0 and then launching belts the player in, so the next hold of B does
            // not stand them up and the hint switches to SEATBELT.
            Do("look SeatP0", "hold B 55", Menu + "Escape pod: LAUNCH", "frames 5");
            Assert.Equal("SeatP0", Sat.transform.parent.name);
            Assert.DoesNotContain("stood up", Do("hold B 55"));
            Assert.True(Shows(hint, "SEATBELT", 2));
            Assert.Equal("SeatP0", Sat.transform.parent.name);
            // Landed, hatch open: the belt comes off, out at the pod.
            Until("escape pod Away -> Landed", 900);
            Until("escape pod: belt released", 200);
            Assert.Null(Sat);
            // Once the belt is released the player must stand within 1.5 m of the pod's origin.
            Assert.True((Host.Rig.physicsRig.rbFeet.position - P("EscapePod").position).magnitude < 1.5f);
        }

        [Fact]
        public void PodAndAirlockButtons_OnTheShip_DoWhatTheMenuItemsDo()
        {
            Assert.Contains("AIRLOCK: INNER DOOR OPENING", Do("touch Btn_AIRROOM", "frames 80"));
            Assert.Contains("AIRLOCK: INNER DOOR CLOSING", Do("touch Btn_AIRROOM", "frames 80"));
            // The eject button sits under a cover: touched with the cover down it refuses, and
            // once lifted it reaches the same pod check as the menu item.
            Assert.Contains("lift the cover first", Do("touch Btn_AIREJECT", "frames 5"));
            Assert.Contains("AIRLOCK: ESCAPE POD DOCKED - NO EJECT", Do("lift Cover_AIREJECT", "touch Btn_AIREJECT", "frames 5"));

            // From a pod seat: the dashboard's LAUNCH under its cover, then RETURN once down.
            Do("look SeatP0", "hold B 55", "frames 40");
            Assert.Contains("lift the cover first", Do("touch Btn_PODLAUNCH", "frames 5"));
            Assert.Contains("escape pod Docked -> Sealing", Do("lift Cover_PODLAUNCH", "touch Btn_PODLAUNCH", "frames 5"));
            Until("escape pod Away -> Landed", 900);
            // RETURN is accepted from Landed as well as from Away.
            Assert.Contains("escape pod Landed -> Return", Do("touch Btn_PODRETURN", "frames 5"));
        }
    }
}
