/*
 * Implements a perforated clay pot block that, once fired, can be packed with birch bark while it
 * sits in a container. Packing progress is kept in an integer "fillPoints" stack attribute and
 * measured against a configurable capacity. The stack's color and type variants, plus a fill stage
 * computed by TarRig, decide its look; that pair keys both the contained-mesh cache and a
 * per-block dictionary of uploaded held meshes, which is disposed on unload. Shift-right-clicking
 * an empty fired clay pot in ground storage while holding a fired perforated pot swaps that pot
 * for a rig stack from BlockTarPot, carrying the fill points over. Claim access is checked on the
 * server before packing or assembling.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking;

public class BlockPerforatedPot : Block, IContainedMeshSource, IContainedInteractable, IContainedCustomName, IHandBookPageCodeProvider
{
	private static readonly AssetLocation AssembleSound = new AssetLocation("game:sounds/player/build");

	private static readonly AssetLocation PotShape = new AssetLocation("immersivewoodworking", "shapes/block/pot-perforated.json");

	private ICoreClientAPI? capi;

	private ImmersiveWoodworkingModSystem? modSystem;

	private WorldInteraction? assembleHelp;

	private readonly Dictionary<string, MultiTextureMeshRef> heldMeshes = new Dictionary<string, MultiTextureMeshRef>();

	/// <summary>
	/// Falls back to TarRig.DefaultCapacity whenever the mod system reference is null.
	/// </summary>
	private int Capacity => modSystem?.Config.TarPotCapacityPoints ?? TarRig.DefaultCapacity;

	/// <summary>
	/// Raw pots show no fill info, cannot be packed and cannot be assembled; every such gate reads
	/// this.
	/// </summary>
	private bool IsFired => LastCodePart() == "fired";

	public override void OnLoaded(ICoreAPI api)
	{
		base.OnLoaded(api);
		capi = api as ICoreClientAPI;
		modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
		if (IsFired)
		{
			// Lets the held pot's shift-right-click be tried before the targeted block's own
			// interaction, which assembly onto a clay pot depends on.
			HeldPriorityInteract = true;
		}
	}

	/// <summary>
	/// Missing variants default to "blue" and "raw". For example, color "red" with type "fired"
	/// gives game:block/clay/pot/red, while type "raw" gives game:block/clay/redclay. It reads the
	/// stack's variant rather than this block's IsFired, so it describes whatever stack is passed.
	/// </summary>
	private (AssetLocation SurroundTexture, int Stage) Appearance(ItemStack? stack)
	{
		RelaxedReadOnlyDictionary<string, string>? variant = stack?.Collectible?.Variant;
		string color = variant?["color"] ?? "blue";
		string type = variant?["type"] ?? "raw";
		AssetLocation surroundTexture = ((type == "fired") ? new AssetLocation("game", "block/clay/pot/" + color) : new AssetLocation("game", "block/clay/" + color + "clay"));
		int stage = TarRig.FillStage(FillPoints(stack), Capacity);
		return (SurroundTexture: surroundTexture, Stage: stage);
	}

	private static int FillPoints(ItemStack? stack)
	{
		// A null stack or a missing attribute counts as 0 points.
		return stack?.Attributes.GetInt("fillPoints") ?? 0;
	}

	public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
	{
		var (texture, stage) = Appearance(slot.Itemstack);
		// The TarRig mesh is cloned so the caller gets its own copy. With no client API, or a null
		// mesh, a small empty MeshData is returned in place of null.
		return ((capi == null) ? null : TarRig.PotMesh(capi, PotShape, texture, null, stage, false))?.Clone() ?? new MeshData(4, 3);
	}

	public string GetMeshCacheKey(ItemSlot slot)
	{
		var (texture, stage) = Appearance(slot.Itemstack);
		// Stacks whose fill points fall in the same stage share one key, for example
		// "iw-perfpot|game:block/clay/pot/blue|s2", and so share one cached mesh.
		return $"iw-perfpot|{texture}|s{stage}";
	}

	public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
	{
		base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
		var (texture, stage) = Appearance(itemstack);
		string key = $"{texture}|s{stage}";
		// A null upload result is stored too, so a failed mesh build is not retried on later
		// frames and the base render info is left in place.
		if (!heldMeshes.TryGetValue(key, out var mesh))
		{
			MeshData meshData = TarRig.PotMesh(capi, PotShape, texture, null, stage, false);
			mesh = ((meshData != null) ? capi.Render.UploadMultiTextureMesh(meshData) : null);
			heldMeshes[key] = mesh;
		}
		if (mesh != null)
		{
			renderinfo.ModelRef = mesh;
		}
	}

	public override void OnUnloaded(ICoreAPI api)
	{
		// Entries may be null because failed builds are cached as null.
		foreach (MultiTextureMeshRef mesh in heldMeshes.Values)
		{
			mesh?.Dispose();
		}
		heldMeshes.Clear();
		base.OnUnloaded(api);
	}

	public string HandbookPageCodeForStack(IWorldAccessor world, ItemStack stack)
	{
		// Always points at the blue variant whatever the stack's color; only raw versus fired is
		// taken from this block.
		return $"block-{Code.Domain}:perforatedpot-blue-" + (IsFired ? "fired" : "raw");
	}

	public bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		if (!IsFired)
		{
			return false;
		}
		EntityControls? controls = byPlayer?.Entity?.Controls;
		ItemSlot activeSlot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
		// Needs a fired pot, shift held and something in the active hotbar slot; otherwise the
		// interaction is left unhandled.
		if (controls == null || activeSlot == null || byPlayer == null || activeSlot.Empty || !controls.ShiftKey)
		{
			return false;
		}
		if (TarRig.IsBirchBark(be.Api, activeSlot.Itemstack))
		{
			// Holding ctrl as well selects bulk packing.
			return PackBirch(be, slot, byPlayer, activeSlot, blockSel, controls.CtrlKey);
		}
		if (TarRig.IsSealingClay(activeSlot.Itemstack))
		{
			(be.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotassemble", Lang.Get("immersivewoodworking:ingameerror-tarpot-assemblefirst"));
			// Sealing clay on a loose pot is refused with a hint, and true is returned so the
			// click is consumed.
			return true;
		}
		return false;
	}

	public bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		return false;
	}

	public void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
	}

	public bool OnContainedInteractCancel(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
	{
		// Nothing is tracked over time, so cancelling is always allowed.
		return true;
	}

	private bool PackBirch(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, ItemSlot birchSlot, BlockSelection blockSel, bool bulk)
	{
		IWorldAccessor world = be.Api.World;
		if (slot.Itemstack == null)
		{
			return false;
		}
		// Fill points live on the stack attributes, so a stack of several pots would share one
		// value; only a single pot may be packed.
		if (slot.Itemstack.StackSize != 1)
		{
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotonepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-onepot"));
			return true;
		}
		// A denied claim still returns true, which consumes the click without packing.
		if (world.Side == EnumAppSide.Server && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
		{
			return true;
		}
		int pts = FillPoints(slot.Itemstack);
		// pts is updated by reference and written back only when TryPackBirch reports success.
		if (TarRig.TryPackBirch(be.Api, blockSel.Position, birchSlot, ref pts, assembled: false, bulk))
		{
			slot.Itemstack.Attributes.SetInt("fillPoints", pts);
			slot.MarkDirty();
			be.MarkDirty(true);
		}
		return true;
	}

	public WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		// Help is hidden for raw pots and once fillPoints reaches or passes Capacity.
		if (!IsFired || FillPoints(slot.Itemstack) >= Capacity)
		{
			return Array.Empty<WorldInteraction>();
		}
		return new WorldInteraction[]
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
			}
		};
	}

	public string? GetContainedInfo(ItemSlot inSlot)
	{
		if (!IsFired)
		{
			return null;
		}
		return TarRig.ContainedFillInfo(inSlot, FillPoints(inSlot.Itemstack), Capacity);
	}

	public string GetContainedName(ItemSlot inSlot, int quantity)
	{
		return TarRig.ContainedPileTitle(inSlot, quantity);
	}

	public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
	{
		base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
		if (IsFired)
		{
			dsc.AppendLine(TarRig.HeldFillInfo(FillPoints(inSlot.Itemstack), Capacity));
		}
	}

	public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
	{
		// Only the first event of a shift-click by a player aiming at a block with a fired pot
		// tries assembly; every other case falls through to the base handling.
		if (firstEvent && IsFired && blockSel != null && byEntity is EntityPlayer entityPlayer && entityPlayer.Controls.ShiftKey)
		{
			IPlayer player = entityPlayer.Player;
			if (player != null && TryAssembleOntoClayPot(slot, player, blockSel))
			{
				handling = EnumHandHandling.PreventDefault;
				return;
			}
		}
		base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
	}

	public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
	{
		WorldInteraction[] heldInteractionHelp = base.GetHeldInteractionHelp(inSlot);
		if (!IsFired || capi == null)
		{
			return heldInteractionHelp;
		}
		// The assemble hint is built once and reused. Its Itemstacks may be null when no receiver
		// pots exist.
		return heldInteractionHelp.Append(assembleHelp ?? (assembleHelp = new WorldInteraction
		{
			ActionLangCode = "immersivewoodworking:blockhelp-tarrig-assemble",
			MouseButton = EnumMouseButton.Right,
			HotKeyCode = "shift",
			Itemstacks = ReceiverStacks(capi)
		}));
	}

	private bool TryAssembleOntoClayPot(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		IWorldAccessor world = byPlayer.Entity.World;
		// Pit kilns are ground storage too, but are excluded as receivers.
		if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityGroundStorage blockEntityGroundStorage || blockEntityGroundStorage is BlockEntityPitKiln)
		{
			return false;
		}
		ItemSlot receiverSlot = blockEntityGroundStorage.GetSlotAt(blockSel);
		if (receiverSlot == null || receiverSlot.Empty)
		{
			return false;
		}
		// A clay pot that is not an empty fired one, such as a raw or filled pot, gets an error
		// and consumes the click; unrelated items return false.
		if (!IsEmptyFiredClayPot(receiverSlot.Itemstack))
		{
			if (!IsClayPotFamily(receiverSlot.Itemstack))
			{
				return false;
			}
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotsinglepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-singlepot"));
			return true;
		}
		if (receiverSlot.Itemstack.StackSize != 1)
		{
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotonepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-onepot"));
			return true;
		}
		// The client stops after validation and reports the click as handled; only the server
		// changes the world.
		if (world.Side != EnumAppSide.Server)
		{
			return true;
		}
		if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
		{
			return true;
		}
		int fillPoints = FillPoints(slot.Itemstack);
		// Takes the second code part as the color, so a code like "perforatedpot-red-fired" gives
		// "red".
		string perfColor = slot.Itemstack?.Collectible?.FirstCodePart(1) ?? "blue";
		ItemStack rigStack = BlockTarPot.CreateRigStack(world, receiverSlot.Itemstack, perfColor, fillPoints);
		if (rigStack == null)
		{
			return true;
		}
		// The receiver is replaced and its storage cell refreshed before one perforated pot is
		// taken from the hand, so a null rig stack above leaves both untouched.
		receiverSlot.Itemstack = rigStack;
		receiverSlot.MarkDirty();
		TarRig.RefreshCellStorageProps(blockEntityGroundStorage);
		blockEntityGroundStorage.MarkDirty(true);
		slot.TakeOut(1);
		slot.MarkDirty();
		world.PlaySoundAt(AssembleSound, blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5, null, true, 16f, 1f);
		return true;
	}

	/// <summary>
	/// Accepts claypot codes ending in "-fired" and dirtyclaypot codes ending in "-empty";
	/// "claypot-blue-raw" fails.
	/// </summary>
	private static bool IsEmptyFiredClayPot(ItemStack? stack)
	{
		CollectibleObject collectible = stack?.Collectible;
		if (collectible?.Code == null)
		{
			return false;
		}
		if (collectible.FirstCodePart() != "claypot")
		{
			if (collectible.FirstCodePart() == "dirtyclaypot")
			{
				return collectible.Code.Path.EndsWith("-empty", StringComparison.Ordinal);
			}
			return false;
		}
		return collectible.Code.Path.EndsWith("-fired", StringComparison.Ordinal);
	}

	/// <summary>
	/// Matches any claypot or dirtyclaypot regardless of its state, which lets wrong-state
	/// receivers be told apart from unrelated items.
	/// </summary>
	private static bool IsClayPotFamily(ItemStack? stack)
	{
		CollectibleObject collectible = stack?.Collectible;
		if (collectible?.Code == null)
		{
			return false;
		}
		string? firstPart = collectible.FirstCodePart();
		if (firstPart != "claypot")
		{
			return firstPart == "dirtyclaypot";
		}
		return true;
	}

	private static ItemStack[]? ReceiverStacks(ICoreClientAPI capi)
	{
		// The scan over every collectible runs once per client API and is then served from
		// ObjectCacheUtil under this key.
		ItemStack[] stacks = ObjectCacheUtil.GetOrCreate<ItemStack[]>(capi, "iwTarReceiverStacks", () =>
		{
			List<ItemStack> list = new List<ItemStack>();
			foreach (CollectibleObject collectible in capi.World.Collectibles)
			{
				if (collectible?.Code != null)
				{
					ItemStack itemStack = new ItemStack(collectible);
					if (IsEmptyFiredClayPot(itemStack))
					{
						list.Add(itemStack);
					}
				}
			}
			return list.ToArray();
		});
		// An empty result becomes null so the hint carries no item list.
		if (stacks.Length == 0)
		{
			return null;
		}
		return stacks;
	}
}
