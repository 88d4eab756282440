using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using HarmonyLib;

namespace StationShip
{
    // Everything the ships share: finding one's pieces again, finding the ships
    // and towers themselves, telling my own rig's deletion from someone else's.
    internal static class World
    {
        /// <summary>
        /// Transforms of spawned target beacons, dropped each Update once destroyed or inactive.
        /// </summary>
        public static readonly List<Transform> Beacons = new List<Transform>();

        /// <summary>
        /// Ships and towers live in their own registries; Stations and Towers below are the lists
        /// inside them.
        /// </summary>
        private static readonly ShipRegistry<Station> Ships = new ShipRegistry<Station>();
        private static readonly ShipRegistry<LaunchTower> TowerList = new ShipRegistry<LaunchTower>();
        private static List<Station> Stations { get { return Ships.Items; } }
        private static List<LaunchTower> Towers { get { return TowerList.Items; } }
        /// <summary>
        /// Spawns are queued here rather than handled inside the pool callback, and the queue is
        /// emptied after one pass even for entries that failed.
        /// </summary>
        private static readonly List<GameObject> Pending = new List<GameObject>();
        /// <summary>
        /// Every ship or tower root ever seen, so the once-a-second check can find ones that
        /// dropped off the lists.
        /// </summary>
        private static readonly List<Transform> Known = new List<Transform>();
        private static float _nextHeal;
        private static int _strayRuns;
        private static float _nextStray;

        // Song names in playing order; replaced once they are known.
        private static readonly List<string> Songs = new List<string> { "House" };
        /// <summary>
        /// The old list is replaced, not merged; an empty list makes NextSong hand back the song it
        /// was given.
        /// </summary>
        public static void KnowSongs(List<string> words)
        {
            Songs.Clear();
            Songs.AddRange(words);
        }

        public static bool Riding
        {
            // True while any ship, gone or not, reports Riding.
            get { foreach (Station s in Stations) if (s.Riding) return true; return false; }
        }

        // Everything spawned from a pool is looked at on the next Update.
        public static void Seen(Poolee p)
        {
            // A null poolee or one without a GameObject is ignored.
            GameObject go = p != null ? p.gameObject : null;
            if (go != null) Pending.Add(go);
        }

        // Only the local player's rig going away means the level is ending.
        [HarmonyLib.HarmonyPatch(typeof(RigManager), "OnDestroy")]
        internal static class RigGonePatch
        {
            /// <summary>
            /// Runs before the rig is torn down; any exception is swallowed so the game's own
            /// destroy still runs.
            /// </summary>
            public static void Prefix(RigManager __instance)
            {
                try { World.RigGone(__instance); }
                catch { /* in the shutdown path: never throw */ }
            }
        }

        public static void RigGone(RigManager r)
        {
            // Rigs are compared by native pointer, with IntPtr.Zero standing for no rig.
            IntPtr mine = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.Pointer : IntPtr.Zero;
            if (!NetRules.LevelEnded(r != null ? r.Pointer : IntPtr.Zero, mine))
            {
                // Ships and towers are kept: only the local rig's loss clears anything.
                ArkBus.Line("another player's rig was destroyed: " + Stations.Count + " ship(s) and " + Towers.Count + " tower(s) stay as they are");
                return;
            }

            ArkBus.Line("my own rig was destroyed: the level is ending");
            // Only the per-level queues are cleared here; ships and towers leave their lists
            // through the per-frame sweep.
            Beacons.Clear();
            Pending.Clear();
            TalkMic.End();                // or the mic I borrowed stays my Fusion mic once the level is gone
            Blast.Clear();
            NpcKill.Clear();
            // Resetting the step stamp lets PhysicsStep run on the first physics step of the next
            // level, even if fixedTime starts over.
            _lastStep = -1;
        }

        public static bool Has(INetThing t)
        {
            Station s = t as Station;
            if (s != null) return Ships.Has(s);
            LaunchTower tw = t as LaunchTower;
            return tw != null && TowerList.Has(tw);
        }

