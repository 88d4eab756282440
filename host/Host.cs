// Stands in for the mod loader and the game: finds the mod by its MelonInfo, patches and starts it,
// loads a level (a ground and the player's rig), spawns placeholders through the pool's spawn
// event and runs frames. The tests call these same members.
using System;
using System.IO;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppUltEvents;
using LabFusion.Network;
using MelonLoader;
using StationShip;
using UnityEngine;
using UnityEngine.SceneManagement;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace StationShipHost
{
    public static class Host
    {
        public static MelonMod Mod { get; private set; }
        public static MelonInfoAttribute Info { get; private set; }
        public static RigManager Rig { get; private set; }
        public static Transform RightTip { get; private set; }    // the right index fingertip's collider

        // ------------------------------------------------------------ the loader

        // The first assembly in the folder that carries [assembly: MelonInfo] is the mod.
        public static Assembly FindMod(string folder)
        {
            string[] files = Directory.GetFiles(folder, "*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                try
                {
                    Assembly asm = Assembly.Load(AssemblyName.GetAssemblyName(file));
                    if (asm.GetCustomAttribute<MelonInfoAttribute>() != null) return asm;
                }
                catch (Exception) { }     // not a .NET assembly, or one that doesn't load here
            }
            return null;
        }

        // Creates the mod, applies its patches and runs OnInitializeMelon; once a process.
        public static MelonMod Load()
        {
            if (Mod != null) return Mod;
            Assembly asm = FindMod(AppContext.BaseDirectory);
            if (asm == null) throw new InvalidOperationException("no mod with [assembly: MelonInfo] next to the host");
            Info = asm.GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(Info.SystemType);
            mod.Setup(Info);
            // Fusion, started by the loader too, keeps the microphone it reads in its own preferences.
            MelonPreferences.CreateCategory("BONELAB Fusion").CreateEntry("Input Device", "");
            mod.HarmonyInstance.PatchAll(asm);
            Mod = mod;
            mod.OnInitializeMelon();
            return mod;
        }

        public static void Quit()
        {
            if (Mod != null) Mod.OnApplicationQuit();
        }

        // ------------------------------------------------------------ the level

        // A new scene: a large ground collider (its top at y 0), a level button that Fusion relays
        // (an RPCEvent, as a Fusion level has) and the player's rig, then the level-loaded hook.
        public static void LoadLevel(string name, Vector3 playerAt)
        {
            if (Rig != null) Rig.OnDestroy();
            SceneManager.LoadScene(name);
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(4000f, 2f, 4000f);
            ground.center = new Vector3(0f, -1f, 0f);
            new GameObject("RPC_LevelDoor").AddComponent<LabFusion.Marrow.Integration.RPCEvent>();
            MakeRig(playerAt);
            Hooking.RaiseLevelLoaded(new LevelInfo(name));
        }

        static Transform Part(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        // The rig: feet and pelvis bodies, a head, two hands with index-finger bones and a
        // fingertip collider each, the controllers, and the avatar whose animator finds the bones.
        static void MakeRig(Vector3 at)
        {
            Transform root = Part("[RigManager (Blank)]", null, at);
            Rig = root.gameObject.AddComponent<RigManager>();
            var phys = Part("PhysicsRig", root, Vector3.zero).gameObject.AddComponent<PhysicsRig>();
            Transform feet = Part("Feet", phys.transform, new Vector3(0f, 0.15f, 0f));
            phys.rbFeet = feet.gameObject.AddComponent<Rigidbody>();
            feet.gameObject.AddComponent<SphereCollider>().radius = 0.15f;
            phys.footballRadius = 0.15f;
            phys.torso = Part("Torso", phys.transform, new Vector3(0f, 1f, 0f)).gameObject.AddComponent<PhysTorso>();
            phys.torso.rbPelvis = phys.torso.gameObject.AddComponent<Rigidbody>();
            Rig.physicsRig = phys;
            Rig.health = root.gameObject.AddComponent<Player_Health>();
            Transform body = Part("Avatar", root, Vector3.zero);
            Rig.avatar = body.gameObject.AddComponent<Avatar>();
            body.gameObject.AddComponent<Animator>();
            Transform head = Part("Head", root, new Vector3(0f, 1.7f, 0f));
            head.gameObject.AddComponent<AudioListener>();
            Player.Head = head;
            LocalLobby.SetRig(head, root.GetComponent<Player_Health>());
            Player.LeftHand = Hand(body, "Left", -HandRest.x, out Transform _);
            Player.RightHand = Hand(body, "Right", HandRest.x, out Transform tip);
            RightTip = tip;
            var ctl = Part("ControllerRig", root, Vector3.zero).gameObject.AddComponent<OpenControllerRig>();
            ctl.vrRoot = ctl.transform;
            Player.LeftController = Part("LeftController", ctl.transform, Vector3.zero).gameObject.AddComponent<OpenController>();
            Player.RightController = Part("RightController", ctl.transform, Vector3.zero).gameObject.AddComponent<OpenController>();
            Player.ControllerRig = ctl;
            Player.RigManager = Rig;
        }

        static Hand Hand(Transform body, string side, float x, out Transform tip)
        {
            Transform hand = Part(side + "Hand", body, new Vector3(x, HandRest.y, HandRest.z));
            hand.gameObject.AddComponent<Rigidbody>();
            Transform mid = Part(side + "IndexIntermediate", hand, new Vector3(0f, 0f, 0.08f));
            Transform dist = Part(side + "IndexDistal", mid, new Vector3(0f, 0f, 0.025f));
            tip = Part(side + "IndexTip", dist, new Vector3(0f, 0f, 0.02f));
            tip.gameObject.AddComponent<SphereCollider>().radius = 0.008f;
            return hand.gameObject.AddComponent<Hand>();
        }

        // ------------------------------------------------------------ spawns

        // A pooled spawn of a placeholder: built from its list, put in place, then the pool's
        // spawn event, which the mod's SpawnPatch hears.
        public static GameObject Spawn(string name, Vector3 at, float yaw = 0f)
        {
            GameObject go = Placeholder.Build(name);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            go.AddComponent<Poolee>().OnSpawnEvent();
            return go;
        }

        // ------------------------------------------------------------ a finger

        static TriggerEvents3D _entering;

        // The player steps up to a button (head 40 cm over it and 45 cm before it; belted into a
        // seat, they can only reach out) and pushes it with the right index finger: 6 cm off in
        // one frame, 2 cm off the cap in the next, where the fingertip is inside the button's
        // trigger and the trigger hears it at that frame's physics step. A press the trigger
        // didn't take (or a button without one, whose fingertip the mod watches itself) gets the
        // finger pushed on onto the cap.
        public static void Touch(Transform button)
        {
            Transform cap = button.Find("Cap") ?? button;
            Transform contact = button.Find("Contact") ?? button;
            TriggerEvents3D te = contact.GetComponent<TriggerEvents3D>();
            StepUpTo(cap.position, button.name);
            TipTo(cap.position + new Vector3(0f, 0f, -0.06f));
            Frame();
            TipTo(cap.position + new Vector3(0f, 0f, -0.05f));
            _entering = te;
            Frame();
            if (te == null || ButtonGate.FiredAgo(cap) > 0f)
            {
                TipTo(cap.position);
                Frame();
            }
            Player.RightHand.transform.localPosition = HandRest;
        }

        static readonly Vector3 HandRest = new Vector3(0.25f, 1.2f, 0.3f);
        const float Reach = 1.5f;     // how far from the head a seated player's finger gets

        // Standing, the player steps up to a place (head 40 cm over it and 45 cm before it) and a
        // frame runs; belted into a seat, it must be within reach.
        static void StepUpTo(Vector3 at, string what)
        {
            if (Rig.activeSeat == null)
            {
                Rig.Teleport(at + new Vector3(0f, -1.15f, -0.45f), true);
                Frame();
            }
            else if ((at - Player.Head.position).magnitude > Reach)
                throw new InvalidOperationException(what + " is out of reach from your seat (Release seatbelt is in BoneMenu)");
        }

        static void TipTo(Vector3 at)
        {
            Transform hand = Player.RightHand.transform;
            hand.position += at - RightTip.position;
        }

        // ------------------------------------------------------------ a hand

        public static GameObject Held { get; private set; }    // what the right hand holds (a spawned item)
        static Vector3? _stoodAt;                               // where the feet were before stepping up to reach

        // The player holds the right hand at a place (stepping up to it first, as for a button, if
        // it is out of reach), with the item it holds there too, or one it takes now; null lets go,
        // the item staying where it is, puts the hand back at rest and steps back.
        public static void HandAt(Vector3? at, GameObject take = null)
        {
            Transform hand = Player.RightHand.transform;
            if (take != null) Held = take;
            if (at == null) Held = null;
            Player.SetHeld(Player.RightHand, Held != null ? Held.GetComponentInChildren<Rigidbody>().gameObject : null);
            if (at == null)
            {
                hand.localPosition = HandRest;
                if (_stoodAt != null && Rig.activeSeat == null) Rig.Teleport(_stoodAt.Value, true);
                _stoodAt = null;
                return;
            }
            if ((at.Value - Player.Head.position).magnitude > Reach)
            {
                if (Rig.activeSeat != null) throw new InvalidOperationException("out of reach from your seat (Release seatbelt is in BoneMenu)");
                _stoodAt ??= Rig.physicsRig.rbFeet.position;
                Rig.Teleport(at.Value + new Vector3(0f, -1.15f, -0.45f), true);
            }
            hand.position = at.Value;
            if (Held != null) Held.transform.position += at.Value - Held.GetComponentInChildren<Rigidbody>().position;
        }

        // ------------------------------------------------------------ a cover, a look, the B button

        static readonly System.Collections.Generic.Dictionary<Transform, Quaternion> CoverRest =
            new System.Collections.Generic.Dictionary<Transform, Quaternion>();

        // The player steps up to a button's cover (as to a button; seated, they only reach out) and
        // flips it with the right hand: up on its hinge (its local x axis) by 100 degrees, or back
        // down to where it rests. True: it is up now.
        public static bool Flip(Transform cover)
        {
            StepUpTo(cover.position, cover.name);
            if (!CoverRest.TryGetValue(cover, out Quaternion rest)) CoverRest[cover] = rest = cover.localRotation;
            bool up = Quaternion.Angle(cover.localRotation, rest) < 35f;
            cover.localRotation = up ? rest * Quaternion.Euler(-100f, 0f, 0f) : rest;
            Frame();
            return up;
        }

        // The player steps up to a part, 1 m before it on the side it faces, at its level (seated,
        // they only turn their head), and looks at it.
        public static void Look(Transform part)
        {
            if (Rig.activeSeat == null)
            {
                Vector3 front = Vector3.ProjectOnPlane(part.forward, Vector3.up);
                Rig.Teleport(part.position + (front.sqrMagnitude > 1e-4f ? front.normalized : Vector3.back), true);
            }
            Player.Head.rotation = Quaternion.LookRotation(part.position - Player.Head.position);
            Frame();
        }

        // The player holds the right controller's B button down for n frames, then lets go.
        public static void HoldB(int frames)
        {
            Player.RightController.BButton = true;
            try { Frames(frames); }
            finally { Player.RightController.BButton = false; }
            Frame();
        }

        // ------------------------------------------------------------ frames

        // Paced: in a lobby, frames keep the game's pace (one step of real time each), so that the
        // players' clocks agree; alone, or not paced, they run as fast as they can.
        public static bool Paced;
        static readonly System.Diagnostics.Stopwatch Wall = System.Diagnostics.Stopwatch.StartNew();
        static double _frameAt;

        // One frame: the clock, the animators (and their timed moves), the controllers' inputs, a
        // fingertip entering a trigger, then the loader's callbacks around one physics step of
        // the rig (a seated rig held by its seat), and the lobby's messages.
        public static void Frame()
        {
            if (Paced && NetworkInfo.HasServer)
                while (Wall.Elapsed.TotalSeconds < _frameAt + Time.fixedDeltaTime) System.Threading.Thread.Sleep(1);
            _frameAt = Wall.Elapsed.TotalSeconds;
            Time.Advance(Time.fixedDeltaTime);
            foreach (Animator a in Object.FindObjectsOfType<Animator>())
                if (a.runtimeAnimatorController != null) a.Update(Time.deltaTime);
            Placeholder.Step();
            foreach (OpenController c in Object.FindObjectsOfType<OpenController>()) c.CacheInputs();
            if (_entering != null)
            {
                TriggerEvents3D te = _entering;
                _entering = null;
                // A trigger hears a fingertip only while its collider is on.
                Collider box = te.GetComponent<Collider>();
                if (box != null && box.enabled && te.gameObject.activeInHierarchy) te.OnTriggerEnter(RightTip.GetComponent<Collider>());
            }
            Mod.OnUpdate();
            Mod.OnFixedUpdate();
            if (Rig != null) Rig.FixedUpdate();
            // The engine's physics step: the bodies' asked-for moves, then the player's rig going on
            // at its speed.
            Physics.Simulate(Time.fixedDeltaTime);
            if (Rig != null)
            {
                Drift(Time.fixedDeltaTime);
                // The game's seat holds a seated rig where the seat is.
                if (Rig.activeSeat != null) Rig.Teleport(Rig.activeSeat.buttTargetInWorld, false);
            }
            Mod.OnLateUpdate();
            if (NetworkInfo.HasServer) LocalLobby.Pump();
        }

        // The player's body keeps the speed it was given (no gravity or friction here): the rig
        // moves with its feet's velocity and turns about them with their spin round the vertical.
        static void Drift(float dt)
        {
            Rigidbody feet = Rig.physicsRig.rbFeet;
            if (feet.velocity == Vector3.zero && feet.angularVelocity.y == 0f) return;
            Transform root = Rig.transform;
            Vector3 at = feet.position;
            Quaternion turn = Quaternion.AngleAxis(feet.angularVelocity.y * Mathf.Rad2Deg * dt, Vector3.up);
            root.SetPositionAndRotation(at + turn * (root.position - at) + feet.velocity * dt, turn * root.rotation);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }
    }
}
