/*
 * Runs a MelonLoader-style mod on BepInEx. MelonCompat.Start sets up the mod: its logger, Harmony
 * patches and OnInitializeMelon. It then hooks scene events and adds the runner, whose per-frame
 * Update calls the late-init hook once and then OnUpdate. Preferences are bound into the host
 * plugin's ConfigFile, which Start stores in MelonCompat.Config, so they can only be created after
 * Start. Change events come from BepInEx's SettingChanged. Settings reads every loaded plugin's
 * ConfigFile back into menu rows, using ConfigurationManagerAttributes tags for label, visibility,
 * order and section header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    // The MelonLoader mod and preference API, over BepInEx.Configuration.
    public abstract class MelonBase
    {
        // MelonCompat.Start sets these.
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        /// <summary>
        /// Built from the id given to MelonCompat.Start; its PatchAll runs before
        /// OnInitializeMelon, so patches the mod applies in that hook come after the
        /// attribute-driven ones.
        /// </summary>
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        // Other mods are BepInEx plugins here: look the loaded plugin up by its name.
        public static object FindMelon(string name, string author)
        {
            // Scans every loaded BepInEx plugin; any exception while reading the chainloader ends
            // the search with null, as if nothing matched.
            try
            {
                foreach (var pi in IL2CPPChainloader.Instance.Plugins.Values)
                {
                    // Matches the metadata name case-insensitively; a plugin that is listed but
                    // has no instance yet does not count.
                    if (pi?.Metadata is { } md && string.Equals(md.Name, name,
                            StringComparison.OrdinalIgnoreCase) && pi.Instance != null)
                        return pi;   // truthy: all that callers test
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// All hooks are empty by default. MelonCompat calls OnInitializeMelon from Start and
    /// OnLateInitializeMelon and OnUpdate from Update. The three scene hooks run from SceneManager
    /// events. The rest run when their MelonCompat forwarders are called.
    /// </summary>
    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    /// <summary>
    /// Holds one running mod and one config in statics, so a second Start would replace both.
    /// </summary>
    public static class MelonCompat
    {
        /// <summary>
        /// The host plugin's config file: every preference entry binds into it, and Save and Reload
        /// act on the whole file.
        /// </summary>
        internal static ConfigFile Config;
        private static MelonMod _mod;
        /// <summary>
        /// Lets OnLateInitializeMelon run once, on the first frame the runner ticks, rather than
        /// inside Start.
        /// </summary>
        private static bool _lateInit;

        // Creates the mod, applies its Harmony patches, initializes it and adds the runner.
        public static void Start<TMod, TRunner>(BasePlugin plugin, string harmonyId)
            where TMod : MelonMod, new()
            where TRunner : MonoBehaviour
        {
            // Set before OnInitializeMelon, because that hook may create preference entries that
            // bind into this file.
            Config = plugin.Config;
            var mod = new TMod { LoggerInstance = new MelonLogger.Instance(plugin.Log),
                                 HarmonyInstance = new HarmonyLib.Harmony(harmonyId) };
            _mod = mod;

            // A failed PatchAll is logged and startup carries on, so the mod still initializes.
            try { _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly); }
            catch (Exception e) { plugin.Log.LogError($"Harmony patches: {e}"); }

            // Runs before the runner is added, so the mod is initialized before its first
            // OnUpdate.
            _mod.OnInitializeMelon();
            HookScenes();
            // The managed runner type has to be registered with il2cpp before AddComponent can
            // create an instance of it.
            ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
            plugin.AddComponent<TRunner>();
        }

        // Called by the runner every frame.
        public static void Update()
        {
            // Frames before Start has set the mod do nothing.
            if (_mod == null) return;
            // The flag is set before the call, so a throwing OnLateInitializeMelon is logged by
            // Guard and not retried on later frames.
            if (!_lateInit) { _lateInit = true; Guard(_mod.OnLateInitializeMelon); }
            // Not wrapped in Guard: an exception here reaches the runner's Update.
            _mod.OnUpdate();
        }
        /// <summary>
        /// Null-conditional forwarders that do nothing until Start has set the mod.
        /// </summary>
        public static void LateUpdate() => _mod?.OnLateUpdate();
        public static void FixedUpdate() => _mod?.OnFixedUpdate();
        public static void OnGUI() => _mod?.OnGUI();
        public static void Quit() => _mod?.OnApplicationQuit();

        private static void HookScenes()
        {
            // Unity's scene events take il2cpp UnityAction delegates, so each managed Action is
            // converted through Il2CppInterop before it is added.
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>
                (new Action<Scene, LoadSceneMode>(OnSceneLoaded));
            SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityAction<Scene>>
                (new Action<Scene>(OnSceneUnloaded));
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Both hooks run back to back on the same sceneLoaded event, loaded first. Each is
            // guarded on its own, so one throwing doesn't skip the other.
            Guard(() => _mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
            Guard(() => _mod.OnSceneWasInitialized(scene.buildIndex, scene.name));
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            Guard(() => _mod.OnSceneWasUnloaded(scene.buildIndex, scene.name));
        }

        /// <summary>
        /// Logs any exception through the mod's logger instead of letting it escape into the Unity
        /// callback that called it.
        /// </summary>
        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
        }
    }

    // ── preference API ─────────────────────────────────────────────
    public static class MelonPreferences
    {
        /// <summary>
        /// Keyed by exact identifier. This class only adds categories, so each one lasts for the
        /// rest of the process.
        /// </summary>
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier,
            string displayName = null, bool is_hidden = false, bool is_inlined = false)
        {
            // A repeated identifier returns the existing category as it is; the later call's
            // displayName and is_hidden have no effect.
            if (!Categories.TryGetValue(identifier, out var c))
                Categories[identifier] = c = new MelonPreferences_Category(identifier, displayName ?? identifier)
                    { IsHidden = is_hidden };
            return c;
        }

        /// <summary>
        /// Unknown identifiers give null; nothing is created.
        /// </summary>
        public static MelonPreferences_Category GetCategory(string identifier)
            => Categories.TryGetValue(identifier, out var c) ? c : null;

        /// <summary>
        /// Saves the whole shared file, all categories at once, and does nothing before Start.
        /// </summary>
        public static void Save() => MelonCompat.Config?.Save();
    }

    /// <summary>
    /// A category is one section of the shared BepInEx config, named by its identifier. Its display
    /// name goes into every entry's Category tag, which auto pages use as the header.
    /// </summary>
    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Only read when entries are created, so later changes don't affect the visibility of
        /// existing entries.
        /// </summary>
        public bool IsHidden { get; internal set; }
        /// <summary>
        /// Kept in creation order; its count sets the next entry's Order tag.
        /// </summary>
        public readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        /// <summary>
        /// Needs MelonCompat.Config set by Start. Each call adds a new wrapper to Entries.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
            string display_name = null, string description = null, bool is_hidden = false,
            bool dont_save_default = false,
            MelonLoader.Preferences.ValueValidator validator = null, string oldIdentifier = null)
        {
            // Order counts down as entries are added (0, -1, -2 …), and auto pages sort by
            // descending Order. For example, the third entry gets -2 and lists after the first
            // two.
            var tag = new ConfigurationManagerAttributes
            {
                DispName = display_name ?? identifier,
                Browsable = !is_hidden && !IsHidden,
                Order = -Entries.Count,   // declaration order
                Category = DisplayName,
            };
            // Section is the category identifier and key the entry identifier. A validator built
            // for a type other than T gives no acceptable-value rule, so the entry binds without
            // limits.
            var cfg = MelonCompat.Config.Bind(Identifier, identifier, default_value,
                new ConfigDescription(description ?? "", validator?.ToAcceptable(typeof(T)), tag));
            var entry = new MelonPreferences_Entry<T>(this, cfg, identifier,
                display_name ?? identifier, description, is_hidden);
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Linear search by exact identifier: the first match wins, and null means absent.
        /// </summary>
        public MelonPreferences_Entry GetEntry(string identifier)
            => Entries.Find(e => e.Identifier == identifier);

        /// <summary>
        /// Also null when the entry exists with a type other than T.
        /// </summary>
        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => GetEntry(identifier) as MelonPreferences_Entry<T>;

        public bool HasEntry(string identifier) => GetEntry(identifier) != null;

        /// <summary>
        /// Both act on the entire shared config file, not just this category's section.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonCompat.Config?.Save();
        public void LoadFromFile(bool printmsg = true) => MelonCompat.Config?.Reload();
    }

    /// <summary>
    /// Type-erased base so menus can hold entries of any T; BoxedValue reads and writes the BepInEx
    /// entry directly.
    /// </summary>
    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; protected set; }
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        public bool IsHidden { get; protected set; }
        public abstract ConfigEntryBase Raw { get; }
        public abstract object BoxedValue { get; set; }
        public abstract void ResetToDefault();

        /// <summary>
        /// Fires after the typed event, with boxed old and new values, for listeners that don't
        /// know T.
        /// </summary>
        public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private readonly ConfigEntry<T> _cfg;
        /// <summary>
        /// The last value the events reported; SettingChanged carries no old value, so this
        /// supplies it.
        /// </summary>
        private T _last;
        internal MelonPreferences_Entry(MelonPreferences_Category category, ConfigEntry<T> cfg,
            string identifier, string displayName, string description, bool hidden)
        {
            Category = category; _cfg = cfg;
            Identifier = identifier; DisplayName = displayName; Description = description;
            IsHidden = hidden;
            // OnValueChanged and OnEntryValueChanged are the same event object, so a handler on
            // either gets the same calls.
            OnValueChanged = OnEntryValueChanged;
            _last = cfg.Value;
            // Covers UI changes, assignments, and reloads without a Harmony patch into BepInEx.
            cfg.SettingChanged += OnSettingChanged;
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            T old = _last;
            _last = _cfg.Value;
            // An equal old and new value fires nothing, for example when the current value is
            // assigned again.
            if (EqualityComparer<T>.Default.Equals(old, _last)) return;
            OnEntryValueChanged.Invoke(old, _last);
            OnEntryValueChangedUntyped.Invoke(old, _last);
        }

        /// <summary>
        /// Assigning goes through BepInEx, whose SettingChanged then runs OnSettingChanged and this
        /// wrapper's events.
        /// </summary>
        public T Value { get => _cfg.Value; set => _cfg.Value = value; }
        /// <summary>
        /// Cast from BepInEx's boxed default, which Bind took from default_value.
        /// </summary>
        public T DefaultValue => (T)_cfg.DefaultValue;
        public override ConfigEntryBase Raw => _cfg;
        public override object BoxedValue { get => _cfg.BoxedValue; set => _cfg.BoxedValue = value; }
        public override void ResetToDefault() => _cfg.Value = DefaultValue;

        public readonly MelonEvent<T, T> OnValueChanged;
        public readonly MelonEvent<T, T> OnEntryValueChanged = new();
    }

    // MelonEvent<T1,T2> in-place subscribe/unsubscribe.
    public sealed class MelonEvent<T1, T2>
    {
        /// <summary>
        /// Each handler is stored with its one-shot flag; the same handler can be added more than
        /// once, and each copy is called.
        /// </summary>
        private readonly List<(Action<T1, T2> Handler, bool Once)> _handlers = new();
        public void Subscribe(Action<T1, T2> handler, int priority = 0, bool unsubscribeOnFirstInvocation = false)
            => _handlers.Add((handler, unsubscribeOnFirstInvocation));   // priority → subscription order
        public void Unsubscribe(Action<T1, T2> handler)
        {
            // Removes only the first matching subscription, compared by delegate equality; a
            // handler that isn't subscribed is ignored.
            var i = _handlers.FindIndex(h => h.Handler == handler);
            if (i >= 0) _handlers.RemoveAt(i);
        }
        internal void Invoke(T1 a, T2 b)
        {
            // The snapshot lets a handler unsubscribe during the call. A one-shot handler is
            // removed before it runs. Each handler's exception is logged, and the rest still run.
            foreach (var h in _handlers.ToArray())
            {
                // Tuple equality removes the first identical entry, so two identical one-shot
                // subscriptions are each removed once over one call.
                if (h.Once) _handlers.Remove(h);
                try { h.Handler(a, b); } catch (Exception e) { UnityEngine.Debug.LogError(e.ToString()); }
            }
        }
    }

    // The fields Settings reads off an entry's tags.
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Settings.Tag looks these up by member name through reflection, so renaming one makes
        /// that tag unreadable there.
        /// </summary>
        public string DispName;
        /// <summary>
        /// Null or true shows the entry; only false hides it.
        /// </summary>
        public bool? Browsable;
        /// <summary>
        /// Larger values list first within a section; null counts as 0.
        /// </summary>
        public int? Order;
        /// <summary>
        /// Used as the section header on auto pages when it is non-empty.
        /// </summary>
        public string Category;
    }
}

namespace MelonLoader.Preferences
{
    // A preference's allowed values, in BepInEx's form.
    public abstract class ValueValidator
    {
        /// <summary>
        /// Returns null when the validator can't describe the given type; the entry is then bound
        /// with no acceptable-value rule.
        /// </summary>
        public abstract BepInEx.Configuration.AcceptableValueBase ToAcceptable(System.Type type);
    }
    public sealed class ValueRange<T> : ValueValidator where T : IComparable
    {
        /// <summary>
        /// Properties named MinValue and MaxValue, the names Settings.RangeOf reads by reflection.
        /// </summary>
        public T MinValue { get; }
        public T MaxValue { get; }
        public ValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override BepInEx.Configuration.AcceptableValueBase ToAcceptable(System.Type type)
            => type == typeof(T) ? new BepInEx.Configuration.AcceptableValueRange<T>(MinValue, MaxValue) : null;
    }
}

namespace BrigadeModMenu
{
    // One row of a settings screen, wired to a mod's own entry.
    internal sealed class Setting
    {
        /// <summary>
        /// The DispName tag when non-empty, else the config key.
        /// </summary>
        public string Name;
        public Type Type;
        public Func<object> Get;
        /// <summary>
        /// Boxed accessors; Set expects a value already converted to Type.
        /// </summary>
        public Action<object> Set;
        public object Default;
        /// <summary>
        /// Either both set or both null, as RangeOf returns them.
        /// </summary>
        public float? Min, Max;
        /// <summary>
        /// String forms of the entry's listed acceptable values; null for bool and enum entries and
        /// for entries without a list.
        /// </summary>
        public string[] Choices;
    }

    /// <summary>
    /// Turns BepInEx config entries into menu rows: From reads an entry, ItemFor picks a control,
    /// and AutoPages groups the rows into one page per mod.
    /// </summary>
    internal static class Settings
    {
        // bool → On/Off, an enum or anything with a list of choices → a cycled list, a number
        // → a stepped slider, bounded when it has a range. Anything else gets no row.
        public static OptionItem ItemFor(Setting s, Func<string> label)
        {
            if (s == null) return null;
            label ??= () => s.Name;
            // object.Equals on boxed values, so an int 5 matches a boxed int default of 5.
            Func<bool> reset = () => object.Equals(s.Get(), s.Default);
            Action back = () => s.Set(s.Default);

            // Index 0 is On and 1 is Off, matching OnOff.
            if (s.Type == typeof(bool))
                return new OptionItem
                {
                    Label = label,
                    Options = () => OnOff,
                    Get = () => (bool)s.Get() ? 0 : 1,
                    Set = i => s.Set(i == 0),
                    IsDefault = reset, Reset = back,
                };

            // A KeyCode is an enum too, but a hotkey gets no row here.
            if (s.Type == typeof(KeyCode)) return null;
            // Enums list their declared names; other types use the entry's acceptable-value list
            // when there is one.
            string[] names = s.Type.IsEnum ? Enum.GetNames(s.Type) : s.Choices;
            // Get gives the index of the current value's name, or -1 when the name isn't in the
            // list. Set parses the picked name back: Enum.Parse for enums and ChangeType for
            // others, so "2" on an int entry stores 2.
            if (names != null && names.Length > 0)
                return new OptionItem
                {
                    Label = label,
                    Options = () => names,
                    Get = () => Array.IndexOf(names, Convert.ToString(s.Get(), CultureInfo.InvariantCulture)),
                    Set = i => s.Set(s.Type.IsEnum
                        ? Enum.Parse(s.Type, names[i])
                        : Convert.ChangeType(names[i], s.Type, CultureInfo.InvariantCulture)),
                    IsDefault = reset, Reset = back,
                };

            // Only these integral types step by whole numbers. Any type that is not one of them,
            // float or double (string without choices, decimal, uint) gets no row.
            bool whole = s.Type == typeof(int) || s.Type == typeof(long)
                      || s.Type == typeof(short) || s.Type == typeof(byte);
            if (!(whole || s.Type == typeof(float) || s.Type == typeof(double))) return null;

            // With a range, an int entry from 0 to 10 gets Numbers.Steps(0, 10, 1); without both
            // bounds the slider is unbounded.
            var steps = s.Min != null && s.Max != null
                ? Numbers.Steps(s.Min.Value, s.Max.Value, whole ? 1f : 0f)
                : Numbers.Unbounded(whole);
            // The slider works in float. For whole types the setter rounds before converting: 2.6
            // stores 3, and 2.5 stores 2 under Math.Round's default to-even rule.
            var item = Numbers.Item(label, steps,
                () => Convert.ToSingle(s.Get(), CultureInfo.InvariantCulture),
                v => s.Set(Convert.ChangeType(whole ? Math.Round(v) : v, s.Type, CultureInfo.InvariantCulture)), null, null);
            // The same default check and reset as the other row kinds, attached to the slider
            // item.
            item.IsDefault = reset; item.Reset = back;
            return item;
        }

        private static readonly IList<string> OnOff = new[] { "On", "Off" };

        /// <summary>
        /// Reads MinValue and MaxValue by name, so any validator with those properties works. A
        /// missing property, a null bound or a failed float conversion gives no range.
        /// </summary>
        private static (float?, float?) RangeOf(object validator)
        {
            if (validator == null) return (null, null);
            var t = validator.GetType();
            try
            {
                var lo = t.GetProperty("MinValue")?.GetValue(validator);
                var hi = t.GetProperty("MaxValue")?.GetValue(validator);
                if (lo == null || hi == null) return (null, null);
                return (Convert.ToSingle(lo, CultureInfo.InvariantCulture),
                        Convert.ToSingle(hi, CultureInfo.InvariantCulture));
            }
            catch { return (null, null); }
        }

        public static Setting From(ConfigEntryBase e)
        {
            // Choices come from a public AcceptableValues array property, the form
            // AcceptableValueList<T> has. Bool and enum entries skip it because they have their
            // own controls.
            var (lo, hi) = RangeOf(e.Description?.AcceptableValues);
            string[] choices = null;
            var vals = e.Description?.AcceptableValues?.GetType()
                .GetProperty("AcceptableValues")?.GetValue(e.Description.AcceptableValues) as Array;
            if (vals != null && e.SettingType != typeof(bool) && !e.SettingType.IsEnum)
            {
                choices = new string[vals.Length];
                for (int i = 0; i < vals.Length; i++)
                    choices[i] = Convert.ToString(vals.GetValue(i), CultureInfo.InvariantCulture);
            }
            // Get and Set close over the live entry, so a row always reads the entry's current
            // value.
            return new Setting
            {
                Name = Tag<string>(e, "DispName") is { Length: > 0 } nm ? nm : e.Definition.Key,
                Type = e.SettingType,
                Get = () => e.BoxedValue,
                // Unchanged values are not written; a file that doesn't save on set is saved here.
                Set = v => { if (!Equals(e.BoxedValue, v)) { e.BoxedValue = v;
                    // When the file saves on every set, the assignment above has already saved it.
                    if (e.ConfigFile is { SaveOnConfigSet: false }) e.ConfigFile.Save(); } },
                Default = e.DefaultValue,
                Min = lo, Max = hi, Choices = choices,
            };
        }

        /// <summary>
        /// Only an explicit Browsable false hides an entry; with no tag it shows.
        /// </summary>
        private static bool Hidden(ConfigEntryBase e) => Tag<bool?>(e, "Browsable") == false;

        // Declaration order within a section; higher tags (negated at bind) list first.
        private static int Order(ConfigEntryBase e) => Tag<int?>(e, "Order") ?? 0;

        /// <summary>
        /// Returns the first tag whose member holds a value of type T. Tags without the member, or
        /// with null or another type there, are passed over, so Order = null reads as no order.
        /// </summary>
        private static T Tag<T>(ConfigEntryBase e, string member)
        {
            var tags = e.Description?.Tags;
            if (tags == null) return default;
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                var t = tag.GetType();
                // A tag may expose the member as a field or as a property.
                object v = t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.Instance)?.GetValue(tag)
                        ?? t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic |
                                                 BindingFlags.Instance)?.GetValue(tag);
                if (v is T typed) return typed;
            }
            return default;
        }

        // A page per mod, built from its BepInEx config: one section for each section of
        // its config file, and every entry in it — unless the section is claimed or the entry
        // is hidden from ConfigurationManager.
        public static List<Page> AutoPages()
        {
            var pages = new List<Page>();
            foreach (var pi in IL2CPPChainloader.Instance.Plugins.Values)
            {
                // Skips plugins without a BasePlugin instance or without a config.
                if (pi?.Instance is not BasePlugin plugin || plugin.Config == null) continue;

                // Entries grouped by section. names keeps sections in the order first met, and seq
                // is the enumeration position used to break ties.
                var rows = new Dictionary<string, List<(ConfigEntryBase entry, int order, int seq)>>();
                var names = new List<string>();
                int seq = 0;
                foreach (var kv in plugin.Config)
                {
                    var e = kv.Value; var sec = kv.Key.Section;
                    // Hidden entries and sections for which Menu.IsClaimed holds are left out; a
                    // section left with no entries gets no header.
                    if (e == null || Hidden(e) || Menu.IsClaimed(sec)) continue;
                    if (!rows.TryGetValue(sec, out var l)) { rows[sec] = l = new(); names.Add(sec); }
                    l.Add((e, Order(e), seq++));
                }
                // Falls back to the GUID, then "?".
                string title = pi.Metadata?.Name ?? pi.Metadata?.GUID ?? "?";
                // The page id keys the mod's keybinds; the mod GUID keeps its binds apart from
                // another mod that reuses the same plugin name.
                var page = new Page("auto:" + (pi.Metadata?.GUID ?? title), () => title);

                foreach (var section in names)
                {
                    var es = rows[section];
                    // Sorted by descending Order, then by seq. Entries tagged 0, -1, -2 list in
                    // that order; untagged entries count as 0 and come before any negative one,
                    // and ties keep enumeration order.
                    es.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order)
                                                         : a.seq.CompareTo(b.seq));
                    var items = new List<Item>();
                    foreach (var t in es)
                    {
                        // Entries whose type has no control are dropped here.
                        var it = ItemFor(From(t.entry), null);
                        if (it != null) items.Add(it);
                    }
                    // A section with no usable rows adds neither a header nor rows.
                    if (items.Count == 0) continue;

                    // Counts every section seen, so a header still shows when the only other
                    // section was dropped.
                    // The header reads the section's Category tag (a MelonPreferences category's
                    // display name) when its first entry has one, else the section name.
                    string head = Tag<string>(es[0].entry, "Category") is { Length: > 0 } c ? c : section;
                    if (names.Count > 1) page.AddQuiet(new HeaderItem { Label = () => head });
                    foreach (var it in items) page.AddQuiet(it);
                }
                // A mod with keybinds gets them on its page, even without a visible config row.
                // Added quietly like the rows above, so building the page doesn't move Menu.Version.
                if (Keybinds.Of(page.Id).Count > 0)
                    page.Keybinds(page.Id, null, false);
                // A mod with nothing to show gets no page.
                if (page.Items.Count > 0) pages.Add(page);
            }
            return pages;
        }
    }
}
