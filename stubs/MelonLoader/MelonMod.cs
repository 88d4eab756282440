// Stand-in for MelonLoader's MelonMod: the base class of a mod, with its Harmony instance, its logger
// and the callbacks the loader runs.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }

        // The loader calls this once, after creating the mod and before OnInitializeMelon.
        public void Setup(MelonInfoAttribute info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(info.Author + "." + info.Name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }
}
