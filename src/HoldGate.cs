using UnityEngine;

namespace StationShip
{
    // A key held down by a fingertip: held from Press until the tip has been off the cap (further
    // than Fingertip.PressReach) for longer than Grace, or until Release.
    internal sealed class HoldGate
    {
        public const float Grace = 0.25f;

        public bool On { get; private set; }
        public float Since { get; private set; }        // Time.time of the press
        public float Worst { get; private set; }        // the furthest the tip went from the cap, m
        public float LongestOff { get; private set; }   // the longest the tip was off without letting go, s
        private float _offFrom = -1f;

        public void Press(float now)
        {
            On = true;
            Since = now;
            Worst = LongestOff = 0f;
            _offFrom = -1f;
        }

        public void Release() { On = false; }

        // cap is the tip's distance from the cap, infinite with no fingertips.
        public void Step(float cap, float now)
        {
            if (!On) return;
            if (cap < float.MaxValue) Worst = Mathf.Max(Worst, cap);
            if (cap <= Fingertip.PressReach) { _offFrom = -1f; return; }
            if (_offFrom < 0f) _offFrom = now;
            if (now - _offFrom > Grace) { On = false; return; }
            LongestOff = Mathf.Max(LongestOff, now - _offFrom);
        }
    }
}
