/*
 * BepInEx entry point that passes loading to the compatibility layer, which builds the mod and its
 * per-frame runner.
 */
using BepInEx.Unity.IL2CPP;

namespace BrigadeModMenu.BepInExPlugin
{
    [BepInEx.BepInPlugin("BrigadeModMenu", "Mod Menu", "1.1.0")]
    public class Plugin : BasePlugin
    {
        public const string Guid = "BrigadeModMenu";
        public override void Load() => MelonLoader.MelonCompat.Start<ModMenuMod, Runner>(this, Guid);
    }
}
