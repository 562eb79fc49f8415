using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Mechanical-power consumer behavior on the Chopper multiblock's rotor port. The port's
    /// network-discovery facing comes from the block's "side" variant, and the resistance comes
    /// from the config once the master chopper is complete (a small value until then).
    /// </summary>
    public class BEBehaviorChopperMP : BEBehaviorMPConsumer
    {
        private const float IncompleteResistance = 0.005f;

        private ImmersiveWoodworkingModSystem? modSystem;

        public BEBehaviorChopperMP(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            BlockFacing port = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.NORTH;
            // The facing is set before base.Initialize, which is what reads it for network
            // discovery.
            OutFacingForNetworkDiscovery = BlockEntityChopper.InputFaceFor(port);
            base.Initialize(api, properties);
        }

        private ImmersiveWoodworkingConfig Config => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true)).Config;

        private BlockEntityChopper? Master
        {
            get
            {
                // A null here means the multiblock part is not linked or not yet loaded, and the
                // tiny incomplete resistance applies.
                if (Blockentity is not BEMultiblockChopper bem || bem.Principal == null || Api == null) return null;
                var be = Api.World.BlockAccessor.GetBlockEntity(bem.Principal);
                return be as BlockEntityChopper;
            }
        }

        public override float GetResistance()
        {
            var m = Master;
            // Until the chopper is complete, near-zero resistance lets it join a network without
            // stalling it.
            if (m == null || !m.IsComplete) return IncompleteResistance;
            return Config.ChopperResistance;
        }

        public override void JoinNetwork(MechanicalNetwork network)
        {
            base.JoinNetwork(network);
            if (network == null) return;
            // Scale a too-fast preloaded network speed down so the geared speed times 1.6
            // does not exceed 1.
            float predicted = Math.Abs(network.Speed * GearedRatio) * 1.6f;
            if (predicted > 1f)
            {
                network.Speed /= predicted;
                network.clientSpeed /= predicted;
            }
        }
    }
}
