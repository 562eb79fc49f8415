/*
 * Looks up atlas positions for an item's shape textures when the item is tesselated on a chopping
 * surface. Each texture code is resolved to an asset location, then found in or inserted into the
 * block atlas. A warning is logged when insertion fails.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    // Resolves the shape-declared textures of an item shown on a chopping surface
    // against the block atlas; a texture that cannot be inserted returns
    // `UnknownTexturePosition`.
    internal sealed class LaidContentItemTexSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly Item item;
        private readonly Shape shape;

        public LaidContentItemTexSource(ICoreClientAPI capi, Item item)
        {
            this.capi = capi;
            this.item = item;
            // Only the shape's base file is read, for its texture table. An item without a base
            // shape leaves this null and skips that lookup step.
            shape = item.Shape?.Base is AssetLocation baseLoc ? capi.TesselatorManager.GetCachedShape(baseLoc) : null;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                AssetLocation textureLoc = null;
                var textures = item.Textures;
                // Resolution order is the item's own entry for the code, then its `all` entry,
                // then the shape's table, and last the code itself read as an asset location.
                if (textures != null && textures.TryGetValue(textureCode, out var ct)) textureLoc = ct.Baked.BakedName;
                // Otherwise fall back to the item's `all` texture.
                else if (textures != null && textures.TryGetValue("all", out ct)) textureLoc = ct.Baked.BakedName;

                if (textureLoc == null)
                {
                    shape?.Textures.TryGetValue(textureCode, out textureLoc);
                }

                if (textureLoc == null) textureLoc = new AssetLocation(textureCode);

                return GetOrCreateTexPos(textureLoc);
            }
        }

        private TextureAtlasPosition GetOrCreateTexPos(AssetLocation texturePath)
        {
            var textureAtlas = capi.BlockTextureAtlas;
            var texPos = textureAtlas[texturePath];
            if (texPos != null) return texPos;

            // Textures not yet in the atlas are added on demand.
            if (textureAtlas.GetOrInsertTexture(texturePath, out _, out var texPosition)) return texPosition;

            capi.World.Logger.Warning("[immersivewoodworking] no block-atlas texture {0} for item {1} displayed on a chopping surface.", texturePath, item.Code);
            return textureAtlas.UnknownTexturePosition;
        }
    }
}
