// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// This stub has only the members the mod calls, while the game's ITreeAttribute also has others,
/// such as GetLong, SetLong and RemoveAttribute.
/// </summary>
public interface ITreeAttribute : IAttribute
{
    IAttribute this[string key] { get; set; }
    bool HasAttribute(string key);
    int GetInt(string key, int defaultValue = 0);
    void SetInt(string key, int value);
    float GetFloat(string key, float defaultValue = 0f);
    void SetFloat(string key, float value);
    double GetDouble(string key, double defaultValue = 0.0);
    void SetDouble(string key, double value);
    bool GetBool(string key, bool defaultValue = false);
    void SetBool(string key, bool value);
    string GetString(string key, string defaultValue = null);
    void SetString(string key, string value);
    ItemStack GetItemstack(string key, ItemStack defaultValue = null);
    void SetItemstack(string key, ItemStack itemstack);
    ITreeAttribute GetTreeAttribute(string key);
}

// Keyed attributes. Numeric getters read any numeric attribute kind; other getters want their own kind,
// and a missing key or another kind gives the default.
public class TreeAttribute : ITreeAttribute
{
    internal readonly Dictionary<string, IAttribute> attributes = new();

    public IAttribute this[string key]
    {
        get => attributes.TryGetValue(key, out var a) ? a : null;
        set { if (value == null) attributes.Remove(key); else attributes[key] = value; }
    }
    public bool HasAttribute(string key) => attributes.ContainsKey(key);

    public int GetInt(string key, int defaultValue = 0) => this[key] switch
    {
        IntAttribute a => a.value, LongAttribute a => (int)a.value, FloatAttribute a => (int)a.value, DoubleAttribute a => (int)a.value, _ => defaultValue
    };
    public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
    public float GetFloat(string key, float defaultValue = 0f) => this[key] switch
    {
        FloatAttribute a => a.value, DoubleAttribute a => (float)a.value, IntAttribute a => a.value, LongAttribute a => a.value, _ => defaultValue
    };
    public void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
    public double GetDouble(string key, double defaultValue = 0.0) => this[key] switch
    {
        DoubleAttribute a => a.value, FloatAttribute a => a.value, IntAttribute a => a.value, LongAttribute a => a.value, _ => defaultValue
    };
    public void SetDouble(string key, double value) => attributes[key] = new DoubleAttribute(value);
    public bool GetBool(string key, bool defaultValue = false) => this[key] is BoolAttribute a ? a.value : defaultValue;
    public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
    public string GetString(string key, string defaultValue = null) => this[key] is StringAttribute a && a.value != null ? a.value : defaultValue;
    public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
    public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => this[key] is ItemstackAttribute a && a.value != null ? a.value : defaultValue;
    public void SetItemstack(string key, ItemStack itemstack) => attributes[key] = new ItemstackAttribute(itemstack);
    public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

    public object GetValue() => this;
    public IAttribute Clone()
    {
        var copy = new TreeAttribute();
        foreach (var kv in attributes) copy.attributes[kv.Key] = kv.Value.Clone();
        return copy;
    }
}
