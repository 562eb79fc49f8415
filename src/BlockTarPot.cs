/*
 * Acts as a container-held block that keeps all its state as attributes on its own item stack: the
 * receiver pot stack, the receiver and perforated-pot colours, a dirty flag and fill points.
 * CreateRigStack builds that stack, and the private readers fall back to "blue", false and 0 when
 * an attribute or the stack itself is missing. On the client those attributes pick a pot mesh
 * whose fill stage comes from TarRig.FillStage. The mesh is cached per appearance key for held
 * rendering and keyed the same way for container mesh caching. Interactions from the holding
 * container branch on shift, ctrl and the held item to fill the rig with bark, seal it into a
 * sealed tar pot item, or take it apart. Sealing and disassembly change the world only on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Tar rig: a receiver clay pot inside a perforated pot, held in a container.
    /// Shift + right-click with birch bark fills it; once full, sealing clay turns it into a sealed tar pot.
    /// Right-click with an empty hand takes the rig apart and returns the receiver.
    /// </summary>
    public class BlockTarPot : Block, IContainedInteractable, IContainedMeshSource, IContainedCustomName
    {
        /// <summary>
        /// Null on a dedicated server, which makes GenMesh return an empty placeholder mesh there.
        /// </summary>
        private ICoreClientAPI capi;
        private ImmersiveWoodworkingModSystem modSystem;

        /// <summary>
        /// Falls back to TarRig.DefaultCapacity while the mod system is not yet known, for example
        /// before OnLoaded has run.
        /// </summary>
        private int Capacity => modSystem?.Config.TarPotCapacityPoints ?? TarRig.DefaultCapacity;

        /// <summary>
        /// Rigs with equal colours, dirt flag and fill stage share one uploaded mesh. A null entry
        /// is also stored, so a mesh that failed to build is not retried every frame. Entries are
        /// disposed in OnUnloaded.
        /// </summary>
        private readonly Dictionary<string, MultiTextureMeshRef> heldMeshes = new();

        private static readonly AssetLocation PotShape = new("immersivewoodworking", "shapes/block/pot-combined.json");
        private static readonly AssetLocation WorkSound = new("game:sounds/player/build");

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            capi = api as ICoreClientAPI;
            modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
        }

        /// <summary>
        /// Returns null when the tarpot block is not registered. The receiver is cloned and set to
        /// one item, so the caller's stack is left unchanged and disassembly hands back exactly one
        /// pot. Colour and dirt are read from the receiver once here, so rendering never needs to
        /// resolve the stored receiver stack. Fill points are written only when positive, because
        /// FillPoints already reads a missing value as 0.
        /// </summary>
        public static ItemStack CreateRigStack(IWorldAccessor world, ItemStack receiver, string perfColor, int fillPoints)
        {
            var block = world.GetBlock(new AssetLocation("immersivewoodworking", "tarpot"));
            if (block == null) return null;
            var stack = new ItemStack(block, 1);
            var receiverCopy = receiver.Clone();
            receiverCopy.StackSize = 1;
            stack.Attributes.SetItemstack("receiver", receiverCopy);
            stack.Attributes.SetString("recvColor", ReceiverColor(receiver));
            if (IsDirtyReceiver(receiver)) stack.Attributes.SetBool("recvDirty", true);
            stack.Attributes.SetString("perfColor", perfColor);
            if (fillPoints > 0) stack.Attributes.SetInt("fillPoints", fillPoints);
            return stack;
        }

        private static string PerfColor(ItemStack rig) => rig?.Attributes.GetString("perfColor", "blue") ?? "blue";
        private static string RecvColor(ItemStack rig) => rig?.Attributes.GetString("recvColor", "blue") ?? "blue";
        private static bool RecvDirty(ItemStack rig) => rig?.Attributes.GetBool("recvDirty", false) ?? false;
        private static int FillPoints(ItemStack rig) => rig?.Attributes.GetInt("fillPoints", 0) ?? 0;

        /// <summary>
        /// Compares only the first dash-separated part of the collectible's code.
        /// </summary>
        private static bool IsDirtyReceiver(ItemStack receiver) => receiver?.Collectible?.FirstCodePart() == "dirtyclaypot";

        private static ItemStack ResolveReceiver(IWorldAccessor world, ItemStack rig)
        {
            // An item stack read back from attributes must be resolved against the world before
            // its block or item can be used.
            var receiver = rig?.Attributes.GetItemstack("receiver");
            receiver?.ResolveBlockOrItem(world);
            return receiver;
        }

        /// <summary>claypot / dirtyclaypot receiver code → its clay colour, so the tar-pot body keeps the receiver's colour.</summary>
        private static string ReceiverColor(ItemStack receiver)
        {
            // For example, a path "claypot-red-fired" splits into three parts and yields "red". A
            // path with fewer than three parts, or any other prefix, yields "blue".
            var parts = receiver?.Collectible?.Code?.Path.Split('-');
            if (parts is { Length: >= 3 } && (parts[0] == "claypot" || parts[0] == "dirtyclaypot")) return parts[1];
            return "blue";
        }

        // ---------- appearance: pot mesh with fill stage ----------

        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        {
            // When there is no client API or no mesh was built, an empty MeshData is returned
            // rather than null.
            var mesh = capi != null ? RigMesh(capi, slot.Itemstack) : null;
            return mesh != null ? mesh.Clone() : new MeshData(4, 3);
        }

        /// <summary>
        /// Uses the same appearance key as the held-mesh cache, so a container's mesh changes only
        /// when colours, dirt or fill stage change, not with every fill point.
        /// </summary>
        public string GetMeshCacheKey(ItemSlot slot) => "iw-tarrig|" + AppearanceKey(slot.Itemstack);

        private MeshData RigMesh(ICoreClientAPI capi, ItemStack rig)
        {
            var perfTex = new AssetLocation("game", "block/clay/pot/" + PerfColor(rig));
            // A dirty receiver prefixes its colour, so a dirty red receiver uses the texture path
            // "block/clay/pot/dirtyred".
            var recvTex = new AssetLocation("game", "block/clay/pot/" + (RecvDirty(rig) ? "dirty" : "") + RecvColor(rig));
            return TarRig.PotMesh(capi, PotShape, perfTex, recvTex, TarRig.FillStage(FillPoints(rig), Capacity), false);
        }

        /// <summary>
        /// For example, a blue perforated pot over a dirty red receiver at fill stage 2 gives
        /// "blue|red|d|s2".
        /// </summary>
        private string AppearanceKey(ItemStack rig)
            => PerfColor(rig) + "|" + RecvColor(rig) + (RecvDirty(rig) ? "|d" : "") + "|s" + TarRig.FillStage(FillPoints(rig), Capacity);

        // ---------- OnBeforeRender: appearance-keyed held-mesh cache ----------

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
            var key = AppearanceKey(itemstack);
            // On a cache miss the mesh is built and uploaded once. Later frames with the same
            // appearance reuse the stored reference.
            if (!heldMeshes.TryGetValue(key, out var mesh))
            {
                var data = RigMesh(capi, itemstack);
                mesh = data != null ? capi.Render.UploadMultiTextureMesh(data) : null;
                heldMeshes[key] = mesh;
            }
            if (mesh != null) renderinfo.ModelRef = mesh;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            // Releases the uploaded GPU meshes. Clearing the cache afterwards keeps later renders
            // from reusing the disposed references.
            foreach (var mesh in heldMeshes.Values) mesh?.Dispose();
            heldMeshes.Clear();
            base.OnUnloaded(api);
        }

        // ---------- interaction: shift + right-click to fill or seal, empty hand to disassemble ----------

        private long lastHintMs = -1000;
        /// <summary>
        /// lastHintMs starts at -1000, so the first hint can show at once. It is a field of the
        /// block, so all rigs of this block type share one rate limit.
        /// </summary>
        private const long HintIntervalMs = 1000;

        public bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot,
                                             IPlayer byPlayer, BlockSelection blockSel)
        {
            var controls = byPlayer?.Entity?.Controls;
            var activeSlot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            // Returning false leaves the interaction unclaimed when the player's controls or
            // hotbar slot are not available.
            if (controls == null || activeSlot == null || byPlayer == null) return false;

            // shift + bark → fill, shift + clay → seal.
            if (controls.ShiftKey && !activeSlot.Empty)
            {
                // Bark is checked before clay. Holding ctrl as well as shift asks TryPackBirch for
                // a bulk fill.
                if (TarRig.IsBirchBark(be.Api, activeSlot.Itemstack))
                    return PackBirch(be, slot, byPlayer, activeSlot, blockSel, controls.CtrlKey);
                if (TarRig.IsSealingClay(activeSlot.Itemstack))
                    return SealRig(be, slot, byPlayer, activeSlot, blockSel);
                // Shift with any other item is still claimed, and the player only gets the
                // rate-limited hint.
                return ClaimAsNoOp(be);
            }
            // plain click with an empty hand takes the rig apart.
            if (!controls.ShiftKey && !controls.CtrlKey && activeSlot.Empty)
                return DisassembleRig(be, slot, byPlayer, blockSel);
            // Covers every other combination, such as ctrl with an empty hand or a plain click
            // while holding an item.
            return ClaimAsNoOp(be);
        }

        /// <summary>Swallow the interaction and tell the player why, rate-limited to avoid a chat flood.</summary>
        private bool ClaimAsNoOp(BlockEntityContainer be)
        {
            // The hint is raised only on the client. The server just claims the interaction.
            if (be.Api is ICoreClientAPI capi)
            {
                var now = be.Api.World.ElapsedMilliseconds;
                if (now - lastHintMs >= HintIntervalMs)
                {
                    lastHintMs = now;
                    capi.TriggerIngameError(be, "tarrigoccupied", Lang.Get("immersivewoodworking:ingameerror-tarrig-occupied"));
                }
            }
            return true;   // claimed either way
        }

        /// <summary>
        /// No hold-to-use action exists, so the step returns false and the interaction ends after
        /// the start call.
        /// </summary>
        public bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
            => false;

        public void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot,
                                            IPlayer byPlayer, BlockSelection blockSel)
        {
        }

        /// <summary>
        /// Cancelling is always allowed.
        /// </summary>
        public bool OnContainedInteractCancel(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel,
                                              EnumItemUseCancelReason cancelReason)
            => true;

        // ---------- fill / seal / disassemble ----------

        private bool PackBirch(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, ItemSlot birchSlot,
                               BlockSelection blockSel, bool bulk)
        {
            var world = be.Api.World;
            // The claim check runs only on the server. The client still calls TryPackBirch, so its
            // side of the packing also happens there.
            if (world.Side == EnumAppSide.Server && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return true;

            // The current fill is passed by reference. It is written back to the rig only when
            // TryPackBirch reports success.
            int total = FillPoints(slot.Itemstack);
            if (TarRig.TryPackBirch(be.Api, blockSel.Position, birchSlot, ref total, true, bulk))
            {
                slot.Itemstack?.Attributes.SetInt("fillPoints", total);
                slot.MarkDirty();
                be.MarkDirty(true);
            }
            return true;
        }

        private bool SealRig(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, ItemSlot claySlot,
                             BlockSelection blockSel)
        {
            var world = be.Api.World;
            // The fullness check runs on both sides, so the client can show the "not full" error.
            // The cast makes the error a no-op on the server.
            if (FillPoints(slot.Itemstack) < Capacity)
            {
                (world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotnotfull",
                    Lang.Get("immersivewoodworking:ingameerror-tarpot-notfull"));
                return true;
            }
            // Everything after this point changes the world, so the client stops here.
            if (world.Side != EnumAppSide.Server) return true;
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return true;

            var color = RecvColor(slot.Itemstack);
            var perfColor = PerfColor(slot.Itemstack);
            // Lookup order is the exact colours, then a blue perforated pot, then a blue receiver,
            // then both blue. If none exists, the method returns before any clay is taken.
            var sealedItem = world.GetItem(new AssetLocation("immersivewoodworking", "tarpot-" + color + "-" + perfColor + "-sealed"))
                ?? world.GetItem(new AssetLocation("immersivewoodworking", "tarpot-" + color + "-blue-sealed"))
                ?? world.GetItem(new AssetLocation("immersivewoodworking", "tarpot-blue-" + perfColor + "-sealed"))
                ?? world.GetItem(new AssetLocation("immersivewoodworking", "tarpot-blue-blue-sealed"));
            if (sealedItem == null) return true;

            // one sealing clay seals the pot.
            claySlot.TakeOut(1);
            // One clay is taken out of the player's active slot before the rig in the container
            // slot is replaced.
            claySlot.MarkDirty();

            // → the sealed tar pot item replaces the rig in the slot.
            var tarPotStack = new ItemStack(sealedItem, 1);
            // Only the dirty flag carries over. The receiver stack and fill points are dropped
            // with the rig.
            if (RecvDirty(slot.Itemstack)) tarPotStack.Attributes.SetBool("recvDirty", true);
            slot.Itemstack = tarPotStack;
            slot.MarkDirty();
            // The slot's content has changed type, so the container's cell storage properties are
            // refreshed before it is marked dirty.
            TarRig.RefreshCellStorageProps(be);
            be.MarkDirty(true);
            world.PlaySoundAt(WorkSound, be.Pos.X + 0.5, be.Pos.Y + 0.5, be.Pos.Z + 0.5, null, true, 12f);
            return true;
        }

        private bool DisassembleRig(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer,
                                    BlockSelection blockSel)
        {
            var world = be.Api.World;
            // Only the server takes the rig apart. The client just claims the click.
            if (world.Side != EnumAppSide.Server) return true;
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return true;

            var rig = slot.Itemstack;
            int fillPoints = FillPoints(rig);
            var perfColor = PerfColor(rig);
            var receiver = ResolveReceiver(world, rig);

            // the perforated pot back, keeping its fill.
            var perfPot = world.GetBlock(new AssetLocation("immersivewoodworking", "perforatedpot-" + perfColor + "-fired"))
                          ?? world.GetBlock(new AssetLocation("immersivewoodworking", "perforatedpot-blue-fired"));
            if (perfPot != null)
            {
                var potStack = new ItemStack(perfPot, 1);
                // The fill points move onto the perforated pot, so packed bark is kept after
                // disassembly.
                if (fillPoints > 0) potStack.Attributes.SetInt("fillPoints", fillPoints);
                GiveOrDrop(world, byPlayer, be.Pos, potStack);
            }
            // If the rig had no stored receiver, this leaves the slot empty.
            slot.Itemstack = receiver;   // the receiver pot stays in the slot
            slot.MarkDirty();
            TarRig.RefreshCellStorageProps(be);
            be.MarkDirty(true);
            // Block id 0 is air, so a container left with nothing in it is removed from the world.
            if (be.Inventory.Empty) world.BlockAccessor.SetBlock(0, be.Pos);
            world.PlaySoundAt(WorkSound, be.Pos.X + 0.5, be.Pos.Y + 0.5, be.Pos.Z + 0.5, null, true, 12f);
            return true;
        }

        private static void GiveOrDrop(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ItemStack stack)
        {
            // The item goes to the player's inventory if it fits. Otherwise it is spawned at the
            // centre of the block.
            if (!byPlayer.InventoryManager.TryGiveItemstack(stack))
                world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        /// <summary>
        /// The container tooltip is built by TarRig from the rig's fill points and the configured
        /// capacity.
        /// </summary>
        public string GetContainedInfo(ItemSlot inSlot) => TarRig.ContainedFillInfo(inSlot, FillPoints(inSlot.Itemstack), Capacity);

        public string GetContainedName(ItemSlot inSlot, int quantity) => TarRig.ContainedPileTitle(inSlot, quantity);

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Appends one fill line below the standard held-item info.
            dsc.AppendLine(TarRig.HeldFillInfo(FillPoints(inSlot.Itemstack), Capacity));
        }

        public WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot,
                                                              IPlayer byPlayer, BlockSelection blockSel)
        {
            // A full rig offers only sealing and disassembly. Otherwise, pack, bulk pack and
            // disassemble are offered, and the bark list for each matches the bulk flag used by
            // PackBirch.
            if (FillPoints(slot.Itemstack) >= Capacity) return new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarrig-seal",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "shift"
                },
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarrig-disassemble",
                    MouseButton = EnumMouseButton.Right
                }
            };

            return new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarrig-pack",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "shift",
                    Itemstacks = TarRig.BirchBarkStacks(be.Api, false)
                },
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarrig-packbulk",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCodes = new[] { "ctrl", "shift" },
                    Itemstacks = TarRig.BirchBarkStacks(be.Api, true)
                },
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarrig-disassemble",
                    MouseButton = EnumMouseButton.Right
                }
            };
        }
    }
}
