// Stand-in for Unity's Random: one shared generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random Gen = new System.Random();

        public static float value => (float)Gen.NextDouble();
        public static float Range(float min, float max) => min + ((max - min) * value);

        // Uniform in the unit ball: pick again until inside.
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((value * 2f) - 1f, (value * 2f) - 1f, (value * 2f) - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
