// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// The api, world, block accessor, player and service interfaces are for a host program to implement.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    ILogger Logger { get; }
    IModLoader ModLoader { get; }
    IAssetManager Assets { get; }
    IEventAPI Event { get; }
    ITagRegistry<TagSet> CollectibleTagRegistry { get; }
    void RegisterBlockClass(string blockClassName, Type blockType);
    void RegisterItemClass(string itemClassName, Type itemType);
    void RegisterBlockEntityClass(string className, Type blockentityType);
    void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
    void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
    void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
    void RegisterEntityBehaviorClass(string className, Type entityBehavior);
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
}

public interface IModLoader
{
    T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    ModSystem GetModSystem(string fullName);
    bool IsModEnabled(string modID);
}

public interface IAssetManager
{
    IAsset TryGet(AssetLocation location, bool loadAsset = true);
    bool Exists(AssetLocation location);
    List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
}

public interface IAsset
{
    AssetLocation Location { get; }
    byte[] Data { get; set; }
    bool IsPatched { get; set; }
    T ToObject<T>();
    string ToText();
    IBitmap ToBitmap(ICoreClientAPI capi);
}

public interface IEventAPI
{
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
    void UnregisterGameTickListener(long listenerId);
    long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    void UnregisterCallback(long listenerId);
}

public interface ILogger
{
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
    void Error(Exception e);
    void VerboseDebug(string format, params object[] args);
}

public interface IWorldAccessor
{
    EnumAppSide Side { get; }
    ICoreAPI Api { get; }
    ILogger Logger { get; }
    IBlockAccessor BlockAccessor { get; }
    IGameCalendar Calendar { get; }
    long ElapsedMilliseconds { get; }
    Random Rand { get; }
    ILandClaimAPI Claims { get; }
    IList<Block> Blocks { get; }
    IList<CollectibleObject> Collectibles { get; }
    Block GetBlock(AssetLocation blockCode);
    Item GetItem(AssetLocation itemCode);
    Item[] SearchItems(AssetLocation wildcard);
    IPlayer PlayerByUid(string playerUid);
    IPlayer[] GetPlayersAround(Vec3d position, float horRange, float vertRange);
    Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
    void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume);
    void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range = 32f, float volume = 1f);
    void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32f, float volume = 1f);
    void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer, float pitch = 1f);
    void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = null);
}

public interface IBlockAccessor
{
    int MapSizeY { get; }
    Block GetBlock(BlockPos pos);
    Block GetBlock(BlockPos pos, int layer);
    BlockEntity GetBlockEntity(BlockPos position);
    void SetBlock(int blockId, BlockPos pos);
    void ExchangeBlock(int blockId, BlockPos pos);
    void MarkBlockDirty(BlockPos pos);
    void MarkBlockEntityDirty(BlockPos pos);
    void TriggerNeighbourBlockUpdate(BlockPos pos);
    void RedrawNeighbouringChunk(BlockPos pos);
    IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    bool IsValidPos(BlockPos pos);
    void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false);
}

public interface IWorldChunk { }

public static class BlockLayersAccess
{
    public const int Solid = 1;
    public const int Fluid = 2;
}

public interface ILandClaimAPI
{
    bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
}

/// <summary>
/// Only BuildOrBreak is defined here, while the game's flags also include None and Use.
/// </summary>
[Flags]
public enum EnumBlockAccessFlags { BuildOrBreak = 1 }
public enum EnumWorldAccessResponse { Granted }

public interface IGameCalendar
{
    double TotalHours { get; }
}

public interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
    IPlayerInventoryManager InventoryManager { get; }
    IWorldPlayerData WorldData { get; }
}

public interface IPlayerInventoryManager
{
    ItemSlot ActiveHotbarSlot { get; }
    EnumTool? ActiveTool { get; }
    bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    IInventory GetHotbarInventory();
    IInventory GetOwnInventory(string inventoryClassName);
}

public interface IWorldPlayerData
{
    EnumGameMode CurrentGameMode { get; }
}

/// <summary>
/// Only these two modes exist in this stub, while the game also has Spectator and Guest.
/// </summary>
public enum EnumGameMode { Survival = 1, Creative = 2 }

public abstract class ModSystem
{
    public virtual double ExecuteOrder() => 0.1;
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsLoaded(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api) { }
    public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
}

// A code mod's name and id, given on its assembly.
[AttributeUsage(AttributeTargets.Assembly)]
public class ModInfoAttribute : Attribute
{
    public string Name, ModID;
    public ModInfoAttribute(string name, string modID) { Name = name; ModID = modID; }
}

/// <summary>
/// The game also has Universal, but here no side value covers both sides.
/// </summary>
public enum EnumAppSide { Server = 1, Client = 2 }

public class BlockSelection
{
    public BlockPos Position;
    public BlockFacing Face;
    public Vec3d HitPosition;
    public bool DidOffset;
    public Vec3d FullPosition => Position.ToVec3d().Add(HitPosition.X, HitPosition.Y, HitPosition.Z);
    public BlockSelection Clone() => new BlockSelection
    {
        Position = Position?.Copy(),
        Face = Face,
        HitPosition = HitPosition == null ? null : new Vec3d(HitPosition.X, HitPosition.Y, HitPosition.Z),
        DidOffset = DidOffset,
    };
}

public class EntitySelection { }

public class EntityAgent : Entity
{
    public EntityControls Controls = new EntityControls();
    public ItemSlot LeftHandItemSlot;
    public IMountableSeat MountedOn;
}

public interface IMountableSeat
{
    EntityControls Controls { get; }
}

// Right keeps the game's number.
public enum EnumHand { Right = 1 }

public delegate bool ActionConsumable<T>(T t1);
