/*
 * Harmony hooks that tie game events to RecipeSyncManager and ServerRegistry. ZNet.Awake and the
 * local player's spawn both register the RPCs, and the spawn then starts the spawn sync;
 * ZNet.OnDestroy clears the session state of both. Each AddKnown patch pairs a prefix, which
 * checks whether the discovery is new before the game records it (for a station, unknown or at a
 * higher level), with a postfix that gets that answer through __state and reports it only for the
 * local player. Unlock messages are dropped while RecipeSyncManager asks for it, and the crafting
 * panel gets its button once InventoryGui has woken.
 */
using HarmonyLib;

namespace GlobalRecipes
{
    /// <summary>
    /// Registers the RPCs as soon as the game has its ZRoutedRpc, on a dedicated server as on a client.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ZNetAwakePatch
    {
        private static void Postfix()
        {
            RecipeSyncManager.RegisterRPCs();
        }
    }

    /// <summary>
    /// Leaving a world: the next one gets its own join sync and registry.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class ZNetOnDestroyPatch
    {
        private static void Postfix()
        {
            RecipeSyncManager.ResetSession();
            ServerRegistry.ResetSession();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Other Player instances spawn too; only the local one starts a sync.
            if (__instance != Player.m_localPlayer) return;

            RecipeSyncManager.RegisterRPCs();
            RecipeSyncManager.HandleSpawnSync();
        }
    }

    // The prefixes note whether the discovery is new to the player; the postfixes report only those of the local player.

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
    public static class PlayerAddKnownItemPatch
    {
        /// <summary>
        /// Runs before the original AddKnownItem adds the name, so it tells whether the name was
        /// absent; picking up the already known $item_wood gives false and reports nothing.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
        {
            __state = !__instance.m_knownMaterial.Contains(item.m_shared.m_name);
        }

        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
            {
                RecipeSyncManager.OnLocalDiscoveredMaterial(item.m_shared.m_name);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
    public static class PlayerAddKnownRecipePatch
    {
        private static void Prefix(Player __instance, Recipe recipe, out bool __state)
        {
            // Recipe item names share m_knownRecipes with piece names, which the piece patch
            // checks the same way.
            __state = !__instance.m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name);
        }

        private static void Postfix(Player __instance, Recipe recipe, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
            {
                RecipeSyncManager.OnLocalDiscoveredRecipe(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
    public static class PlayerAddKnownPiecePatch
    {
        private static void Prefix(Player __instance, Piece piece, out bool __state)
        {
            __state = !__instance.m_knownRecipes.Contains(piece.m_name);
        }

        private static void Postfix(Player __instance, Piece piece, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
            {
                RecipeSyncManager.OnLocalDiscoveredPiece(piece.m_name);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
    public static class PlayerAddKnownStationPatch
    {
        private static void Prefix(Player __instance, CraftingStation station, out bool __state)
        {
            // New if unknown or now higher: a forge known at level 1 and seen at level 2 gives
            // true; seen at level 1 again, it gives false.
            __state = !__instance.m_knownStations.TryGetValue(station.m_name, out int known) || station.GetLevel() > known;
        }

        private static void Postfix(Player __instance, CraftingStation station, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
            {
                // Reports the level the station has now, read again after the original ran.
                RecipeSyncManager.OnLocalDiscoveredStation(station.m_name, station.GetLevel());
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownText))]
    public static class PlayerAddKnownTextPatch
    {
        private static void Prefix(Player __instance, string label, out bool __state)
        {
            __state = !__instance.m_knownTexts.ContainsKey(label);
        }

        private static void Postfix(Player __instance, string label, string text, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
            {
                RecipeSyncManager.OnLocalDiscoveredText(label, text);
            }
        }
    }

    /// <summary>
    /// Holds back the game's own unlock messages while a large synced batch is applied.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    public static class MessageHudQueueUnlockMsgPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original QueueUnlockMsg, so no unlock message is
        /// queued while suppression is on.
        /// </summary>
        private static bool Prefix()
        {
            return !RecipeSyncManager.SuppressUnlockNotifications;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class InventoryGuiAwakePatch
    {
        /// <summary>
        /// Runs after the original Awake, so the button is added to a gui that has finished its own
        /// Awake.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            GlobalRecipesUI.InitializeButton(__instance);
        }
    }
}
