// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Recipe ingredient matching by tags (used by the barrel recipes in GameContent.cs).
using System;
using System.Linq;

namespace Vintagestory.API.Common;

// Exact is the default (zero) value; the mod only tests for ByTags.
public enum EnumRecipeMatchType { Exact, ByTags }

// A tag condition made of alternatives: a tag set matches when it holds every tag of at least one alternative.
// Only tag sets (TagSet) can be tested; the condition is empty when it has no alternative.
public struct ComplexTagCondition<T>
{
    readonly T[] anyOf;

    public bool IsEmpty => anyOf == null || anyOf.Length == 0;

    public bool Matches(ref T tags)
    {
        if (IsEmpty || tags is not TagSet candidate || candidate.Ids == null) return false;
        foreach (T alternative in anyOf)
        {
            if (alternative is TagSet required && !required.IsEmpty && required.Ids.All(id => Array.IndexOf(candidate.Ids, id) >= 0)) return true;
        }
        return false;
    }
}
