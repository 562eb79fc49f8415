/*
 * Links one sawmill cell to its controller block entity at Principal. It handles the same
 * control-position, collision-box, block-info and persistence duties as the chopper cell. Unlike
 * the chopper, its auto-push lookup passes only the face and slot to the controller, not the
 * cell's position.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    // Twin of BEMultiblockChopper: one cell of the multiblock sawmill with an
    // internal ioProxy inventory that forwards auto-push to the master sawmill.
    public class BEMultiblockSawmill : BlockEntityContainer, IMultiblockOffset
    {
        private readonly InventoryGeneric ioProxyInv;
        private volatile Cuboidf[] cellBoxes;

        public BlockPos Principal { get; set; }

        public override InventoryBase Inventory => ioProxyInv;
        public override string InventoryClassName => "sawmillmultiblock";

        public BEMultiblockSawmill()
        {
            ioProxyInv = new InventoryGeneric(1, "sawmillmultiblock", "0", null);
            // Evaluated on every auto-push query, so a controller placed or replaced later is
            // picked up without rebuilding the proxy.
            ioProxyInv.OnGetAutoPushIntoSlot = (face, slot) => MasterSawmill?.GetAutoPushIntoSlot(face, slot);
        }

        /// <summary>
        /// Null when Principal is unset, Api is not yet available, or the block entity there is not
        /// a BlockEntitySawmill.
        /// </summary>
        private BlockEntitySawmill MasterSawmill =>
            Principal != null && Api != null ? Api.World.BlockAccessor.GetBlockEntity(Principal) as BlockEntitySawmill : null;

        public BlockPos GetControlBlockPos(BlockPos pos)
        {
            BlockPos principal = Principal;
            if (principal == null) return pos;
            // Only an existing sawmill controller redirects control to Principal; otherwise the
            // cell controls itself. A copy is returned so callers can change it without moving the
            // stored position.
            if (Api != null && Api.World.BlockAccessor.GetBlockEntity(principal) is not BlockEntitySawmill) return pos;
            return principal.Copy();
        }

        public Cuboidf[] CellBoxes(IBlockAccessor blockAccessor)
        {
            Cuboidf[] cached = cellBoxes;
            if (cached != null) return cached;
            if (Principal == null || blockAccessor.GetBlockEntity(Principal) is not BlockEntitySawmill master) return null;
            Cuboidf[] result = master.GetCellCollisionBoxes(Pos);
            // Boxes computed before the controller's facing is known are returned but not cached,
            // so a later call can pick up the final orientation.
            if (result != null && master.FacingResolved) cellBoxes = result;
            return result;
        }
        protected override void OnTick(float dt)
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            int x = tree.GetInt("cx", 0), y = tree.GetInt("cy", 0), z = tree.GetInt("cz", 0);
            // Missing keys read as 0,0,0; only the -1 triple written by ToTreeAttributes restores
            // a null Principal.
            Principal = (x == -1 && y == -1 && z == -1) ? null : new BlockPos(x, y, z);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("cx", Principal?.X ?? -1);
            tree.SetInt("cy", Principal?.Y ?? -1);
            tree.SetInt("cz", Principal?.Z ?? -1);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
        {
            if (Principal == null) return;
            Api?.World?.BlockAccessor.GetBlockEntity(Principal)?.GetBlockInfo(forPlayer, sb);
        }
    }
}
