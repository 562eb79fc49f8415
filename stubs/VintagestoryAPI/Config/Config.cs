// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Vintagestory.API.Config;

public static class GlobalConstants
{
    public const string backpackInvClassName = "backpack";
    public static float OverallSpeedMultiplier = 1f;
}

// Translations per language code, keyed "domain:key"; a key given without a domain is in the "game" domain.
// A host fills them with Load. Lookups of a key no table holds give back the key. The tables are shared by every
// game in the process (several at once in a test run), so they take concurrent loads.
public static class Lang
{
    const string DefaultLanguage = "en";
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> byLanguage = new();

    // Adds (or replaces) translations of one language; keys without a domain go to "game".
    public static void Load(IDictionary<string, string> translations, string languageCode = DefaultLanguage)
    {
        var table = byLanguage.GetOrAdd(languageCode, _ => new ConcurrentDictionary<string, string>());
        foreach (var kv in translations) table[WithDomain(kv.Key)] = kv.Value;
    }

    public static string Get(string key, params object[] args) => GetL(DefaultLanguage, key, args);
    public static string GetL(string langcode, string key, params object[] args) => Format(Lookup(langcode, key) ?? key, args);
    public static string GetIfExists(string key, params object[] args) { string value = Lookup(DefaultLanguage, key); return value == null ? null : Format(value, args); }

    // Like Get, but a key not found exactly may match an entry whose key holds "*" wildcards.
    public static string GetMatching(string key, params object[] args)
    {
        string value = Lookup(DefaultLanguage, key);
        if (value == null && byLanguage.TryGetValue(DefaultLanguage, out var table))
        {
            string full = WithDomain(key);
            foreach (var kv in table)
            {
                if (!kv.Key.Contains('*')) continue;
                if (Regex.IsMatch(full, "^" + Regex.Escape(kv.Key).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)) { value = kv.Value; break; }
            }
        }
        return Format(value ?? key, args);
    }

    static string WithDomain(string key) => key.Contains(':') ? key : "game:" + key;
    static string Lookup(string langcode, string key)
    {
        if (key == null) return null;
        string full = WithDomain(key);
        if (langcode != null && byLanguage.TryGetValue(langcode, out var table) && table.TryGetValue(full, out var value)) return value;
        if (langcode != DefaultLanguage && byLanguage.TryGetValue(DefaultLanguage, out table) && table.TryGetValue(full, out value)) return value;
        return null;
    }
    static string Format(string value, object[] args)
    {
        if (args == null || args.Length == 0) return value;
        try { return string.Format(value, args); } catch (FormatException) { return value; }
    }
}
