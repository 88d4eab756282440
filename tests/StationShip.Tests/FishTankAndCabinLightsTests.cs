/*
 * Drives the ship mod through the host's command runner to check the piranha tank page, food and
 * flake feeding, bites on a hand held in the water, and the cabin lights page. Each test goes
 * through WithShip, which opens a fresh user-data folder, spawns a ship, sets eight fish with
 * piranha damage on and presses aggression round to NORMAL. It then hands the test the ship's
 * transform and the path of its MelonPreferences.cfg. The tests read state back through scene
 * parts, menu items, captured console text and that preferences file, and advance the game with
 * Host.Frame and Host.Frames.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;
using Attack = Il2CppSLZ.Marrow.Combat.Attack;

namespace StationShip.Tests
{
    // The piranha tank page, food and flakes, a hand in the tank, the cabin lights page.
    // The placeholder ship stands at the origin; its tank's water runs from y 3.9 to 4.47 at z -14.
    [Collection("Host")]
    public class FishTankAndCabinLightsTests
    {
        const string Tank = "Station Ship/Piranha tank/";

        // A level with one ship spawned and settled, in a user-data folder of its own.
        static void WithShip(Action<Transform, string> body)
        {
            // Open gives the user-data folder this level runs in, and Close in the finally removes
            // it, so each test starts from its own preferences file.
            string userData = Open("Fish tank and lights");
            try
            {
                Transform ship = null;
                Printed(() =>
                {
                    // Fish 8 and piranha damage on give every test the same start; press steps
                    // aggression one level at a time, so the loop below presses until the label
                    // reads NORMAL.
                    ship = SpawnShip().transform;
                    Program.Run("set " + Tank + "Fish 8");
                    Program.Run("set " + Tank + "Piranha damage on");
                    while (Aggression() != "NORMAL") Program.Run("press " + Tank + "Aggression: " + Aggression());
                });
                // The body gets the ship and the preferences path, which the tests read to see
                // that a change was saved at once.
                body(ship, Path.Combine(userData, "MelonPreferences.cfg"));
            }
            finally
            {
                // A bare hand command puts the hand back empty, letting go of whatever it held,
                // and runs even after a failed assertion.
                Printed(() => Program.Run("hand"));
                Close(userData);
            }
        }

        /// <summary>
        /// The label is "Aggression: " plus the level, and Substring(12) skips those 12 characters,
        /// so "Aggression: NORMAL" gives "NORMAL".
        /// </summary>
        static string Aggression() => Item(Tank, "Aggression: ").ElementName.Substring(12);

        /// <summary>
        /// Reads the _BaseColor property of the part's shared material, the value the LED and cabin
        /// checks compare.
        /// </summary>
        static Color BaseColor(Transform part) => part.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor");

        /// <summary>
        /// All four channels must agree within 1e-3, so float round-off in the colour math does not
        /// fail a check; the message shows both colours.
        /// </summary>
        static void Same(Color want, Color got)
        {
            Assert.True(Mathf.Abs(want.r - got.r) < 1e-3f && Mathf.Abs(want.g - got.g) < 1e-3f && Mathf.Abs(want.b - got.b) < 1e-3f
                && Mathf.Abs(want.a - got.a) < 1e-3f, "want " + want + ", got " + got);
        }

        /// <summary>
        /// Counts slots 0 to 11 whose fish and hit box are both active, so after setting Fish 5 it
        /// gives 5.
        /// </summary>
        static int Swimming(Transform ship) =>
            Enumerable.Range(0, 12).Count(i => Part(ship, "Fish" + i).gameObject.activeSelf && Part(ship, "Hit" + i).gameObject.activeSelf);

        // A shot on a fish's hit box, as the game's gun hands it to the box's ImpactProperties.
        static void Shoot(Transform ship, int fish, float damage)
        {
            // The attack's origin is 2 m toward -z from the hit box.
            var attack = new Attack { damage = damage, origin = Part(ship, "Hit" + fish).position + new Vector3(0f, 0f, -2f) };
            // ReceiveAttack is called straight on the box's ImpactProperties, the call the mod's
            // attack patch takes over.
            Part(ship, "Hit" + fish).GetComponent<ImpactProperties>().ReceiveAttack(attack);
        }

        [Fact]
        public void TankPage_FishCount_Restock_Aggression_AndLedLink()
        {
            WithShip((ship, prefs) =>
            {
                // set answers with the item's new label, and the count is in the preferences file
                // right away.
                Assert.Equal("Fish: 5", Program.Run("set " + Tank + "Fish 5"));
                Assert.Equal(5, Swimming(ship));
                Assert.Contains("FishCount = 5", File.ReadAllText(prefs));

                // Shot dead through the attack patch (the game's own handling skipped), then restocked.
                string shot = Printed(() => { Shoot(ship, 2, 40f); Host.Frames(5); });
                Assert.Contains("a piranha died", shot);
                Assert.Null(Part(ship, "Hit2").GetComponent<ImpactProperties>().lastAttack);
                // A dead fish takes no hit until the tank is restocked.
                Assert.DoesNotContain("fish hit", Printed(() => { Shoot(ship, 2, 10f); Host.Frames(5); }));
                Assert.Contains("fish restocked", Printed(() => Program.Run("press " + Tank + "Restock fish")));
                // After restocking, 10 damage leaves 20, so the restocked fish has 30 health.
                Assert.Contains("fish hit for 10.0, 20 left", Printed(() => { Shoot(ship, 2, 10f); Host.Frame(); }));

                // Each press steps aggression once: NORMAL goes to SAVAGE, saved as 2, and SAVAGE
                // wraps round to CALM.
                Program.Run("press " + Tank + "Aggression: NORMAL");
                Assert.Equal("SAVAGE", Aggression());
                Assert.Contains("FishAggression = 2", File.ReadAllText(prefs));
                Program.Run("press " + Tank + "Aggression: SAVAGE");
                Assert.Equal("CALM", Aggression());

                // Linked, the LEDs take the speaker rings' colour; unlinked, fixed cyan at 1.2.
                Transform led = Part(ship, "TankLedTop");
                Program.Run("set " + Tank + "Tank LEDs follow speaker lights on");
                // Ten frames let the linked LEDs take the ring colour before it is compared
                // exactly.
                Host.Frames(10);
                Assert.Equal(BaseColor(Part(ship, "SpkRing0")), BaseColor(led));
                Program.Run("set " + Tank + "Tank LEDs follow speaker lights off");
                // Unlinked, the LEDs show the fixed colour at once, with no frames run in between.
                Same(new Color(0.12f, 0.9f, 1.2f, 1.2f), BaseColor(led));
            });
        }

        [Fact]
        public void Food_DroppedInTheTank_IsEatenInItsBites_AndTheFishGoForShakenFlakes()
        {
            WithShip((ship, prefs) =>
            {
                // Held in the water it stays dry; let go there, it is wet food worth 4 bites.
                GameObject food = Host.Spawn("food", Program.PlayerAt + new Vector3(-2f, 0.5f, 2f));
                Transform body = Part(food.transform, "Body");
                Program.Run("hand -2 4.2 -14 food");
                // Fifty frames held under water print no wet-food line; the food only counts once
                // it is let go there.
                string held = Printed(() => Host.Frames(50));
                Assert.DoesNotContain("food in the water", held);
                float smallest = 1f;
                string fed = Printed(() =>
                {
                    Program.Run("hand");
                    // Frames run until the food body goes inactive or 300 frames pass, keeping the
                    // smallest x scale seen.
                    for (int i = 0; i < 300 && body.gameObject.activeInHierarchy; i++)
                    {
                        smallest = Mathf.Min(smallest, body.localScale.x);
                        Host.Frame();
                    }
                });
                Assert.Contains("food in the water: " + food.name + ", 4 bites. Frenzy", fed);
                Assert.Contains("fish ate " + food.name, fed);
                Assert.False(body.gameObject.activeInHierarchy);
                // Each bite scales the body by 0.93, so after three bites it is 0.93³ ≈ 0.804.
                Assert.Equal(0.93f * 0.93f * 0.93f, smallest, 3);       // three bites shrink it, the fourth eats it
                // Once eaten, the body's scale is back to one.
                Assert.Equal(Vector3.one, body.localScale);

                // A shaker shaken hard over the water sprinkles flakes; the school comes and eats them all.
                Transform flakes = Part(ship, "TankFlakes");
                Program.Run("spawn shaker");
                // The shaker is gripped at y 4.9 above the water, held 10 frames, then moved 0.2 m
                // down in a single frame and released.
                Program.Run("hand 0 4.9 -14 shaker");
                Host.Frames(10);
                Program.Run("hand 0 4.7 -14");
                Host.Frame();
                Program.Run("hand");
                int Left() => Enumerable.Range(0, flakes.childCount).Count(i => flakes.GetChild(i).gameObject.activeSelf);
                // That one shake leaves six flakes active under TankFlakes.
                Assert.Equal(6, Left());
                Transform school = Part(ship, "Fish");
                // Nearest gives the smallest |x| among the eight fish's local positions; the
                // flakes fall at x 0, where the shaker was.
                float Nearest() => Enumerable.Range(0, 8).Min(i => Mathf.Abs(school.GetChild(i).localPosition.x));
                float before = Nearest();
                Host.Frames(25);
                // After 25 frames the nearest fish must be more than 0.3 closer than before.
                Assert.True(Nearest() < before - 0.3f, "the school heads for the flakes");
                // Up to 200 more frames are allowed for the school to eat all six flakes.
                int frames = 0;
                while (Left() > 0 && frames++ < 200) Host.Frame();
                Assert.Equal(0, Left());
            });
        }

        [Fact]
        public void HandInTheTank_IsBitten_AndPiranhaDamageDecidesIfItHurts()
        {
            WithShip((ship, prefs) =>
            {
                // Health is read before and after every frame, and each fall is recorded as one
                // bite's damage.
                Health health = Player.RigManager.health;
                // WithShip left aggression at NORMAL, so one press makes it SAVAGE.
                Program.Run("press " + Tank + "Aggression: NORMAL");
                Program.Run("hand -2 4.2 -14");
                var drops = new System.Collections.Generic.List<float>();
                for (int i = 0; i < 150; i++)
                {
                    float was = health.curr_Health;
                    Host.Frame();
                    if (health.curr_Health < was) drops.Add(was - health.curr_Health);
                }
                Program.Run("hand");
                // At SAVAGE each bite takes 1.2 % of max health times 1.6 for each fish at the hand.
                Assert.NotEmpty(drops);
                // The check divides each fall by 1.92 (1.2 × 1.6) and wants a whole number, so a
                // fall of 3.84 passes as two fish.
                Assert.All(drops, d => Assert.Equal(Mathf.Round(d / 1.92f), d / 1.92f, 3));

                // With piranha damage off, 100 frames at the same point leave health unchanged and
                // print no biting line.
                Program.Run("set " + Tank + "Piranha damage off");
                float now = health.curr_Health;
                string bitten = Printed(() => { Program.Run("hand -2 4.2 -14"); Host.Frames(100); Program.Run("hand"); });
                Assert.Equal(now, health.curr_Health);
                Assert.DoesNotContain("piranhas biting", bitten);
            });
        }

        [Fact]
        public void CabinLights_DimAtTheirRate_ToEachLevel_AndAreKeptInThePrefs()
        {
            WithShip((ship, prefs) =>
            {
                Transform cabin = Part(ship, "Cabin");
                Program.Run("press Station Ship/Cabin lights/100%");
                // Sixty frames at 100% let any fade finish before the fade rate is timed.
                Host.Frames(60);
                Assert.Equal(1f, BaseColor(cabin).r, 3);

                // 0.7 a second: 11 steps of 0.02 s take 0.154 off, and 1 to 0.6 is done in 0.57 s.
                Assert.Contains("LIGHTS: 60%", Printed(() => Program.Run("press Station Ship/Cabin lights/60%")));
                Host.Frames(10);
                // The value checked is 1 − 0.154 = 0.846.
                Assert.Equal(0.846f, BaseColor(cabin).r, 3);
                // Twenty more frames pass the 0.57 s end, so red sits at 0.6 exactly.
                Host.Frames(20);
                Assert.Equal(0.6f, BaseColor(cabin).r, 3);
                Assert.Contains("CabinLight = 60", File.ReadAllText(prefs));

                Program.Run("press Station Ship/Cabin lights/30%");
                // Going from 0.6 to 0.3 takes 0.3 / 0.7 ≈ 0.43 s, inside these 30 frames.
                Host.Frames(30);
                Assert.Equal(0.3f, BaseColor(cabin).r, 3);

                // NIGHT gives a dim blue rather than a grey and is saved as its own flag, apart
                // from CabinLight.
                Program.Run("press Station Ship/Cabin lights/NIGHT");
                Host.Frames(80);
                Same(new Color(0.1f, 0.14f, 0.42f), BaseColor(cabin));
                Assert.Contains("CabinNight = true", File.ReadAllText(prefs));

                // Setting a brightness leaves night mode: 40 gives grey 0.4 and is saved as
                // CabinLight 40 with CabinNight false.
                Assert.Equal("Brightness (%): 40", Program.Run("set Station Ship/Cabin lights/Brightness (%) 40"));
                Host.Frames(80);
                Same(new Color(0.4f, 0.4f, 0.4f), BaseColor(cabin));
                string file = File.ReadAllText(prefs);
                Assert.Contains("CabinLight = 40", file);
                Assert.Contains("CabinNight = false", file);
            });
        }
    }
}
