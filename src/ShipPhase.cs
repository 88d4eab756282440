using UnityEngine;

namespace StationShip
{
    /// <summary>Where a flight is. Three bits of ShipState carry it, so there are eight at most.</summary>
    public enum ShipPhase
    {
        Parked, Climb, Hold, Side, Cross, Descend, Brake,
        Grounded = Parked   // how a follower reads the host's parked ship: back on the pad
    }

    /// <summary>The piece of flight being flown now, as ShipSim.Seg relays it: 0 nothing, 1 a path, 2 a brake.</summary>
    public struct ShipSeg
    {
        public int Kind;
        public Vector3 From, To, Vel;
        public float Start, Time, Ramp, Top;
    }

    /// <summary>ShipSpace's answer for a fresh spawn.</summary>
    public enum SpawnVerdict { Stay, Move, NoRoom, TooMany }
}
