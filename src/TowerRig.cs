using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace StationShip;

/// <summary>
/// The tower's moving parts, set from a pose: the jib turns and the trolley runs out over the
/// hook, the cable and the two slings stretch to where they reach, the clamps and the arm swing
/// on their hinges. A part the pack lacks is left out, said once.
/// </summary>
internal sealed class TowerRig
{
    public const float ClampSwing = 80f;        // degrees from open to shut, about each clamp's own up
    public const float ArmSwing = 90f;          // degrees from swung off to at the ship
    public const float LegFold = 80f;           // degrees a ship's leg turns folding away

    readonly Transform _jib, _trolley, _cable, _hook, _slingL, _slingR, _clampL, _clampR, _arm;
    readonly Quaternion _clampLOpen, _clampROpen, _armOff;

    public TowerRig(Transform root)
    {
        var missing = new List<string>();
        Transform Get(string name)
        {
            var t = Find(root, name);
            if (t == null) missing.Add(name);
            return t;
        }
        _jib = Get("Jib"); _trolley = Get("Trolley"); _cable = Get("HookCable"); _hook = Get("HookBlock");
        _slingL = Get("SlingL"); _slingR = Get("SlingR");
        _clampL = Get("ClampL"); _clampR = Get("ClampR"); _arm = Get("CrewArm");
        // The prefab is modelled at rest: clamps open, arm swung off.
        if (_clampL != null) _clampLOpen = _clampL.localRotation;
        if (_clampR != null) _clampROpen = _clampR.localRotation;
        if (_arm != null) _armOff = _arm.localRotation;
        if (missing.Count > 0)
            MelonLogger.Warning("[StationShip] tower " + root.name + " has no " + string.Join(", ", missing) + ": those parts stay still");
    }

    /// <summary>Sets every part from the pose; left and right are where the slings hold the ship, in the world.</summary>
    public void Apply(TowerPose p, Transform root, Vector3 left, Vector3 right)
    {
        Vector3 hook = root.TransformPoint(p.Hook);
        Quaternion heading = root.rotation * Quaternion.AngleAxis(p.Yaw, Vector3.up);
        // The jib points at the hook; the trolley sits on it straight above the hook.
        float jibYaw = Mathf.Atan2(p.Hook.x, p.Hook.z) * Mathf.Rad2Deg;
        if (_jib != null) _jib.rotation = root.rotation * Quaternion.AngleAxis(jibYaw, Vector3.up);
        Vector3 top = hook;
        if (_jib != null) top = root.TransformPoint(new Vector3(p.Hook.x, root.InverseTransformPoint(_jib.position).y, p.Hook.z));
        if (_trolley != null) { _trolley.position = top; top = _trolley.position; }
        Stretch(_cable, top, hook, root);
        if (_hook != null) _hook.SetPositionAndRotation(hook, heading);
        // Unhooked, the slings hang loose under the block.
        if (!p.Hooked)
        {
            left = hook + heading * new Vector3(-0.6f, -2.5f, 0f);
            right = hook + heading * new Vector3(0.6f, -2.5f, 0f);
        }
        Stretch(_slingL, hook, left, root);
        Stretch(_slingR, hook, right, root);
        float shut = Mathf.Clamp01(p.Clamps);
        if (_clampL != null) _clampL.localRotation = _clampLOpen * Quaternion.AngleAxis(ClampSwing * shut, Vector3.up);
        if (_clampR != null) _clampR.localRotation = _clampROpen * Quaternion.AngleAxis(-ClampSwing * shut, Vector3.up);
        if (_arm != null) _arm.localRotation = _armOff * Quaternion.AngleAxis(ArmSwing * Mathf.Clamp01(p.Arm), Vector3.up);
    }

    /// <summary>A ship's legs from their rest turn (u 0) to folded away (u 1), each about its own x.</summary>
    public static void FoldLegs(Transform[] legs, Quaternion[] rest, float u)
    {
        float a = -LegFold * Mathf.Clamp01(u);
        for (int i = 0; i < legs.Length && i < rest.Length; i++)
            if (legs[i] != null) legs[i].localRotation = rest[i] * Quaternion.AngleAxis(a, Vector3.right);
    }

    // A cable is modelled 1 m long along its own z from its start: it is set at one end,
    // looking at the other, and scaled along z to the length between.
    static void Stretch(Transform cable, Vector3 from, Vector3 to, Transform root)
    {
        if (cable == null) return;
        Vector3 d = to - from;
        float len = d.magnitude;
        cable.position = from;
        if (len > 0.001f)
        {
            // Straight down, "up" would be along the cable: the tower's forward stands in.
            Vector3 up = Mathf.Abs(Vector3.Dot(d / len, Vector3.up)) > 0.99f ? root.forward : Vector3.up;
            cable.rotation = Quaternion.LookRotation(d, up);
        }
        Vector3 s = cable.localScale;
        cable.localScale = new Vector3(s.x, s.y, Mathf.Max(len, 0.001f));
    }

    // Searches inactive children too; the first by exact name, or null.
    public static Transform Find(Transform root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }
}
