// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Rendering, sound and GUI draw nothing here: the interfaces are for a host to implement, the classes are plain no-ops.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    new IClientEventAPI Event { get; }
    IClientNetworkAPI Network { get; }
    IRenderAPI Render { get; }
    ITesselatorAPI Tesselator { get; }
    ITesselatorManager TesselatorManager { get; }
    ITextureAtlasAPI BlockTextureAtlas { get; }
    void TriggerIngameError(object sender, string errorCode, string text);
}

public interface IClientPlayer : IPlayer
{
    BlockSelection CurrentBlockSelection { get; }
    void TriggerFpAnimation(EnumHandInteract anim);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
    ILoadedSound LoadSound(SoundParams param);
}

public interface IClientEventAPI : IEventAPI
{
    event Action LevelFinalize;
    event Action<BlockPos, Block> BlockChanged;
    void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
}

// Called by the client's render loop for each stage it was registered for.
public interface IRenderer
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

/// <summary>
/// Only three stages exist here, so their numbers do not match the game's enum, which has stages
/// before Opaque.
/// </summary>
public enum EnumRenderStage { Opaque, ShadowFar, ShadowNear }
public enum EnumChunkRenderPass { BlendNoCull }

public interface IRenderAPI
{
    FrustumCulling DefaultFrustumCuller { get; }
    float[] CameraMatrixOriginf { get; }
    float[] CurrentProjectionMatrix { get; }
    float[] CurrentModelviewMatrix { get; }
    IShaderProgram CurrentActiveShader { get; }
    MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
    void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName);
    void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture);
    void GlDisableCullFace();
    void GlEnableCullFace();
    IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
}

// Culls nothing: every sphere counts as in view.
public class FrustumCulling
{
    public bool SphereInFrustum(double x, double y, double z, double radius) => true;
}

public interface IShaderProgram
{
    void Uniform(string uniformName, float x, float y, float z);
    void UniformMatrix(string uniformName, float[] matrix);
    void Stop();
}

public interface IStandardShaderProgram : IShaderProgram
{
    float[] ModelMatrix { set; }
    float[] ViewMatrix { set; }
    float[] ProjectionMatrix { set; }
}

public class MultiTextureMeshRef
{
    public void Dispose() { }
}

public class LoadedTexture
{
    public LoadedTexture(ICoreClientAPI capi) { }
}

public class ItemRenderInfo
{
    public MultiTextureMeshRef ModelRef;
}

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data, int lodlevel = 1);
}

public interface ITesselatorAPI
{
    void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null);
    void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata);
    void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource);
    void TesselateBlock(Block block, out MeshData modeldata);
    ITexPositionSource GetTextureSource(Block block);
}

public interface ITesselatorManager
{
    Shape GetCachedShape(AssetLocation location);
}

public interface ITexPositionSource
{
    TextureAtlasPosition this[string textureCode] { get; }
}

public class TextureAtlasPosition { }

public delegate IBitmap CreateBitmapDelegate();

public interface ITextureAtlasAPI
{
    TextureAtlasPosition this[AssetLocation textureLocation] { get; }
    Size2i Size { get; }
    TextureAtlasPosition UnknownTexturePosition { get; }
    bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateBitmapDelegate onCreate = null, float alphaTest = 0f);
    int GetRandomColor(TextureAtlasPosition texPos, int rndIndex);
}

public interface ITextureLocationDictionary { }

// Vertex positions only (x, y, z per vertex) and one render pass per face; transforms move the positions.
public class MeshData
{
    public float[] xyz;
    public int VerticesCount;
    public short[] RenderPassesAndExtraBits;
    public int RenderPassCount;

    /// <summary>
    /// capacityIndices and the with- flags are ignored, and only positions are allocated. The
    /// game's MeshData also allocates indices, UVs, colours and flags from them.
    /// </summary>
    public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
    {
        xyz = new float[Math.Max(0, capacityVertices) * 3];
        RenderPassesAndExtraBits = new short[0];
    }

    public MeshData Clone()
    {
        var copy = (MeshData)MemberwiseClone();
        copy.xyz = (float[])xyz?.Clone();
        copy.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits?.Clone();
        return copy;
    }

    public void AddMeshData(MeshData data)
    {
        if (data == null) return;
        xyz = Append(xyz, VerticesCount * 3, data.xyz, data.VerticesCount * 3);
        VerticesCount += data.VerticesCount;
        RenderPassesAndExtraBits = Append(RenderPassesAndExtraBits, RenderPassCount, data.RenderPassesAndExtraBits, data.RenderPassCount);
        RenderPassCount += data.RenderPassCount;
    }

