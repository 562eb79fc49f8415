// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;

namespace Vintagestory.API.Util;

public static class ArrayExtensions
{
    // A new array: the elements of array followed by value / by elements (a null array counts as empty).
    public static T[] Append<T>(this T[] array, T value)
    {
        array ??= Array.Empty<T>();
        var result = new T[array.Length + 1];
        Array.Copy(array, result, array.Length);
        result[array.Length] = value;
        return result;
    }
    public static T[] Append<T>(this T[] array, params T[] elements)
    {
        array ??= Array.Empty<T>();
        elements ??= Array.Empty<T>();
        var result = new T[array.Length + elements.Length];
        Array.Copy(array, result, array.Length);
        Array.Copy(elements, 0, result, array.Length, elements.Length);
        return result;
    }
}
