/*
 * Loads the mod into the host and opens a level in a fresh user-data folder. It checks that
 * loading prints no warning, and that the Station Ship page under the root menu lists its items in
 * a fixed order with Height at its default. The folder is closed in finally, so a failed check
 * still removes it.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    [Collection("Host")]
    public class HostTests
    {
        [Fact]
        public void Host_LoadsTheMod_AndItsMenuHoldsTheRootItems()
        {
            string userData = NewUserData();
            try
            {
                Host.Load();
                // Printed captures the level load's console output, which must hold no [WARNING]
                // line.
                Assert.DoesNotContain("[WARNING]", Printed(() => Host.LoadLevel("Host test", Program.PlayerAt)));

                // The root page's items, in the order StationMod makes them.
                Element link = Page.Root.Elements.First(e => e.ElementName == "Station Ship");
                // The root entry must be a page link; its linked page holds the ship's items.
                Page root = Assert.IsType<PageLinkElement>(link).LinkedPage;
                var expected = new List<string>
                {
                    "LAUNCH DIRECT", "LAUNCH TOWER", "LOAD (crane only)", "ABORT", "Release seatbelt",
                    "Max flight speed", "Hold me in place in flight", "PC screen", "Crane speed", "LAND",
                    "STOP (hover here)", "Back to the ship", "Reset ship (everyone)", "Airlock: inner door open/close",
                    "Airlock: EJECT", "Escape pod: LAUNCH", "Escape pod: return to ship", "Escape pod: board (backup)",
                    "Escape pod: release my belt", "Ship lock (keypad)", "Max ships", "Net debug (console screen)",
                    "Where is my netlog?", "Height (m)", "Safety (30 m limit)", "Damage NPCs", "Hurt other players",
                    "Can hurt you", "Shockwave pushes me", "Shockwave pushes objects", "Damage (100 = lethal)",
                    "Laser radius (m)", "Machine sounds (%)", "Broadcast voice lines", "TALK button (live voice)",
                    "Ship microphone", "Hear myself (test)", "Laser shake", "Piranha tank", "Cabin lights",
                    "Launch music", "Movies", "Equalizer",
                };
                // The whole list is compared in order, so adding, renaming or moving an item means
                // changing this list.
                Assert.Equal(expected, root.Elements.Select(e => e.ElementName).ToList());
                // Program.Menu prints the page tree, and a fresh folder shows Height at 480.
                Assert.Contains("  Height (m): 480", Program.Menu(Page.Root).Split('\n'));
            }
            finally
            {
                Close(userData);
            }
        }
    }
}
