/*
 * Renders a tar pot item from one shared shape, choosing two clay-pot textures from the item's
 * variant and the stack's attributes. ReceiverTex and PerforatedTex feed SealedMesh. GenMesh uses
 * that mesh for container displays, and OnBeforeRender uploads it and caches it per texture pair
 * for hands and slots. GetMeshCacheKey is built from the same pair, so the cached mesh changes
 * whenever a texture choice does. OnUnloaded disposes the held meshes, and the handbook maps every
 * stack to one page per sealed or fired state.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    // The sealed or fired tar pot item, rendered from the combined pot shape with
    // its perforated and receiver textures.
    public class ItemTarPot : Item, IContainedMeshSource, IHandBookPageCodeProvider
    {
        private static readonly AssetLocation PotShape = new AssetLocation("immersivewoodworking", "shapes/block/pot-combined.json");

        /// <summary>
        /// This is null outside the client, where no mesh is built.
        /// </summary>
        ICoreClientAPI capi;

        private readonly Dictionary<string, MultiTextureMeshRef> heldMeshes
            = new Dictionary<string, MultiTextureMeshRef>();

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            capi = api as ICoreClientAPI;
        }

        // Fired pots, and stacks flagged `recvDirty`, wear the dirty receiver texture.
        private bool IsFired => LastCodePart() == "fired";

        private AssetLocation ReceiverTex(ItemStack stack)
        {
            bool dirty = IsFired || (stack?.Attributes.GetBool("recvDirty") ?? false);
            // For example, color "red" on a fired pot gives "block/clay/pot/dirtyred". An item
            // without a color variant falls back to "blue".
            return new AssetLocation("game", "block/clay/pot/" + (dirty ? "dirty" : "") + (Variant?["color"] ?? "blue"));
        }

        // Texture of the perforated casing, from the `perfcolor` variant.
        private AssetLocation PerforatedTex()
        {
            return new AssetLocation("game", "block/clay/pot/" + (Variant?["perfcolor"] ?? "blue"));
        }

        private MeshData SealedMesh(ICoreClientAPI capi, ItemStack stack)
        {
            var perforated = PerforatedTex();
            return TarRig.PotMesh(capi, PotShape, perforated, ReceiverTex(stack), 0, true, perforated);
        }

        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        {
            // Without a client API, or when no mesh is built, an empty mesh is returned instead of
            // null.
            var mesh = capi == null ? null : SealedMesh(capi, slot.Itemstack);
            return mesh == null ? new MeshData(4, 3) : mesh.Clone();
        }

        public string GetMeshCacheKey(ItemSlot slot)
        {
            return "iw-tarpot-sealed|" + PerforatedTex() + "|" + ReceiverTex(slot.Itemstack);
        }

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);

            string key = PerforatedTex() + "|" + ReceiverTex(itemstack);
            MultiTextureMeshRef mesh;
            if (!heldMeshes.TryGetValue(key, out mesh))
            {
                var data = SealedMesh(capi, itemstack);
                // A failed build is cached as null so it is not retried for this key, and the
                // render keeps the base model.
                mesh = data == null ? null : capi.Render.UploadMultiTextureMesh(data);
                heldMeshes[key] = mesh;
            }
            if (mesh != null) renderinfo.ModelRef = mesh;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            // Cached entries can be null, so the dispose is conditional.
            foreach (var mesh in heldMeshes.Values) mesh?.Dispose();
            heldMeshes.Clear();
            base.OnUnloaded(api);
        }

        // Every variant shares the blue handbook page for its sealed or fired state.
        public string HandbookPageCodeForStack(IWorldAccessor world, ItemStack stack)
        {
            return "item-" + Code.Domain + ":tarpot-blue-blue-" + (IsFired ? "fired" : "sealed");
        }
    }
}
