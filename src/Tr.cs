using System;
using System.Reflection;
using UnityEngine;

// Translation bridge that works WITHOUT the BrigadeModMenu hard reference.
// The menu's Lang class is resolved by type name through reflection and cached
// as plain delegates, so anything as hot as a paint loop calls a cheap delegate
// rather than doing a reflective Invoke on every piece of text.
//
// If the menu is not installed _t stays null and every method returns its input
// unchanged. No namespace or assembly reference ever needs to be shared between the DLLs.
internal static class Tr {
    private static Func<string, string> _t;
    private static Func<int> _version;
    private static float _nextLook;
    private static bool _found;

    private static bool Find() {
        if (_found) return true;
        float now = Time.unscaledTime;
        // A missing menu is looked up again at most once every 5 seconds of unscaled time, so text
        // drawn every frame does not scan every loaded assembly. Once found, the result is kept
        // for good.
        if (now < _nextLook) return false;
        _nextLook = now + 5f;
        try {
            Type lang = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                if (a.GetName().Name == "BrigadeModMenu") { lang = a.GetType("BrigadeModMenu.Lang"); break; }
            }
            MethodInfo tm = lang?.GetMethod("T", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            MethodInfo vm = lang?.GetProperty("Version", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            // Both members must resolve. If either is missing, nothing is cached and the lookup
            // runs again after the wait.
            if (tm == null || vm == null) return false;
            _t = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), tm);
            _version = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), vm);
            _found = true;
        } catch { }
        return _found;
    }

    /// <summary>Translate one English sentence. Returns it unchanged if the menu is absent or the string is untranslatable.</summary>
    public static string T(string english) {
        if (string.IsNullOrEmpty(english) || !Find()) return english;
        // A translator that throws yields the English text, so drawing never fails over one
        // string.
        try { return _t(english); } catch { return english; }
    }

    /// <summary>String.Format over the translated pattern, so each language can place the arguments in its own
    /// word order. Falls back to the English pattern if the translated one does not format.</summary>
    public static string F(string englishPattern, params object[] args) {
        // If the translated pattern throws, for example because it names {2} when only two
        // arguments are given, the English pattern is used instead. A FormatException from the
        // English pattern is not caught here.
        try { return string.Format(T(englishPattern), args); }
        catch (FormatException) { return string.Format(englishPattern, args); }
    }

    /// <summary>Bumps whenever the active language changes, so cached strings refresh. 0 if the menu is absent.</summary>
    public static int Version {
        get {
            // Returns 0 while the menu is absent and again if the getter throws.
            if (!Find()) return 0;
            try { return _version(); } catch { return 0; }
        }
    }
}
