// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Attribute values live in memory; a "saved" tree is the tree object itself.
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// This stub has only value reading and cloning, while the game's IAttribute also writes and reads
/// its value as bytes and has an attribute id.
/// </summary>
public interface IAttribute
{
    object GetValue();
    IAttribute Clone();
}

public abstract class ScalarAttribute<T> : IAttribute
{
    public T value;
    public object GetValue() => value;
    public abstract IAttribute Clone();
}

public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int value) { this.value = value; } public override IAttribute Clone() => new IntAttribute(value); }
public class LongAttribute : ScalarAttribute<long> { public LongAttribute(long value) { this.value = value; } public override IAttribute Clone() => new LongAttribute(value); }
public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute(float value) { this.value = value; } public override IAttribute Clone() => new FloatAttribute(value); }
public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute(double value) { this.value = value; } public override IAttribute Clone() => new DoubleAttribute(value); }
public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute(bool value) { this.value = value; } public override IAttribute Clone() => new BoolAttribute(value); }
public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string value) { this.value = value; } public override IAttribute Clone() => new StringAttribute(value); }
public class FloatArrayAttribute : ScalarAttribute<float[]> { public FloatArrayAttribute(float[] value) { this.value = value; } public override IAttribute Clone() => new FloatArrayAttribute((float[])value?.Clone()); }
public class ItemstackAttribute : ScalarAttribute<ItemStack> { public ItemstackAttribute(ItemStack value) { this.value = value; } public override IAttribute Clone() => new ItemstackAttribute(value?.Clone()); }

internal static class AttributeCompare
{
    // Deep value equality of two attributes (trees by keys and values, arrays by elements, stacks by kind, size and attributes).
    public static bool ValueEquals(IAttribute a, IAttribute b)
    {
        if (a == null || b == null) return a == b;
        if (a.GetType() != b.GetType()) return false;
        switch (a)
        {
            case TreeAttribute ta:
                var tb = (TreeAttribute)b;
                if (ta.attributes.Count != tb.attributes.Count) return false;
                foreach (var kv in ta.attributes) if (!tb.attributes.TryGetValue(kv.Key, out var other) || !ValueEquals(kv.Value, other)) return false;
                return true;
            case FloatArrayAttribute fa:
                var fb = (FloatArrayAttribute)b;
                return fa.value == null ? fb.value == null : fb.value != null && fa.value.SequenceEqual(fb.value);
            case ItemstackAttribute sa:
                var sb = ((ItemstackAttribute)b).value;
                return sa.value == null ? sb == null : sb != null && sa.value.StackSize == sb.StackSize && sa.value.SameKindAs(sb);
            default:
                return Equals(a.GetValue(), b.GetValue());
        }
    }
}
