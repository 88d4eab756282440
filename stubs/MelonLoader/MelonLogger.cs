// Stand-in for MelonLoader's MelonLogger: log lines written to the console with a time prefix
// (and the mod's name for a mod's own logger).
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string text) { Write(null, null, text); }
        public static void Warning(string text) { Write(null, "WARNING", text); }

        // A mod's own logger (MelonMod.LoggerInstance): the same, with the mod's name.
        public class Instance
        {
            public string Name { get; }

            public Instance(string name) { Name = name; }

            public void Msg(string text) { Write(Name, null, text); }
        }

        static void Write(string name, string level, string text)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] "
                + (name != null ? "[" + name + "] " : "")
                + (level != null ? "[" + level + "] " : "")
                + text;
            Console.Out.WriteLine(line);
        }
    }
}
