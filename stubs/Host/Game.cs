// Stand-in of the game's host, written for this mod: loads the mod on a server side and a client side,
// keeps the two in step (blocks, block entities, inventories, network messages) and plays a player's
// commands. Output is plain text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace Host;

public partial class Game
{
    public const double SecondsPerGameHour = 48;
    public const int TickMs = 50;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public readonly ServerSide Server;
    public readonly ClientSide Client;
    public readonly ClassRegistry Registry = new();
    public readonly HashSet<string> LoadedModIds = new(StringComparer.OrdinalIgnoreCase) { "game", "creative", "survival" };
    public readonly string DataPath, RepoRoot;
    public TextWriter Out = Console.Out;
    readonly List<Assembly> modAssemblies = new();
    readonly Dictionary<string, int> tagIds = new();
    readonly HashSet<BlockPos> powered = new();
    HostPlayer serverPlayer, clientPlayer;
    public readonly List<GuiHandbookPage> HandbookPages = new();

    public Game(string repoRoot, string dataPath, IEnumerable<string> extraMods = null)
    {
        RepoRoot = repoRoot; DataPath = dataPath;
        Server = new ServerSide(this);
        Client = new ClientSide(this);
        modAssemblies.Add(typeof(ImmersiveWoodworking.FeatureGate).Assembly);
        LoadedModIds.Add(JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Path.Combine(repoRoot, "src", "modinfo.json")))["modid"].ToString());
        foreach (var mod in extraMods ?? Enumerable.Empty<string>())
        {
            var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, mod + ".dll"));
            modAssemblies.Add(asm);
            LoadedModIds.Add(asm.GetCustomAttribute<ModInfoAttribute>()?.ModID ?? mod);
        }
    }

    public int TagId(string tag) => tagIds.TryGetValue(tag, out int id) ? id : tagIds[tag] = tagIds.Count + 1;
    public void Print(string line) => Out.WriteLine(line);
    public HostPlayer PlayerOf(HostSide side) => side == Server ? serverPlayer : clientPlayer;

    // Loads the mod on both sides in the game's order, then lets the player join.
    public void Start()
    {
        foreach (var side in new HostSide[] { Server, Client }) StartSide(side);
        serverPlayer = Join(Server, "player");
        clientPlayer = Join(Client, "player");
        Client.FireLevelFinalize();
        Client.GetModSystem<ModSystemSurvivalHandbook>().OnInitCustomPages?.Invoke(HandbookPages);
        Server.FirePlayerJoin((ServerPlayer)serverPlayer);
        Sync();
        foreach (var (kind, map) in new[] { ("block", Registry.BlockClasses), ("item", Registry.ItemClasses), ("block entity", Registry.BlockEntityClasses),
            ("block entity behaviour", Registry.BlockEntityBehaviorClasses), ("collectible behaviour", Registry.CollectibleBehaviorClasses),
            ("block behaviour", Registry.BlockBehaviorClasses), ("entity behaviour", Registry.EntityBehaviorClasses) })
            Print($"registered {kind} classes: " + string.Join(", ", map.Where(kv => modAssemblies.Contains(kv.Value.Assembly)).Select(kv => kv.Key)));
        Print("started: " + string.Join(", ", Server.Systems.Select(s => s.GetType().Name)) + " (server); "
            + string.Join(", ", Client.Systems.Select(s => s.GetType().Name)) + " (client)");
    }

    void StartSide(HostSide side)
    {
        side.Assets_ = HostAssets.FromFolders(Path.Combine(RepoRoot, "src", "assets"), Path.Combine(RepoRoot, "stubs", "Host", "assets"));
        side.Systems.AddRange(modAssemblies.SelectMany(a => a.GetTypes())
            .Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (ModSystem)Activator.CreateInstance(t))
            .Where(s => s.ShouldLoad(side.Side)).OrderBy(s => s.ExecuteOrder()));
        // The game's own survival handbook system, whose custom-pages event the mod joins.
        if (side == Client) side.Systems.Insert(0, new ModSystemSurvivalHandbook());
        if (side == Server) LoadLang();
        foreach (var s in side.Systems) s.StartPre(side);
        foreach (var s in side.Systems) s.Start(side);
        foreach (var s in side.Systems) s.AssetsLoaded(side);
        // The client gets its block and item types from the server, as in the game: built from the server's
        // (possibly switched-off) assets, with what the server changed on them at AssetsFinalize.
        var loader = TypeLoader.Load(side == Client ? Server.Assets_ : side.Assets_, Registry, out var blocks, out var items, LoadedModIds, w => side.Warning("{0}", w));
        side.World_.BlockList = blocks; side.World_.ItemList = items;
        if (side == Client)
            foreach (var c in side.World_.Collectibles)
            {
                var s = c is Block ? (CollectibleObject)Server.World_.GetBlock(c.Id) : Server.World_.GetItem(c.Id);
                (c.CreativeInventoryTabs, c.Attributes, c.TransitionableProps) = (s.CreativeInventoryTabs, s.Attributes, s.TransitionableProps);
            }
        loader.ResolveStacks(side.World_);
        loader.ApplyTags(TagId);
        side.Loader = loader;
        foreach (var s in side.Systems) s.AssetsFinalize(side);
        // The game's handbook gives every collectible on the client its text-and-sections behaviour.
        if (side == Client) foreach (var c in side.World_.Collectibles) c.CollectibleBehaviors = c.CollectibleBehaviors.Append(new CollectibleBehaviorHandbookTextAndExtraInfo(c)).ToArray();
        foreach (var c in side.World_.Collectibles) c.OnLoaded(side);
        foreach (var s in side.Systems) { if (side == Server) s.StartServerSide(Server); else s.StartClientSide(Client); }
    }

    void LoadLang()
    {
        var all = new Dictionary<string, string>();
        foreach (var (domain, dir) in new[] { ("game", "stubs/Host/assets/game"), ("immersivewoodworking", "src/assets/immersivewoodworking") })
        {
            var file = Path.Combine(RepoRoot, dir, "lang", "en.json");
            if (!File.Exists(file)) continue;
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)))
                all[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
        }
        Lang.Load(all);
    }

    HostPlayer Join(HostSide side, string name)
    {
        var p = side == Server ? new ServerPlayer(side, name) : (HostPlayer)new ClientPlayer(side, name);
        p.Entity.Behaviors.AddRange(side.Loader.CreateEntityBehaviors(p.Entity, new AssetLocation("game:entities/humanoid/player.json"), side.Side));
        p.Entity.AnimManager = new NoRender();
        side.World_.Players.Add(p);
        return p;
    }

    // ---- keeping the client in step with the server

    public void OnServerBlockChanged(BlockPos pos, int blockId)
    {
        // The client's block changes at once, in this same call, whereas the game sends the change
        // to the client in a network packet.
        Client.World_.ExchangeBlockFromServer(blockId, pos);
        Server.World_.DirtyBlockEntities.Add(pos);
    }

    // Copies dirty block entities' trees and the player's inventories to the client.
    public void Sync()
    {
        var dirty = Server.World_.DirtyBlockEntities.ToList();
        Server.World_.DirtyBlockEntities.Clear();
        foreach (var pos in dirty)
        {
            var sbe = Server.World_.GetBlockEntity(pos);
            var cbe = Client.World_.GetBlockEntity(pos);
            if (sbe == null || cbe == null) continue;
            var tree = new TreeAttribute();
            sbe.ToTreeAttributes(tree);
            cbe.FromTreeAttributes(Remap((TreeAttribute)tree.Clone(), Client.World_), Client.World_);
            Client.World_.MarkBlockDirty(pos);
        }
        foreach (var player in Server.World_.Players)
        {
            var cp = (HostPlayer)Client.World_.PlayerByUid(player.PlayerUID);
            if (cp == null) continue;
            // Slot choice, control keys, yaw and position go from the server player to the client
            // one here, whereas in the game the client drives these and reports them to the
            // server.
            cp.ActiveSlot = player.ActiveSlot;
            cp.Entity.Controls.ShiftKey = player.Entity.Controls.ShiftKey; cp.Entity.Controls.CtrlKey = player.Entity.Controls.CtrlKey;
            cp.Entity.Pos.Yaw = player.Entity.Pos.Yaw; cp.Entity.Pos.X = player.Entity.Pos.X; cp.Entity.Pos.Y = player.Entity.Pos.Y; cp.Entity.Pos.Z = player.Entity.Pos.Z;
            foreach (var (s, c) in new[] { (player.Hotbar, cp.Hotbar), (player.Backpack, cp.Backpack), (player.Offhand, cp.Offhand) })
                for (int i = 0; i < s.Count; i++) c[i].Itemstack = Remap(s[i].Itemstack, Client.World_);
        }
    }

    // The same stack on the other side: the collectible of that side's registry, attributes copied.
    public static ItemStack Remap(ItemStack stack, HostWorld to)
    {
        if (stack?.Collectible == null) return stack?.Clone();
        CollectibleObject c = stack.Class == EnumItemClass.Block ? to.GetBlock(stack.Id) : to.GetItem(stack.Id);
        return new ItemStack(c ?? stack.Collectible, stack.StackSize) { Attributes = Remap((TreeAttribute)stack.Attributes.Clone(), to) };
    }

    static TreeAttribute Remap(TreeAttribute tree, HostWorld to)
    {
        foreach (var key in Keys(tree).ToList())
        {
            if (tree[key] is ItemstackAttribute sa) tree[key] = new ItemstackAttribute(Remap(sa.value, to));
            else if (tree[key] is TreeAttribute sub) Remap(sub, to);
        }
        return tree;
    }

    // The keys of a tree: the stand-in keeps them to itself, the host reads them to copy and show trees.
    public static IEnumerable<string> Keys(TreeAttribute tree) =>
        ((IDictionary<string, IAttribute>)typeof(TreeAttribute).GetField("attributes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree)).Keys;

    // ---- time

    public void Tick(double seconds)
    {
        int steps = Math.Max(1, (int)Math.Round(seconds * 1000 / TickMs));
        for (int i = 0; i < steps; i++) Step();
    }

    void Step()
    {
        foreach (var side in new HostSide[] { Server, Client })
        {
            side.World_.Millis += TickMs;
            AdvancePower(side);
            side.RunListeners();
        }
        StepOpenHolds();
        Sync();
        Client.Render_.Frame(Client, TickMs / 1000f);
    }
}
