// Stand-in of the optional Seraph Leveling (Reclassed) mod, written only from what the woodworking mod's
// SeraphLevelingCompat looks up by reflection: its mod system and its static crafting-credit hook. Each
// credit is recorded for its player and adds to that player's crafting experience. The host loads it only
// with `--with seraphleveling`.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

[assembly: ModInfo("Seraph Leveling Reclassed", "seraphlevelingreclassed")]

namespace SeraphLeveling
{
    public class SeraphLevelingModSystem : ModSystem
    {
        /// <summary>Every credit, in order: the player, the crafted item's code and how many.</summary>
        public readonly List<(string PlayerUid, AssetLocation Code, int Quantity)> Crafted = new();
        /// <summary>Each player's crafting experience: one point per item crafted.</summary>
        public readonly Dictionary<string, int> CraftingExperience = new();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public void Credit(IServerPlayer player, AssetLocation code, int quantity)
        {
            if (player == null || code == null || quantity <= 0) return;
            Crafted.Add((player.PlayerUID, code, quantity));
            CraftingExperience[player.PlayerUID] = CraftingExperience.GetValueOrDefault(player.PlayerUID) + quantity;
            player.Entity.Api.Logger.Notification("[seraphlevelingreclassed] {0} credited with crafting {1} {2}", player.PlayerName, quantity, code);
        }
    }
}

namespace SeraphLeveling.Patches
{
    public static class CraftingPatches
    {
        /// <summary>Credits a crafting result to the player as if it came out of the crafting grid.</summary>
        public static void TriggerGridCraftingResult(IServerPlayer player, AssetLocation forcedResultItem, int quantityOverride)
            => player?.Entity?.Api?.ModLoader.GetModSystem<SeraphLevelingModSystem>()?.Credit(player, forcedResultItem, quantityOverride);
    }
}
