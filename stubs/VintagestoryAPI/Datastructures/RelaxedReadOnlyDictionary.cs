// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures;

// A read-only dictionary whose indexer gives the default value for a missing key instead of throwing.
public class RelaxedReadOnlyDictionary<TKey, TValue>
{
    readonly IDictionary<TKey, TValue> inner;
    public RelaxedReadOnlyDictionary(IDictionary<TKey, TValue> dict) { inner = dict; }
    public TValue this[TKey key] => key != null && inner.TryGetValue(key, out var value) ? value : default;
    public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
}
