// Stand-in of the game engine's mechanical power API, written from the mod's calls: only what the mod uses.
// A network is plain state (speed, angle) that a host program sets and advances; devices read it through their behaviour.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics;

public class MechanicalNetwork
{
    public float Speed, clientSpeed, AngleRad;
}

public abstract class BEBehaviorMPBase : BlockEntityBehavior
{
    protected BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }
    public MechanicalNetwork Network;
    public BlockFacing OutFacingForNetworkDiscovery;
    public float GearedRatio = 1f;
    public float TrueSpeed => Math.Abs((Network?.Speed ?? 0f) * GearedRatio);
    public float AngleRad => (Network?.AngleRad ?? 0f) * GearedRatio % (2 * MathF.PI);
    public abstract float GetResistance();
    public virtual void JoinNetwork(MechanicalNetwork network) => Network = network;
}

public class BEBehaviorMPConsumer : BEBehaviorMPBase
{
    public BEBehaviorMPConsumer(BlockEntity blockentity) : base(blockentity) { }
    public override float GetResistance() => 0f;
}

public abstract class BlockMPBase : Block { }

public interface IMechanicalPowerBlock { }
