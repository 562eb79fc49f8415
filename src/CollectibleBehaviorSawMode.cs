using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Lets the player choose which mode (Auto / Planks / Beams) the held tool uses. The modes are offered only
    /// while a sawhorse is targeted; the chosen mode lives in the stack attributes (see <see cref="ModeFor"/>).
    /// </summary>
    public class CollectibleBehaviorSawMode : CollectibleBehavior
    {
        /// <summary>The stack-attribute name the chosen mode is stored under.</summary>
        public const string ModeAttr = "sawmode";

        /// <summary>
        /// Null on the server and before OnLoaded; GetToolModes hands this array out as it is, so a
        /// null here means no picker.
        /// </summary>
        private SkillItem[] modes;

        public CollectibleBehaviorSawMode(CollectibleObject collObj) : base(collObj)
        {
        }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            if (api is not ICoreClientAPI capi) return;  // the mode list is only ever shown client-side

            // One set of SkillItems per client, shared by every collectible carrying this behaviour.
            modes = ObjectCacheUtil.GetOrCreate(capi, "iwSawModeSkillItems", () => new[] {
                SkillFor(capi, SawMode.Auto),
                SkillFor(capi, SawMode.Planks),
                SkillFor(capi, SawMode.Beams),
            });
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            if (!IsSawhorseAt(forPlayer?.Entity?.World, blockSel)) return null;  // only the sawhorse knows about modes
            return modes;
        }

        /// <summary>
        /// Reads through ModeFor, so a stack with no stored mode or a bad value reports index 0
        /// (Auto).
        /// </summary>
        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => (int)ModeFor(slot?.Itemstack);

        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            if (slot?.Itemstack == null) return;
            // Stores the picker index as the mode, so the order of the modes array must match the
            // SawMode values 0..2; the clamp keeps a stray index inside that range.
            slot.Itemstack.Attributes.SetInt(ModeAttr, GameMath.Clamp(toolMode, 0, 2));
            // Marks the slot changed after the attribute write, so the new mode does not stay only
            // in the local copy of the stack.
            slot.MarkDirty();
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            // Still null on the server side, where OnLoaded returns before the cache is filled.
            if (modes != null)
            {
                foreach (var skill in modes)
                {
                    // The icon texture is shared through the render's texture cache - drop only our reference to it.
                    if (skill != null)
                    {
                        // Cleared before Dispose so that disposing the skill item leaves the
                        // cached texture alone.
                        skill.Texture = null;
                        skill.Dispose();
                    }
                }
            }

            base.OnUnloaded(api);
        }

        /// <summary>Builds the picker entry for a mode, giving it its own icon when one exists.</summary>
        private static SkillItem SkillFor(ICoreClientAPI capi, SawMode m)
        {
            var item = new SkillItem { Code = new AssetLocation(SawModeExt.Code(m)), Name = SawModeExt.LangName(m) };

            // An icon file named after the mode code, e.g. textures/icons/<code>.png in this mod's
            // domain; a mode with no such file gets a text-only entry.
            var icon = new AssetLocation("immersivewoodworking", "textures/icons/" + SawModeExt.Code(m) + ".png");
            if (capi.Assets.Exists(icon))
            {
                var tex = new LoadedTexture(capi);
                capi.Render.GetOrLoadTexture(icon, ref tex);
                item.WithIcon(capi, tex);
            }

            return item;
        }

        private static bool IsSawhorseAt(IWorldAccessor world, BlockSelection blockSel)
            => world != null && blockSel != null && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySawhorse;

        /// <summary>
        /// The chosen mode of this tool stack - <see cref="SawMode.Auto"/> when none has been chosen, or when the
        /// stored value is out of range.
        /// </summary>
        public static SawMode ModeFor(ItemStack stack)
        {
            // A missing attribute or a null stack both read as 0, which is Auto.
            int raw = stack?.Attributes?.GetInt(ModeAttr, 0) ?? 0;
            // Only 0, 1 and 2 are valid modes; anything else falls back to Auto instead of casting
            // to an undefined enum value.
            return raw is < 0 or > 2 ? SawMode.Auto : (SawMode)raw;
        }
    }
}
