// Stand-in of the game's host: the api of one side (server or client), written for this mod.
// It registers the mod's classes, runs tick listeners and callbacks on the host's clock, logs, and
// passes the mod's network messages to the other side in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host;

public partial class HostSide : ICoreAPI, IModLoader, IEventAPI, ILogger, ITagRegistry<TagSet>
{
    public readonly Game Game;
    public readonly EnumAppSide Side_;
    public readonly HostWorld World_;
    public readonly List<ModSystem> Systems = new();
    public HostAssets Assets_;
    public TypeLoader Loader;
    public readonly NoRender Render_ = new();

    public HostSide(Game game, EnumAppSide side)
    {
        Game = game; Side_ = side; World_ = side == EnumAppSide.Client ? new ClientWorld(this) : new HostWorld(this);
    }

    public EnumAppSide Side => Side_;
    public IWorldAccessor World => World_;
    public ILogger Logger => this;
    public IModLoader ModLoader => this;
    public IAssetManager Assets => Assets_;
    public IEventAPI Event => this;
    public ITagRegistry<TagSet> CollectibleTagRegistry => this;
    public IRenderAPI Render => Render_;
    public ITesselatorAPI Tesselator => Render_;
    public ITesselatorManager TesselatorManager => Render_;
    public ITextureAtlasAPI BlockTextureAtlas => Render_;

    /// <summary>
    /// Prints the error on the host's output. The game shows it on the client's screen instead.
    /// </summary>
    public void TriggerIngameError(object sender, string errorCode, string text) => Game.Print($"[client] error {errorCode}: {text}");

    // ---- mod loader
    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
        Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
    public ModSystem GetModSystem(string fullName) => Systems.FirstOrDefault(s => s.GetType().FullName == fullName);
    public bool IsModEnabled(string modID) => Game.LoadedModIds.Contains(modID);

    // ---- logger
    string Tag => Side == EnumAppSide.Server ? "[server]" : "[client]";
    public void Notification(string format, params object[] args) => Log("notification", format, args);
    public void Warning(string format, params object[] args) => Log("warning", format, args);
    public void Error(string format, params object[] args) => Log("error", format, args);
    /// <summary>
    /// Verbose messages are dropped here, while the game's logger writes them to its log.
    /// </summary>
    public void VerboseDebug(string format, params object[] args) { }
    public void Error(Exception e) => Log("error", "{0}", new object[] { e });
    void Log(string level, string format, object[] args)
    {
        string msg;
        try { msg = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { msg = format; }
        Game.Print($"{Tag} {level}: {msg}");
    }

    // ---- class registry, shared by both sides
    public void RegisterBlockClass(string name, Type type) => Game.Registry.RegisterBlockClass(name, type);
    public void RegisterItemClass(string name, Type type) => Game.Registry.RegisterItemClass(name, type);
    public void RegisterBlockEntityClass(string name, Type type) => Game.Registry.RegisterBlockEntityClass(name, type);
    public void RegisterBlockEntityBehaviorClass(string name, Type type) => Game.Registry.RegisterBlockEntityBehaviorClass(name, type);
    public void RegisterCollectibleBehaviorClass(string name, Type type) => Game.Registry.RegisterCollectibleBehaviorClass(name, type);
    public void RegisterBlockBehaviorClass(string name, Type type) => Game.Registry.RegisterBlockBehaviorClass(name, type);
    public void RegisterEntityBehaviorClass(string name, Type type) => Game.Registry.RegisterEntityBehaviorClass(name, type);

    // ---- mod config: <data>/ModConfig/<file>; a missing file gives null, as in the game
    string ConfigPath(string filename) => Path.Combine(Game.DataPath, "ModConfig", filename);
    public T LoadModConfig<T>(string filename) =>
        File.Exists(ConfigPath(filename)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigPath(filename))) : default;
    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
        File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    // ---- network: a channel per name on each side; a message crosses as protobuf bytes, as in the game
    public readonly Dictionary<string, HostChannel> Channels = new();
    protected HostChannel Channel(string name) => Channels.TryGetValue(name, out var c) ? c : Channels[name] = new HostChannel(this);

