/*
 * Adds a bark-yield section to a log's handbook page when the bark chain is enabled. It takes the
 * wood name from the log's code and asks WoodworkingHandbookInfo for bark rows under each tool's
 * chance multiplier. The section is a heading followed by one block per tool: the spud first, then
 * axe and hammer together, then the knife only if knife debarking is allowed. Each block lists
 * item icons that open their pages, with a percentage beside each.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Bark chance per tool on a log's handbook page.
    /// </summary>
    public class HandbookLogBarkBehavior : CollectibleBehavior, ICustomHandbookPageContent
    {
        public HandbookLogBarkBehavior(CollectibleObject collObj) : base(collObj) { }

        public void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        {
            var config = capi.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
            if (!config.EnableBarkChain) return;
            // A code without this part yields null, and the page then gets no bark section at all.
            string wood = CodeParts.At(collObj.Code, 2);
            if (wood == null) return;

            var hbInfo = capi.ModLoader.GetModSystem<WoodworkingHandbookInfo>(true);
            // Only this spud lookup decides whether the log is barkable; the later lookups discard
            // that flag.
            var barkRows = hbInfo.LogBarkRows(wood, config.BarkChanceMultSpud, out bool barkable);

            // Whether the page already has content above this heading, passed by reference to
            // AddHeading.
            bool anyAbove = components.Count > 0;
            CollectibleBehaviorHandbookTextAndExtraInfo.AddHeading(components, capi, "immersivewoodworking:iwbark-fromlog-title", ref anyAbove);
            components.Add(new ClearFloatTextComponent(capi, 2f));
            // A log that cannot be barked shows only the generic bark icon and ends the section
            // with the same float clearing.
            if (!barkable)
            {
                AppendIcon(components, capi, "bark-generic", openDetailPageFor);
                components.Add(new RichTextComponent(capi, "\n", CairoFont.WhiteSmallText()));
                components.Add(new ClearFloatTextComponent(capi, 2f));
                return;
            }

            AppendToolBlock(components, capi, "immersivewoodworking:iwbark-tool-spud", barkRows, openDetailPageFor);

            // Axe and hammer share one block with their own multiplier.
            var barkRowsAH = hbInfo.LogBarkRows(wood, config.BarkChanceMultAxeHammer, out _);
            AppendToolBlock(components, capi, "immersivewoodworking:iwbark-tool-axehammer", barkRowsAH, openDetailPageFor);

            if (config.AllowKnifeDebark)
            {
                var barkRowsKnife = hbInfo.LogBarkRows(wood, config.BarkChanceMultKnife, out _);
                AppendToolBlock(components, capi, "immersivewoodworking:iwbark-tool-knife", barkRowsKnife, openDetailPageFor);
            }

            components.Add(new ClearFloatTextComponent(capi, 2f));
        }

        /// <summary>A tool's label line followed by one icon-and-percentage line per yield. The icon opens the
        /// yield's handbook page.</summary>
        static void AppendToolBlock(List<RichTextComponentBase> components, ICoreClientAPI capi, string labelKey, List<(string ItemPath, int Chance)> rows, ActionConsumable<string> openDetailPageFor)
        {
            components.Add(new RichTextComponent(capi, Lang.Get(labelKey) + ":\n", CairoFont.WhiteSmallText()));
            foreach (var (itemPath, chance) in rows)
            {
                AppendIcon(components, capi, itemPath, openDetailPageFor);
                components.Add(new RichTextComponent(capi, " " + chance + "%\n", CairoFont.WhiteSmallText()));
            }
        }

        static void AppendIcon(List<RichTextComponentBase> components, ICoreClientAPI capi, string itemPath, ActionConsumable<string> openDetailPageFor)
        {
            var yieldItem = capi.World.GetItem(new AssetLocation("immersivewoodworking", itemPath));
            // An unknown item path adds no icon, but AppendToolBlock still writes that row's
            // percentage line.
            if (yieldItem == null) return;
            // Built from the same path under the item prefix, so clicking the icon opens that
            // yield's own page.
            string pageCode = "item-immersivewoodworking:" + itemPath;
            components.Add(new SlideshowItemstackTextComponent(capi, new ItemStack[] { new ItemStack(yieldItem) }, 40, EnumFloat.Inline,
                cs => openDetailPageFor(pageCode)));
        }
    }
}
