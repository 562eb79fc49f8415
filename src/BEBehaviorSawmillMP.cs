using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Mechanical-power consumer behavior on the Sawmill multiblock's rotor port.
    ///
    /// The resistance comes from the config once the master sawmill is complete (a small value
    /// until then), and is reduced when a flywheel is installed.
    /// </summary>
    public class BEBehaviorSawmillMP : BEBehaviorMPConsumer
    {
        private const float IncompleteResistance = 0.005f;

        private ImmersiveWoodworkingModSystem? modSystem;

        public BEBehaviorSawmillMP(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            BlockFacing port = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.NORTH;
            // Must precede base.Initialize so discovery uses the port-derived facing.
            OutFacingForNetworkDiscovery = BlockEntitySawmill.InputFaceFor(port);
            base.Initialize(api, properties);
        }

        private ImmersiveWoodworkingConfig Config => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true)).Config;

        private BlockEntitySawmill? Master
        {
            get
            {
                if (Blockentity is not BEMultiblockSawmill bem || bem.Principal == null || Api == null) return null;
                var be = Api.World.BlockAccessor.GetBlockEntity(bem.Principal);
                return be as BlockEntitySawmill;
            }
        }

        public override float GetResistance()
        {
            var m = Master;
            if (m == null || !m.IsComplete) return IncompleteResistance;
            float r = Config.SawmillResistance;
            // A flywheel cuts resistance to 60% of the configured value, for example 0.5 becomes
            // 0.3.
            if (m.HasFlywheel) r *= 0.6f;
            return r;
        }

        public override void JoinNetwork(MechanicalNetwork network)
        {
            base.JoinNetwork(network);
            if (network == null) return;
            // Same preload clamp as the chopper: scale a too-fast network speed down so the
            // geared speed times 1.6 does not exceed 1.
            float predicted = Math.Abs(network.Speed * GearedRatio) * 1.6f;
            // Both server and client speeds are divided by the same factor so they stay in step.
            if (predicted > 1f)
            {
                network.Speed /= predicted;
                network.clientSpeed /= predicted;
            }
        }
    }
}
