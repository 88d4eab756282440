using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace StationShip
{
    // Where the index fingertips are (the VR press), and how far a
    // fingertip is from a button.
    internal static partial class Fingertip
    {
        // A button inside TouchIn of a fingertip is touched; it is armed again
        // once the fingertip is beyond TouchOut.
        public const float TouchIn = 0.01f, TouchOut = 0.025f,
                           PressReach = 0.03f;

        public static bool Tips(out Vector3 left, out Vector3 right)
        {
            Refresh();
            left = _tl; right = _tr; return _known;
        }

        // Whether the hands were found.
        public static bool Known { get { Refresh(); return _known; } }

        // The fingertip: the distal bone extended 80% past its tip.
        private static Vector3 Tip(Transform mid, Transform dist)
        {
            var v = dist.position - mid.position;
            // The tip is the distal bone's end plus 80% of the medial-to-distal vector, e.g. a 3
            // cm vector puts the tip 2.4 cm beyond the distal joint.
            return dist.position + v * 0.8f;
        }

        // Distance from the point to the cap: to the nearest point of its
        // BoxCollider when it has one, else to the cap's centre.
        public static float ToCap(ButtonGate.Entry e, Vector3 p)
        {
            if (e.Cap == null) Resolve(e);
            var cap = e.Cap;
            if (cap == null) return float.MaxValue;
            if (e.Box == null) return (cap.position - p).magnitude;
            // Into the box's local space, clamped to its half-extents; the closest point is then
            // taken back to world space, so a tip inside the box measures 0.
            var lp = cap.InverseTransformPoint(p) - e.Box.center;
            var b = e.Box.size * 0.5f;
            var clamped = new Vector3(
                Mathf.Clamp(lp.x, -b.x, b.x), Mathf.Clamp(lp.y, -b.y, b.y), Mathf.Clamp(lp.z, -b.z, b.z));
            return (cap.TransformPoint(clamped + e.Box.center) - p).magnitude;
        }

        // Finds the button's cap, its box, and the cover that can hide it: the
        // nearest Cover_ sibling whose lid reaches the cap.
        public static void Resolve(ButtonGate.Entry e)
        {
            // Buttons without a Cap child use the part itself as the cap.
            e.Cap = e.Part.Find("Cap") ?? e.Part;
            e.Box = e.Cap.GetComponent<BoxCollider>();
            e.Cover = null;
            var parent = e.Part.parent;
            if (parent == null) return;
            var cp = parent.InverseTransformPoint(e.Cap.position);
            var best = float.MaxValue;
            for (int k = 0; k < parent.childCount; k++)
            {
                var ch = parent.GetChild(k);
                if (!ch.name.StartsWith("Cover_")) continue;
                var lid = ch.Find("Lid");
                if (lid == null) continue;
                var cornerL = parent.InverseTransformPoint(lid.position);
                var hingeL = parent.InverseTransformPoint(ch.position);
                // Only the parent's x and y are compared, so the cover test ignores depth; the lid
                // must reach within its own hinge-to-lid span, plus 5 mm.
                var span = new Vector2(cornerL.x - hingeL.x, cornerL.y - hingeL.y).magnitude;
                var d = new Vector2(cornerL.x - cp.x, cornerL.y - cp.y).magnitude;
                if (d > span + 0.005f || d >= best) continue;
                // The cover's rest rotation is recorded at resolve time; Covered measures lifting
                // against it.
                best = d; e.Cover = ch; e.CoverHome = ch.localRotation;
            }
        }

        // A cover within 35 degrees of its rest pose is still down.
        public static bool Covered(ButtonGate.Entry e)
        {
            return e.Cover != null && Quaternion.Angle(e.Cover.localRotation, e.CoverHome) < 35f;
        }

        private static int _frame = -1;
        private static nint _avatar;                 // which avatar this is for
        private static Transform _li, _ld, _ri, _rd;  // finger-bone medial and distal
        private static Vector3 _tl, _tr;
        private static bool _known;
        private static readonly HashSet<nint> _said = new HashSet<nint>();
    }
}
