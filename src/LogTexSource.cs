using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

// A texture source that gives the sawmill a log's own bark, not a borrowed texture.
internal sealed class LogTexSource : ITexPositionSource
{
    private readonly ICoreClientAPI capi;
    private readonly AssetLocation sideTex;
    private readonly AssetLocation endTex;
    private readonly AssetLocation innerTex;
    private readonly string forLogging;

    public LogTexSource(ICoreClientAPI capi, AssetLocation sideTex, AssetLocation endTex, AssetLocation innerTex, string forLogging)
    {
        this.capi = capi;
        this.sideTex = sideTex;
        this.endTex = endTex;
        this.innerTex = innerTex;
        this.forLogging = forLogging;
    }

    // Builds the texture source for a log block of the given kind and wood species.
    public static LogTexSource ForLog(ICoreClientAPI capi, Block logBlock, SawInput kind, string wood)
    {
        // Logs without a code fall back to the base game domain; the code string is also reused in
        // the missing-texture warning.
        string domain = logBlock.Code?.Domain ?? "game";
        AssetLocation side, end;
        // Only a debarked log swaps both faces; every other kind gets bark on the sides and the
        // bark-ringed trunk end.
        if (kind == SawInput.DebarkedLog)
        {
            side = WoodTex(capi, domain, "block/wood/debarked/" + wood);
            end = WoodTex(capi, domain, "block/wood/treetrunk/debarked/" + wood);
        }
        else
        {
            side = WoodTex(capi, domain, "block/wood/bark/" + wood);
            end = WoodTex(capi, domain, "block/wood/treetrunk/" + wood);
        }
        // The inner wood always uses the debarked texture.
        AssetLocation inner = WoodTex(capi, domain, "block/wood/debarked/" + wood);
        return new LogTexSource(capi, side, end, inner, logBlock.Code?.ToString() ?? wood);
    }

    // Uses the texture from the log's own domain if it exists there, otherwise the one from the base game.
    private static AssetLocation WoodTex(ICoreClientAPI capi, string domain, string path)
    {
        // The existence check needs the full asset path (prefixed with "textures/" and ending in
        // ".png"), but the returned location keeps the short texture form the atlas expects.
        var own = new AssetLocation(domain, path);
        if (capi.Assets.TryGet(own.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), loadAsset: true) != null)
            return own;
        // The base game fallback is not checked here; if it is missing too, GetOrCreate moves on
        // to the other candidates.
        return new AssetLocation("game", path);
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    // Which candidate comes first depends on the texture code the model asks for.
    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            // Ordinal prefix match, so a model code such as "wood_corner2" is also treated as the
            // trunk end.
            if (textureCode.StartsWith("wood_corner", StringComparison.Ordinal))
                return GetOrCreate(endTex, sideTex, innerTex); // the end of the trunk

            if (textureCode.StartsWith("debarked", StringComparison.Ordinal))
                return GetOrCreate(innerTex, sideTex, endTex); // the inner wood

            return GetOrCreate(sideTex, endTex, innerTex); // the outside, bark
        }
    }

    /// <summary>
    /// Tries each candidate in order: first the atlas, then loading the png into the atlas. The
    /// first hit wins, so a missing texture falls back to another face of the same species.
    /// </summary>
    private TextureAtlasPosition GetOrCreate(params AssetLocation[] candidates)
    {
        ITextureAtlasAPI atlas = capi.BlockTextureAtlas;
        foreach (AssetLocation location in candidates)
        {
            TextureAtlasPosition tp = atlas[location];
            if (tp != null)
                return tp;

            IAsset texAsset = capi.Assets.TryGet(location.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), loadAsset: true);
            if (texAsset != null
                && atlas.GetOrInsertTexture(location, out _, out tp, () => texAsset.ToBitmap(capi), 0f))
                return tp;
        }

        // The warning names the preferred candidate, because that is the texture the model
        // actually asked for.
        AssetLocation missing = candidates[0];
        // Warn only once per missing texture.
        if (warnedPaths.TryAdd(missing.ToString(), 0))
            capi.World.Logger.Warning("[immersivewoodworking] sawn-log texture {0} ({1}) missing, and so is every other texture of that species; using unknown.", missing, forLogging);
        return atlas.UnknownTexturePosition;
    }

    /// <summary>
    /// Static, so a texture is warned about at most once per process across all machines and
    /// worlds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> warnedPaths = new();
}