        // A ship or tower that the list lost while it stayed in the level is put back here.
        public static void Heal(Transform root, string why)
        {
            // Only roots that Life reports alive are taken back.
            if (root == null || Life.Of(root) != ShipLife.Alive) return;
            if (root.name.StartsWith("StationShip_MeridianArk"))
            {
                // A live entry for this root means nothing was lost; a disposed one is removed so
                // no root sits on the list twice.
                if (Stations.Exists(delegate(Station s) { return s.Root == root && !s.Disposed; })) return;
                Stations.RemoveAll(delegate(Station s) { return s.Root == root; });
                ArkBus.Line("SELF-HEAL: ship " + root.name + " was missing from the list (" + why + "): found again, starting clean");
                Ships.Add(new Station(root));
                return;
            }
            if (root.name.StartsWith("StationShip_LaunchTower"))
            {
                if (Towers.Exists(delegate(LaunchTower t) { return t.Root == root && !t.Disposed; })) return;
                Towers.RemoveAll(delegate(LaunchTower t) { return t.Root == root; });
                ArkBus.Line("SELF-HEAL: tower " + root.name + " was missing from the list (" + why + "): found again");
                TowerList.Add(new LaunchTower(root));
            }
        }

        // Restarts are queued and done in Update: the ship is set up again from scratch,
        // landed and with the power off, under the given UID or the one the network hands out.
        static readonly List<ValueTuple<Station, ushort>> Restarts = new List<ValueTuple<Station, ushort>>();

        public static void Restart(Station s, ushort uid) { Restarts.Add(new ValueTuple<Station, ushort>(s, uid)); }

        static void DoRestarts()
        {
            // Iterates a copy, then clears the whole queue, so a restart is tried once even when
            // skipped.
            foreach (ValueTuple<Station, ushort> pair in Restarts.ToArray())
            {
                Station s = pair.Item1;
                if (s.Disposed || s.Root == null) continue;
                // A UID of 0 in the queue means ask the network for one, passing the old UID.
                ushort uid = pair.Item2 != 0 ? pair.Item2 : ArkBus.Core.Reset(s.Uid);
                if (uid == 0) continue;      // no UID to give it: left alone
                Transform root = s.Root;
                // The old Station is disposed before the new one is built on the same root, so the
                // two never both drive it.
                s.Dispose(false);
                Stations.Remove(s);
                Station fresh = new Station(root);
                fresh.Uid = uid;
                Ships.Add(fresh);
                ArkBus.Line("ship reset: it is ship " + uid + " now, landed, power off");
                Notify("Ship reset");
            }
            Restarts.Clear();
        }

