// Stand-in for MelonLoader's MelonInfo attribute: names the mod's MelonMod type, so a loader finds it
// by [assembly: MelonInfo(typeof(X), name, version, author)].
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Author = author;
        }
    }
}
