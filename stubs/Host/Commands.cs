// Stand-in of the game's host, written for this mod: the player's commands. A right-click is played on
// the client first and then on the server, in the engine's order: a held item with priority first, then
// the block, then the held item, then placement; its step runs every tick of the held time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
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
    public void Run(string line)
    {
        var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        Print("> " + line.Trim());
        try
        {
            switch (a[0])
            {
                case "player": SwitchPlayer(a[1]); break;
                case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1, a.Length > 3 ? string.Join(" ", a.Skip(3)) : null, false); break;
                case "offhand": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1, null, true); break;
                case "select": serverPlayer.ActiveSlot = int.Parse(a[1]); break;
                case "keys": serverPlayer.Entity.Controls.ShiftKey = a.Contains("shift"); serverPlayer.Entity.Controls.CtrlKey = a.Contains("ctrl"); break;
                case "tp": serverPlayer.Entity.Pos.X = double.Parse(a[1], Invariant); serverPlayer.Entity.Pos.Y = double.Parse(a[2], Invariant); serverPlayer.Entity.Pos.Z = double.Parse(a[3], Invariant); break;
                case "yaw": serverPlayer.Entity.Pos.Yaw = float.Parse(a[1], Invariant) * GameMath.DEG2RAD; break;
                case "setblock": SetBlock(a[1], Pos(a, 2)); break;
                case "use": Use(Pos(a, 1), BlockFacing.FromCode(a[4]), float.Parse(a[5], Invariant), a.Length > 6 ? a[6] : null); break;
                case "toolmode": ToolMode(Pos(a, 1), int.Parse(a[4])); break;
                case "hold": HoldOpen(Pos(a, 1), BlockFacing.FromCode(a[4]), a.Length > 5 ? a[5] : null); break;
                case "release": Release(); break;
                case "useheld": Use(null, null, float.Parse(a[1], Invariant), null); break;
                case "break": Break(Pos(a, 1)); break;
                case "wrench": Wrench(Pos(a, 1), BlockFacing.FromCode(a[4]), a[5] == "left" ? 1 : a[5] == "right" ? -1 : throw new FormatException("left or right")); break;
                case "tick": Tick(double.Parse(a[1], Invariant)); break;
                case "power": Power(Pos(a, 1), float.Parse(a[4], Invariant)); break;
                case "push": Push(Pos(a, 1), BlockFacing.FromCode(a[4]), a[5], a.Length > 6 ? int.Parse(a[6]) : 1); break;
                case "pile": Pile(Pos(a, 1), a[4], a.Length > 5 ? int.Parse(a[5]) : 1, a.Length > 6 ? string.Join(" ", a.Skip(6)) : null); break;
                case "show": Show(Pos(a, 1)); break;
                case "inv": ShowInventory(); break;
                case "drops": foreach (var d in Server.World_.Drops) Print($"drop {d.Stack.StackSize}x {d.Stack.Collectible?.Code}"); break;
                case "handbook": Handbook(a[1]); break;
                case "recipes": Recipes(a.Length > 1 ? a[1] : ""); break;
                default: Print("unknown command " + a[0]); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
        {
            Print("bad command: " + e.Message);
        }
        Sync();
        Client.Render_.Frame(Client, 0); // the client draws between commands too, so show sees the last change
    }

    static BlockPos Pos(string[] a, int i) => new BlockPos(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));

    void SwitchPlayer(string name)
    {
        serverPlayer = (HostPlayer)Server.World_.PlayerByUid(name) ?? JoinBoth(name);
        clientPlayer = (HostPlayer)Client.World_.PlayerByUid(name);
    }

    HostPlayer JoinBoth(string name)
    {
        var p = Join(Server, name);
        Join(Client, name);
        Server.FirePlayerJoin((ServerPlayer)p);
        return p;
    }

    CollectibleObject Resolve(HostWorld world, string code)
    {
        var c = world.Find(code);
        if (c == null) throw new FormatException("no block or item " + code);
        return c;
    }

    ItemStack NewStack(string code, int n, string attrsJson)
    {
        var stack = new ItemStack(Resolve(Server.World_, code), n);
        if (attrsJson != null)
            foreach (var p in JObject.Parse(attrsJson).Properties()) SetAttr(stack.Attributes, p.Name, p.Value);
        return stack;
    }

    void Give(string code, int n, string attrsJson, bool offhand)
    {
        var stack = NewStack(code, n, attrsJson);
        if (offhand) serverPlayer.Offhand[0].Itemstack = stack;
        else if (!serverPlayer.TryGiveItemstack(stack)) Print("inventory full");
        Print($"gave {n}x {stack.Collectible.Code}");
    }

    static void SetAttr(ITreeAttribute tree, string key, JToken v)
    {
        switch (v.Type)
        {
            case JTokenType.Integer: tree.SetInt(key, (int)v); break;
            case JTokenType.Float: tree.SetFloat(key, (float)v); break;
            case JTokenType.Boolean: tree.SetBool(key, (bool)v); break;
            default: tree.SetString(key, (string)v); break;
        }
    }

    void SetBlock(string code, BlockPos pos)
    {
        var block = (Block)Resolve(Server.World_, code);
        Server.World_.SetBlock(block.BlockId, pos);
        Server.World_.GetBlockEntity(pos)?.OnBlockPlaced(null);
        Print($"set {block.Code} at {pos}");
    }

    // ---- right-click

    class Hold { public HostSide Side; public HostPlayer Player; public string Mode; public BlockSelection Sel; public bool Going; public float Seconds; }

    // Holds kept going across commands (`hold` ... `release`), so that another player can act meanwhile.
    readonly List<Hold> open = new();

    void HoldOpen(BlockPos pos, BlockFacing face, string hit)
    {
        BlockSelection Sel() => new BlockSelection { Position = pos.Copy(), Face = face, HitPosition = HitPosition(face, hit) };
        var holds = new[] { Begin(Client, clientPlayer, Sel()), Begin(Server, serverPlayer, Sel()) };
        open.AddRange(holds.Where(h => h.Going));
        Print($"holding: client {holds[0].Mode ?? "nothing"}, server {holds[1].Mode ?? "nothing"}");
    }

    void Release()
    {
        foreach (var h in open.Where(h => h.Going && h.Player.PlayerUID == serverPlayer.PlayerUID)) StopHold(h, h.Seconds);
        open.RemoveAll(h => !h.Going);
    }

    // Every tick: the open holds step on, and stop when their step says so.
    void StepOpenHolds()
    {
        foreach (var h in open.Where(h => h.Going).ToList())
        {
            h.Seconds += TickMs / 1000f;
            h.Going = StepHold(h, h.Seconds);
            if (h.Going) continue;
            StopHold(h, h.Seconds);
            if (h.Side == Server) Print($"{h.Player.PlayerUID}'s hold ended after {h.Seconds.ToString("0.##", Invariant)}s");
        }
        open.RemoveAll(h => !h.Going);
    }

    void Use(BlockPos pos, BlockFacing face, float seconds, string hit)
    {
        BlockSelection Sel() => pos == null ? null : new BlockSelection
        {
            Position = pos.Copy(), Face = face,
            HitPosition = HitPosition(face, hit),
        };
        var holds = new[] { Begin(Client, clientPlayer, Sel()), Begin(Server, serverPlayer, Sel()) };
        Sync();
        float t = 0;
        while (t + TickMs / 1000f <= seconds + 1e-4 && holds.Any(h => h.Going))
        {
            Step();
            t += TickMs / 1000f;
            foreach (var h in holds.Where(h => h.Going))
            {
                h.Going = StepHold(h, t);
                if (!h.Going) StopHold(h, t);
            }
            Sync();
        }
        foreach (var h in holds.Where(h => h.Going)) StopHold(h, t);
        Sync();
        Print($"used for {t.ToString("0.##", Invariant)}s: client {holds[0].Mode ?? "nothing"}, server {holds[1].Mode ?? "nothing"}");
    }

    static Vec3d HitPosition(BlockFacing face, string hit)
    {
        if (hit != null)
        {
            var p = hit.Split(',').Select(s => double.Parse(s, Invariant)).ToArray();
            return new Vec3d(p[0], p[1], p[2]);
        }
        var n = face.Normali;
        return new Vec3d(0.5 + 0.5 * n.X, 0.5 + 0.5 * n.Y, 0.5 + 0.5 * n.Z);
    }

    Hold Begin(HostSide side, HostPlayer player, BlockSelection sel)
    {
        var h = new Hold { Side = side, Player = player, Sel = sel };
        var world = side.World_;
        var slot = player.ActiveHotbarSlot;
        var held = slot.Itemstack?.Collectible;
        var handling = EnumHandHandling.NotHandled;
        if (held != null && held.HeldPriorityInteract)
        {
            // No entity is ever aimed at here: the held item always gets a null entity selection,
            // whereas the game passes the entity the player points at.
            held.OnHeldInteractStart(slot, player.Entity, sel, null, true, ref handling);
            if (handling != EnumHandHandling.NotHandled) h.Mode = "held";
        }
        if (h.Mode == null && sel != null && world.GetBlock(sel.Position).BlockId != 0)
        {
            if (world.GetBlock(sel.Position).OnBlockInteractStart(world, player, sel)) h.Mode = "block";
            if (h.Mode != null && side == Server) Server.FireDidUseBlock((ServerPlayer)player, sel);
        }
        if (h.Mode == null && held != null && !held.HeldPriorityInteract)
        {
            held = slot.Itemstack?.Collectible;
            held?.OnHeldInteractStart(slot, player.Entity, sel, null, true, ref handling);
            if (handling != EnumHandHandling.NotHandled) h.Mode = "held";
        }
        if (h.Mode == null && sel != null && slot.Itemstack?.Collectible is Block heldBlock && side == Server && heldBlock.GetBehavior<HostBlockBehaviorUnplaceable>() == null)
        {
            var toPlace = Placed(world, player, heldBlock);
            var at = sel.Clone();
            if (world.GetBlock(sel.Position).Replaceable < 6000) { at.Position = sel.Position.AddCopy(sel.Face); at.DidOffset = true; }
            string failure = null;
            int oldId = world.GetBlock(at.Position).BlockId;
            if (toPlace.TryPlaceBlock(world, player, slot.Itemstack, at, ref failure))
            {
                Print($"placed {world.GetBlock(at.Position).Code} at {at.Position}");
                Server.FireDidPlaceBlock((ServerPlayer)player, oldId, at, slot.Itemstack);
                if (player.CurrentGameMode != EnumGameMode.Creative) { slot.TakeOut(1); slot.MarkDirty(); }
                h.Mode = "place";
            }
            else if (failure != null) Print($"[server] cannot place: {failure} ({Lang.Get("placefailure-" + failure)})");
        }
        if (h.Mode == null && sel != null && slot.Itemstack?.Collectible is Block && side == Client)
        {
            // The client's own placement check: the reasons it shows as in-game errors.
            string failure = null;
            var at = sel.Clone();
            if (world.GetBlock(sel.Position).Replaceable < 6000) at.Position = sel.Position.AddCopy(sel.Face);
            if (!Placed(world, player, (Block)slot.Itemstack.Collectible).CanPlaceBlock(world, player, at, ref failure) && failure != null)
                side.TriggerIngameError(this, failure, Lang.Get("placefailure-" + failure));
        }
        h.Going = h.Mode is "block" or "held";
        return h;
    }

    // The block a held block places as: a horizontally orientable one as its variant facing the player.
    static Block Placed(HostWorld world, HostPlayer player, Block block) =>
        block.GetBehavior<HostBlockBehaviorHorizontalOrientable>() is { } ho
            ? world.GetBlock(ho.CodeFacing(BlockFacing.HorizontalFromYaw(player.Entity.Pos.Yaw).Opposite.Code)) : block;

    bool StepHold(Hold h, float t)
    {
        var world = h.Side.World_;
        if (h.Mode == "block") return world.GetBlock(h.Sel.Position).OnBlockInteractStep(t, world, h.Player, h.Sel);
        var slot = h.Player.ActiveHotbarSlot;
        return slot.Itemstack != null && slot.Itemstack.Collectible.OnHeldInteractStep(t, slot, h.Player.Entity, h.Sel, null);
    }

    void StopHold(Hold h, float t)
    {
        var world = h.Side.World_;
        h.Going = false;
        if (h.Mode == "block") world.GetBlock(h.Sel.Position).OnBlockInteractStop(t, world, h.Player, h.Sel);
        else h.Player.ActiveHotbarSlot.Itemstack?.Collectible.OnHeldInteractStop(t, h.Player.ActiveHotbarSlot, h.Player.Entity, h.Sel, null);
    }

    // ---- the held tool's mode, chosen from the modes it offers at the aimed block: set on the client and the server

    void ToolMode(BlockPos pos, int mode)
    {
        // The modes are asked for at the centre of the block's top face, whatever the player aims
        // at, whereas the game asks with the player's current block selection.
        var sel = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5) };
        var modes = clientPlayer.ActiveHotbarSlot.Itemstack?.Collectible.GetToolModes(clientPlayer.ActiveHotbarSlot, (ClientPlayer)clientPlayer, sel);
        if (modes == null || mode < 0 || mode >= modes.Length) { Print($"no tool mode {mode} here"); return; }
        foreach (var p in new[] { clientPlayer, serverPlayer }) p.ActiveHotbarSlot.Itemstack.Collectible.SetToolMode(p.ActiveHotbarSlot, p, sel, mode);
        Print($"tool mode {mode}: {modes[mode].Name}");
    }

    // ---- left-click break: the block's break path with its drops

    void Break(BlockPos pos)
    {
        var world = Server.World_;
        var block = world.GetBlock(pos);
        Print($"break {block.Code} at {pos}");
        // The block breaks at once, on the server only, and the held tool's OnBlockBrokenWith is
        // skipped. In the game no block breaks before its mining time has passed, and the tool
        // loses durability through that call.
        block.OnBlockBroken(world, pos, serverPlayer);
    }

    // ---- the held wrench clicked on a block face turns a block that can be turned: right-click -1, left-click +1

    void Wrench(BlockPos pos, BlockFacing face, int dir)
    {
        var world = Server.World_;
        if (serverPlayer.ActiveHotbarSlot.Itemstack?.Collectible.FirstCodePart() != "wrench") { Print("no wrench in hand"); return; }
        if (world.GetBlock(pos) is IWrenchOrientable turnable)
            turnable.Rotate(serverPlayer.Entity, new BlockSelection { Position = pos.Copy(), Face = face, HitPosition = HitPosition(face, null) }, dir);
        Print($"wrench: {world.GetBlock(pos).Code} at {pos}");
    }

    // ---- a hopper feeding the block from a face

    void Push(BlockPos pos, BlockFacing face, string code, int n)
    {
        var world = Server.World_;
        var source = new DummySlot(new ItemStack(Resolve(world, code), n));
        var be = world.GetBlockEntity(pos) as BlockEntityContainer;
        var target = be?.Inventory.GetAutoPushIntoSlot(face, source);
        int moved = target == null ? 0 : source.TryPutInto(world, target, n);
        target?.MarkDirty();
        Print($"pushed {moved} of {n}x {code}");
    }

    // ---- a ground-storage pile holding a stack

    void Pile(BlockPos pos, string code, int n, string attrsJson)
    {
        var world = Server.World_;
        world.SetBlock(world.GetBlock(new AssetLocation("game:groundstorage")).BlockId, pos);
        var be = (BlockEntityGroundStorage)world.GetBlockEntity(pos);
        be.Inventory[0].Itemstack = NewStack(code, n, attrsJson);
        be.Inventory[0].MarkDirty();
        be.MarkDirty(true);
        Print($"pile of {n}x {code} at {pos}");
    }

    // ---- mechanical power: the block joins a network that turns at a speed (5 rad per speed-second)

    const float RadPerSpeedSecond = 5f;

    void Power(BlockPos pos, float speed)
    {
        foreach (var side in new HostSide[] { Server, Client })
        {
            var mp = side.World_.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMPBase>();
            if (mp == null) { Print($"no mechanical block at {pos}"); return; }
            // The network keeps this speed for good, since nothing here adds torque or resistance,
            // whereas the game's mechanical power system recomputes a network's speed from the
            // power sources and loads joined to it.
            mp.JoinNetwork(new MechanicalNetwork { Speed = speed, clientSpeed = speed });
            powered.Add(pos.Copy());
        }
        Print($"power at {pos}: speed {Server.World_.GetBlockEntity(pos).GetBehavior<BEBehaviorMPBase>().Network.Speed.ToString("0.###", Invariant)}");
    }

    void AdvancePower(HostSide side)
    {
        foreach (var pos in powered)
        {
            var net = side.World_.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMPBase>()?.Network;
            if (net != null) net.AngleRad = (net.AngleRad + net.Speed * RadPerSpeedSecond * TickMs / 1000f) % (2 * MathF.PI);
        }
    }

    // ---- what a person sees

    void Show(BlockPos pos)
    {
        var world = Client.World_;
        var block = world.GetBlock(pos);
        Print($"block {block.Code} ({block.GetType().Name}) at {pos}");
        Print("name: " + block.GetPlacedBlockName(world, pos));
        var be = Server.World_.GetBlockEntity(pos);
        if (be != null)
        {
            var tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            Print($"entity {be.GetType().Name}: {DumpTree(tree)}");
        }
        string Drawn(Dictionary<BlockPos, List<int>> meshes) => meshes.TryGetValue(pos, out var l) ? $"{l.Count} mesh(es), {l.Sum() / 4} quad(s)" : "nothing";
        Print($"drawn: tesselated {Drawn(Client.Render_.Tesselated)}; rendered {Drawn(Client.Render_.Rendered)}");
        var info = block.GetPlacedBlockInfo(world, pos, clientPlayer);
        if (!string.IsNullOrWhiteSpace(info)) Print("info: " + info.Trim().Replace("\n", "\n      "));
        // Interaction help is asked for the centre of the top face, whatever the player aims at,
        // whereas the game uses the player's current selection.
        var sel = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5) };
        foreach (var wi in block.GetPlacedBlockInteractionHelp(world, sel, clientPlayer) ?? Array.Empty<WorldInteraction>())
            Print($"help: {Lang.Get(wi.ActionLangCode)}" + (wi.HotKeyCode != null ? $" [{wi.HotKeyCode}]" : ""));
    }

    static string DumpTree(TreeAttribute tree) =>
        "{" + string.Join(", ", Keys(tree).Where(k => !k.StartsWith("pos")).Select(k => k + "=" + (tree[k] switch
        {
            TreeAttribute t => DumpTree(t),
            ItemstackAttribute { value: ItemStack s } => $"{s.StackSize}x {s.Collectible?.Code}",
            var v => v?.GetValue()?.ToString(),
        }))) + "}";

    void ShowInventory()
    {
        var p = serverPlayer;
        for (int i = 0; i < p.Hotbar.Count; i++)
            if (!p.Hotbar[i].Empty) Print($"hotbar {i}{(i == p.ActiveSlot ? "*" : "")}: {Describe(p.Hotbar[i].Itemstack)}");
        for (int i = 0; i < p.Backpack.Count; i++)
            if (!p.Backpack[i].Empty) Print($"backpack {i}: {Describe(p.Backpack[i].Itemstack)}");
        if (!p.Offhand[0].Empty) Print($"offhand: {Describe(p.Offhand[0].Itemstack)}");
    }

    static string Describe(ItemStack s)
    {
        var c = s.Collectible;
        var sb = new StringBuilder($"{s.StackSize}x {c.Code} \"{s.GetName()}\"");
        if (c.GetMaxDurability(s) > 0) sb.Append($" durability {c.GetRemainingDurability(s)}/{c.GetMaxDurability(s)}");
        var attrs = DumpTree((TreeAttribute)s.Attributes);
        if (attrs != "{}") sb.Append(' ').Append(attrs);
        return sb.ToString();
    }

    // The server's recipe files as its recipe loaders read them (patches applied): a root with "enabled": false is not loaded.
    void Recipes(string prefix)
    {
        foreach (var asset in Server.Assets_.Many("recipes/").Where(x => x.Location.ToString().StartsWith(prefix, StringComparison.Ordinal)))
        {
            var json = Server.Loader.PatchedJson(asset.Location);
            var recipes = (json is JArray arr ? arr.OfType<JObject>() : new[] { json }.OfType<JObject>()).ToList();
            int on = recipes.Count(o => !(TypeLoader.Prop(o, "enabled") is JValue { Type: JTokenType.Boolean } en && !(bool)en));
            Print($"recipes {asset.Location}: {on} loaded, {recipes.Count - on} off");
        }
    }

    // A collectible's handbook page: its texts, sections and custom content; or a custom page by its code.
    void Handbook(string code)
    {
        if (HandbookPages.OfType<GuiHandbookTextPage>().FirstOrDefault(p => p.pageCode == code) is { } page)
        {
            Print($"handbook page {code}: {Lang.Get(page.Title)}\n{page.Text}");
            return;
        }
        var c = Resolve(Client.World_, code);
        var dsc = new StringBuilder();
        c.GetHeldItemInfo(new DummySlot(new ItemStack(c)), dsc, Client.World_, false);
        Print($"handbook {c.Code}: {dsc.ToString().Trim()}");
        var hb = c.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>();
        foreach (var sec in hb?.ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
            Print($"  {Lang.Get(sec.Title)}: {Lang.Get(sec.Text)}");
        var comps = new List<RichTextComponentBase>();
        foreach (var b in c.CollectibleBehaviors.OfType<ICustomHandbookPageContent>())
            b.OnHandbookPageComposed(comps, new DummySlot(new ItemStack(c)), Client, Array.Empty<ItemStack>(), _ => true);
        // Only plain text and the first stack of each slideshow are printed; every other component
        // gives an empty string here, though the game's handbook draws it.
        var text = string.Concat(comps.Select(x => x is RichTextComponent r ? r.DisplayText : x is SlideshowItemstackTextComponent s ? $"[{s.Itemstacks[0].GetName()}]" : ""));
        if (text.Trim().Length > 0) Print("  " + text.Trim().Replace("\n", "\n  "));
    }
}
