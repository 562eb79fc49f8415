// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Shapes and particles are plain data here; a shape is read from its JSON asset, nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public class Shape
{
    public ShapeElement[] Elements;
    public Dictionary<string, AssetLocation> Textures;
    public Animation[] Animations;

    // The shape's JSON asset (domain:shapes/....json), or null when there is none.
    public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath)?.ToObject<Shape>();

    // Nothing to resolve: elements carry no parent/animation references in the stand-in.
    public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) { }

    // Deep copy of the element tree (faces included), the texture map and the animations.
    public Shape Clone() => new Shape
    {
        Elements = CloneElements(Elements),
        Textures = Textures == null ? null : new Dictionary<string, AssetLocation>(Textures),
        Animations = Animations?.Select(a => a?.Clone()).ToArray(),
    };

    static ShapeElement[] CloneElements(ShapeElement[] els) => els?.Select(e => e == null ? null : new ShapeElement
    {
        Name = e.Name,
        FacesResolved = (ShapeElementFace[])e.FacesResolved?.Clone(),
        Children = CloneElements(e.Children),
    }).ToArray();
}

public class ShapeElement
{
    public string Name;
    public ShapeElement[] Children;
    public ShapeElementFace[] FacesResolved;
}

public class ShapeElementFace { }

public class Animation
{
    public string Code;
    public AnimationKeyFrame[] KeyFrames;
    public Animation Clone() { var copy = (Animation)MemberwiseClone(); copy.KeyFrames = (AnimationKeyFrame[])KeyFrames?.Clone(); return copy; }
}

public class AnimationKeyFrame
{
    public int Frame;
}

public enum EnumAxis { X, Y, Z }

public enum EnumHandInteract { HeldItemInteract }

public interface IBitmap { }

public enum EnumParticleModel { Quad }

// Particle emission settings: data only (the mod's fields). Max values given to the constructor become Add = Max - Min;
// gravity, size and model only matter for drawing and are not kept.
public class SimpleParticleProperties
{
    public float MinQuantity;
    public float AddQuantity;
    public int Color;
    public Vec3d MinPos;
    public Vec3d AddPos;
    public Vec3f MinVelocity;
    public Vec3f AddVelocity;
    public float LifeLength;
    public bool WithTerrainCollision;
    public bool WindAffected;
    public float WindAffectednes;
    public Block ColorByBlock;

    public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity,
        float lifeLength, float gravityEffect, float minSize, float maxSize, EnumParticleModel model)
    {
        MinQuantity = minQuantity;
        AddQuantity = maxQuantity - minQuantity;
        Color = color;
        MinPos = minPos;
        AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
        MinVelocity = minVelocity;
        AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
        LifeLength = lifeLength;
    }
}
