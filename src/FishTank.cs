/*
 * Runs a school of fish inside a box in the local space of the tank's Fish node, together with the
 * food that lands in the water. Step is the per-frame driver: it swings the lid, animates the
 * water, scans for food, moves the flake bits and collects hands; then the host steers the fish
 * with Think and broadcasts them with Send, while a client eases each fish toward the last host
 * update in Follow. Soak is a separate public entry that steers the velocities of rigidbody food.
 * The _food list is shared by Scan, Soak, StepFlakes, Think, Eat and Message, and the static Hits
 * buffer is shared by Scan and Melee. Damage arrives through a Harmony prefix that maps a struck
 * collider to a fish through Targets, and non-host hits and restocks are forwarded to the host as
 * events.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace StationShip;

// Piranha tank: a small school of fish milling inside a fixed box. It eats
// anything lightweight left in the water, chomps a bare hand and turns on
// whoever hurts it. The host runs the fish; clients mirror them.

internal sealed class FishTank
{
    /// <summary>
    /// Stage byte for per-fish state updates. Message takes any other stage as an event, whose kind
    /// is one of the codes below.
    /// </summary>
    public const byte FishStage = 97;
    public const byte EventStage = 96;

    /// <summary>
    /// Event kinds, sent as the first number of Event and read back by Message from its clock
    /// argument. Chomp, Splash and Cloud are also the effect codes Show takes.
    /// </summary>
    private const int Chomp = 1;
    private const int Splash = 2;
    private const int Cloud = 3;
    private const int HitAsk = 4;
    private const int Restock = 5;
    private const int Flake = 6;
    private const int FlakeGone = 7;

    /// <summary>
    /// Tank limits in school-local metres: fish are clamped to ±HalfX, ±HalfZ and FloorY..TopY,
    /// Surface is the water line used by InWater and the flakes, and GravelY is where sinking food
    /// stops.
    /// </summary>
    private const float HalfX = 4.82f;
    private const float HalfZ = 0.20f;
    private const float FloorY = 0.12f;
    private const float GravelY = 0.065f;
    private const float Surface = 0.57f;
    private const float TopY = 0.52f;

    // A fish at zero dies and floats for a bit, then shrinks away. Restock brings
    // them all back.
    private const float MaxHp = 30f;
    /// <summary>
    /// Message treats any Hp above Hide + 1, so above -998, as a fish that is present.
    /// </summary>
    private const float Hide = -999f;           // sent as Hp: this slot is empty

    // How long food landing in the water keeps the school in a frenzy.
    private const float FrenzyFor = 16f;

    /// <summary>
    /// Local height of the water-top mesh. Water bobs it 4 mm either side of this value.
    /// </summary>
    private const float ArkTankWaterY = 1.482f;

    // ---- state ---------------------------------------------------------

    private readonly Station _ship;
    private readonly Transform _tank;
    private readonly Transform _school;
    /// <summary>
    /// A fish's index is its child order under Fish, the number in its "Hit" collider name and the
    /// index sent over the network.
    /// </summary>
    private readonly List<Fish> _fish = new List<Fish>();
    /// <summary>
    /// Holds both rigidbody food (Bits false) and pooled flake bits (Bits true).
    /// </summary>
    private readonly List<Food> _food = new List<Food>();
    private readonly List<Transform> _lids = new List<Transform>();
    private readonly List<Material> _leds = new List<Material>();
    private readonly List<GameObject> _chomps = new List<GameObject>();
    private readonly List<GameObject> _splashes = new List<GameObject>();
    /// <summary>
    /// Rebuilt by Hands on each Step that runs, as points in school-local space.
    /// </summary>
    private readonly List<Vector3> _hands = new List<Vector3>();
    /// <summary>
    /// The fishes' hit colliders. Colliders of new food are set to ignore collisions with each of
    /// them.
    /// </summary>
    private readonly List<Collider> _hitCols = new List<Collider>();
    /// <summary>
    /// Flake pool. The _bitUsed entry at the same index marks a slot as taken.
    /// </summary>
    private readonly List<GameObject> _bits = new List<GameObject>();
    private static readonly string[] AggroWords = { "CALM", "NORMAL", "SAVAGE" };
    private static readonly float[] AggroSpeed = { 0.75f, 1.0f, 1.35f };    // m/s the school tops out at
    private static readonly float[] AggroReach = { 1.4f, 2.8f, 6f };        // m at which they notice food/hand
    private static readonly float[] AggroBite = { 0.6f, 1.0f, 1.6f };       // damage scale per bite
    /// <summary>
    /// One static buffer shared by Scan and Melee. Overlaps beyond 64 are not returned.
    /// </summary>
    private static readonly Il2CppReferenceArray<Collider> Hits = new Il2CppReferenceArray<Collider>(64);
    /// <summary>
    /// Keyed by the native pointer of a fish hit collider, so AttackPrefix can find the tank and
    /// fish index from a struck collider.
    /// </summary>
    public static readonly Dictionary<IntPtr, (FishTank, int)> Targets = new Dictionary<IntPtr, (FishTank, int)>();
    private static readonly int ColorId = Shader.PropertyToID("_BaseColor");
    private bool[] _bitUsed;
    /// <summary>
    /// 84 degrees is the open position, so the lid starts open.
    /// </summary>
    private float _lid = 84f;              // panel turn, swung toward the lid target
    /// <summary>
    /// Refreshed from _ship.Boss every 2 s in Step.
    /// </summary>
    private bool _host = true;             // we own the fish; clients mirror
    private float _frenzy;                 // food in the water: the school reaches further and moves faster
    private Material _top;
    private Material _caustic;
    private Transform _waterTop;
    private ParticleSystem _cloud;
    private ParticleSystem _splashFx;
    private Vector3 _center;
    private Vector3 _goal;
    private Vector3 _angryAt;
    private Vector3 _scatterAt;
    /// <summary>
    /// Times in Time.time seconds before which the matching periodic work is skipped.
    /// </summary>
    private float _nextGoal;
    private float _nextScan;
    private float _nextSend;
    private float _nextWater;
    private float _nextMelee;
    private float _nextHost;
    /// <summary>
    /// _scatter, _angry and _frenzy count down at the end of each Step that gets past the early
    /// return. A positive value means the state is active.
    /// </summary>
    private float _scatter;                // fleeing after a hit
    private float _angry;                  // hit: the school goes for whoever did it
    private float _lastBite;
    private float _nextSound;
    /// <summary>
    /// Grows without bound and is taken modulo the fish count when used.
    /// </summary>
    private int _sendAt;                   // next fish to message (round robin)
    private int _sound;
    /// <summary>
    /// Step and Soak do nothing until the constructor has finished.
    /// </summary>
    private bool _ready;

    // Scan's box: the tank with a little headroom.
    private readonly Vector3 _boxCentre;
    private readonly Vector3 _boxHalf;

    /// <summary>
    /// Clamps the preference to 0..2 so it can index the three aggression arrays.
    /// </summary>
    private static int Aggr => Mathf.Clamp(StationMod.PrefAggression.Value, 0, 2);

    /// <summary>
    /// Builds everything from the prefab hierarchy under root: a Tank node holding Fish, WaterTop,
    /// TankCaustic, TankCloud, TankSplash, TankFlakes and optional Hit0, Hit1 and so on. If any
    /// required node or component is absent, the lookup yields null and a later call throws.
    /// </summary>
    public FishTank(Station ship, Transform root)
    {
        _ship = ship;
        _tank = root.Find("Tank");
        _school = _tank.Find("Fish");

        for (int i = 0; i < _school.childCount; i++)
        {
            Transform child = _school.GetChild(i);
            Fish fish = new Fish { Go = child.gameObject, T = child, Pos = child.localPosition, FarPos = child.localPosition };
            SkinnedMeshRenderer posed = child.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Every fish starts active. ApplyCount, called at the end of the constructor, switches
            // off those beyond the preferred count.
            fish.Go.SetActive(true);
            foreach (Transform bone in posed.bones)
            {
                // Segment order runs from head (0) to tail (3). Pose uses this order for both the
                // phase lag and the bend share.
                int seg = bone.name == "Head" ? 0 : bone.name == "Body" ? 1 : bone.name == "Rear" ? 2 : bone.name == "Tail" ? 3 : -1;
                if (seg >= 0)
                {
                    fish.Bones[seg] = bone;
                    fish.Rest[seg] = bone.localRotation;
                    // World axis the segment bends about, recorded as fixed local-space directions.
                    fish.Axis[seg] = Quaternion.Inverse(bone.rotation) * child.up;
                }
                else if (bone.name == "Jaw")
                {
                    fish.Jaw = bone;
                    fish.JawRest = bone.localRotation;
                    fish.JawAxis = Quaternion.Inverse(bone.rotation) * child.forward;
                }
            }
            // _fish.Count is read before the Add, so fish i pairs with the collider named "Hit" +
            // i.
            fish.Hit = _tank.Find("Hit" + _fish.Count);
            if (fish.Hit != null)
            {
                Collider col = fish.Hit.GetComponent<Collider>();
                // A fish without a Hit node gets no entry and cannot be shot.
                Targets[col.Pointer] = (this, _fish.Count);
                _hitCols.Add(col);
            }
            _fish.Add(fish);
        }

        // The objects around the tank: the lid panels and the pooled chomp and
        // splash sounds.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.StartsWith("TankLid")) _lids.Add(t);
            else if (t.name.StartsWith("SndChomp")) _chomps.Add(t.gameObject);
            else if (t.name.StartsWith("SndSplash")) _splashes.Add(t.gameObject);
        }
        // The two LED materials are collected so SetLeds can recolour both.
        foreach (string name in new[] { "TankLedLow", "TankLedTop" })
        {
            MeshRenderer r = World.Deep(root, name).GetComponent<MeshRenderer>();
            _leds.Add(r.material);
        }

        _waterTop = _tank.Find("WaterTop");
        // Reading .material makes per-renderer material instances, which Water then scrolls.
        _top = _waterTop.GetComponent<MeshRenderer>().material;
        _caustic = _tank.Find("TankCaustic").GetComponent<MeshRenderer>().material;
        _cloud = _tank.Find("TankCloud").GetComponent<ParticleSystem>();
        _splashFx = _tank.Find("TankSplash").GetComponent<ParticleSystem>();

        _boxCentre = new Vector3(0f, 0.635f, 0f);
        _boxHalf = new Vector3(HalfX + 0.10f, 0.635f, HalfZ + 0.05f);

        // Feed bits: a fixed pool. Each one floats a moment and then sinks to the gravel.
        Transform bits = _tank.Find("TankFlakes");
        for (int i = 0; i < bits.childCount; i++) _bits.Add(bits.GetChild(i).gameObject);
        _bitUsed = new bool[_bits.Count];

        // The school's first milling centre. Think moves it toward random goals from here.
        _center = new Vector3(-2f, 0.3f, 0f);
        _goal = _center;
        ApplyCount();
        _ready = true;
        MelonLogger.Msg($"[StationShip] fish tank: {_fish.Count} fish, {StationMod.PrefFishCount.Value:F0} swimming, {_lids.Count} lid panels, aggression {AggroWords[Aggr]}");
    }

    /// <summary>
    /// Shows the first n fish, where n is the rounded preference clamped to at least 4 and at most
    /// the fish count. For example, a preference of 9.6 with 12 fish shows fish 0 to 9. A fish
    /// marked Gone stays hidden, and its hit collider follows the fish's state.
    /// </summary>
    public void ApplyCount()
    {
        int n = Mathf.Clamp(Mathf.RoundToInt(StationMod.PrefFishCount.Value), 4, _fish.Count);
        for (int i = 0; i < _fish.Count; i++)
        {
            Fish f = _fish[i];
            bool on = i < n && !f.Gone;
            if (f.Go.activeSelf != on) f.Go.SetActive(on);
            if (f.Hit != null && f.Hit.gameObject.activeSelf != on) f.Hit.gameObject.SetActive(on);
        }
    }

    /// <summary>
    /// Clients cannot revive fish themselves: they ask the host with a Restock event, and the
    /// host's next Send updates them. On the host, n++ uses n before the increment for x and after
    /// it for y and z. The first fish lands at centre.x − 0.40, y 0.30, z 0.10; the second at
    /// centre.x − 0.10, y 0.40, z −0.10.
    /// </summary>
    public void RestockAll()
    {
        if (!_host) { Event(Restock, Vector3.zero, 0f, 0f); return; }
        int n = 0;
        foreach (Fish f in _fish)
        {
            f.Dead = f.Gone = false;
            f.Hp = MaxHp;
            f.DeadFor = 0f;
            f.Roll = 0f;
            f.T.localScale = Vector3.one;
            f.Pos = new Vector3(_center.x + (n++ % 4) * 0.30f - 0.40f,
                                0.20f + (n % 3) * 0.10f,
                                -0.10f + (n % 2) * 0.20f);
            f.Vel = Vector3.zero;
        }
        ApplyCount();
        MelonLogger.Msg("[StationShip] fish restocked");
    }

    public void SetLeds(Color c)
    {
        foreach (Material m in _leds) m.SetColor(ColorId, c);
    }

    // ---- host loop -----------------------------------------------------

    public void Step(bool calm)
    {
        if (!_ready) return;
        // Capped at 50 ms so one long frame cannot carry a fish far past a wall before the clamp.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Host status is re-read every 2 s, not every frame.
        if (Time.time >= _nextHost) { _nextHost = Time.time + 2f; _host = _ship.Boss; }

        bool near;
        // With no head, d is zero, so the tank counts as near.
        Vector3 d = (Player.Head != null ? Player.Head.position : _tank.position) - _tank.position;
        near = d.sqrMagnitude < 45f * 45f;

        // Lid turn: shut while calm, open otherwise.
        _lid = Mathf.MoveTowards(_lid, calm ? 0f : 84f, 35f * dt);
        foreach (Transform panel in _lids) panel.localRotation = Quaternion.Euler(_lid, 0f, 0f);

        // In a lobby the simulation keeps running while far away, so a host still sends fish and
        // clients still follow. Only Water, Pose and Melee need the player nearby.
        if (!near && !ArkNet.InLobby) return;

        if (near) Water(dt);
        // Scan and Hands run before Think so that new food and the current hand positions are seen
        // in the same frame.
        if (Time.time >= _nextScan) { _nextScan = Time.time + 0.06f; Scan(); }
        StepFlakes(dt);
        Hands();
        if (_host)
        {
            Think(dt, calm);
            Send();
        }
        else
        {
            foreach (Fish f in _fish) Follow(f, dt);
        }

        if (near)
        {
            foreach (Fish f in _fish)
                Pose(f, dt);
            Melee();
        }

        // These countdowns only run when the early return above is not taken.
        _scatter -= dt;
        _angry -= dt;
        _frenzy -= dt;
    }

    private void Water(float dt)
    {
        // Limited to 20 updates a second. Each update scrolls the two water textures by elapsed
        // time and bobs the water top.
        if (Time.time < _nextWater) return;
        _nextWater = Time.time + 0.05f;
        float t = Time.time;
        _top.SetTextureOffset("_BaseMap", new Vector2(t * 0.012f, t * 0.019f));
        _caustic.SetTextureOffset("_BaseMap", new Vector2(t * 0.021f + Mathf.Sin(t * 0.23f) * 0.05f, -t * 0.016f));
        Vector3 p = _waterTop.localPosition;
        p.y = ArkTankWaterY + Mathf.Sin(t * 1.1f) * 0.004f;
        _waterTop.localPosition = p;
    }

    // Anything grabbable and light that comes to rest in the water becomes food.
    private void Scan()
    {
        // The box is placed and rotated with the school, covers every layer and ignores triggers.
        int hits = Physics.OverlapBoxNonAlloc(_school.TransformPoint(_boxCentre), _boxHalf,
            Hits, _school.rotation, -1, QueryTriggerInteraction.Ignore);

        RigManager rig = Player.RigManager;
        for (int i = 0; i < hits; i++)
        {
            Collider col = Hits[i];
            Rigidbody rb = col != null ? col.attachedRigidbody : null;
            // Kinematic bodies and anything heavier than 6 are never food.
            if (rb == null || rb.isKinematic || rb.mass > 6f) continue;
            if (rb.transform.IsChildOf(_ship.Root)) continue;
            if (rig != null && rb.transform.IsChildOf(rig.transform)) continue;

            // A pooled item is tracked by its Poolee object, so an item with several colliders in
            // the box becomes only one Food entry.
            Poolee pool = rb.GetComponentInParent<Poolee>();
            GameObject go = pool != null ? pool.gameObject : rb.gameObject;

            bool known = false;
            foreach (Food e in _food)
                if (e.Go == go) { known = true; break; }
            if (known) continue;

            // Only names that World.FoodBites gives a positive bite count become food.
            int bites = World.FoodBites(go.name);
            if (bites <= 0) continue;

            string nm = go.name.ToLowerInvariant();
            bool feeder = nm.StartsWith("stationfood_feeder");
            bool colony = nm.StartsWith("stationfood_bugs");
            // Sink speeds in m/s depend on the name prefix: steak 0.12, feeder 0.09, bugs 0.07 and
            // anything else 0.15. Bugs also skim near the surface for 5 s before they sink.
            _food.Add(new Food
            {
                Go = go,
                Pool = pool,
                T = rb.transform,
                Rb = rb,
                Bites = bites,
                Scale = rb.transform.localScale,
                Seed = UnityEngine.Random.value * 6f,
                Sink = nm.StartsWith("stationfood_steak") ? 0.12f : feeder ? 0.09f : colony ? 0.07f : 0.15f,
                Float = colony ? 5f : 0f,
            });
            // Keeps food from shoving the fishes' hit colliders around.
            foreach (Collider food in rb.GetComponentsInChildren<Collider>(true))
                foreach (Collider f in _hitCols) Physics.IgnoreCollision(food, f, true);
        }

        // Walks backwards so RemoveAt does not skip entries. Flake bits are left alone here
        // because StepFlakes manages them.
        for (int i = _food.Count - 1; i >= 0; i--)
        {
            Food e = _food[i];
            if (e.Bits) continue;
            if (e.Go == null || !e.Go.activeInHierarchy) { _food.RemoveAt(i); continue; }
            Vector3 l = _school.InverseTransformPoint(e.T.position);
            // Food more than 0.30 m outside the glass, above 1.47 or below −0.3 is treated as
            // having left the tank.
            if (Mathf.Abs(l.x) > HalfX + 0.30f || Mathf.Abs(l.z) > HalfZ + 0.30f || l.y > 1.47f || l.y < -0.3f)
            {
                Dry(e);
                _food.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Soak switches gravity off while food is wet. This switches it back on when the food leaves
    /// or is eaten.
    /// </summary>
    private static void Dry(Food e)
    {
        if (e.Rb != null) e.Rb.useGravity = true;
        e.Wet = false;
    }

    // Food in the water drifts and sinks slowly instead of falling.
    public void Soak(float dt)
    {
        if (!_ready) return;
        float steer = 1f - Mathf.Exp(-9f * dt);
        float damp = Mathf.Exp(-5f * dt);
        float t = Time.time;
        foreach (Food e in _food)
        {
            if (e.Bits || e.Rb == null || e.Rb.isKinematic) continue;
            Vector3 l = _school.InverseTransformPoint(e.Rb.position);
            // Food held by a player counts as dry, so it falls normally once it is let go out of
            // the water.
            bool wet = InWater(l) && !Foods.Held(e.T);
            // Effects and the frenzy fire only on the dry-to-wet change, not on every call while
            // the food is wet.
            if (wet != e.Wet)
            {
                e.Wet = wet;
                e.Rb.useGravity = !wet;
                if (wet)
                {
                    Show(Splash, l);
                    Event(Splash, l, 0f, 0f);
                    _frenzy = FrenzyFor;
                    MelonLogger.Msg($"[StationShip] food in the water: {e.Go.name}, {e.Bites} bites. Frenzy");
                }
            }
            if (!wet) continue;
            if (e.Float > 0f) e.Float -= dt;
            // Food below 0.115 m has settled, and its wanted velocity relative to the ship becomes
            // zero.
            bool rest = l.y < GravelY + 0.05f;
            // While it darts, a little lift - it skims the surface and wavers - instead of
            // pinning it flat against the gravel the instant it hits the water.
            Vector3 want = e.Float > 0f
                ? new Vector3(Mathf.Sin(t * 0.8f + e.Seed) * 0.03f,
                              Mathf.Clamp((0.54f - l.y) * 3f, -0.20f, 0.20f),
                              Mathf.Cos(t * 0.6f + e.Seed) * 0.02f)
                : rest ? Vector3.zero
                       : new Vector3(Mathf.Sin(t * 0.7f + e.Seed) * 0.02f,
                                     -e.Sink, Mathf.Cos(t * 0.9f + e.Seed) * 0.012f);
            // The hull's point velocity is added, so the drift is relative to the moving ship.
            e.Rb.velocity = Vector3.Lerp(e.Rb.velocity, _school.TransformDirection(want) + _ship.Hull.GetPointVelocity(e.Rb.position), steer);
            e.Rb.angularVelocity *= damp;
        }
    }

    // ---- feed bits -----------------------------------------------------

    public bool Flakes(Vector3 world, int count)
    {
        Vector3 l = _school.InverseTransformPoint(world);
        if (Mathf.Abs(l.x) > HalfX || Mathf.Abs(l.z) > 0.3f || l.y < 0f || l.y > Surface + 1f) return false;
        FlakesAt(l, count);
        Event(Flake, l, count, 0f);
        return true;
    }

    // Release bits near a point, like a pinch of flakes off a finger.
    private void FlakesAt(Vector3 l, int count)
    {
        _frenzy = Mathf.Max(_frenzy, 8f);
        for (int i = 0; i < count; i++)
        {
            int slot = Array.IndexOf(_bitUsed, false);
            if (slot < 0) return;
            _bitUsed[slot] = true;
            _bits[slot].SetActive(true);
            _bits[slot].transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            // Each bit is one bite. It skims for 4–9 s, is removed after 60 s uneaten, and starts
            // just under the surface within ±0.10 m x and ±0.08 m z of the point, clamped to the
            // glass.
            _food.Add(new Food { Bits = true, Bites = 1, Slot = slot,
                Float = UnityEngine.Random.Range(4f, 9f), Seed = UnityEngine.Random.value * 6f, Life = 60f,
                Pos = new Vector3(Mathf.Clamp(l.x + UnityEngine.Random.Range(-0.10f, 0.10f), -HalfX, HalfX),
                                  Surface - 0.012f,
                                  Mathf.Clamp(l.z + UnityEngine.Random.Range(-0.08f, 0.08f), -HalfZ, HalfZ)) });
        }
    }

    private void StepFlakes(float dt)
    {
        float t = Time.time;
        for (int i = _food.Count - 1; i >= 0; i--)
        {
            Food e = _food[i];
            if (!e.Bits) continue;
            e.Life -= dt;
            // Expired bits go back to the pool.
            if (e.Life <= 0f) { Forget(e); _food.RemoveAt(i); continue; }

            if (e.Float > 0f)
            {
                // Just released: waver on the surface for a beat so the school sees it.
                e.Float -= dt;
                e.Pos.y = Surface - 0.012f + Mathf.Sin(t * 1.3f + e.Seed) * 0.003f;
                e.Pos.x += Mathf.Sin(t * 0.4f + e.Seed) * 0.012f * dt;
            }
            else
            {
                // Sinks to the gravel and then waits there until somebody eats it.
                e.Pos = new Vector3(e.Pos.x + Mathf.Sin(t * 1.1f + e.Seed) * 0.02f * dt,
                                    Mathf.Max(GravelY + 0.012f, e.Pos.y - 0.04f * dt),
                                    e.Pos.z + Mathf.Cos(t * 0.8f + e.Seed) * 0.015f * dt);
            }
            _bits[e.Slot].transform.localPosition = e.Pos;
        }
    }

    /// <summary>
    /// Setting Slot to −1 marks the bit as released, so a second call, such as a FlakeGone after
    /// expiry, does nothing.
    /// </summary>
    private void Forget(Food e)
    {
        if (e.Slot < 0) return;
        _bitUsed[e.Slot] = false;
        _bits[e.Slot].SetActive(false);
        e.Slot = -1;
    }

    /// <summary>
    /// Rigidbody food is read from its transform. Bits already keep their position in school space.
    /// </summary>
    private Vector3 FoodAt(Food e)
    {
        if (!e.Bits) return _school.InverseTransformPoint(e.T.position);
        return e.Pos;
    }

    // ---- the players' side ----------------------------------------------

    private void Hands()
    {
        _hands.Clear();
        (Hand, BaseController)[] all =
        {
            (Player.LeftHand, Player.LeftController),
            (Player.RightHand, Player.RightController),
        };
        foreach (var (h, c) in all)
        {
            if (h == null) continue;
            Vector3 my = _school.InverseTransformPoint(h.transform.position);
            if (!InWater(my)) continue;
            _hands.Add(my);

            // Both hands share _nextSound, so a bite on one hand also delays the other.
            if (Time.time < _nextSound) continue;
            int near = 0;
            Vector3 at = my;
            foreach (Fish f in _fish)
            {
                if (!Alive(f)) continue;
                // Counts live fish within 0.36 m of the hand. That count sets the haptic strength
                // and the damage.
                if ((f.Pos - my).sqrMagnitude < 0.36f * 0.36f) near++;
            }
            if (near == 0) continue;
            // The wait between bites is 0.75 s divided by the bite scale: 1.25 s calm, 0.75 s
            // normal and about 0.47 s savage.
            _nextSound = Time.time + 0.75f / AggroBite[Aggr];
            Biting(at, c, near);
        }

        // Everyone else's hands, on a host: the fish turn on anyone close.
        if (_host && ArkNet.InLobby)
        {
            foreach (Vector3 hand in FusionPlayers.Hands())
            {
                Vector3 l = _school.InverseTransformPoint(hand);
                if (InWater(l)) _hands.Add(l);
            }
        }
    }

    // In the water: a point inside the glass, below the surface.
    private static bool InWater(Vector3 l)
    {
        return Mathf.Abs(l.x) < HalfX + 0.10f && Mathf.Abs(l.z) < HalfZ + 0.08f && l.y > 0f && l.y < Surface;
    }

    // Chomp and a blood cloud near the hand, and a little HP off the local player.
    private void Biting(Vector3 at, BaseController c, int fish)
    {
        Show(Chomp, at);
        Show(Cloud, at);
        Event(Chomp, at, 0f, 0f);
        Event(Cloud, at, 0f, 0f);
        try
        {
            if (c != null) c.HapticAction(0f, 0.14f, 90f, Mathf.Clamp01(0.4f + fish * 0.12f));
        }
        catch { }

        if (!StationMod.PrefPiranhaDamage.Value) return;
        RigManager rig = Player.RigManager;
        Player_Health h = rig != null && rig.health != null ? rig.health.TryCast<Player_Health>() : null;
        if (h == null) return;
        // For a maximum health of 100, three fish on savage take 100 × 0.012 × 3 × 1.6 = 5.76.
        float dmg = h.max_Health * 0.012f * fish * AggroBite[Aggr];
        h.TAKEDAMAGE(dmg);
        // Logged once on the way down: this runs every frame while a hand is in the water.
        if (Time.time - _lastBite > 3f)
            MelonLogger.Msg($"[StationShip] piranhas biting: {fish} fish, {dmg:0.00} damage a bite");
        _lastBite = Time.time;
    }

    // ---- the school ----------------------------------------------------

    private static bool Alive(Fish f) => f.Go.activeSelf && !f.Dead && !f.Gone;

    /// <summary>
    /// Host-only steering. Priority runs scatter, then eating or chasing, then schooling. After
    /// that the walls push back, the speed is capped, and velocity changes by a limited
    /// acceleration.
    /// </summary>
    private void Think(float dt, bool calm)
    {
        // The centroid drifts between goals so the mill keeps changing
        // shape. It barely moves while calm.
        if (Time.time >= _nextGoal)
        {
            // A new goal every 6–12 s, inset from the glass by 0.5 m in x and 0.1 m in z, at y
            // 0.20 to 0.45.
            _nextGoal = Time.time + UnityEngine.Random.Range(6f, 12f);
            _goal = new Vector3(UnityEngine.Random.Range(-HalfX + 0.5f, HalfX - 0.5f), UnityEngine.Random.Range(0.20f, 0.45f), UnityEngine.Random.Range(-HalfZ + 0.1f, HalfZ - 0.1f));
        }
        _center = Vector3.MoveTowards(_center, _goal, (calm ? 0.05f : 0.24f) * dt);

        float speed = AggroSpeed[Aggr];

        // Mean velocity, for alignment smoothing.
        Vector3 mean = Vector3.zero;
        int count = 0;
        // Average velocity of the live fish, used for alignment.
        foreach (Fish f in _fish) if (Alive(f)) { mean += f.Vel; count++; }
        if (count > 0) mean /= count;

        foreach (Fish f in _fish)
        {
            if (!f.Go.activeSelf) continue;
            if (f.Dead) { Dead(f, dt); continue; }

            Vector3 goal;
            float cap;
            Vector3 bite = Vector3.zero;
            bool eat = false;
            Food target = null;
            // In a frenzy, 40 m covers the whole tank. Otherwise reach depends on aggression. The
            // comparison uses squared distances.
            float best = _frenzy > 0f ? 40f : AggroReach[Aggr];
            best *= best;
            // Calm watches nothing.
            if (!calm)
            {
                foreach (Food e in _food)
                {
                    // Rigidbody food counts only once Soak has found it wet.
                    if (!e.Bits && !e.Wet) continue;
                    Vector3 at = FoodAt(e);
                    float dd = (at - f.Pos).sqrMagnitude;
                    if (dd < best) { best = dd; bite = at; target = e; eat = true; }
                }
                foreach (Vector3 h in _hands)
                {
                    float dd = (h - f.Pos).sqrMagnitude;
                    if (dd < best) { best = dd; bite = h; target = null; eat = true; }
                }
                // Anger overrides any food or hand target, whatever the distance. While calm it is
                // never reached.
                if (_angry > 0f) { bite = _angryAt; target = null; eat = true; }
            }

            if (_scatter > 0f)
            {
                // For the fish that was hit this difference is zero, so it only gets the wall
                // pushes. The 1.5 m/s cap is not scaled by aggression.
                goal = (f.Pos - _scatterAt).normalized;
                cap = 1.5f;
            }
            else if (eat)
            {
                Vector3 to = bite - f.Pos;
                goal = to.normalized;
                cap = (_frenzy > 0f ? 1.35f : 0.95f) * speed;

                // A bite lands within 0.13 m, with a 0.5–0.9 s cooldown per fish. A hand or anger
                // target only opens the jaw, because Eat needs a Food.
                if (to.sqrMagnitude < 0.13f * 0.13f && Time.time >= f.NextBite)
                {
                    f.NextBite = Time.time + UnityEngine.Random.Range(0.5f, 0.9f);
                    f.Bite = 1f;
                    if (target != null) Eat(target, bite);
                }
            }
            else
            {
                // Cohesion toward the centroid, alignment with the school, separation
                // from close neighbours, plus a little wander.
                goal = (_center - f.Pos) * 0.9f + mean * 0.8f;
                foreach (Fish o in _fish)
                {
                    if (ReferenceEquals(o, f) || !Alive(o)) continue;
                    Vector3 away = f.Pos - o.Pos;
                    float dist = away.magnitude;
                    if (dist < 0.26f && dist > 0.001f) goal += away / dist * (0.26f - dist) * 9f;
                }
                goal += new Vector3(Mathf.Sin(Time.time * 0.7f + f.Wag * 0.01f),
                                    Mathf.Sin(Time.time * 0.5f + f.Pos.x) * 0.3f,
                                    Mathf.Cos(Time.time * 0.9f + f.Pos.z * 7f)) * 0.15f;
                cap = (calm ? 0.07f : 0.24f) * speed;
            }

            // Push back off the glass.
            if (f.Pos.z > 0.14f) goal.z -= 3f;
            else if (f.Pos.z < -0.14f) goal.z += 3f;
            if (f.Pos.y > TopY - 0.05f) goal.y -= 2f;
            else if (f.Pos.y < FloorY + 0.08f) goal.y += 2f;
            if (f.Pos.x > HalfX - 0.2f) goal.x -= 3f;
            else if (f.Pos.x < -HalfX + 0.2f) goal.x += 3f;

            // A flinching fish may swim twice as fast.
            if (f.Flinch > 0f) cap *= 2f;

            // The goal gives only a direction, scaled to the cap. A near-zero goal means slow to a
            // stop.
            goal = goal.sqrMagnitude > 1e-4f ? goal.normalized * cap : Vector3.zero;
            // Acceleration is 4 m/s² while eating or fleeing and 1.2 m/s² otherwise.
            f.Vel = Vector3.MoveTowards(f.Vel, goal, (eat || _scatter > 0f ? 4f : 1.2f) * dt);
            f.Pos += f.Vel * dt;
            f.Pos = new Vector3(Mathf.Clamp(f.Pos.x, -HalfX, HalfX), Mathf.Clamp(f.Pos.y, FloorY, TopY), Mathf.Clamp(f.Pos.z, -HalfZ, HalfZ));

            // Facing only updates above 0.03 m/s, with vertical motion halved, so a near-still
            // fish keeps its heading.
            if (f.Vel.sqrMagnitude > 0.0009f)
            {
                Vector3 want = new Vector3(f.Vel.x, f.Vel.y * 0.5f, f.Vel.z).normalized;
                f.Dir = Vector3.Slerp(f.Dir, want, 1f - Mathf.Exp(-dt * 6f)).normalized;
            }
        }
    }

    /// <summary>
    /// The fish rises to Surface − 0.04 at 0.06 m/s and rolls to 180 degrees over 2 s. After 6 s,
    /// Hp is pushed to −1 − (t − 6)/8, which Pose turns into a scale of 1 − (t − 6)/8: 0.5 at 10 s
    /// and 0 at 14 s. Past 14 s it is marked Gone and hidden. Hp goes out in Send, so clients
    /// shrink it too.
    /// </summary>
    private void Dead(Fish f, float dt)
    {
        // Rolled belly-up, floating up toward the surface, then shrinking away.
        f.DeadFor += dt;
        f.Pos = new Vector3(f.Pos.x, Mathf.MoveTowards(f.Pos.y, Surface - 0.04f, 0.06f * dt), f.Pos.z);
        f.Roll = Mathf.MoveTowards(f.Roll, 180f, 90f * dt);
        if (f.DeadFor > 6f) f.Hp = Mathf.Min(f.Hp, -1f - (f.DeadFor - 6f) / 8f);
        if (f.DeadFor > 14f)
        {
            f.Gone = true;
            ApplyCount();
        }
    }

    /// <summary>
    /// Sends a FlakeGone with the bit's position when a bit is used up, so clients remove their
    /// nearest bit. Finished rigidbody food gets its scale and gravity back before going to
    /// World.Eaten.
    /// </summary>
    private void Eat(Food e, Vector3 at)
    {
        e.Bites--;
        Show(Chomp, at);
        Event(Chomp, at, 0f, 0f);

        // Bites above 0.47 m also throw a splash.
        if (at.y > Surface - 0.1f)
        {
            Show(Splash, at);
            Event(Splash, at, 0f, 0f);
        }

        if (!e.Bits && e.T != null)
        {
            // Each bite shrinks the food to 93% of its current size relative to the original, with
            // a floor of 30%: 1.0, then 0.93, then about 0.865.
            float remain = Mathf.Max(0.3f, e.T.localScale.x / Mathf.Max(e.Scale.x, 0.001f) * 0.93f);
            e.T.localScale = e.Scale * remain;
        }

        if (e.Bites > 0) return;

        _food.Remove(e);
        if (e.Bits)
        {
            Event(FlakeGone, e.Pos, 0f, 0f);
            Forget(e);
            return;
        }
        MelonLogger.Msg($"[StationShip] fish ate {e.Go.name}");
        Dry(e);
        if (e.T != null) e.T.localScale = e.Scale;
        World.Eaten(e.Go, e.Pool);
    }

    // ---- damage --------------------------------------------------------

    public void Hurt(int i, float damage, Vector3 fromWorld)
    {
        if (i < 0 || i >= _fish.Count) return;
        Fish f = _fish[i];
        if (!Alive(f) || Time.time < f.NextHurt) return;
        f.NextHurt = Time.time + 0.15f;
        Vector3 at = _school.InverseTransformPoint(fromWorld);
        if (!_host)
        {
            Event(HitAsk, at, i, damage);
            return;
        }
        Take(f, damage, at);
    }

    /// <summary>
    /// Also sets off the 1.2 s scatter from the fish and 14 s of anger aimed at the hit's source.
    /// Both are shared by the whole school.
    /// </summary>
    private void Take(Fish f, float damage, Vector3 at)
    {
        f.Hp -= damage;
        f.Flinch = 0.35f;
        _scatter = 1.2f;
        _scatterAt = f.Pos;
        _angry = 14f;
        _angryAt = at;
        Vector3 p = f.Pos;
        Show(Cloud, p);
        Event(Cloud, p, 0f, 0f);
        if (f.Hp > 0f)
        {
            MelonLogger.Msg($"[StationShip] fish hit for {damage:0.0}, {f.Hp:0} left. The school turns on you");
            return;
        }
        // Hp is set to exactly 0, so clients see a present, dead fish until Dead drives it below
        // −1.
        f.Dead = true;
        f.DeadFor = 0f;
        f.Hp = 0f;
        f.Vel = Vector3.zero;
        MelonLogger.Msg("[StationShip] a piranha died");
    }

    // Anything loose that slams into a fish hard enough hurts it.
    private void Melee()
    {
        if (Time.time < _nextMelee) return;
        _nextMelee = Time.time + 0.08f;
        foreach (Fish f in _fish)
        {
            if (!Alive(f)) continue;
            int hits = Physics.OverlapSphereNonAlloc(f.T.position, 0.11f, Hits, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Rigidbody rb = Hits[i] != null ? Hits[i].attachedRigidbody : null;
                if (rb == null || rb.isKinematic || rb.transform.IsChildOf(_ship.HullT)) continue;
                float hit = (rb.velocity - _ship.Hull.velocity).magnitude;
                if (hit < 2.2f) continue;
                Hurt(_fish.IndexOf(f), hit * 1.6f, rb.position);
                break;
            }
        }
    }

    // ---- looks ---------------------------------------------------------

    private void Pose(Fish f, float dt)
    {
        if (!f.Go.activeSelf) return;
        if (f.Hit != null) f.Hit.localPosition = _school.localPosition + f.Pos;
        f.T.localPosition = f.Pos;
        // Forward is Dir × up, a horizontal vector at right angles to the swim direction; swimming
        // along +x gives forward +z. Roll then turns about local x.
        Quaternion face = Quaternion.LookRotation(Vector3.Cross(f.Dir.sqrMagnitude > 0.01f ? f.Dir : Vector3.right, Vector3.up), Vector3.up);
        f.T.localRotation = face * Quaternion.AngleAxis(f.Roll, Vector3.right);

        float speed = f.Vel.magnitude;
        // Wag phase advances faster with speed, at 7 + 26 × speed radians a second. The swing is 9
        // + 24 × min(speed, 1.2) degrees, plus 18 while flinching; a dead fish swings only while
        // flinching.
        f.Wag += dt * (7f + speed * 26f);
        float swing = (f.Dead ? 0f : 9f + Mathf.Min(speed, 1.2f) * 24f) + (f.Flinch > 0f ? 18f : 0f);
        for (int d = 0; d < 4; d++)
        {
            if (f.Bones[d] == null) continue;
            // Each segment lags the one before by 0.9 rad, and the bend grows toward the tail:
            // 25%, 45%, 70% and 100%.
            float bend = Mathf.Sin(f.Wag - d * 0.9f) * swing;
            float share = d == 0 ? 0.25f : d == 1 ? 0.45f : d == 2 ? 0.7f : 1f;
            f.Bones[d].localRotation = f.Rest[d] * Quaternion.AngleAxis(bend * share, f.Axis[d]);
        }

        f.Bite = Mathf.MoveTowards(f.Bite, 0f, dt * 5f);
        f.Flinch = Mathf.Max(0f, f.Flinch - dt);
        if (f.Jaw != null)
            f.Jaw.localRotation = f.JawRest * Quaternion.AngleAxis(Mathf.Sin(f.Bite * Mathf.PI) * 30f + 3f, f.JawAxis);

        // Below Hp −1 the scale is 1 + (Hp + 1), clamped to 0..1.
        if (f.Hp < -1f) f.T.localScale = Vector3.one * Mathf.Clamp01(1f + (f.Hp + 1f));
    }

    private void Show(int what, Vector3 at)
    {
        if (what == Chomp || what == Splash)
        {
            List<GameObject> pool = what == Chomp ? _chomps : _splashes;
            if (pool.Count == 0) return;
            // One counter is shared by both pools, so consecutive sounds rotate through them.
            // Switching the object off and on at the new spot sets it going again.
            GameObject snd = pool[_sound++ % pool.Count];
            snd.transform.localPosition = _school.localPosition + at;
            snd.SetActive(false);
            snd.SetActive(true);
            if (what == Splash)
            {
                _splashFx.transform.localPosition = _school.localPosition + new Vector3(at.x, Surface, at.z);
                _splashFx.Emit(14);
            }
        }
        else if (what == Cloud)
        {
            _cloud.transform.localPosition = _school.localPosition + at;
            _cloud.Emit(10);
        }
    }

    // ---- network -------------------------------------------------------

    private void Send()
    {
        if (!ArkNet.InLobby || Time.time < _nextSend) return;
        _nextSend = Time.time + 0.1f;
        for (int i = 0; i < 4 && _fish.Count > 0; i++)
        {
            int at = _sendAt++ % _fish.Count;
            Fish f = _fish[at];
            ArkNet.SendQuick(_ship.Root, FishStage, at, f.Pos, Mathf.Atan2(f.Dir.z, f.Dir.x) * Mathf.Rad2Deg, f.Go.activeSelf ? f.Hp : Hide);
        }
    }

    /// <summary>
    /// Message reads what, a and b back from its clock, yaw and height arguments.
    /// </summary>
    private void Event(int what, Vector3 at, float a, float b)
    {
        if (ArkNet.InLobby) ArkNet.SendRun(_ship.Root, EventStage, what, at, a, b);
    }

    // Clients ease each fish toward the host's last word.
    private void Follow(Fish f, float dt)
    {
        Vector3 was = f.Pos;
        // An exponential ease at 7 per second toward the host position. The velocity is derived
        // from the step so Pose still wags at the right rate.
        f.Pos = Vector3.Lerp(f.Pos, f.FarPos, 1f - Mathf.Exp(-dt * 7f));
        f.Vel = (f.Pos - was) / Mathf.Max(dt, 0.001f);
        float yaw = Mathf.Atan2(f.Dir.z, f.Dir.x) * Mathf.Rad2Deg;
        // The turn follows the shortest way round, limited to 240 degrees a second. From 170
        // toward −170, the wrapped difference is +20, not −340.
        float turn = (yaw + Mathf.Clamp(Mathf.Repeat(f.FarYaw - yaw + 180f, 360f) - 180f, -240f * dt, 240f * dt)) * Mathf.Deg2Rad;
        f.Dir = new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn));
        if (f.Dead) f.Roll = Mathf.MoveTowards(f.Roll, 180f, 90f * dt);
    }

    public void Message(byte stage, float clock, Vector3 pos, float yaw, float height)
    {
        if (stage == FishStage)
        {
            int i = (int)clock;
            if (i < 0 || i >= _fish.Count) return;
            Fish f = _fish[i];
            f.FarPos = pos;
            f.FarYaw = yaw;
            f.Hp = height;
            // The Hp value carries presence and death: Hide means hidden, a value of 0 or below
            // means dead but shown, and above 0 means alive.
            bool on = height > Hide + 1f;
            f.Gone = !on;
            f.Dead = on && height <= 0f;
            // A fish shown alive again gets its roll and scale reset, undoing the belly-up float
            // and shrink.
            if (!f.Dead && f.Roll != 0f)
            {
                f.Roll = 0f;
                f.T.localScale = Vector3.one;
            }
            if (f.Go.activeSelf != on)
            {
                f.Go.SetActive(on);
                if (f.Hit != null) f.Hit.gameObject.SetActive(on);
            }
            return;
        }

        int what = (int)clock;
        // Hit requests and restocks are applied only by the host. The fish index travels in yaw
        // and the damage in height.
        if (what == HitAsk && _host)
        {
            int i = (int)yaw;
            if (i >= 0 && i < _fish.Count && Alive(_fish[i])) Take(_fish[i], height, pos);
        }
        else if (what == Restock && _host)
        {
            RestockAll();
        }
        else if (what == Flake)
        {
            // Calls FlakesAt, not Flakes, so the bits are not sent back out again.
            FlakesAt(pos, (int)yaw);
        }
        else if (what == FlakeGone)
        {
            Food nearest = null;
            // Removes the nearest local bit within 0.3 m (0.09 squared), because bit slots are not
            // matched between machines.
            float best = 0.09f;
            foreach (Food e in _food)
            {
                if (!e.Bits) continue;
                float dd = (e.Pos - pos).sqrMagnitude;
                if (dd < best) { best = dd; nearest = e; }
            }
            if (nearest != null)
            {
                Forget(nearest);
                _food.Remove(nearest);
            }
        }
        else if (what == Chomp || what == Splash || what == Cloud)
        {
            Show(what, pos);
        }
    }

    // ---- shooting ------------------------------------------------------

    public static void Install(Harmony harmony)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ImpactProperties), "ReceiveAttack"),
                new HarmonyMethod(typeof(FishTank), nameof(AttackPrefix)));
            MelonLogger.Msg("[StationShip] fish can be shot");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[StationShip] fish can't be shot: " + e.Message);
        }
    }

    /// <summary>
    /// Returning false makes Harmony skip the game's own ReceiveAttack for fish colliders. Any
    /// other collider, or any exception, returns true so the normal handling runs. Every shot does
    /// at least 4 damage.
    /// </summary>
    public static bool AttackPrefix(ImpactProperties __instance, Attack __0)
    {
        try
        {
            Collider col = __instance.GetComponent<Collider>();
            if (col == null || !Targets.TryGetValue(col.Pointer, out (FishTank, int) target)) return true;
            target.Item1.Hurt(target.Item2, Mathf.Max(__0.damage, 4f), __0.origin);
            return false;
        }
        catch
        {
            return true;
        }
    }

    // ---- data ----------------------------------------------------------

    private sealed class Fish
    {
        public GameObject Go;
        public Transform T;
        public Transform Hit;
        public Transform Jaw;
        public Quaternion JawRest;
        public Vector3 JawAxis;
        /// <summary>
        /// Pos, Vel and Dir are in school-local space. FarPos and FarYaw are the host's last
        /// update, used only on clients.
        /// </summary>
        public Vector3 Pos;
        public Vector3 Vel;
        public Vector3 FarPos;
        public float FarYaw;
        /// <summary>
        /// Wag is a phase in radians. Bite runs 1 to 0 after a bite, and Flinch counts down from
        /// 0.35 s after a hit.
        /// </summary>
        public float Wag;
        public float Bite;
        public float Flinch;
        public float NextBite;
        public float NextHurt;
        public float DeadFor;
        /// <summary>
        /// Roll is in degrees; 180 is belly-up.
        /// </summary>
        public float Roll;
        public bool Dead;
        /// <summary>
        /// Dead fish are still shown while they float and shrink. Gone fish are hidden until a
        /// restock.
        /// </summary>
        public bool Gone;
        /// <summary>
        /// Bones, Rest and Axis are indexed head, body, rear and tail. A missing bone leaves its
        /// slot null, and Pose skips it.
        /// </summary>
        public readonly Transform[] Bones = new Transform[4];
        public readonly Quaternion[] Rest = new Quaternion[4];
        public readonly Vector3[] Axis = new Vector3[4];
        public Vector3 Dir = Vector3.right;
        public float Hp = MaxHp;
    }

    private sealed class Food
    {
        public GameObject Go;
        public Poolee Pool;
        public Transform T;
        public Rigidbody Rb;
        public int Bites;
        /// <summary>
        /// True for a pooled flake bit, which uses Pos and Slot instead of Go, T and Rb.
        /// </summary>
        public bool Bits;
        public bool Wet;
        public Vector3 Pos;
        /// <summary>
        /// The scale when first found, restored once the food is used up.
        /// </summary>
        public Vector3 Scale;
        /// <summary>
        /// Sink is the sinking speed in m/s. Float is the seconds left skimming the surface, and
        /// Life is the seconds before an uneaten bit is returned.
        /// </summary>
        public float Sink;
        public float Float;
        public float Seed;
        public float Life;
        public int Slot = -1;
    }
}
