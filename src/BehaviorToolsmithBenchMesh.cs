/*
 * Supplies the mesh shown for this item when it rests on a toolsmith workbench. GenMesh first
 * checks that the block at the given position is a toolsmith-domain block whose first code part is
 * workbench. It then loads a companion shape derived from the item's own shape path. Each of that
 * shape's texture names is mapped to the item's texture of the same name, or else to the shape's
 * own, and the result is tesselated. Shapes are shared through the object cache, and meshes are
 * keyed by item code.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    // When the item sits on a toolsmith workbench, the engine calls this
    // GenMesh: the item's "<shape-base>-toolsmith.json" shape is tesselated
    // with every texture taken from the item's own CompositeTexture of the
    // same name (or the shape's own texture otherwise).
    public class BehaviorToolsmithBenchMesh : CollectibleBehavior, IContainedMeshSource
    {
        private ICoreClientAPI capi;

        public BehaviorToolsmithBenchMesh(CollectibleObject collObj) : base(collObj) { }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Null on the server, which makes GenMesh return null there.
            capi = api as ICoreClientAPI;
        }

        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        {
            ICoreClientAPI clientApi = capi;
            if (clientApi == null || atBlockPos == null) return null;
            if (!IsToolsmithWorkbench(clientApi, atBlockPos)) return null;

            Shape shape = GetBenchShape(clientApi);
            if (shape == null) return null;

            ShapeTextureSource tex = new ShapeTextureSource(clientApi, shape, "iw-toolsmithbenchmesh:" + collObj.Code);
            Item item = collObj as Item;
            if (shape.Textures != null)
            {
                foreach (KeyValuePair<string, AssetLocation> entry in shape.Textures)
                {
                    // Example: a shape texture key "metal" uses the item's "metal"
                    // CompositeTexture when the item defines one; otherwise the shape's own asset
                    // location is wrapped in a new composite.
                    if (item?.Textures != null && item.Textures.TryGetValue(entry.Key, out CompositeTexture own))
                    {
                        tex.textures[entry.Key] = own;
                    }
                    // no item texture of the same name: plain composite from the shape's.
                    else tex.textures[entry.Key] = new CompositeTexture(entry.Value);
                }
            }
            clientApi.Tesselator.TesselateShape("iw-toolsmithbenchmesh", shape, out MeshData mesh, tex);
            return mesh;
        }

        public string GetMeshCacheKey(ItemSlot slot)
        {
            // Keyed only by collectible code, so every stack of the same item shares one cached
            // mesh regardless of its attributes.
            return slot.Itemstack.Collectible.Code.ToString();
        }

        private static bool IsToolsmithWorkbench(ICoreClientAPI capi, BlockPos pos)
        {
            Block block = capi.World.BlockAccessor.GetBlock(pos);
            if (block == null || block.Code == null) return false;
            return block.Code.Domain == "toolsmith"
                && block.FirstCodePart(0) == "workbench";
        }

        // <item-base>-toolsmith.json, ObjectCache-shared by all pieces.
        private Shape GetBenchShape(ICoreClientAPI capi)
        {
            AssetLocation itemBase = (collObj as Item)?.Shape?.Base;
            if (itemBase == null) return null;
            // Example: a shape base of game:item/tool/axe becomes
            // game:shapes/item/tool/axe-toolsmith.json.
            AssetLocation shapeAsset = new AssetLocation(itemBase.Domain, "shapes/" + itemBase.Path + "-toolsmith.json");
            return ObjectCacheUtil.GetOrCreate(capi, "iw-toolsmithbenchshape-" + shapeAsset, () =>
            {
                // References are resolved inside the factory, once per asset, so the cached shape
                // is ready for tesselation.
                Shape shape = Shape.TryGet(capi, shapeAsset);
                shape?.ResolveReferences(capi.Logger, shapeAsset.ToShortString());
                return shape;
            });
        }
    }
}
