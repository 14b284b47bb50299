/*
 * Plugin entry point, declared for both the game client and the dedicated server process. Awake
 * publishes the singleton and binds six config entries. It applies every Harmony patch in this
 * assembly only when Enabled is true. Update forwards each frame to RecipeSyncManager.Update, and
 * OnDestroy removes the patches and clears the static state of the registry, the sync manager and
 * the UI. Log and LogWarning let static code write through the plugin logger, and fall back to the
 * console when no instance exists.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace GlobalRecipes
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class GlobalRecipesPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.ixrolia.globalrecipes";
        public const string ModName = "GlobalRecipes";
        public const string ModVersion = "1.0.0";

        /// <summary>
        /// Assigned in Awake. Other classes read config through it, so they rely on Awake having
        /// run first.
        /// </summary>
        public static GlobalRecipesPlugin Instance { get; private set; }

        public ConfigEntry<bool> ModEnabled { get; private set; }
        public ConfigEntry<float> DebounceSeconds { get; private set; }
        public ConfigEntry<float> SyncIntervalSeconds { get; private set; }
        public ConfigEntry<int> SuppressThreshold { get; private set; }
        public ConfigEntry<bool> ShowSyncNotification { get; private set; }
        public ConfigEntry<bool> EnableSyncButton { get; private set; }

        private Harmony _harmony;

        /// <summary>
        /// Enabled is read once here for patching, so changing it at runtime neither adds nor
        /// removes patches; only Update checks it again.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            ModEnabled = Config.Bind("General", "Enabled", true, "Enables or disables GlobalRecipes synchronization.");
            DebounceSeconds = Config.Bind("Network", "DebounceSeconds", 2.0f, "Seconds to buffer and batch new discoveries before sending a network delta.");
            // Zero or a negative value turns off periodic sync, because RecipeSyncManager.Update
            // only schedules it when the interval is above 0.
            SyncIntervalSeconds = Config.Bind("Network", "SyncIntervalSeconds", 300.0f, "Interval in seconds for periodic background reconciliation checks. Set to 0 to disable.");
            // Compared with >= against the number of new unlocks in one applied batch.
            SuppressThreshold = Config.Bind("UI", "SuppressThreshold", 5, "If incoming synced unlocks equal or exceed this count in one batch, individual unlock toasts are suppressed to avoid UI spam.");
            ShowSyncNotification = Config.Bind("UI", "ShowSyncNotification", true, "Show a consolidated notification banner at top-left when recipe synchronization completes.");
            EnableSyncButton = Config.Bind("UI", "EnableSyncButton", true, "Add a manual 'Sync' button to the crafting interface in InventoryGui.");

            if (ModEnabled.Value)
            {
                // Patches every Harmony-annotated type in this assembly under the mod's id;
                // UnpatchSelf later removes the patches registered under that id.
                _harmony = Harmony.CreateAndPatchAll(typeof(GlobalRecipesPlugin).Assembly, ModGuid);
                Logger.LogInfo($"GlobalRecipes v{ModVersion} loaded and patched.");
            }
        }

        private void OnDestroy()
        {
            // The Harmony instance stays null when the mod was disabled at startup, which is why
            // the call is conditional.
            _harmony?.UnpatchSelf();
            // Clears the static session state so a later load starts with no pending deltas,
            // timers or leftover button.
            ServerRegistry.ResetSession();
            RecipeSyncManager.ResetSession();
            GlobalRecipesUI.Reset();
        }

        private void Update()
        {
            // Checked every frame, so turning the mod off stops timers, debounce flushes and
            // periodic syncs even though the patches stay in place.
            if (!ModEnabled.Value) return;
            RecipeSyncManager.Update();
        }

        public static void Log(string message)
        {
            // Before Awake assigns Instance, messages go to the console with a tag instead of the
            // BepInEx log.
            if (Instance != null)
            {
                Instance.Logger.LogInfo(message);
            }
            else
            {
                System.Console.WriteLine($"[GlobalRecipes] {message}");
            }
        }

        public static void LogWarning(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogWarning(message);
            }
            else
            {
                System.Console.WriteLine($"[GlobalRecipes:WARN] {message}");
            }
        }
    }
}
