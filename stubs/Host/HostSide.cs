// Stand-in of the game's host: the api of one side (server or client), written for this mod.
// It registers the mod's classes, runs tick listeners and callbacks on the host's clock, logs, and
// passes the mod's network messages to the other side in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host;

public partial class HostSide : ICoreServerAPI, ICoreClientAPI, IModLoader, IClientEventAPI, ILogger, IServerNetworkAPI, ITagRegistry<TagSet>
{
    public readonly Game Game;
    public readonly EnumAppSide Side_;
    public readonly HostWorld World_;
    public readonly List<ModSystem> Systems = new();
    public HostAssets Assets_;
    public TypeLoader Loader;
    readonly NoRender noRender = new();

    public HostSide(Game game, EnumAppSide side)
    {
        Game = game; Side_ = side; World_ = new HostWorld(this);
    }

    public EnumAppSide Side => Side_;
    public IWorldAccessor World => World_;
    IClientWorldAccessor ICoreClientAPI.World => World_;
    public ILogger Logger => this;
    public IModLoader ModLoader => this;
    public IAssetManager Assets => Assets_;
    public IEventAPI Event => this;
    IClientEventAPI ICoreClientAPI.Event => this;
    public ITagRegistry<TagSet> CollectibleTagRegistry => this;
    public IServerNetworkAPI Network => this;
    public IRenderAPI Render => noRender;
    public ITesselatorAPI Tesselator => noRender;
    public ITesselatorManager TesselatorManager => noRender;
    public ITextureAtlasAPI BlockTextureAtlas => noRender;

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
    public void Error(Exception e) => Log("error", "{0}", new object[] { e });
    void Log(string level, string format, object[] args)
    {
        string msg;
        try { msg = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { msg = format; }
        Game.Print($"{Tag} {level}: {msg}");
        if (level != "notification") Game.LogCounts[level] = Game.LogCounts.GetValueOrDefault(level) + 1;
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

    public event Action LevelFinalize;
    public event Action<BlockPos, Block> BlockChanged;
    public void FireLevelFinalize() => LevelFinalize?.Invoke();
    public void FireBlockChanged(BlockPos pos, Block old) => BlockChanged?.Invoke(pos, old);
    public readonly List<IRenderer> Renderers = new();
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add(renderer);
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove(renderer);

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
