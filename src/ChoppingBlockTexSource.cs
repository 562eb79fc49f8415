/*
 * Resolves a shape's texture codes to block-atlas positions from one of two log textures.
 * GetOrCreate returns an existing atlas entry, or else loads the asset and inserts it. If the
 * asset is absent or insertion fails, it logs once per path and returns the unknown-texture
 * position.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

// texture codes starting with M2 take the end texture, all others the bark texture
internal sealed class ChoppingBlockTexSource : ITexPositionSource
{
    /// <summary>
    /// Serves as a concurrent set shared by all instances, so each missing path is warned about
    /// once per process, even when looked up from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> warnedPaths = new ConcurrentDictionary<string, byte>();

    private readonly ICoreClientAPI capi;
    private readonly AssetLocation barkTex;
    private readonly AssetLocation endTex;
    private readonly string forLogging;

    public ChoppingBlockTexSource(ICoreClientAPI capi, AssetLocation barkTex, AssetLocation endTex, string forLogging)
    {
        this.capi = capi;
        this.barkTex = barkTex;
        this.endTex = endTex;
        this.forLogging = forLogging;
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    public TextureAtlasPosition this[string textureCode] =>
        GetOrCreate(capi, textureCode.StartsWith("M2", System.StringComparison.Ordinal) ? endTex : barkTex, forLogging);

    internal static TextureAtlasPosition GetOrCreate(ICoreClientAPI capi, AssetLocation path, string forLogging)
    {
        ITextureAtlasAPI atlas = capi.BlockTextureAtlas;
        TextureAtlasPosition found = atlas[path];
        if (found != null) return found;

        // The clone leaves path bare for the atlas key and the warning, while the lookup uses
        // textures/<path>.png. The bitmap is loaded only if the atlas needs to insert it.
        IAsset asset = capi.Assets.TryGet(path.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"));
        if (asset != null
            && atlas.GetOrInsertTexture(path, out _, out TextureAtlasPosition tp, () => asset.ToBitmap(capi)))
        {
            return tp;
        }

        if (warnedPaths.TryAdd(path.ToString(), 0))
        {
            capi.World.Logger.Warning(
                "[immersivewoodworking] chopping-block texture {0} ({1}) missing; using unknown.",
                path,
                forLogging);
        }

        return atlas.UnknownTexturePosition;
    }
}