    public MeshData Translate(float x, float y, float z)
    {
        for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
        return this;
    }

    public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
    {
        for (int i = 0; i < VerticesCount; i++)
        {
            xyz[i * 3] = origin.X + (xyz[i * 3] - origin.X) * scaleX;
            xyz[i * 3 + 1] = origin.Y + (xyz[i * 3 + 1] - origin.Y) * scaleY;
            xyz[i * 3 + 2] = origin.Z + (xyz[i * 3 + 2] - origin.Z) * scaleZ;
        }
        return this;
    }

    // Rotates about the origin point, around X first, then Y, then Z (radians).
    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => Rotate(origin.X, origin.Y, origin.Z, radX, radY, radZ);

    // Rotates about the point (0, 0, 0).
    public MeshData Rotate(float radX, float radY, float radZ) => Rotate(0f, 0f, 0f, radX, radY, radZ);

    MeshData Rotate(float ox, float oy, float oz, float radX, float radY, float radZ)
    {
        float cx = MathF.Cos(radX), sx = MathF.Sin(radX), cy = MathF.Cos(radY), sy = MathF.Sin(radY), cz = MathF.Cos(radZ), sz = MathF.Sin(radZ);
        for (int i = 0; i < VerticesCount; i++)
        {
            float x = xyz[i * 3] - ox, y = xyz[i * 3 + 1] - oy, z = xyz[i * 3 + 2] - oz, t;
            t = y * cx - z * sx; z = y * sx + z * cx; y = t;
            t = x * cy + z * sy; z = -x * sy + z * cy; x = t;
            t = x * cz - y * sz; y = x * sz + y * cz; x = t;
            xyz[i * 3] = x + ox; xyz[i * 3 + 1] = y + oy; xyz[i * 3 + 2] = z + oz;
        }
        return this;
    }

    static T[] Append<T>(T[] into, int used, T[] from, int count)
    {
        if (count <= 0 || from == null) return into;
        var result = into != null && into.Length >= used + count ? into : new T[used + count];
        if (into != null && result != into) Array.Copy(into, result, used);
        Array.Copy(from, 0, result, used, count);
        return result;
    }
}

public interface ILoadedSound
{
    bool IsDisposed { get; }
    bool IsPlaying { get; }
    bool HasStopped { get; }
    void Start();
    void Stop();
    void Dispose();
    void SetVolume(float val);
    void SetPosition(float x, float y, float z);
    void FadeTo(float newVolume, float duration, Action<ILoadedSound> onFaded);
    void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
    void FadeOutAndStop(float seconds);
}

public class SoundParams
{
    public AssetLocation Location;
    public bool ShouldLoop;
    public bool DisposeOnFinish;
    public bool RelativePosition;
    public Vec3f Position;
    public float Volume;
    public float Range;
}

public class WorldInteraction
{
    public string ActionLangCode;
    public EnumMouseButton MouseButton;
    public string HotKeyCode;
    public string[] HotKeyCodes;
    public ItemStack[] Itemstacks;
}

/// <summary>
/// Right is 1 here. In the game's enum, Middle sits between Left and Right, so Right has another
/// number.
/// </summary>
public enum EnumMouseButton { Left, Right }

// Packs colour channels into one int, red in the lowest byte: bytes r, g, b, a.
public static class ColorUtil
{
    public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
}

// Handbook text components draw nothing; they keep what they show, so a host can print it.
public abstract class RichTextComponentBase { }

public class RichTextComponent : RichTextComponentBase
{
    public string DisplayText;
    public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font) { DisplayText = displayText; }
}

public class ClearFloatTextComponent : RichTextComponentBase
{
    public ClearFloatTextComponent(ICoreClientAPI api, float unScaleMarginTop) { }
}

public class SlideshowItemstackTextComponent : RichTextComponentBase
{
    public ItemStack[] Itemstacks;
    public SlideshowItemstackTextComponent(ICoreClientAPI capi, ItemStack[] itemstacks, double unscaledSize, EnumFloat floatType, Action<ItemStack> onStackClicked) { Itemstacks = itemstacks; }
}

public enum EnumFloat { Inline }

public class CairoFont
{
    public static CairoFont WhiteSmallText() => new CairoFont();
}
