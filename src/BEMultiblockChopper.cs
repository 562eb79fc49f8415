/*
 * Links one cell of the multiblock chopper to its controller block entity at Principal. The cell's
 * only inventory is a one-slot proxy. Its auto-push slot lookup is forwarded to the controller
 * along with this cell's position. Control-position, collision-box and block-info queries are also
 * answered through the controller. Principal is persisted as three ints, with -1 on every axis
 * meaning no controller.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    // One cell of the multiblock chopper. Each cell carries an internal
    // ioProxy inventory whose auto-push target is forwarded to the
    // controller, so every cell acts as an I/O port of the controller.
    public class BEMultiblockChopper : BlockEntityContainer, IMultiblockOffset
    {
        private readonly InventoryGeneric ioProxyInv;
        private volatile Cuboidf[] cellBoxes;

        public BlockPos Principal { get; set; }

        public override InventoryBase Inventory => ioProxyInv;
        public override string InventoryClassName => "choppermultiblock";

        public BEMultiblockChopper()
        {
            ioProxyInv = new InventoryGeneric(1, "choppermultiblock", "0", null);
            // The controller is looked up again on every auto-push query, so it follows whatever
            // block entity currently stands at Principal; with no controller the lookup yields
            // null.
            ioProxyInv.OnGetAutoPushIntoSlot = (face, slot) => MasterChopper?.GetAutoPushIntoSlot(face, slot, Pos);
        }

        private BlockEntityChopper MasterChopper =>
            Principal != null && Api != null ? Api.World.BlockAccessor.GetBlockEntity(Principal) as BlockEntityChopper : null;

        public BlockPos GetControlBlockPos(BlockPos pos)
        {
            BlockPos principal = Principal;
            if (principal == null) return pos;
            // Falls back to the cell's own position when no chopper controller is found; while Api
            // is still unset the stored position is returned unchecked.
            if (Api != null && Api.World.BlockAccessor.GetBlockEntity(principal) is not BlockEntityChopper) return pos;
            return principal.Copy();
        }

        public Cuboidf[] CellBoxes(IBlockAccessor blockAccessor)
        {
            Cuboidf[] cached = cellBoxes;
            // Once set, the cached boxes are returned straight away; until then each call asks the
            // controller again.
            if (cached != null) return cached;
            if (Principal == null || blockAccessor.GetBlockEntity(Principal) is not BlockEntityChopper master) return null;
            Cuboidf[] result = master.GetCellCollisionBoxes(Pos);
            // Only cache once the master's facing is resolved.
            if (result != null && master.FacingResolved) cellBoxes = result;
            return result;
        }

        /// <summary>
        /// Empty override: the cell does no per-tick work of its own.
        /// </summary>
        protected override void OnTick(float dt)
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // A tree without these keys reads as 0,0,0 and so yields a Principal at the origin
            // rather than null.
            int x = tree.GetInt("cx", 0), y = tree.GetInt("cy", 0), z = tree.GetInt("cz", 0);
            Principal = (x == -1 && y == -1 && z == -1) ? null : new BlockPos(x, y, z);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // A missing Principal is written as -1 on all three axes, which FromTreeAttributes
            // turns back into null.
            tree.SetInt("cx", Principal?.X ?? -1);
            tree.SetInt("cy", Principal?.Y ?? -1);
            tree.SetInt("cz", Principal?.Z ?? -1);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
        {
            if (Principal == null) return;
            // Shows the controller's info in place of the cell's; nothing is added when no block
            // entity is found at Principal.
            Api?.World?.BlockAccessor.GetBlockEntity(Principal)?.GetBlockInfo(forPlayer, sb);
        }
    }
}
