using Vintagestory.API.Common;

namespace ImmersiveWoodworking;

// code parts straight off the AssetLocation path, no per-query string garbage
internal static class CodeParts
{
    // true when code.Path has part `index` exactly equal to value
    internal static bool Is(AssetLocation code, int index, string value)
    {
        string path = code?.Path;
        if (path == null || !TryPart(path, index, out int start, out int len)) return false;
        // The length check first makes this an exact match, not a prefix match.
        return len == value.Length && string.CompareOrdinal(path, start, value, 0, len) == 0;
    }

    // true when code.Path has part `index` exactly equal to any of the given values
    internal static bool IsAny(AssetLocation code, int index, string[] values)
    {
        string path = code?.Path;
        if (path == null || !TryPart(path, index, out int start, out int len)) return false;
        foreach (string value in values)
        {
            if (len == value.Length && string.CompareOrdinal(path, start, value, 0, len) == 0) return true;
        }
        return false;
    }

    // true when code.Path has part `index` ending in suffix
    internal static bool EndsWith(AssetLocation code, int index, string suffix)
    {
        string path = code?.Path;
        if (path == null || !TryPart(path, index, out int start, out int len)) return false;
        // The suffix is compared at the end of the part; a suffix longer than the part never
        // matches.
        return len >= suffix.Length && string.CompareOrdinal(path, start + len - suffix.Length, suffix, 0, suffix.Length) == 0;
    }

    // true when the last part of code.Path is exactly value
    internal static bool IsLast(AssetLocation code, string value)
    {
        string path = code?.Path;
        if (path == null) return false;
        // With no dash, LastIndexOf gives -1, so start is 0 and the whole path is the last part.
        int start = path.LastIndexOf('-') + 1;
        int len = path.Length - start;
        return len == value.Length && string.CompareOrdinal(path, start, value, 0, len) == 0;
    }

    // last part of code.Path, or null
    internal static string Last(AssetLocation code)
    {
        string path = code?.Path;
        return path?.Substring(path.LastIndexOf('-') + 1);
    }

    // part `index` of code.Path, or null
    internal static string At(AssetLocation code, int index)
    {
        string path = code?.Path;
        if (path == null || !TryPart(path, index, out int start, out int len)) return null;
        return path.Substring(start, len);
    }

    /// <summary>
    /// Parts split on '-': for "a-bc-d", index 1 gives start 2, len 2. Past the last part it
    /// returns false; an empty part between two dashes gives len 0.
    /// </summary>
    private static bool TryPart(string path, int index, out int start, out int len)
    {
        start = 0;
        len = 0;
        for (int i = 0; i < index; i++)
        {
            int dash = path.IndexOf('-', start);
            if (dash < 0) return false;
            start = dash + 1;
        }

        int next = path.IndexOf('-', start);
        len = (next < 0 ? path.Length : next) - start;
        return true;
    }
}
