// Stand-in of the game engine's mechanical power API, written from the mod's calls: only what the mod uses.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent.Mechanics;

public abstract class BEBehaviorMPBase : BlockEntityBehavior
{
    protected BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }
    public virtual float GetResistance() => 0f;
    public virtual void JoinNetwork(MechanicalNetwork network) { }
}

public class BEBehaviorMPConsumer : BEBehaviorMPBase
{
    public BEBehaviorMPConsumer(BlockEntity blockentity) : base(blockentity) { }
}

public abstract class BlockMPBase : Block { }
public interface IMechanicalPowerBlock { }
public class MechanicalNetwork { }
