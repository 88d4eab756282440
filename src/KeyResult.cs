namespace StationShip
{
    /// <summary>What a keypad answer says; it goes over the wire as a number.</summary>
    public enum KeyResult { Granted, AlreadyIn, Wrong, LockedOut, Tripped, Denied, NotReady }

    /// <summary>What the shock trap does at the third wrong code; two bits on the wire.</summary>
    public enum ShockMode { Off, Stun, Hurt, Lethal }
}
