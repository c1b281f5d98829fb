#nullable enable
using System;
using LocalizationManager;
using UnityEngine;

namespace SocialSystem.Localization;

/// <summary>
/// Tokens for every string the mod shows, through the LocalizationManager library.
/// </summary>
internal static class SocialLocalization
{
    public static event Action? Updated;

    /// <summary>Loads the translations and relays every language change.</summary>
    public static void Register()
    {
        Localizer.Load();
        // Each call adds another handler, so calling Register twice fires Updated twice per
        // language change.
        global::Localization.OnLanguageChange += () => Updated?.Invoke();
    }

    /// <summary>The value for a key, or the key itself when nothing is loaded.</summary>
    public static string T(string key)
        => global::Localization.instance != null ? global::Localization.instance.Localize("$" + key) : key;

    /// <summary>
    /// Filled with <c>string.Format</c> so a translation can reorder its parameters. A
    /// translation with a placeholder the caller did not supply shows unfilled rather
    /// than throwing in the middle of a menu.
    /// </summary>
    public static string Format(string key, params object?[] args)
    {
        string text = T(key);
        if (args == null || args.Length == 0) return text;
        // For example, "{0} joined {1}" given one argument throws FormatException and shows the
        // raw template instead.
        try { return string.Format(text, args); }
        catch (FormatException) { return text; }
    }
}
