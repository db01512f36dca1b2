using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

using MelonLoader;
using MelonLoader.Preferences;

namespace BrigadeModMenu
{
    /// <summary>
    /// Runs under the MelonLoader API, which MelonCompat provides on top of a BepInEx plugin.
    /// </summary>
    public class ModMenuMod : MelonMod
    {
        internal static MelonLogger.Instance Log;

        public override void OnInitializeMelon()
        {
            // Set before the hooks, because their failure paths log through it.
            Log = LoggerInstance;
            HookOptions();
            HookTyping();
            Log.Msg("ready — Options → Mods");
        }

        public override void OnUpdate()
        {
            // Each tick has its own try, so a failure in one still lets the others run. A
            // persistent failure logs a warning every frame.
            try { Lang.Tick(); }
            catch (Exception e) { Log.Warning("language: " + e.Message); }
            try { MenuView.TickAll(); }
            catch (Exception e) { Log.Warning("menu: " + e.Message); }
            try { HudEditor.Tick(); }
            catch (Exception e) { Log.Warning("HUD editor: " + e.Message); }
        }

        private void HookOptions()
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(SettingsPanel), "SetupSubPanels");
                if (m == null)
                {
                    Log.Warning("SettingsPanel.SetupSubPanels not found; the Mods tab is added a moment later");
                    return;
                }
                // il2cpp merges code-identical methods into one compiled body, so a patch would reach
                // sibling methods too.
                if (SharesNativeCode(typeof(SettingsPanel), "SetupSubPanels"))
                {
                    Log.Warning("SettingsPanel.SetupSubPanels shares its code with another method; not patched (the Mods tab is added a moment later)");
                    return;
                }
                // A postfix, so the Mods tab is attached after the game has built its own sub
                // panels.
                HarmonyInstance.Patch(m, postfix: new HarmonyMethod(typeof(ModMenuMod), nameof(SetupSubPanelsPostfix)));
            }
            catch (Exception e) { Log.Warning("Options hook: " + e.Message); }
        }

        // While a text box has focus, these navigator methods are skipped so the keys reach the
        // text box. Harmony runs the real method whenever the prefix returns true.
        private void HookTyping()
        {
            string[] methods =
            {
                "SetNavigationMode",
                "EnsureSelection",
                "StartNavigation",
                "SetSelected",
                "RefreshMouseSelection",
            };
            foreach (string name in methods)
            {
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(UINavigator), name);
                    if (m == null) { Log.Warning("UINavigator." + name + " not found"); continue; }
                    if (SharesNativeCode(typeof(UINavigator), name))
                    {
                        // A patch would follow the share to every method the compiler folded in.
                        Log.Warning("UINavigator." + name + " shares its code; not patched");
                        continue;
                    }
                    HarmonyInstance.Patch(m, prefix: new HarmonyMethod(typeof(ModMenuMod), nameof(UnlessTyping)));
                }
                catch (Exception e) { Log.Warning("typing hook (" + name + "): " + e.Message); }
            }
        }

        /// <summary>
        /// Returning false skips the navigator method. That happens only while the selected
        /// object's TMP_InputField is focused. Any exception lets the original method run.
        /// </summary>
        private static bool UnlessTyping()
        {
            try
            {
                GameObject sel = EventSystem.current?.currentSelectedGameObject;
                TMP_InputField input = sel != null ? sel.GetComponent<TMP_InputField>() : null;
                return input == null || !input.isFocused;
            }
            catch { return true; }
        }

        private static void SetupSubPanelsPostfix(SettingsPanel __instance)
        {
            try { MenuView.Attach(__instance); }
            catch (Exception e) { Log.Warning("Mods tab: " + e.Message); }
        }

        // Whether patching the method would reach another method: il2cpp merges methods that
        // compile to identical code, so two generated methods can share one native body, and a Harmony
        // patch lands on that body — the sibling method would wear the same hook.
        private static bool SharesNativeCode(Type type, string method)
        {
            nint Code(FieldInfo g)
            {
                // A zero field yields zero. Otherwise the first pointer-sized word of the method
                // info is taken as its code address.
                nint ptr = (nint)g.GetValue(null);
                return ptr == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(ptr);
            }

            nint own = IntPtr.Zero;
            FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Static);
            foreach (FieldInfo f in fields)
            {
                if (f.FieldType != typeof(nint)) continue;
                // The trailing underscore keeps a longer name with the same start from matching.
                // With overloads, the last matching field in field order sets the value.
                if (f.Name.StartsWith("NativeMethodInfoPtr_" + method + "_", StringComparison.Ordinal))
                    own = Code(f);
            }
            // Zero means no field was found or its pointer was null. That counts as shared, so the
            // caller leaves the method unpatched.
            if (own == IntPtr.Zero) return true;   // can't tell → don't patch

            foreach (FieldInfo f in fields)
            {
                if (f.FieldType != typeof(nint)) continue;
                string n = f.Name;
                if (!n.StartsWith("NativeMethodInfoPtr_", StringComparison.Ordinal)) continue;
                // Overloads of the same name are skipped, so sharing code among them doesn't
                // count.
                if (n.StartsWith("NativeMethodInfoPtr_" + method + "_", StringComparison.Ordinal)) continue;
                if (Code(f) == own) return true;
            }
            return false;
        }
    }
}
