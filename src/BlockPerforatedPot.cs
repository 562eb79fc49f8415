using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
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
	/// Fill is measured in points out of this capacity; 64 is used until the mod system is found.
	/// </summary>
	private int Capacity => modSystem?.Config.TarPotCapacityPoints ?? 64;

	private bool IsFired => ((RegistryObject)this).LastCodePart(0) == "fired";

	public override void OnLoaded(ICoreAPI api)
	{
		base.OnLoaded(api);
		capi = (ICoreClientAPI?)(object)((api is ICoreClientAPI) ? api : null);
		modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
		if (IsFired)
		{
			// Only a fired pot claims held interactions first, so its shift-click assembly runs
			// before default placement.
			HeldPriorityInteract = true;
		}
	}

	private (AssetLocation SurroundTexture, int Stage) Appearance(ItemStack? stack)
	{
		RelaxedReadOnlyDictionary<string, string>? variant = stack?.Collectible?.Variant;
		// A stack with no variant is drawn as a raw blue pot.
		string text = variant?["color"] ?? "blue";
		string text2 = variant?["type"] ?? "raw";
		AssetLocation item = ((text2 == "fired") ? new AssetLocation("game", "block/clay/pot/" + text) : new AssetLocation("game", "block/clay/" + text + "clay"));
		int item2 = TarRig.FillStage(FillPoints(stack), Capacity);
		return (SurroundTexture: item, Stage: item2);
	}

	private static int FillPoints(ItemStack? stack)
	{
		return stack?.Attributes.GetInt("fillPoints") ?? 0;
	}

	public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
	{
		var (texture, stage) = Appearance(slot.Itemstack);
		// The shared mesh is cloned so callers can transform it without altering it. On the
		// server, or when no mesh can be built, an empty mesh is returned in place of null.
		return ((capi == null) ? null : TarRig.PotMesh(capi, PotShape, texture, null, stage, false))?.Clone() ?? new MeshData(4, 3);
	}

	public string GetMeshCacheKey(ItemSlot slot)
	{
		var (texture, stage) = Appearance(slot.Itemstack);
		// The key carries both texture and stage, since the mesh from GenMesh differs on each;
		// e.g. a stage 2 pot and a stage 3 pot of one colour must not share a cached mesh.
		return $"iw-perfpot|{(string)texture}|s{stage}";
	}

	public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
	{
		base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
		var (assetLocation, num) = Appearance(itemstack);
		// This key must change whenever the texture or stage changes, or a held pot keeps drawing
		// an old fill level.
		string key = $"{(string?)assetLocation}|s{num}";
		// Cache uploaded meshes per texture and fill stage, so each distinct look is uploaded
		// once; a null result is cached too, so a failed shape is not retried every frame.
		if (!heldMeshes.TryGetValue(key, out var value))
		{
			MeshData meshData = TarRig.PotMesh(capi, PotShape, assetLocation, null, num, false);
			value = ((meshData != null) ? capi.Render.UploadMultiTextureMesh(meshData) : null);
			heldMeshes[key] = value;
		}
		if (value != null)
		{
			renderinfo.ModelRef = value;
		}
	}

	public override void OnUnloaded(ICoreAPI api)
	{
		foreach (MultiTextureMeshRef value in heldMeshes.Values)
		{
			value?.Dispose();
		}
		heldMeshes.Clear();
		base.OnUnloaded(api);
	}

	public string HandbookPageCodeForStack(IWorldAccessor world, ItemStack stack)
	{
		// Every colour points to the blue page, split only by raw or fired.
		return $"block-{Code.Domain}:perforatedpot-blue-" + (IsFired ? "fired" : "raw");
	}

	public bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		if (!IsFired)
		{
			return false;
		}
		EntityControls? obj = ((byPlayer != null) ? ((EntityAgent)byPlayer.Entity)?.Controls : null);
		ItemSlot obj2 = byPlayer?.InventoryManager?.ActiveHotbarSlot;
		if (obj == null || obj2 == null || byPlayer == null || obj2.Empty || !obj.ShiftKey)
		{
			return false;
		}
		if (TarRig.IsBirchBark(((BlockEntity)be).Api, obj2.Itemstack))
		{
			return PackBirch(be, slot, byPlayer, obj2, blockSel, obj.CtrlKey);
		}
		if (TarRig.IsSealingClay(obj2.Itemstack))
		{
			(((BlockEntity)be).Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotassemble", Lang.Get("immersivewoodworking:ingameerror-tarpot-assemblefirst"));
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
		return true;
	}

	private bool PackBirch(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, ItemSlot birchSlot, BlockSelection blockSel, bool bulk)
	{
		IWorldAccessor world = ((BlockEntity)be).Api.World;
		if (slot.Itemstack == null)
		{
			return false;
		}
		// Packing changes the fillPoints of the whole stack, so only a single pot can be packed;
		// this shows an error rather than filling several pots as one.
		if (slot.Itemstack.StackSize != 1)
		{
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotonepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-onepot"));
			return true;
		}
		// The claim check runs only on the server; the client still reports the interaction as
		// handled so that both sides agree.
		if (world.Side == EnumAppSide.Server && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
		{
			return true;
		}
		// TryPackBirch updates pts in place. It is written back to the stack only on success, so a
		// failed pack leaves the fill level unchanged.
		int pts = FillPoints(slot.Itemstack);
		if (TarRig.TryPackBirch(((BlockEntity)be).Api, blockSel.Position, birchSlot, ref pts, assembled: false, bulk))
		{
			slot.Itemstack.Attributes.SetInt("fillPoints", pts);
			slot.MarkDirty();
			((BlockEntity)be).MarkDirty(true, null);
		}
		return true;
	}

	public WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
	{
		// No packing hints are shown on a raw pot, or once the pot is full.
		if (!IsFired || FillPoints(slot.Itemstack) >= Capacity)
		{
			return Array.Empty<WorldInteraction>();
		}
		return new WorldInteraction[2]
		{
			new WorldInteraction
			{
				ActionLangCode = "immersivewoodworking:blockhelp-tarrig-pack",
				MouseButton = EnumMouseButton.Right,
				HotKeyCode = "shift",
				Itemstacks = TarRig.BirchBarkStacks(((BlockEntity)be).Api, false)
			},
			new WorldInteraction
			{
				ActionLangCode = "immersivewoodworking:blockhelp-tarrig-packbulk",
				MouseButton = EnumMouseButton.Right,
				HotKeyCodes = new string[2] { "ctrl", "shift" },
				Itemstacks = TarRig.BirchBarkStacks(((BlockEntity)be).Api, true)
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
		// Only the first event of a shift-click with a fired pot, aimed at a block, tries
		// assembly; otherwise the default held behaviour runs.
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
		IWorldAccessor world = ((Entity)byPlayer.Entity).World;
		// Pit kilns are ground storage too, but are left out so a pot is never assembled inside a
		// kiln.
		if (!(world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage blockEntityGroundStorage) || blockEntityGroundStorage is BlockEntityPitKiln)
		{
			return false;
		}
		ItemSlot slotAt = blockEntityGroundStorage.GetSlotAt(blockSel);
		if (slotAt == null || slotAt.Empty)
		{
			return false;
		}
		// Pots that are unfired or already holding something are refused with an error. Blocks
		// that are not clay pots at all return false so that normal placement goes on.
		if (!IsEmptyFiredClayPot(slotAt.Itemstack))
		{
			if (!IsClayPotFamily(slotAt.Itemstack))
			{
				return false;
			}
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotsinglepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-singlepot"));
			return true;
		}
		if (slotAt.Itemstack.StackSize != 1)
		{
			(world.Api as ICoreClientAPI)?.TriggerIngameError(this, "tarpotonepot", Lang.Get("immersivewoodworking:ingameerror-tarpot-onepot"));
			return true;
		}
		// The client stops here, after validation, and the server alone builds the rig stack and
		// uses up the held pot.
		if (world.Side != EnumAppSide.Server)
		{
			return true;
		}
		if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
		{
			return true;
		}
		int num = FillPoints(slot.Itemstack);
		// The colour comes from the held perforated pot's code, so the rig keeps its colour and
		// falls back to blue.
		string text = slot.Itemstack?.Collectible?.FirstCodePart(1) ?? "blue";
		ItemStack val = BlockTarPot.CreateRigStack(world, slotAt.Itemstack, text, num);
		if (val == null)
		{
			return true;
		}
		// The receiver slot is replaced before the held pot is taken, so a null rig stack from
		// CreateRigStack leaves both pots as they were.
		slotAt.Itemstack = val;
		slotAt.MarkDirty();
		// The cell's storage properties are refreshed because the slot now holds a rig rather than
		// a plain pot.
		TarRig.RefreshCellStorageProps(blockEntityGroundStorage);
		((BlockEntity)blockEntityGroundStorage).MarkDirty(true, null);
		slot.TakeOut(1);
		slot.MarkDirty();
		world.PlaySoundAt(AssembleSound, (double)blockSel.Position.X + 0.5, (double)blockSel.Position.Y + 0.5, (double)blockSel.Position.Z + 0.5, (IPlayer?)null, true, 16f, 1f);
		return true;
	}

	private static bool IsEmptyFiredClayPot(ItemStack? stack)
	{
		CollectibleObject collectible = stack?.Collectible;
		if (((collectible != null) ? collectible.Code : null) == null)
		{
			return false;
		}
		if (!(collectible.FirstCodePart() == "claypot"))
		{
			if (collectible.FirstCodePart() == "dirtyclaypot")
			{
				// A dirty clay pot counts only when its code ends in "-empty"; a plain clay pot
				// must end in "-fired".
				return ((RegistryObject)collectible).Code.Path.EndsWith("-empty", StringComparison.Ordinal);
			}
			return false;
		}
		return ((RegistryObject)collectible).Code.Path.EndsWith("-fired", StringComparison.Ordinal);
	}

	private static bool IsClayPotFamily(ItemStack? stack)
	{
		CollectibleObject collectible = stack?.Collectible;
		if (((collectible != null) ? collectible.Code : null) == null)
		{
			return false;
		}
		string? text = collectible.FirstCodePart();
		if (!(text == "claypot"))
		{
			return text == "dirtyclaypot";
		}
		return true;
	}

	private static ItemStack[]? ReceiverStacks(ICoreClientAPI capi)
	{
		// The scan over every collectible is cached on the client API under one key, so it runs
		// once rather than on each help request.
		ItemStack[] orCreate = ObjectCacheUtil.GetOrCreate<ItemStack[]>(capi, "iwTarReceiverStacks", delegate
		{
			List<ItemStack> list = new List<ItemStack>();
			foreach (CollectibleObject collectible in capi.World.Collectibles)
			{
				if (!(((collectible != null) ? collectible.Code : null) == null))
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
		// With no matching pots the hint gets null in place of an empty array.
		if (orCreate.Length == 0)
		{
			return null;
		}
		return orCreate;
	}
}
