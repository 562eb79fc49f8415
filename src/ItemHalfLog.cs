using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking
{
    public class ItemHalfLog : Item
    {
        // Object-cache key for the per-species held meshes.
        private const string HeldMeshCacheKey = "iwHalfLogHeldMeshes";

        private ImmersiveWoodworkingModSystem modSystem;

        // Debarked half-logs carry a `debarked` attribute; blocks placed from the
        // stack adopt the bark-free skin.
        internal const string DebarkedAttr = "debarked";
        private const string PreferredDefaultWood = "oak"; // when registered; else first in sorted species order

        // Fallback species for a stack without a `wood` attribute.
        // Resolved in OnLoaded after mod systems are ready.
        private string defaultWood;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Assigned before the creative stacks and default species are resolved, since both
            // read it.
            modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
            BuildCreativeStacks(api);
            ResolveDefaultWood();
        }

        // Whether blocks placed from `stack` adopt the bark-free skin.
        // Accepts null stack.
        internal static bool IsDebarked(ItemStack stack) => stack?.Attributes?.GetBool(DebarkedAttr) == true;

        internal static void StampDebarked(ItemStack stack, bool debarked)
        {
            // Only ever sets the flag; passing false leaves an existing flag in place.
            if (debarked) stack.Attributes.SetBool(DebarkedAttr, true);
        }

        // Half-logs of a non-combustible wood species do not burn.
        public override CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack itemstack, BlockPos pos)
        {
            string wood = itemstack?.Attributes?.GetString("wood");
            // The domain defaults to "game" when the stack has no woodDomain attribute.
            if (wood != null && modSystem != null && modSystem.IsNonCombustibleWood(wood, itemstack.Attributes.GetString("woodDomain", "game")))
                return null;

            return base.GetCombustibleProperties(world, itemstack, pos);
        }

        // Shows species + bark/debarked flavour instead of the generic
        // "Half-Log" when the stack carries a wood species.
        public override string GetHeldItemName(ItemStack itemStack)
        {
            string wood = itemStack.Attributes.GetString("wood");
            if (wood == null) return Lang.Get("immersivewoodworking:item-halflog");
            return HalfLogName(wood, itemStack.Attributes.GetString("woodDomain", "game"), IsDebarked(itemStack));
        }

        private static string HalfLogName(string wood, string woodDomain, bool debarked)
            => WoodName.InTemplate(debarked ? "immersivewoodworking:item-halflog-debarked-name" : "immersivewoodworking:item-halflog-name", wood, woodDomain);

        public override List<ItemStack> GetHandBookStacks(ICoreClientAPI capi)
        {
            return new List<ItemStack> { new ItemStack(this) };
        }

        // One creative stack per registered wood species, each carrying
        // `wood` / `woodDomain`.
        private void BuildCreativeStacks(ICoreAPI api)
        {
            var registered = modSystem.WoodSpecies;
            if (registered.Count == 0) return;

            var variants = new List<JsonItemStack>(registered.Count);
            foreach (var (woodCode, woodDomain) in registered)
            {
                var variant = new JsonItemStack
                {
                    Code = Code,
                    Type = EnumItemClass.Item,
                    Attributes = new JsonObject(new JObject
                    {
                        ["wood"] = woodCode,
                        ["woodDomain"] = woodDomain,
                    }),
                };
                // A species whose stack fails to resolve is dropped rather than listed.
                if (variant.Resolve(api.World, "immersivewoodworking half-log species"))
                    variants.Add(variant);
            }

            // With nothing resolved the item keeps its declared creative stacks.
            if (variants.Count == 0) return;

            CreativeInventoryStacks = new[]
            {
                new CreativeTabAndStackList
                {
                    Stacks = variants.ToArray(),
                    Tabs = new[] { "general", "items" },
                },
            };

            // Prevents the vanilla single-variant synthesis step.
            CreativeInventoryTabs = Array.Empty<string>();
        }

        // Held right-click on a block: places a half-log slab of the stack's species, oriented
        // from the selection. A missing slab block reports an in-game error on the client; a
        // failed placement surfaces its reason to the player.
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
            // Base handling wins; the slab is placed only when nothing else handled the click.
            if (handHandling != EnumHandHandling.NotHandled) return;
            // Only the first event of a hold acts, and clicks on entities are ignored.
            if (!firstEvent || blockSel == null || entitySel != null || slot?.Itemstack == null) return;

            IWorldAccessor world = byEntity?.World;
            if (!(byEntity is EntityPlayer playerEnt)) return;
            IPlayer player = playerEnt.Player;
            if (world == null || player == null) return;

            HalfLogState state = HalfLogPlacement.Select(blockSel, player);
            // A stack without a wood species places the default species, which is null when none
            // is registered.
            Block toPlace = BlockHalfLogSlab.Get(world, SpeciesToPlace(slot.Itemstack), BlockHalfLogSlab.SkinFor(IsDebarked(slot.Itemstack)), state.Rot, state.Run, state.Face);
            if (toPlace == null)
            {
                (world.Api as ICoreClientAPI)?.TriggerIngameError(this, "halflognoslab", Lang.Get("immersivewoodworking:ingameerror-halflog-noslab", slot.Itemstack.GetName()));
                return; // no slab block registered for this species
            }

            BlockSelection sel = blockSel.Clone();
            // A non-replaceable target shifts placement one block out along the clicked face.
            if (!world.BlockAccessor.GetBlock(blockSel.Position).IsReplacableBy(toPlace))
            {
                sel.Position.Add(blockSel.Face, 1);
                sel.DidOffset = true;
            }
            if (!world.BlockAccessor.IsValidPos(sel.Position)) return;
            // Dimension 0 positions at or above the map height are refused before any handling is
            // set.
            if (sel.Position.dimension == 0 && sel.Position.Y >= world.BlockAccessor.MapSizeY) return;

            // Decided on client and server alike so both agree on the handling.
            handHandling = EnumHandHandling.PreventDefaultAction;

            // The server owns the placement.
            if (world.Side != EnumAppSide.Server) return;

            // The claim check uses the offset position, which is where the block actually lands.
            if (!world.Claims.TryAccess(player, sel.Position, EnumBlockAccessFlags.BuildOrBreak)) return;
            IServerPlayer serverPlayer = player as IServerPlayer;
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative
                && world.BlockAccessor.GetBlock(sel.Position, BlockLayersAccess.Fluid).LiquidCode == "lava")
            {
                serverPlayer?.SendIngameError("toohottoplacehere", Lang.GetL(serverPlayer.LanguageCode, "placefailure-toohottoplacehere"));
                return;
            }

            string failureCode = "";
            if (!toPlace.TryPlaceBlock(world, player, slot.Itemstack, sel, ref failureCode))
            {
                // An empty or "__ignore__" failure code fails silently.
                if (failureCode.Length > 0 && failureCode != "__ignore__" && serverPlayer != null)
                    serverPlayer.SendIngameError(failureCode, Lang.GetL(serverPlayer.LanguageCode, "placefailure-" + failureCode));
                return;
            }

            // Neighbours update only after a successful placement.
            world.BlockAccessor.TriggerNeighbourBlockUpdate(sel.Position);
            if (toPlace.Sounds != null) world.PlaySoundAt(toPlace.Sounds.Place, sel.Position, -0.5, (IPlayer)null);

            // Creative keeps its stack; TakeOut of a stacked slot moves one item only.
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }
        }

        // A stack without a `wood` attribute places the default species.
        private string SpeciesToPlace(ItemStack stack)
        {
            string wood = stack?.Attributes?.GetString("wood");
            return string.IsNullOrEmpty(wood) ? defaultWood : wood;
        }

        // The placement fallback for stacks without a species: "oak" when present,
        // otherwise the first registered wood in a sorted, culture-independent order.
        // Resolved once after all mod assets are registered.
        private void ResolveDefaultWood()
        {
            var species = modSystem.WoodDomains;
            // Preferring a fixed species keeps the fallback stable; ordinal comparison makes the
            // sorted pick culture-independent.
            if (species.ContainsKey(PreferredDefaultWood)) { defaultWood = PreferredDefaultWood; return; }
            string first = null;
            foreach (var code in species.Keys)
                if (first == null || string.CompareOrdinal(code, first) < 0) first = code;
            defaultWood = first; // null only if no species is registered
        }

        // Contained renderer (inventory slots, hands, dropped item). When the
        // stack carries `wood` / `woodDomain` attributes the mesh tesselates
        // the textured half-log shape; otherwise the default rendering stays.
        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);

            string wood = itemstack.Attributes.GetString("wood");
            if (wood == null) return;

            string woodDomain = itemstack.Attributes.GetString("woodDomain", "game");
            bool debarked = IsDebarked(itemstack);
            // Key includes domain and bark state, e.g. "game:oak:debarked", so each look gets its
            // own mesh.
            string cacheKey = woodDomain + ":" + wood + (debarked ? ":debarked" : "");

            var cache = ObjectCacheUtil.GetOrCreate(capi, HeldMeshCacheKey,
                () => new Dictionary<string, MultiTextureMeshRef>());

            if (!cache.TryGetValue(cacheKey, out var mesh))
            {
                var data = BuildHalfLogMesh(capi, wood, woodDomain, debarked);
                // A shape that fails to load leaves the default rendering and is retried next
                // frame.
                if (data == null) return;
                mesh = capi.Render.UploadMultiTextureMesh(data);
                cache[cacheKey] = mesh;
            }

            renderinfo.ModelRef = mesh;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            base.OnUnloaded(api);
            if (!(api is ICoreClientAPI capi)) return;

            // Only the client created uploaded meshes, so servers return above.
            var cache = ObjectCacheUtil.TryGet<Dictionary<string, MultiTextureMeshRef>>(capi, HeldMeshCacheKey);
            if (cache != null)
            {
                foreach (var mesh in cache.Values) mesh.Dispose();
                ObjectCacheUtil.Delete(capi, HeldMeshCacheKey);
            }
        }

        private static readonly AssetLocation ShapePath = new AssetLocation("immersivewoodworking", "shapes/item/halflog.json");
        private static Shape sharedShape;

        // Texture paths use the bark or debarked wood textures, with fallback to
        // the `game` domain when the source domain doesn't ship the texture.
        internal static MeshData BuildHalfLogMesh(ICoreClientAPI capi, string wood, string woodDomain, bool debarked)
        {
            // The shape loads once per process and is shared across all species.
            var loaded = sharedShape ?? (sharedShape = Vintagestory.API.Common.Shape.TryGet(capi, ShapePath));
            if (loaded == null) return null;

            var textureSource = new LogTexSource(capi,
                WoodTex(capi, woodDomain, debarked ? "block/wood/debarked/" + wood : "block/wood/bark/" + wood),
                WoodTex(capi, woodDomain, debarked ? "block/wood/treetrunk/debarked/" + wood : "block/wood/treetrunk/" + wood),
                WoodTex(capi, woodDomain, "block/wood/debarked/" + wood),
                woodDomain + ":" + wood + (debarked ? " (debarked)" : ""));

            capi.Tesselator.TesselateShape("immersivewoodworking:halflog", loaded, out MeshData mesh, textureSource);
            return mesh;
        }

        private static AssetLocation WoodTex(ICoreClientAPI capi, string domain, string path)
        {
            var loc = new AssetLocation(domain, path);
            // Clone() keeps `loc` itself free of the texture path prefix and suffix.
            var assetLoc = loc.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");
            // Falls back to the game domain when the source domain has no such png asset.
            return capi.Assets.TryGet(assetLoc) != null ? loc : new AssetLocation("game", path);
        }
    }
}
