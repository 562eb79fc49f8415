using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Right-clicking the exposed top face of a block with a stick builds a sawhorse above it,
    /// unless the sawhorse is configured as craftable. Not on top of another sawhorse, and not
    /// while sneaking.
    ///
    /// When the "vsroofing" mod is loaded and a wildvine, cattail tops, papyrus tops or flax
    /// fibers stack is in the offhand, the interaction is left to that mod.
    /// </summary>
    public class BehaviorSawhorseBuild : CollectibleBehavior
    {
        private static readonly AssetLocation SawhorseCode = new AssetLocation("immersivewoodworking", "sawhorse");

        private static readonly AssetLocation[] RoofingOffhandCodes =
        {
            new AssetLocation("game", "wildvine-*"),
            new AssetLocation("game", "cattailtops"),
            new AssetLocation("game", "papyrustops"),
            new AssetLocation("game", "flaxfibers"),
        };

        public BehaviorSawhorseBuild(CollectibleObject collObj) : base(collObj) { }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            roofingCompat = api.ModLoader.IsModEnabled("vsroofing");
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
            ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            // Only the first event is handled, and aiming at an entity skips the build.
            if (firstEvent == false || blockSel == null || entitySel != null ||
                byEntity?.World == null) return;
            if (byEntity.Controls.ShiftKey == true) return;

            IWorldAccessor world = byEntity.World;
            ImmersiveWoodworkingModSystem modSys =
                world.Api?.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
            // With CraftableSawhorse on, sticks fall back to their default interaction and this
            // path never builds.
            if (modSys != null && modSys.Config.CraftableSawhorse) return;
            // Checked before the target block is inspected, so a roofing offhand stack always wins
            // over sawhorse building.
            if (roofingCompat == true && OffhandYieldsToRoofing(byEntity)) return;

            IPlayer player = byEntity is EntityPlayer ep
                ? world.PlayerByUid(ep.PlayerUID) : null;
            if (player == null) return;

            // Not on top of another sawhorse.
            Block targetBlock = world.BlockAccessor.GetBlock(blockSel.Position);
            if (targetBlock is BlockSawhorse) return;

            // Exposed top only.
            if (blockSel.Face != BlockFacing.UP) return;

            Block sawhorse = world.GetBlock(SawhorseCode);
            if (sawhorse == null) return;

            BlockPos spawnPos = blockSel.Position.UpCopy(1);
            // 6000 and above treats the target as replaceable, like air or grass; anything else
            // blocks the build.
            if (world.BlockAccessor.GetBlock(spawnPos).Replaceable < 6000) return;
            if (targetBlock.CanAttachBlockAt(world.BlockAccessor, sawhorse, blockSel.Position,
                    BlockFacing.UP, null) == false) return;

            // All conditions are met: consume the interaction on both sides.
            handHandling = EnumHandHandling.PreventDefaultAction;
            handling = EnumHandling.PreventDefault;

            if (world.Side != EnumAppSide.Server) return;
            // A failed claim check still consumes the interaction, with nothing placed.
            if (world.Claims.TryAccess(player, spawnPos, EnumBlockAccessFlags.BuildOrBreak) == false) return;

            world.BlockAccessor.SetBlock(sawhorse.BlockId, spawnPos);
            if (world.BlockAccessor.GetBlockEntity(spawnPos) is BlockEntitySawhorse beSawhorse)
            {
                // Stick consumption is left to OnBuilt; if the block entity is missing, the block
                // stays but no stick is taken.
                beSawhorse.OnBuilt(player, slot);
            }
            else
            {
                world.Logger.Warning(
                    "[immersivewoodworking] Placed sawhorse at {0} but no BlockEntitySawhorse attached; stick not consumed.", spawnPos);
            }
        }

        /// <summary>
        /// Whether the offhand stack's collectible code matches one of the roofing fiber codes.
        /// </summary>
        private static bool OffhandYieldsToRoofing(EntityAgent byEntity)
        {
            AssetLocation offhandCode = byEntity.LeftHandItemSlot?.Itemstack?.Collectible?.Code;
            if (offhandCode == null) return false;
            for (int i = 0; i < RoofingOffhandCodes.Length; i++)
            {
                // The wildvine code uses a wildcard, so every wildvine variant yields to the
                // roofing mod.
                if (WildcardUtil.Match(RoofingOffhandCodes[i], offhandCode)) return true;
            }
            return false;
        }

        private bool roofingCompat;
    }
}
