namespace StationShip
{
    /// <summary>What a lobby word is about; the numbers are the wire form, so new kinds go at the end.</summary>
    public enum ArkKind : byte
    {
        Hello, Bind, Gone, ShipReset, TimeAsk, TimeAnswer, Refused, Press, Apply, Ask, AskState, Pilot,
        KeyTry, KeySet, KeyAnswer, State, Event, Snapshot, Pose
    }

    /// <summary>
    /// One word between machines. ArkBusData writes and reads it field by field; what each field
    /// means depends on Kind (see the senders in ArkCore and Station).
    /// </summary>
    public sealed class ArkWire
    {
        public ArkKind Kind;
        public ushort Uid;        // which ship: 0 is one the host has not named yet
        public ushort Seq;        // the sender's request number, or the host's own count
        public byte Who;          // whose press, or who the word is for
        public int Index;         // a button, a part count, a tower, a new uid
        public uint Flags;
        public string Text = "";
        public string Text2 = "";
        public float[] Nums;
        public byte[] Blob;
    }
}
