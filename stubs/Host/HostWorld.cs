// Stand-in of the game's host: one side's world (blocks, block entities, item drops, clock, claims),
// written for this mod. No chunks, lighting or physics: blocks by position, that is all.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host;

public class ItemDrop : Entity
{
    public ItemStack Stack;
}

public class HostWorld : IWorldAccessor, IBlockAccessor, ILandClaimAPI, IGameCalendar
{
    public readonly HostSide Api_;
    public readonly Dictionary<BlockPos, int> BlockIds = new();
    public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public readonly List<ItemDrop> Drops = new();
    public List<Block> BlockList = new();
    public List<Item> ItemList = new();
    public readonly List<HostPlayer> Players = new();
    public readonly HashSet<BlockPos> DirtyBlockEntities = new();
    public long Millis;
    public double StartHours = 8;
    /// <summary>
    /// Seeded with 1, so every run draws the same numbers, unlike the game's world random.
    /// </summary>
    public Random Rand { get; } = new Random(1);

    public HostWorld(HostSide side) { Api_ = side; }

    public EnumAppSide Side => Api_.Side;
    public ICoreAPI Api => Api_;
    public ILogger Logger => Api_;
    public IBlockAccessor BlockAccessor => this;
    public IGameCalendar Calendar => this;
    public long ElapsedMilliseconds => Millis;
    public ILandClaimAPI Claims => this;
    public IList<Block> Blocks => BlockList;
    public IList<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList).ToList();
    public IClientPlayer Player => Api_.Game.PlayerOf(Api_) as IClientPlayer;
    public double TotalHours => StartHours + Millis / 1000.0 / Host.Game.SecondsPerGameHour;
    /// <summary>
    /// This is fixed at 256 here. In the game, it comes from the world's settings.
    /// </summary>
    public int MapSizeY => 256;

    public Block GetBlock(AssetLocation code) => code == null ? null : BlockList.FirstOrDefault(b => b != null && code.Equals(b.Code));
    public Item GetItem(AssetLocation code) => code == null ? null : ItemList.FirstOrDefault(i => i != null && code.Equals(i.Code));
    public Block GetBlock(int id) => id >= 0 && id < BlockList.Count ? BlockList[id] : null;
    public Item GetItem(int id) => ItemList.FirstOrDefault(i => i != null && i.ItemId == id);
    public Item[] SearchItems(AssetLocation wildcard) => ItemList.Where(i => i?.Code != null && WildcardMatch(wildcard, i.Code)).ToArray();
    public CollectibleObject Find(string code)
    {
        var loc = new AssetLocation(code);
        return (CollectibleObject)GetItem(loc) ?? GetBlock(loc);
    }

    public static bool WildcardMatch(AssetLocation pattern, AssetLocation code)
    {
        if (!string.Equals(pattern.Domain, code.Domain, StringComparison.OrdinalIgnoreCase)) return false;
        var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Path).Replace("\\*", ".*") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(code.Path, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
    public IPlayer[] GetPlayersAround(Vec3d position, float horRange, float vertRange) =>
        Players.Where(p => Math.Abs(p.Entity.Pos.X - position.X) <= horRange && Math.Abs(p.Entity.Pos.Z - position.Z) <= horRange
            && Math.Abs(p.Entity.Pos.Y - position.Y) <= vertRange).ToArray<IPlayer>();

    public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
    {
        if (itemstack == null || itemstack.StackSize <= 0) return null;
        var drop = new ItemDrop { Stack = itemstack, Api = Api_, World = this };
        drop.Pos.X = position.X; drop.Pos.Y = position.Y; drop.Pos.Z = position.Z;
        Drops.Add(drop);
        if (Side == EnumAppSide.Server) Api_.Game.Print($"drop {itemstack.StackSize}x {itemstack.Collectible?.Code} at {position.X:0.##} {position.Y:0.##} {position.Z:0.##}");
        return drop;
    }

    /// <summary>
    /// Sounds and particles are dropped on both sides. The game plays and shows them.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume) { }
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range = 32f, float volume = 1f) { }
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32f, float volume = 1f) { }
    public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer, float pitch = 1f) { }
    public void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }
    public ILoadedSound LoadSound(SoundParams param) => new NoRender();

    // ---- block accessor
    public Block GetBlock(BlockPos pos) => BlockList[BlockIds.TryGetValue(pos, out int id) ? id : 0];
    public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
    public BlockEntity GetBlockEntity(BlockPos position) => position != null && BlockEntities.TryGetValue(position, out var be) ? be : null;
    public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;
    // The whole small world is loaded: every valid position is in the one chunk.
    public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => IsValidPos(pos) ? chunk : null;
    readonly IWorldChunk chunk = new HostChunk();
    class HostChunk : IWorldChunk { }

    public void SetBlock(int blockId, BlockPos pos) => Place(blockId, pos, true);
    // The client follows the server's block: a block entity of another class is made anew.
    public void ExchangeBlockFromServer(int blockId, BlockPos pos) =>
        Place(blockId, pos, GetBlockEntity(pos)?.GetType() != Api_.Game.Registry.BlockEntityType(GetBlock(blockId).EntityClass));
    public void ExchangeBlock(int blockId, BlockPos pos) => Place(blockId, pos, false);

    // Sets a block; with a new block class the old block entity goes and the new block's is created.
    void Place(int blockId, BlockPos pos, bool replaceEntity)
    {
        pos = pos.Copy();
        Block old = GetBlock(pos);
        if (blockId == 0) BlockIds.Remove(pos); else BlockIds[pos] = blockId;
        Block block = GetBlock(blockId);
        var oldBe = GetBlockEntity(pos);
        if (oldBe != null && (replaceEntity || block.EntityClass == null))
        {
            BlockEntities.Remove(pos);
            oldBe.OnBlockRemoved();
        }
        else if (oldBe != null) oldBe.Block = block;
        if (block.EntityClass != null && GetBlockEntity(pos) == null) SpawnBlockEntity(block.EntityClass, pos);
        if (Side == EnumAppSide.Server) Api_.Game.OnServerBlockChanged(pos, blockId);
        else { MarkBlockDirty(pos); Api_.FireBlockChanged(pos, old); }
    }

    public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
    {
        var type = Api_.Game.Registry.BlockEntityType(classname);
        var be = type == null ? null : (BlockEntity)Activator.CreateInstance(type);
        if (be == null) { Logger.Error("No block entity class {0}", classname); return; }
        be.Pos = position.Copy();
        be.Block = GetBlock(position);
        foreach (var b in be.Block.BlockEntityBehaviors ?? Array.Empty<BlockEntityBehaviorType>())
        {
            var btype = Api_.Game.Registry.BlockEntityBehaviorType(b.Name);
            var beb = btype == null ? null : (BlockEntityBehavior)Activator.CreateInstance(btype, be);
            if (beb != null) be.Behaviors.Add(beb);
        }
        BlockEntities[be.Pos] = be;
        be.Initialize(Api_);
    }

    // The client draws the block anew at its next frame.
    public void MarkBlockDirty(BlockPos pos) { if (Side == EnumAppSide.Client) Api_.Render_.Redraw.Add(pos.Copy()); }
    public void MarkBlockEntityDirty(BlockPos pos) { if (Side == EnumAppSide.Server && pos != null) DirtyBlockEntities.Add(pos.Copy()); }
    /// <summary>
    /// Neighbouring blocks are not told of a change here. The game calls OnNeighbourBlockChange on
    /// each one.
    /// </summary>
    public void TriggerNeighbourBlockUpdate(BlockPos pos) { }
    public void RedrawNeighbouringChunk(BlockPos pos) { }
    /// <summary>
    /// centerOrder is ignored. Blocks always come with x in the outer loop, then y, then z. The
    /// game can walk from the centre outward when centerOrder is set.
    /// </summary>
    public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false)
    {
        for (int x = minPos.X; x <= maxPos.X; x++)
            for (int y = minPos.Y; y <= maxPos.Y; y++)
                for (int z = minPos.Z; z <= maxPos.Z; z++)
                    onBlock(GetBlock(new BlockPos(x, y, z)), x, y, z);
    }

    // ---- claims: the player may do anything anywhere
    public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => EnumWorldAccessResponse.Granted;
}

// The client's world: the same, seen from the client.
public class ClientWorld : HostWorld, IClientWorldAccessor
{
    public ClientWorld(HostSide side) : base(side) { }
}