        // The ship a tower belongs to. A Holder that went away is forgotten here: the tower
        // looks for whatever ship is closest instead.
        public static Station ShipOfTower(LaunchTower tw)
        {
            if (tw == null) return null;
            // A Holder is used only while it is neither disposed nor gone.
            if (tw.Holder != null && !tw.Holder.Disposed && !tw.Holder.Gone) return tw.Holder;
            // Nearest ship within the limit.
            const float limit = 80f;
            Station best = null;
            // The squared limit is compared with sqrMagnitude: 80 m gives 6400, and a ship at
            // exactly 80 m is not taken.
            float bestD = limit * limit;
            foreach (Station s in Stations)
            {
                if (s.Gone) continue;
                float d = (s.Hull.position - tw.Root.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        // 0 for a root that is not on the list.
        public static ushort UidOf(Transform root)
        {
            foreach (Station s in Stations) if (s.Root == root) return s.Uid;
            return 0;
        }

        // Menu buttons act on the ship the player stands nearest to.
        public static void Do(Action<Station> a)
        {
            Station best = null;
            float bestD = float.MaxValue;
            // With no head yet, distances are measured from the world origin.
            Vector3 head = BoneLib.Player.Head != null ? BoneLib.Player.Head.position : Vector3.zero;
            foreach (Station s in Stations)
            {
                if (s.Gone) continue;
                float d = (s.Hull.position - head).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            if (best == null) { Notify("Spawn Meridian Ark first"); return; }
            // Runs through StationMod.Guard, so a failing action does not throw back into the
            // menu.
            StationMod.Guard(delegate { a(best); });
        }
        public static void Notify(string msg)
        {
            // the popup may fail; the log line is always written
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "Meridian Ark", Message = msg, Type = NotificationType.Information,
                    PopupLength = 3f, ShowTitleOnPopup = true
                });
            }
            catch { }
            MelonLogger.Msg("[StationShip] " + msg);
        }

        // The nearest tower within the limit of a point.
        public static LaunchTower NearestTower(Vector3 at)
        {
            // 260 m, compared squared as 67600.
            const float limit = 260f;
            LaunchTower best = null;
            float bestD = limit * limit;
            foreach (LaunchTower tw in Towers)
            {
                if (tw.Gone) continue;
                float d = (tw.Root.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = tw; }
            }
            return best;
        }

        public static void Each(Action<Station> a)
        {
            foreach (Station s in Stations)
                if (!s.Gone) a(s);
        }

        // How many bites a piece of food is worth: the mod's own foods by kind, anything else
        // that looks like food a fixed amount.
        public static int FoodBites(string name)
        {
            // The name is lowered first, so prefixes and words match in any case.
            string n = name.ToLowerInvariant();
            if (n.StartsWith("stationfood_"))
            {
                // Specific kinds are checked before the generic prefix; an unknown stationfood_
                // kind is worth 0, not 5.
                if (n.StartsWith("stationfood_steak")) return 12;
                if (n.StartsWith("stationfood_meat")) return 7;
                if (n.StartsWith("stationfood_feeder")) return 4;
                if (n.StartsWith("stationfood_bugs")) return 6;
                return 0;
            }
            // Any of these words anywhere in the name counts, so "hamster" matches "ham".
            foreach (string w in new string[] { "meat", "steak", "burger", "chicken", "sausage", "bacon", "ham", "fish", "food" })
                if (n.Contains(w)) return 5;
            return 0;
        }

        public static void Eaten(GameObject go, Poolee pool)
        {
            try
            {
                // A pooled item is despawned; if there is no pool or the despawn throws, the
                // object is only deactivated.
                if (pool != null) { pool.Despawn(); return; }
            }
            catch { }
            if (go != null) go.SetActive(false);
        }

        public static string NextSong(string now)
        {
            // An unknown song gives index -1, so the next one is the first: with 3 songs, (-1 + 1)
            // % 3 = 0.
            int i = Songs.IndexOf(now);
            if (Songs.Count <= 0) return now;
            return Songs[(i + 1) % Songs.Count];
        }

        // A tower button goes to the tower's own ship, or else to the nearest one.
        public static void TowerButton(LaunchTower tower, string button)
        {
            Station held = tower.Holder;
            // Unlike ShipOfTower, the fallback has no distance limit: any ship in the level
            // answers.
            if (held != null && !held.Disposed && !held.Gone) { held.Command(button); return; }
            Station best = null;
            float bestD = float.MaxValue;
            foreach (Station s in Stations)
            {
                if (s.Gone) continue;
                float d = (s.Hull.position - tower.Root.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            if (best == null) { tower.Show("NO SHIP HERE", "SPAWN MERIDIAN ARK ON THE PAD"); return; }
            best.Command(button);
        }

        // A run message for one ship; those for ships not here are counted and logged every 10 s.
        public static void OnRun(ushort id, byte stage, float clock, Vector3 pivot, float yaw, float height, byte from)
        {
            // UID 0 never matches, so messages for an unassigned ship are counted as stray.
            foreach (Station s in Stations)
                if (!s.Gone && s.Uid == id && id != 0) { s.OnRun(stage, clock, pivot, yaw, height, from); return; }
            _strayRuns++;
            if (Time.time >= _nextStray)
            {
                // The count is logged at most once per 10 s and then reset, so floods make one
                // line.
                _nextStray = Time.time + 10f;
                ArkBus.Log("ignored " + _strayRuns + " music, light or fish message(s), last for ship " + id + ": no such ship here");
                _strayRuns = 0;
            }
        }

        // Footprints of every live ship but this one.
        public static List<Footprint> PrintsBut(Station me)
        {
            return Live().FindAll(delegate(Station s) { return s != me; }).ConvertAll(delegate(Station s) { return s.Print; });
        }

        private static List<Station> Live(Transform but = null)
        {
            // The but root is left out, so a ship being set up does not count itself.
            return Stations.FindAll(delegate(Station s) { return !s.Disposed && s.Root != but && Life.Of(s.Root) == ShipLife.Alive; });
        }

        // Four times a second: overlapping ships are jammed, and those ShipSpace picks
        // as movers glide clear of the rest.
        private static float _nextJam;

        static void JamCheck()
        {
            if (Time.time < _nextJam) return;
            _nextJam = Time.time + 0.25f;

            List<Station> live = Live();
            // With fewer than two live ships nothing can overlap: every jam flag is cleared.
            if (live.Count < 2)
            {
                foreach (Station s in live) s.Jam(false);
                return;
            }

            // prints, jammed and movers share the indexes of live; each mover glides against a copy
            // with its own footprint removed.
            List<Footprint> prints = live.ConvertAll(delegate(Station s) { return s.Print; });
            bool[] jammed = ShipSpace.Jammed(prints);
            bool[] movers = ShipSpace.Movers(prints,
                live.ConvertAll(delegate(Station s) { return s.Still; }),
                live.ConvertAll(delegate(Station s) { return s.Born; }));

            for (int i = 0; i < live.Count; i++)
            {
                live[i].Jam(jammed[i]);
                if (movers[i])
                {
                    List<Footprint> others = new List<Footprint>(prints);
                    others.RemoveAt(i);
                    live[i].GlideClear(others);
                }
            }
        }

        public static bool InAShip(Transform t)
        {
            // Walks at most 40 parents up, so a deep or cyclic hierarchy cannot loop forever.
            for (int i = 0; t != null && i < 40; t = t.parent, i++)
            {
                if (t.name.StartsWith("StationShip_MeridianArk")) return true;
            }
            return false;
        }

        static float _lastStep = -1f;

        static void NewShip(GameObject go)
        {
            int existing = Live(go.transform).Count;
            int limit = StationMod.MaxShips;
            // existing excludes this ship, so a limit of N refuses the (N+1)th.
            if (ShipSpace.OverLimit(existing, limit))
            {
                ArkBus.Line("ship limit: " + existing + " ship(s) already, limit " + limit);
                // Only a refusal that really despawned ends setup; on a client the ship is still
                // listed and placed.
                if (Refuse(go, "Ship limit reached (" + limit + "). Despawn one, or raise Max ships in BoneMenu > Station Ship")) return;
            }

            Station s = new Station(go.transform);
            Ships.Add(s);                 // counted either way: the ship is there, whether or not it has room
            // Place gets the count of other ships and their footprints to find a clear spot.
            if (s.Place(existing, PrintsBut(s)) == SpawnVerdict.NoRoom)
                Refuse(go, "No clear spot for another ship here: spawn it somewhere more open");
        }

        // Notification first, then despawn (only the server may despawn while connected: a client's
        // try throws and the ship would stay, still unwelcome); returns whether it was taken away.
        static bool Refuse(GameObject go, string why)
        {
            Notify(why);
            // A client only sees the notice and returns false; the caller then keeps the ship.
            if (!ArkBus.Boss) return false;
            try
            {
                Poolee p = go.GetComponent<Poolee>();
                if (p != null) p.Despawn(); else go.SetActive(false);
                ArkBus.Line("ship refused and despawned: " + why);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[StationShip] couldn't despawn a refused ship: " + e.Message);
                // A failed despawn still hides the ship and still counts as taken away.
                go.SetActive(false);
            }
            return true;
        }

        // Per frame: towers, network, restarts, newly spawned parts, overlaps, ships,
        // the self-heal check, food, blasts and NPCs.
        public static void Update()
        {
            // Towers that left the level are disposed; the rest are updated.
            TowerList.Sweep(delegate(LaunchTower t) { return Life.Of(t.Root); }, delegate(LaunchTower t) { ArkBus.Line("tower gone"); t.Dispose(); }, delegate(LaunchTower t, Exception e) { MelonLogger.Warning("[StationShip] tower: " + e.Message); });
            // Only towers Life reports alive get updated; each failure is logged and does not stop
            // the others.
            foreach (LaunchTower tw in Towers)
                if (Life.Of(tw.Root) == ShipLife.Alive)
                {
                    try { tw.Update(); } catch (Exception e) { MelonLogger.Warning("[StationShip] tower update: " + e.Message); }
                }

            // Network runs before restarts, so a UID handed out by Reset can be taken up the same
            // frame.
            ArkBus.Update();

            if (Restarts.Count > 0) DoRestarts();

            // Parts spawned since the last frame.
            if (Pending.Count > 0)
            {
                foreach (GameObject go in Pending.ToArray())
                {
                    // Inactive or destroyed spawns are dropped with the queue, not retried, unless
                    // the heal check finds them later.
                    if (go == null || !go.activeInHierarchy) continue;
                    try
                    {
                        if (go.name.StartsWith("StationShip_TargetBeacon"))
                        {
                            // Deep throws when a beacon has no "Body"; the catch logs it and the
                            // beacon is skipped.
                            Transform b = Deep(go.transform, "Body");
                            if (!Beacons.Contains(b)) Beacons.Add(b);
                        }
                        else if (go.name.StartsWith("StationFood_"))
                        {
                            Foods.Seen(go);
                        }
                        else if (go.name.StartsWith("StationShip_MeridianArk"))
                        {
                            // Remembered for the once-a-second check; a ship already on the list starts clean.
                            if (!Known.Contains(go.transform)) Known.Add(go.transform);
                            Station old = Stations.Find(delegate(Station s) { return s.Root == go.transform; });
                            // A respawned root from the pool gets a fresh Station; the old one is
                            // disposed first.
                            if (old != null) { old.Dispose(true); Stations.Remove(old); }
                            NewShip(go);
                        }
                        else if (go.name.StartsWith("StationShip_LaunchTower"))
                        {
                            if (!Known.Contains(go.transform)) Known.Add(go.transform);
                            LaunchTower old = Towers.Find(delegate(LaunchTower t) { return t.Root == go.transform; });
                            if (old != null) { old.Dispose(); Towers.Remove(old); }
                            TowerList.Add(new LaunchTower(go.transform));
                        }
                    }
                    catch (Exception e)
                    {
                        // Setup failures do not stop the other pending objects; the root, if
                        // remembered, is retried by the heal check.
                        MelonLogger.Warning("[StationShip] couldn't set up " + go.name + ": " + e + ". Trying again in a moment");
                    }
                }
                Pending.Clear();
            }
            Beacons.RemoveAll(delegate(Transform b) { return b == null || !b.gameObject.activeInHierarchy; });

            try { JamCheck(); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] overlap check: " + e.Message); }

            Ships.Sweep(delegate(Station s) { return Life.Of(s.Root); }, delegate(Station s) { ArkBus.Line("ship " + s.Uid + " gone"); s.Dispose(true); }, delegate(Station s, Exception e) { MelonLogger.Warning("[StationShip] ship: " + e.Message); });
            // Iterates a copy since an update may restart or remove ships.
            foreach (Station s in Stations.ToArray())
                if (Life.Of(s.Root) == ShipLife.Alive)
                {
                    try { s.Update(); } catch (Exception e) { MelonLogger.Warning("[StationShip] ship update: " + e.Message); }
                }

            if (Time.time >= _nextHeal)
            {
                _nextHeal = Time.time + 1f;
                // Destroyed roots are dropped before the check; roots still alive but off both
                // lists are healed.
                Known.RemoveAll(delegate(Transform k) { return k == null; });
                foreach (Transform k in Known.ToArray())
                {
                    if (Life.Of(k) != ShipLife.Alive) continue;
                    if (Stations.Exists(delegate(Station s) { return s.Root == k; })) continue;
                    if (Towers.Exists(delegate(LaunchTower t) { return t.Root == k; })) continue;
                    Heal(k, "found by the once-a-second check");
                }
            }

            // With no ships left the borrowed mic is handed back every frame; End does nothing
            // when not in use.
            if (Stations.Count == 0) TalkMic.End();

            Foods.Update();

            Blast.UpdateAll(Time.deltaTime);
            NpcKill.Update();
        }

        // At most once per physics step.
        public static void PhysicsStep()
        {
            if (Stations.Count == 0) return;
            // Rig FixedUpdate may fire more than once per step; fixedTime stamps the step already
            // done.
            if (Time.fixedTime == _lastStep) return;   // already done for this step
            _lastStep = Time.fixedTime;
            foreach (Station s in Stations)
                if (!s.Gone) s.PhysicsStep();
        }

        public static void LateUpdate()
        {
            foreach (Station s in Stations)
                if (!s.Gone) s.LateUpdate();
        }

        // Whether a transform belongs to one of the ships.
        public static bool IsOurs(Transform t)
        {
            foreach (Station s in Stations)
                if (s.Root != null && t.IsChildOf(s.Root)) return true;
            return false;
        }

        public static bool AnyMoving
        {
            get { foreach (Station s in Stations) if (s.Moving || s.InRun) return true; return false; }
        }

        public static Transform Deep(Transform root, string name)
        {
            // Searches inactive children too and returns the first match by exact name; none found
            // throws.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            throw new Exception("StationShip: no " + name + " under " + root.name);
        }
    }
}