    public class HostChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly HostSide side;
        public readonly Dictionary<Type, Delegate> Handlers = new();
        public HostChannel(HostSide side) { this.side = side; }
        /// <summary>
        /// No message type needs registering here, so any type protobuf can serialize can be sent.
        /// The game's channel handles only the types registered on it.
        /// </summary>
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => this;
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => this;
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handlers[typeof(T)] = handler; return this; }
        /// <summary>
        /// The players argument is ignored, so every message goes to the client's handler for T on
        /// the channel of the same name. The handler runs at once, inside this call. In the game,
        /// only the listed players receive it, over the network.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, message);
            var name = side.Channels.First(kv => kv.Value == this).Key;
            if (side.Game.Client.Channels.TryGetValue(name, out var to) && to.Handlers.TryGetValue(typeof(T), out var h))
            {
                ms.Position = 0;
                ((NetworkServerMessageHandler<T>)h)(ProtoBuf.Serializer.Deserialize<T>(ms));
            }
        }
    }

    // ---- events: listeners run on the host's clock
    class Listener { public Action<float> Handler; public long Interval, Next; public bool Once; }
    readonly SortedDictionary<long, Listener> listeners = new();
    long nextListenerId = 1;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        listeners[nextListenerId] = new Listener { Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), Next = World_.Millis + millisecondInterval + initialDelayOffsetMs };
        return nextListenerId++;
    }
    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
    {
        listeners[nextListenerId] = new Listener { Handler = onDelayedCallback, Interval = millisecondDelay, Next = World_.Millis + millisecondDelay, Once = true };
        return nextListenerId++;
    }
    public void UnregisterCallback(long listenerId) => listeners.Remove(listenerId);

    // Runs every listener that is due at the current time.
    public void RunListeners()
    {
        foreach (var kv in listeners.ToList())
        {
            var l = kv.Value;
            if (!listeners.ContainsKey(kv.Key) || l.Next > World_.Millis) continue;
            float dt = (World_.Millis - l.Next + l.Interval) / 1000f;
            if (l.Once) listeners.Remove(kv.Key); else l.Next = World_.Millis + l.Interval;
            l.Handler(dt);
        }
    }

    public event PlayerDelegate PlayerJoin;
    public event BlockPlacedDelegate DidPlaceBlock;
    public event BlockUsedDelegate DidUseBlock;
    public void FirePlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
    public void FireDidPlaceBlock(IServerPlayer player, int oldBlockId, BlockSelection sel, ItemStack stack) => DidPlaceBlock?.Invoke(player, oldBlockId, sel, stack);
    public void FireDidUseBlock(IServerPlayer player, BlockSelection sel) => DidUseBlock?.Invoke(player, sel);
    public event Action LevelFinalize;
    public event Action<BlockPos, Block> BlockChanged;
    public void FireLevelFinalize() => LevelFinalize?.Invoke();
    public void FireBlockChanged(BlockPos pos, Block old) => BlockChanged?.Invoke(pos, old);
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Render_.Renderers.Add((renderer, renderStage));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Render_.Renderers.Remove((renderer, renderStage));

    // ---- block entity packets go to the client's copy
    public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null) =>
        Game.Client.World_.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data);

    // ---- tags: the collectible tag sets the mod asks for
    public TagRegistryError TryCreateTagSet(out TagSet tagSet, params string[] tags)
    {
        tagSet = new TagSet(tags.Select(Game.TagId).ToArray());
        return TagRegistryError.Success;
    }
}

// The server's api: its events, its network.
public class ServerSide : HostSide, ICoreServerAPI, IServerEventAPI, IServerNetworkAPI
{
    public ServerSide(Game game) : base(game, EnumAppSide.Server) { }
    IServerEventAPI ICoreServerAPI.Event => this;
    public IServerNetworkAPI Network => this;
    public IServerNetworkChannel RegisterChannel(string channelName) => Channel(channelName);
}

// The client's api: its world, events, network, and the no-op renderer.
public class ClientSide : HostSide, ICoreClientAPI, IClientEventAPI, IClientNetworkAPI
{
    public ClientSide(Game game) : base(game, EnumAppSide.Client) { }
    IClientWorldAccessor ICoreClientAPI.World => (ClientWorld)World_;
    IClientEventAPI ICoreClientAPI.Event => this;
    public IClientNetworkAPI Network => this;
    public IClientNetworkChannel RegisterChannel(string channelName) => Channel(channelName);
}
