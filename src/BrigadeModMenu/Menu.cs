using System;
using System.Collections.Generic;

namespace BrigadeModMenu;

/// <summary>The mods' pages. A mod gets its page here and fills it; open menus rebuild whenever
/// <see cref="Version"/> moves.</summary>
public static class Menu {
    private static readonly List<Page> Registered = new List<Page>();
    /// <summary>Config sections drawn by a mod's own page, left off the automatic pages.</summary>
    private static readonly HashSet<string> Claimed = new HashSet<string>();

    /// <summary>Moves on every change to a page or to the set of pages.</summary>
    public static int Version { get; internal set; } = 0;

    internal static IReadOnlyList<Page> Pages => Registered;

    /// <summary>The mod's page; a second call with the same id returns the same page.</summary>
    public static Page Register(string modId, Func<string> title) {
        if (string.IsNullOrEmpty(modId)) throw new ArgumentException("A page needs a mod id");
        Page? page = Registered.Find(p => p.Id == modId);
        if (page != null) return page;
        page = new Page(modId, title ?? (() => modId));
        Registered.Add(page);
        Version++;
        return page;
    }
    public static Page Register(string modId, string title) => Register(modId, () => title);

    internal static void HideCategory(string section) {
        if (Claimed.Add(section)) Version++;
    }

    internal static bool IsClaimed(string section) => Claimed.Contains(section);

    /// <summary>Open menus rebuild, for instance in a new language.</summary>
    internal static void Refresh() => Version++;
}
