/*
 * Client-side handbook composer that rewrites this mod's handbook text from the live config each
 * time the level finalizes or the client config is reapplied. Compose runs a fixed chain. It
 * refreshes the guide page, backfills source notes onto other domains' collectibles and attaches
 * the bark drop behaviour to placed logs. It then rewrites the sections on this mod's own
 * collectibles and gives tag-only bark barrel ingredients a display stack. Text comes from
 * Lang.Get keys and fragments picked by config flags, then Tidy closes the gaps that switched-off
 * fragments leave. guidePage exists only after the survival handbook asks for custom pages, so
 * guide updates before then do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Puts this mod's rules in the handbook, composed from the live config: source notes on
    /// vanilla collectibles, the mod's own chapter sections, the bark species lists and a guide page.
    /// </summary>
    public class WoodworkingHandbookInfo : ModSystem
    {
        /// <summary>
        /// Set in StartClientSide; every other method reads it, so none may run before the client
        /// side starts.
        /// </summary>
        private ICoreClientAPI capi;

        /// <summary>
        /// Serves as both filters: Backfill skips collectibles of this domain, ComposeOwnPages
        /// touches only them, and bark items are looked up in it.
        /// </summary>
        private const string Domain = "immersivewoodworking";
        /// <summary>
        /// Backfill both writes and strips notes by matching this exact title, so writing and
        /// removal must use the same value.
        /// </summary>
        private const string SectionTitle = "immersivewoodworking:iwsource-title";

        private const string ChoppingBlockTitle = "immersivewoodworking:choppingblock-handbook-title";
        private const string ChoppingBlockText  = "immersivewoodworking:choppingblock-handbook-text";
        private const string SawhorseTitle      = "immersivewoodworking:sawhorse-handbook-title";
        private const string SawhorseText       = "immersivewoodworking:sawhorse-handbook-text";

        private const string GuidePageCode = "craftinginfo-woodworking";
        private const string GuideTitle = "immersivewoodworking:craftinginfo-woodworking-title";
        private const string GuideText  = "immersivewoodworking:craftinginfo-woodworking-text";
        /// <summary>
        /// Stays null until AddGuidePage runs; ComposeGuidePage checks for that.
        /// </summary>
        private GuiHandbookTextPage guidePage;   // retained for runtime config changes

        private const string BarkSourcesTitle = "immersivewoodworking:barksources-title";

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

            // Compose can run several times, so each step is repeatable: sections are replaced by
            // title, logs already carrying the bark behaviour are skipped, and ingredients that
            // already have a stack are left alone.
            api.Event.LevelFinalize += Compose;
            api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).ClientConfigApplied += Compose;

            // The guide chapter is a page of its own, added while the handbook builds its page list.
            api.ModLoader.GetModSystem<ModSystemSurvivalHandbook>(true).OnInitCustomPages += AddGuidePage;
        }

        private void Compose()
        {
            ImmersiveWoodworkingConfig config = capi.ModLoader
                .GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;

            // Runs before the collectibles check because the guide page does not depend on world
            // collectibles.
            ComposeGuidePage(config);

            // With no collectible list yet, nothing below can run, so the remaining steps wait for
            // a later call.
            if (capi.World?.Collectibles == null) return;

            Backfill(config);

            AttachLogBarkBehavior();

            ComposeOwnPages(config);

            AnnotateBarkRecipeDisplayStacks();
        }

        /// <summary>
        /// Gives tags-only barrel recipe ingredients a bark display stack, so the handbook's
        /// Mixing section shows bark instead of an empty slot.
        /// </summary>
        private void AnnotateBarkRecipeDisplayStacks()
        {
            // The list may be null; the loop condition below handles that by doing nothing.
            List<BarrelRecipe> recipes = ApiAdditions.GetBarrelRecipes(capi);

            (string tag, string item)[] barks = [
                ("bark-tannin", "bark-tan-green"), ("bark-tannin-dry", "bark-tan-dry"),
                ("bark-tannin-crushed", "barkcrushed"), ("bark-compost", "bark-generic")];
            List<(TagSet tags, ItemStack stack)> byBark = new(barks.Length);
            foreach (var (tag, item) in barks)
            {
                // Any tag that cannot be turned into a tag set is dropped, so it can never match
                // an ingredient.
                if (capi.CollectibleTagRegistry.TryCreateTagSet(out TagSet tags, tag) != default(TagRegistryError)) continue;
                ItemStack stack = BarkDisplayStack(item);
                // A bark item that is not registered yields a null stack and its tag is left out.
                if (stack != null) byBark.Add((tags, stack));
            }
            int annotated = 0, unresolvedTags = 0;
            for (int r = 0; recipes != null && r < recipes.Count; r++)
            {
                BarrelRecipe recipe = recipes[r];
                if (recipe.Ingredients == null) continue;
                foreach (BarrelRecipeIngredient ingr in recipe.Ingredients)
                {
                    if (ingr.MatchingType != EnumRecipeMatchType.ByTags) continue;
                    // This skip is what keeps reruns from overwriting a stack set earlier.
                    if (ingr.ResolvedItemStack != null) continue; // restored or already handled
                    ComplexTagCondition<TagSet> tags = ingr.Tags;
                    if (tags.IsEmpty) continue;
                    unresolvedTags++;
                    foreach ((TagSet match, ItemStack display) in byBark)
                    {
                        // Matches takes the set by ref, so it gets a local copy of the loop's
                        // value and the shared entry in byBark stays as it was.
                        TagSet candidate = match;
                        tags = ingr.Tags;
                        if (tags.Matches(ref candidate))
                        {
                            // Cloned so each ingredient owns its own stack rather than all sharing
                            // one instance.
                            ingr.ResolvedItemStack = display.Clone();
                            annotated++;
                            break;
                        }
                    }
                }
            }

            // Logs only when at least one ingredient was given a stack.
            if (annotated > 0)
            {
                capi.Logger.Notification("[immersivewoodworking] Gave {0} tags-only bark barrel ingredient(s) a display stack so the handbook's Mixing section shows bark, not a blank slot.", annotated);
            }
        }

        private ItemStack BarkDisplayStack(string code)
        {
            var item = capi.World.GetItem(new AssetLocation(Domain, code));
            return item != null ? new ItemStack(item, 1) : null;
        }

        private void Backfill(ImmersiveWoodworkingConfig config)
        {
            int count = 0;
            // Every collectible from other domains is re-evaluated on each run, so a config change
            // both adds and removes notes.
            foreach (var obj in capi.World.Collectibles)
            {
                if (obj?.Code == null) continue;
                if (obj.Code.Domain == Domain) continue;
                var key = NoteKeyFor(obj, config);
                // A collectible that gets no note now loses the one an earlier run wrote.
                if (key == null && obj.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>() is { ExtraHandBookSections: { } sections } bh)
                    bh.ExtraHandBookSections = Array.FindAll(sections, s => s?.Title != SectionTitle);
                // SetSection always returns true, so count is the number of collectibles that
                // carry a note after this run.
                if (key != null && SetSection(GetOrAddHandbookBehavior(obj), SectionTitle, key)) count++;
            }

            capi.Logger.Notification("[immersivewoodworking] Backfilled woodworking-station handbook notes onto {0} collectible(s) (saw stripped={1}, firewood stripped={2}, debark stripped={3}, firewood to sticks={4}, sawmill={5}, chopper={6}).", count, config.DisableVanillaPlankCrafting, config.DisableVanillaFirewoodCrafting, config.DisableVanillaDebarkCrafting, config.AllowFirewoodToSticks, config.EnableSawmill, config.EnableChopper);
        }

        /// <summary>
        /// Picks the note key from the first code part, then from path prefixes, with config flags
        /// selecting the variant. For example, a plank with DisableVanillaPlankCrafting false and
        /// EnableSawmill true gets "iwsource-plank-text-also". Null means no note, which makes
        /// Backfill strip any earlier one.
        /// </summary>
        private static string NoteKeyFor(CollectibleObject obj, ImmersiveWoodworkingConfig config)
        {
            bool sawStripped = config.DisableVanillaPlankCrafting;
            bool firewood    = config.DisableVanillaFirewoodCrafting;
            bool sawmill     = config.EnableSawmill;

            switch (obj.FirstCodePart(0))
            {
                case "plank":
                    return sawStripped ? (sawmill ? "immersivewoodworking:iwsource-plank-text" : "immersivewoodworking:iwsource-plank-text-nosawmill") : (sawmill ? "immersivewoodworking:iwsource-plank-text-also" : "immersivewoodworking:iwsource-plank-text-also-nosawmill");
                case "supportbeam":
                    return sawStripped
                        ? (sawmill ? "immersivewoodworking:iwsource-supportbeam-text"      : "immersivewoodworking:iwsource-supportbeam-text-nosawmill")
                        : (sawmill ? "immersivewoodworking:iwsource-supportbeam-text-also" : "immersivewoodworking:iwsource-supportbeam-text-also-nosawmill");
                case "stick":
                    return StickNoteKey(config);

                default:
                    // Firewood is tested only when the first code part matched no explicit case; a
                    // non-firewood code breaks out to the path checks below.
                    if (BlockEntityChoppingBlock.IsFirewoodCodePart(obj.FirstCodePart(0)))
                    {
                        return config.EnableChopper
                            ? (firewood ? "immersivewoodworking:iwsource-firewood-text"           : "immersivewoodworking:iwsource-firewood-text-also")
                            : (firewood ? "immersivewoodworking:iwsource-firewood-text-nochopper" : "immersivewoodworking:iwsource-firewood-text-also-nochopper");
                    }
                    break;
            }

            // Reached only when the switch returned nothing. Debarked logs branch first on the
            // sawmill flag, then on whether vanilla debarking is disabled.
            string path = obj.Code.Path;
            if (path.StartsWith("debarkedlog-", StringComparison.Ordinal))
            {
                return sawmill
                    ? (config.DisableVanillaDebarkCrafting ? "immersivewoodworking:iwsource-debarkedlog-text"            : "immersivewoodworking:iwsource-debarkedlog-text-also")
                    : (config.DisableVanillaDebarkCrafting ? "immersivewoodworking:iwsource-debarkedlog-text-nosawmill"  : "immersivewoodworking:iwsource-debarkedlog-text-also-nosawmill");
            }
            if (path.StartsWith("logsection-", StringComparison.Ordinal))
            {
                return sawmill ? "immersivewoodworking:iwsource-logsection-text" : "immersivewoodworking:iwsource-logsection-text-nosawmill";
            }
            if (path.StartsWith("log-placed-", StringComparison.Ordinal))
            {
                return sawmill ? "immersivewoodworking:iwsource-log-text" : "immersivewoodworking:iwsource-log-text-nosawmill";
            }

            return null;
        }

        /// <summary>
        /// Firewood-to-sticks wins. Otherwise any nonzero flotsam stick count gives the flotsam
        /// note. With all three counts at 0 and that flag off, sticks get no note and lose any old
        /// one.
        /// </summary>
        private static string StickNoteKey(ImmersiveWoodworkingConfig config)
        {
            if (config.AllowFirewoodToSticks) return "immersivewoodworking:iwsource-stick-text";
            bool anyFlotsamSticks = config.FlotsamSticksLarge > 0 || config.FlotsamSticksNormal > 0 || config.FlotsamSticksSmall > 0;
            return anyFlotsamSticks ? "immersivewoodworking:iwsource-stick-text-flotsam" : null;
        }

        private CollectibleBehaviorHandbookTextAndExtraInfo GetOrAddHandbookBehavior(CollectibleObject obj)
        {
            var beh = obj.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>();
            if (beh == null)
            {
                beh = new CollectibleBehaviorHandbookTextAndExtraInfo(obj);
                // Loaded by hand: the collectible's own OnLoaded has already run.
                beh.OnLoaded(capi);
                // Assigned back because Append yields a new array that holds the added behaviour.
                obj.CollectibleBehaviors = obj.CollectibleBehaviors.Append(beh);
            }
            return beh;
        }

        /// <summary>
        /// Replaces the text of an existing section with this title, or appends a new section.
        /// </summary>
        private static bool SetSection(CollectibleBehaviorHandbookTextAndExtraInfo bh, string title, string textOrKey)
        {
            // A matching title is edited in place, so repeated calls with the same title never
            // produce a duplicate section.
            if (bh.ExtraHandBookSections != null)
            {
                foreach (ExtraHandbookSection existing in bh.ExtraHandBookSections)
                {
                    if (existing != null && existing.Title == title)
                    {
                        existing.Text = textOrKey;
                        return true;
                    }
                }
            }

            var s = new ExtraHandbookSection { Title = title, Text = textOrKey };
            // An empty or null array becomes one element; otherwise the sections are copied into
            // an array one slot longer, with the new section last.
            if (bh.ExtraHandBookSections == null || bh.ExtraHandBookSections.Length == 0)
            {
                bh.ExtraHandBookSections = new ExtraHandbookSection[] { s };
            }
            else
            {
                var n = new ExtraHandbookSection[bh.ExtraHandBookSections.Length + 1];
                Array.Copy(bh.ExtraHandBookSections, n, bh.ExtraHandBookSections.Length);
                n[n.Length - 1] = s;
                bh.ExtraHandBookSections = n;
            }
            return true;
        }

        /// <summary>
        /// The chopping block and sawhorse texts are built once and passed to WriteComposed.
        /// WriteComposed only replaces sections that already exist, so these texts land only on
        /// collectibles whose assets define those titles. Bark lists go through SetSection, which
        /// adds the section when it is missing.
        /// </summary>
        private void ComposeOwnPages(ImmersiveWoodworkingConfig config)
        {
            // Fragments fill the format placeholders of the main key. A switched-off feature
            // passes an empty string, and Tidy then removes the doubled spaces and blank lines
            // left behind.
            string choppingBlockComposed = Tidy(Lang.Get(ChoppingBlockText,
                Lang.Get(ChopSplitFragment(config.HalfLogChopStage, config.DropsAtPlayer)),
                config.AllowFirewoodToSticks ? Lang.Get("immersivewoodworking:choppingblock-handbook-frag-sticks") : ""));
            string sawhorseComposed = Tidy(Lang.Get(SawhorseText,
                Lang.Get(RipToolFragment(config)),
                config.AllowKnifeDebark ? Lang.Get("immersivewoodworking:sawhorse-handbook-frag-knife") : "",
                Lang.Get(DebarkedDropFragment(config.DropsAtPlayer))));
            // Built once per Compose; every bark page reads the same map.
            Dictionary<string, string> barkSources = BuildBarkSources();
            int count = 0;

            foreach (var obj in capi.World.Collectibles)
            {
                // Only this mod's collectibles that already carry the handbook behaviour are
                // touched; none is added here.
                if (obj?.Code == null || obj.Code.Domain != Domain) continue;
                CollectibleBehaviorHandbookTextAndExtraInfo bh = obj.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>();
                if (bh == null) continue;

                if (WriteComposed(bh, ChoppingBlockTitle, choppingBlockComposed)) count++;
                if (WriteComposed(bh, SawhorseTitle, sawhorseComposed)) count++;

                // bark-generic gets one fixed "all species" text instead of a computed list.
                if (obj.Code.Path == "bark-generic")
                {
                    SetSection(bh, BarkSourcesTitle, Lang.Get("immersivewoodworking:barksources-all"));
                    count++;
                }
                else if (barkSources.TryGetValue(obj.Code.Path, out string barkSourcesText))
                {
                    SetSection(bh, BarkSourcesTitle, barkSourcesText);
                    count++;
                }
            }

            capi.Logger.Notification("[immersivewoodworking] Composed {0} handbook section(s) from the live config (half-log stage={1}, firewood to sticks={2}, ordinary saw={3}, knife strip={4}, drops at player={5}) and {6} bark species list(s).", count, config.HalfLogChopStage, config.AllowFirewoodToSticks, config.AllowVanillaSaw, config.AllowKnifeDebark, config.DropsAtPlayer, barkSources.Count);
        }

        /// <summary>
        /// Called when the survival handbook builds its page list. The page object is kept, so
        /// later Compose calls can rewrite its text in place.
        /// </summary>
        private void AddGuidePage(List<GuiHandbookPage> pages)
        {
            guidePage = new GuiHandbookTextPage
            {
                pageCode = GuidePageCode,
                Title = GuideTitle
            };
            ComposeGuidePage(capi.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config);
            pages.Add(guidePage);
        }

        private void ComposeGuidePage(ImmersiveWoodworkingConfig config)
        {
            if (guidePage == null) return;
            guidePage.Text = GuidePageText(config.EnableBarkChain, config.EnableSawmill, config.EnableChopper);
            // Called after Text is set, so the page is initialised with the new text.
            guidePage.Init(capi);
        }

        /// <summary>
        /// Each flag fills one placeholder; with bark on, sawmill off and chopper on, the second
        /// argument is an empty string.
        /// </summary>
        private static string GuidePageText(bool bark, bool sawmill, bool chopper)
        {
            return Tidy(Lang.Get(GuideText,
                bark ? Lang.Get("immersivewoodworking:craftinginfo-woodworking-frag-bark") : "",
                sawmill ? Lang.Get("immersivewoodworking:craftinginfo-woodworking-frag-sawmill") : "",
                chopper ? Lang.Get("immersivewoodworking:craftinginfo-woodworking-frag-chopper") : ""));
        }

        /// <summary>
        /// Two flags choose among four keys: half-log or direct split, each with an at-player
        /// variant.
        /// </summary>
        private static string ChopSplitFragment(bool halfLog, bool atPlayer)
        {
            if (halfLog)
                return atPlayer ? "immersivewoodworking:choppingblock-handbook-frag-halflog-atplayer" : "immersivewoodworking:choppingblock-handbook-frag-halflog";
            return atPlayer ? "immersivewoodworking:choppingblock-handbook-frag-direct-atplayer" : "immersivewoodworking:choppingblock-handbook-frag-direct";
        }

        private static string DebarkedDropFragment(bool atPlayer) =>
            atPlayer ? "immersivewoodworking:sawhorse-handbook-frag-debarked-atplayer" : "immersivewoodworking:sawhorse-handbook-frag-debarked";

        /// <summary>
        /// RemovePitSaw takes precedence; AllowVanillaSaw is read only when the pit saw is kept.
        /// </summary>
        private static string RipToolFragment(ImmersiveWoodworkingConfig config)
        {
            if (config.RemovePitSaw) return "immersivewoodworking:sawhorse-handbook-frag-nopitsaw";
            return config.AllowVanillaSaw ? "immersivewoodworking:sawhorse-handbook-frag-bothsaws" : "immersivewoodworking:sawhorse-handbook-frag-pitsawonly";
        }

        /// <summary>
        /// Returns false when no section has this title, so the caller's count reflects
        /// replacements only.
        /// </summary>
        private static bool WriteComposed(CollectibleBehaviorHandbookTextAndExtraInfo bh, string title, string composed)
        {
            // Replace the existing section of this title rather than appending a second one.
            if (bh.ExtraHandBookSections != null)
            {
                foreach (ExtraHandbookSection existing in bh.ExtraHandBookSections)
                {
                    if (existing != null && existing.Title == title)
                    {
                        existing.Text = composed;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each bark page item to its drop kind. BuildBarkSources uses it to make species
        /// lists, and KindItemPath uses it to map drop rows, so a kind absent here gets neither.
        /// </summary>
        private static readonly (string item, string kind)[] BarkSourcePages =
        [
            ("bark-tan-green", "tan"), ("bark-birch-green", "birch"),
            ("bark-bast", "bast"), ("bark-medicinal", "medicinal"),
        ];

        /// <summary>
        /// Adds the bark drop list behaviour to every placed log block that does not carry it yet.
        /// </summary>
        private void AttachLogBarkBehavior()
        {
            int count = 0;
            foreach (var block in capi.World.Blocks)
            {
                if (block?.Code == null) continue;
                // Only blocks whose code parts 0 and 1 are "log" and "placed" qualify.
                if (!CodeParts.Is(block.Code, 0, "log") || !CodeParts.Is(block.Code, 1, "placed")) continue;
                // Skipping blocks that already carry the behaviour keeps repeated Compose runs
                // from stacking copies.
                if (block.GetBehavior<HandbookLogBarkBehavior>() != null) continue;
                block.CollectibleBehaviors = block.CollectibleBehaviors.Append(new HandbookLogBarkBehavior(block));
                count++;
            }

            if (count > 0)
                capi.Logger.Notification("[immersivewoodworking] Attached the bark-when-stripped drop list to {0} placed-log type(s).", count);
        }

        /// <summary>
        /// The bark drop rows for one species: each kind with a chance, scaled by <paramref name="mult"/>,
        /// as a whole percent, highest first, then bark-generic for whatever is left of 100.
        /// </summary>
        public List<(string item, int percent)> LogBarkRows(string species, float mult, out bool anySpecial)
        {
            // Keeps entries with a positive chance, sorts them and converts each to a rounded
            // percent. bark-generic then takes the remainder. For example, tan 0.3 and bast 0.125
            // at mult 1 give 30 and 12, because Math.Round rounds 12.5 to even. That leaves
            // bark-generic at 58. Once the percents reach 100, no generic row is added.
            BarkDropTable barkDrops = capi.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).BarkDrops;
            var made = new List<BarkDropTable.BarkDropEntry>();
            foreach (BarkDropTable.BarkDropEntry e in barkDrops.ResolveDrops(species))
            {
                if (e.Chance > 0) made.Add(e);
            }
            // Set before the KindItemPath and rounding filters, so it can be true even when no
            // special row survives.
            anySpecial = made.Count > 0;
            // Ties on chance fall back to an ordinal comparison of kind, so the row order does not
            // depend on the table order.
            made.Sort((a, b) => b.Chance != a.Chance ? b.Chance.CompareTo(a.Chance) : string.CompareOrdinal(a.Kind, b.Kind));

            var rows = new List<(string item, int percent)>(made.Count + 1);
            int assigned = 0;
            foreach (BarkDropTable.BarkDropEntry e in made)
            {
                string item = KindItemPath(e.Kind);
                if (item == null) continue;   // no bark page for this kind
                int p = (int)Math.Round(e.Chance * mult * 100.0);
                if (p <= 0) continue;
                assigned += p;
                rows.Add((item, p));
            }
            int generic = 100 - assigned;
            if (generic > 0) rows.Add(("bark-generic", generic));
            return rows;
        }

        /// <summary>The bark page item for a drop kind.</summary>
        private static string KindItemPath(string kind)
        {
            foreach (var (item, pageKind) in BarkSourcePages)
            {
                if (pageKind == kind) return item;
            }
            return null;
        }

        /// <summary>
        /// A species missing from the domain map falls back to the "game" domain for its display
        /// word.
        /// </summary>
        private static string WoodWord(string wood, IReadOnlyDictionary<string, string> domains) =>
            WoodName.SpeciesWord(wood, domains.TryGetValue(wood, out string domain) ? domain : "game");

        /// <summary>
        /// For each bark page kind, collects every species that has a live log and a positive
        /// chance of that kind. The list is sorted and joined with the localized separator. The
        /// result is keyed by bark item path, and kinds with no species get no key.
        /// </summary>
        private Dictionary<string, string> BuildBarkSources()
        {
            BarkDropTable barkDrops = capi.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).BarkDrops;
            // Species → domain of its placed log block: the mod system's map, built once.
            IReadOnlyDictionary<string, string> domains = capi.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).WoodDomains;
            var pages = new Dictionary<string, string>();

            foreach (var (item, kind) in BarkSourcePages)
            {
                var words = new List<(string wood, float chance)>();
                foreach (string wood in barkDrops.Species)
                {
                    if (!domains.ContainsKey(wood)) continue;   // no live log — this instance doesn't make that species
                    foreach (BarkDropTable.BarkDropEntry e in barkDrops.ResolveDrops(wood))
                    {
                        if (e.Kind == kind && e.Chance > 0) words.Add((wood, e.Chance));   // 0% shows nothing
                    }
                }
                // Without this skip, the page would get an empty list.
                if (words.Count == 0) continue;   // config ships none off this kind

                // Highest chance first, then alphabetical.
                words.Sort((a, b) => b.chance != a.chance ? b.chance.CompareTo(a.chance) : string.CompareOrdinal(WoodWord(a.wood, domains), WoodWord(b.wood, domains)));
                var list = new StringBuilder();
                foreach (var (wood, _) in words)
                {
                    if (list.Length > 0) list.Append(Lang.Get("immersivewoodworking:barksources-separator"));
                    list.Append(WoodWord(wood, domains));
                }
                pages[item] = list.ToString();
            }
            return pages;
        }

        /// <summary>
        /// Collapses doubled spaces, trims line ends and keeps at most one blank line between paragraphs.
        /// </summary>
        private static string Tidy(string text)
        {
            // CRLF is normalised first so a lone '\n' split handles both line-ending styles.
            string[] rawLines = text.Replace("\r\n", "\n").Split('\n');
            var sb = new StringBuilder(text.Length);
            int blanksInARow = 0;
            foreach (string raw in rawLines)
            {
                // For example, "A  B \n\n\n\nC" tidies to "A B\n\nC": spaces collapse, line ends
                // trim and extra blank lines drop.
                string line = CollapseSpaces(raw).TrimEnd();
                if (line.Length == 0)
                {
                    blanksInARow++;
                    if (blanksInARow > 1) continue;   // at most one blank line between paragraphs
                }
                else
                {
                    blanksInARow = 0;
                }
                // Leading blank lines add only empty text here, and the final Trim removes blanks
                // at either end.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
            }
            return sb.ToString().Trim('\n');
        }

        private static string CollapseSpaces(string line)
        {
            // Lines without a double space are returned unchanged and nothing new is built.
            if (line.IndexOf("  ", StringComparison.Ordinal) < 0) return line;   // the common case: nothing to do
            var sb = new StringBuilder(line.Length);
            bool lastWasSpace = false;
            foreach (char c in line)
            {
                // Only the space character collapses; tabs and other whitespace are kept as they
                // are.
                if (c == ' ')
                {
                    if (lastWasSpace) continue;
                    lastWasSpace = true;
                }
                else lastWasSpace = false;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
