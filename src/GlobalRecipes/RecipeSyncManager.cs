/*
 * Keeps every player's discoveries in step through a server-held registry, using three routed
 * RPCs. A client sends its full catalog on spawn, from the Sync button and on a jittered timer.
 * The server merges that catalog into ServerRegistry, forwards only the new items to other ready
 * peers, and replies with the whole registry, which the client folds into its local player.
 * Between full syncs, discovery hooks collect new items into a locked pending catalog, and Update
 * flushes that catalog as one delta after a debounce window. IsApplyingSync marks the window in
 * which this class writes into the player, so the hooks ignore those writes and do not echo them
 * back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GlobalRecipes
{
    public static class RecipeSyncManager
    {
        /// <summary>
        /// These names must match on every peer. RegisterRPCs binds a handler to each one.
        /// </summary>
        public const string RPC_RequestFullSync = "GlobalRecipes_RequestFullSync";
        public const string RPC_FullSync = "GlobalRecipes_FullSync";
        public const string RPC_DeltaSync = "GlobalRecipes_DeltaSync";

        /// <summary>
        /// True only during ApplyToLocalPlayer's write phase. The OnLocalDiscovered methods drop
        /// their input while it is set.
        /// </summary>
        public static bool IsApplyingSync { get; set; }
        /// <summary>
        /// Set inside ApplyToLocalPlayer's try block when the batch reaches SuppressThreshold, and
        /// reset in its finally block.
        /// </summary>
        public static bool SuppressUnlockNotifications { get; set; }

        /// <summary>
        /// Batch of local discoveries not yet sent. It is readonly, so the same instance is cleared
        /// and refilled, and every access goes through _pendingLock.
        /// </summary>
        private static readonly CatalogData _pendingDelta = new CatalogData();
        private static readonly object _pendingLock = new object();
        /// <summary>
        /// The timers hold Time.time deadlines in seconds, with -1 meaning unscheduled. Checks use
        /// &gt; 0, so any value at or below zero counts as off.
        /// </summary>
        private static float _nextDebounceTime = -1f;
        private static float _deferredFullSyncTime = -1f;
        private static float _nextPeriodicSyncTime = -1f;
        /// <summary>
        /// HandleSpawnSync sets this and ResetSession clears it, which allows one spawn sync per
        /// session.
        /// </summary>
        private static bool _hasCompletedInitialSync = false;
        /// <summary>
        /// Remembers which ZRoutedRpc instance received the handlers. Repeat calls on the same
        /// instance do nothing, while a new instance gets registered again.
        /// </summary>
        private static ZRoutedRpc _lastRegisteredRpc;

        /// <summary>
        /// Runs the initial full sync once per session.
        /// </summary>
        public static void HandleSpawnSync()
        {
            // The flag is set before syncing, so a sync deferred for lack of a server peer is
            // retried by Update's timer and not by another call here.
            if (_hasCompletedInitialSync) return;
            _hasCompletedInitialSync = true;
            InitiateFullSync();
        }

        /// <summary>
        /// Runtime RPC registration.
        /// </summary>
        public static void RegisterRPCs()
        {
            if (ZRoutedRpc.instance == null || _lastRegisteredRpc == ZRoutedRpc.instance) return;
            _lastRegisteredRpc = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZPackage>(RPC_RequestFullSync, RPC_HandleRequestFullSync);
            ZRoutedRpc.instance.Register<ZPackage>(RPC_FullSync, RPC_HandleFullSync);
            ZRoutedRpc.instance.Register<ZPackage>(RPC_DeltaSync, RPC_HandleDeltaSync);

            GlobalRecipesPlugin.Log("Registered GlobalRecipes RPC handlers.");
        }

        /// <summary>
        /// Full synchronization handshake from client to server.
        /// </summary>
        public static void InitiateFullSync()
        {
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;

            // Sends the whole local catalog rather than a delta, so the server can merge anything
            // it missed.
            CatalogData localCatalog = GetLocalPlayerCatalog();
            ZPackage package = new ZPackage();
            ZPackageSerialization.Write(package, localCatalog);

            // Resolve server peer id
            long serverPeerId = ZRoutedRpc.instance.GetServerPeerID();
            // A peer id of 0 means no server peer is known. On the host, its own UID becomes the
            // target so the request is handled locally. Otherwise the sync is retried 2.5 seconds
            // later through Update.
            if (serverPeerId == 0)
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    serverPeerId = ZNet.GetUID();
                }
                else
                {
                    GlobalRecipesPlugin.LogWarning("Server peer not ready; deferring full sync.");
                    _deferredFullSyncTime = Time.time + 2.5f;
                    return;
                }
            }

            // Cancels any pending retry, because this attempt is being sent now.
            _deferredFullSyncTime = -1f;

            // The server answers with RPC_FullSync, which RPC_HandleFullSync applies to the local
            // player.
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, RPC_RequestFullSync, package);
            GlobalRecipesPlugin.Log($"[Client:FullSync] Dispatched full sync request with {localCatalog.TotalCount} local discoveries (mats:{localCatalog.Materials.Count}, recs:{localCatalog.Recipes.Count}, stations:{localCatalog.Stations.Count}, texts:{localCatalog.Texts.Count}) to server peer {serverPeerId}.");
        }

        /// <summary>
        /// Timer loop called periodically to flush debounce buffer and trigger periodic sync intervals.
        /// </summary>
        public static void Update()
        {
            // Without a local player or a routed RPC instance, no timer fires. Deadlines that
            // passed in the meantime fire on the first frame when both exist.
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;

            // Handle deferred full sync
            if (_deferredFullSyncTime > 0f && Time.time >= _deferredFullSyncTime)
            {
                _deferredFullSyncTime = -1f;
                GlobalRecipesPlugin.Log("[Client:FullSync] Executing deferred full sync now that network is active.");
                InitiateFullSync();
            }

            // Handle debounced outbound delta
            if (_nextDebounceTime > 0f && Time.time >= _nextDebounceTime)
            {
                CatalogData flushedDelta = null;
                // The batch is copied out and cleared under the lock, then sent after the lock is
                // released. Discoveries that arrive during the send start a new batch.
                lock (_pendingLock)
                {
                    if (!_pendingDelta.IsEmpty)
                    {
                        flushedDelta = new CatalogData();
                        flushedDelta.MergeFrom(_pendingDelta);
                        _pendingDelta.Clear();
                    }
                    // The deadline resets even when the batch was empty, so the flush does not run
                    // again until a new discovery schedules it.
                    _nextDebounceTime = -1f;
                }

                if (flushedDelta != null && !flushedDelta.IsEmpty)
                {
                    DispatchDelta(flushedDelta);
                }
            }

            // Handle periodic reconciliation
            float interval = GlobalRecipesPlugin.Instance.SyncIntervalSeconds.Value;
            // Read every frame, so a config change takes effect at the next scheduled sync.
            if (interval > 0f)
            {
                if (_nextPeriodicSyncTime < 0f)
                {
                    // The first run only schedules. With an interval of 300, the first sync fires
                    // 300 to 360 seconds later (0 to 20 percent jitter), and later syncs every 270
                    // to 330 seconds (plus or minus 10 percent), which spreads out requests from
                    // different clients.
                    _nextPeriodicSyncTime = Time.time + interval + Random.Range(0f, interval * 0.2f); // Jitter initial interval
                }
                else if (Time.time >= _nextPeriodicSyncTime)
                {
                    _nextPeriodicSyncTime = Time.time + interval + Random.Range(-interval * 0.1f, interval * 0.1f);
                    InitiateFullSync();
                }
            }
        }

        /// <summary>
        /// Registered discovery listeners from patches.
        /// </summary>
        public static void OnLocalDiscoveredMaterial(string materialName)
        {
            // Empty names are ignored, and so are writes made by ApplyToLocalPlayer, so synced
            // unlocks are never sent back as local discoveries.
            if (string.IsNullOrEmpty(materialName) || IsApplyingSync) return;
            lock (_pendingLock)
            {
                _pendingDelta.Materials.Add(materialName);
                ScheduleDebounce();
            }
        }

        public static void OnLocalDiscoveredRecipe(string recipeName)
        {
            if (string.IsNullOrEmpty(recipeName) || IsApplyingSync) return;
            lock (_pendingLock)
            {
                _pendingDelta.Recipes.Add(recipeName);
                ScheduleDebounce();
            }
        }

        public static void OnLocalDiscoveredPiece(string pieceName)
        {
            if (string.IsNullOrEmpty(pieceName) || IsApplyingSync) return;
            lock (_pendingLock)
            {
                // Pieces go into the same Recipes set, so the server and other clients receive
                // them as recipe names.
                _pendingDelta.Recipes.Add(pieceName);
                ScheduleDebounce();
            }
        }

        /// <summary>
        /// Stations carry a level, so they merge by maximum rather than by presence.
        /// </summary>
        public static void OnLocalDiscoveredStation(string stationName, int level)
        {
            if (string.IsNullOrEmpty(stationName) || IsApplyingSync) return;
            lock (_pendingLock)
            {
                // Keeps the highest level reported in this batch. A lower report still extends the
                // debounce window.
                if (!_pendingDelta.Stations.TryGetValue(stationName, out int current) || level > current)
                {
                    _pendingDelta.Stations[stationName] = level;
                }
                ScheduleDebounce();
            }
        }

        public static void OnLocalDiscoveredText(string label, string text)
        {
            if (string.IsNullOrEmpty(label) || IsApplyingSync) return;
            lock (_pendingLock)
            {
                // The last text reported for a label in a batch wins, and a null text is stored as
                // an empty string.
                _pendingDelta.Texts[label] = text ?? string.Empty;
                ScheduleDebounce();
            }
        }

        private static void ScheduleDebounce()
        {
            float window = GlobalRecipesPlugin.Instance.DebounceSeconds.Value;
            // Every discovery pushes the deadline forward, so a steady stream delays sending until
            // there is a quiet gap. The window is at least 0.5 seconds: a setting of 0.1 gives
            // 0.5, and the default of 2 gives 2.
            _nextDebounceTime = Time.time + Mathf.Max(0.5f, window);
        }

        private static void DispatchDelta(CatalogData delta)
        {
            // Flushes pass a non-empty batch. The null and empty checks cover the re-queue path
            // and any other caller.
            if (delta == null || delta.IsEmpty || ZRoutedRpc.instance == null) return;

            ZPackage package = new ZPackage();
            ZPackageSerialization.Write(package, delta);

            // Resolve server peer id
            long serverPeerId = ZRoutedRpc.instance.GetServerPeerID();
            // Resolves the server peer the same way InitiateFullSync does. If no peer is found,
            // the delta goes back into the pending batch and is retried after another debounce
            // window.
            if (serverPeerId == 0)
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    serverPeerId = ZNet.GetUID();
                }
                else
                {
                    GlobalRecipesPlugin.LogWarning("Server peer not ready; deferring delta dispatch.");
                    lock (_pendingLock)
                    {
                        _pendingDelta.MergeFrom(delta);
                        ScheduleDebounce();
                    }
                    return;
                }
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, RPC_DeltaSync, package);
            GlobalRecipesPlugin.Log($"[Client:DeltaSync] Dispatched delta of {delta.TotalCount} discoveries (mats:{delta.Materials.Count}, recs:{delta.Recipes.Count}, stations:{delta.Stations.Count}, texts:{delta.Texts.Count}) to server peer {serverPeerId}.");
        }

        private static void RPC_HandleRequestFullSync(long sender, ZPackage pkg)
        {
            // Only the server acts on a full sync request; any other peer that receives it ignores
            // it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Security verification: reject handshake if sender is neither tracked peer nor host itself
            if (sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender) == null)
            {
                GlobalRecipesPlugin.LogWarning($"[Server:Security] Rejected unauthorized RPC_RequestFullSync from unauthenticated peer {sender}.");
                return;
            }

            // Runs on every request with the current world name, before the registry is read or
            // merged.
            ServerRegistry.Initialize(ZNet.instance.GetWorldName(), null);

            // The incoming catalog is the sender's full local state, so most of it may already be
            // in the registry.
            CatalogData incoming = ZPackageSerialization.Read(pkg);
            GlobalRecipesPlugin.Log($"[Server:FullSync] Received full sync handshake from peer {sender} with {incoming.TotalCount} discoveries.");

            // Merge into registry
            if (ServerRegistry.Merge(incoming, out CatalogData newDiscoveries))
            {
                // Only newDiscoveries goes on to other peers and the host player; the requester
                // receives the whole registry in the reply below.
                ServerRegistry.RequestSave();
                GlobalRecipesPlugin.Log($"[Server:Registry] Merged {newDiscoveries.TotalCount} new contributions from peer {sender}. Total world recipes: {ServerRegistry.Catalog.TotalCount}.");

                // Propagate new additions to other peers
                BroadcastDeltaToPeers(newDiscoveries, excludeSender: sender);
                
                // Server host also applies incoming deltas locally to stay in sync
                if (Player.m_localPlayer != null && sender != ZNet.GetUID())
                {
                    // Skipped when the host's own player sent the request, because those items
                    // came from that player. The host still receives the full reply below.
                    ApplyToLocalPlayer(newDiscoveries);
                }
            }
            else
            {
                GlobalRecipesPlugin.Log($"[Server:Registry] Peer {sender} contributed 0 new items to world registry.");
            }

            // Respond with the master catalog
            ZPackage outPkg = new ZPackage();
            CatalogData masterCatalog = ServerRegistry.GetCatalogSnapshot();
            ZPackageSerialization.Write(outPkg, masterCatalog);

            // The reply is sent whether or not anything merged, so a client catches up on the
            // registry even when it contributed nothing.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_FullSync, outPkg);
            GlobalRecipesPlugin.Log($"[Server:FullSync] Dispatched authoritative catalog ({masterCatalog.TotalCount} items) to peer {sender}.");
        }

        private static void RPC_HandleDeltaSync(long sender, ZPackage pkg)
        {
            // Security validation on client side: reject if delta did NOT come from the active server host
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // On a pure client, only the server peer may send deltas. An unknown server (peer
                // id 0) also causes the delta to be rejected.
                long expectedServer = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0;
                if (expectedServer == 0 || sender != expectedServer)
                {
                    GlobalRecipesPlugin.LogWarning($"[Client:Security] Rejected unauthorized RPC_DeltaSync from non-server peer {sender}.");
                    return;
                }
            }

            CatalogData delta = ZPackageSerialization.Read(pkg);
            // An empty delta has nothing to merge or apply on either side.
            if (delta == null || delta.IsEmpty) return;

            // The host merges the delta into the registry and also applies it to its own player.
            // The else branch is the pure client path.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Security verification: reject delta if sender is unknown peer
                if (sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender) == null)
                {
                    GlobalRecipesPlugin.LogWarning($"[Server:Security] Rejected RPC_DeltaSync from unauthenticated/unknown peer {sender}.");
                    return;
                }

                // Runs before the merge, the same way as in the full sync handler.
                ServerRegistry.Initialize(ZNet.instance.GetWorldName(), null);
                GlobalRecipesPlugin.Log($"[Server:DeltaSync] Received delta batch of {delta.TotalCount} items from peer {sender}.");

                if (ServerRegistry.Merge(delta, out CatalogData newDiscoveries))
                {
                    ServerRegistry.RequestSave();
                    GlobalRecipesPlugin.Log($"[Server:Registry] Merged {newDiscoveries.TotalCount} new items from peer {sender}. Broadcasting to peers.");
                    // The sender is excluded because it already holds these items.
                    BroadcastDeltaToPeers(newDiscoveries, excludeSender: sender);

                    // Local apply if host is not the sender
                    if (Player.m_localPlayer != null && sender != ZNet.GetUID())
                    {
                        ApplyToLocalPlayer(newDiscoveries);
                    }
                }
                else
                {
                    GlobalRecipesPlugin.Log($"[Server:DeltaSync] Delta from peer {sender} contained already-known items. No broadcast required.");
                }
            }
            else
            {
                // Client received delta broadcast from server
                GlobalRecipesPlugin.Log($"[Client:DeltaSync] Received server delta broadcast of {delta.TotalCount} items from server {sender}.");
                // The broadcast is applied as received. ApplyToLocalPlayer counts only what is
                // actually new for this player.
                ApplyToLocalPlayer(delta);
            }
        }

        private static void RPC_HandleFullSync(long sender, ZPackage pkg)
        {
            // Security validation on client side: reject if full catalog handshake did NOT come from the active server host
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                long expectedServer = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0;
                // Applies the same rule as the delta handler: only the known server peer may
                // deliver a full catalog.
                if (expectedServer == 0 || sender != expectedServer)
                {
                    GlobalRecipesPlugin.LogWarning($"[Client:Security] Rejected unauthorized RPC_FullSync from non-server peer {sender}.");
                    return;
                }
            }

            CatalogData master = ZPackageSerialization.Read(pkg);
            GlobalRecipesPlugin.Log($"[Client:FullSync] Received full catalog ({master.TotalCount} items) from server peer {sender}.");
            // The whole registry is folded into the local player. Items the player already knows
            // are skipped and do not count.
            ApplyToLocalPlayer(master);
        }

        private static void BroadcastDeltaToPeers(CatalogData delta, long excludeSender)
        {
            // Returns early with nothing to send or no network, so no package is built for an
            // empty delta.
            if (delta == null || delta.IsEmpty || ZNet.instance == null) return;

            List<ZNetPeer> rawPeers = ZNet.instance.GetPeers();
            if (rawPeers == null || rawPeers.Count == 0) return;

            // Snapshot peers into array to avoid concurrent enumeration modifications
            ZNetPeer[] peerSnapshot = rawPeers.ToArray();

            // The package is serialized once and reused for every peer.
            ZPackage pkg = new ZPackage();
            ZPackageSerialization.Write(pkg, delta);

            int broadcastCount = 0;
            foreach (ZNetPeer peer in peerSnapshot)
            {
                // Skips null peers, peers that are not ready, peers with UID 0 and the sender.
                if (peer != null && peer.IsReady() && peer.m_uid != 0 && peer.m_uid != excludeSender)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_DeltaSync, pkg);
                    broadcastCount++;
                }
            }
            GlobalRecipesPlugin.Log($"[Server:Broadcast] Broadcasted delta ({delta.TotalCount} items) to {broadcastCount} connected peer(s) (excluded sender: {excludeSender}).");
        }

        /// <summary>
        /// Injects discoveries into local player data structures and forces crafting window refresh.
        /// Applies anti-spam suppression.
        /// </summary>
        public static int ApplyToLocalPlayer(CatalogData catalog)
        {
            Player player = Player.m_localPlayer;
            // Returns the number of unlocks actually added or raised, and 0 when there is nothing
            // to do.
            if (player == null || catalog == null || catalog.IsEmpty) return 0;

            // Counted before writing, so the threshold and the banner use the true number of new
            // items. For example, 7 incoming items of which 2 are already known give 5, which
            // suppresses toasts at the default threshold of 5.
            int newCount = CountNewUnlocks(player, catalog);
            if (newCount == 0)
            {
                // Nothing to change locally
                return 0;
            }

            // Determine if incoming volume triggers anti-spam suppression
            int threshold = GlobalRecipesPlugin.Instance.SuppressThreshold.Value;
            SuppressUnlockNotifications = (newCount >= threshold);

            // Set before any write so the discovery hooks ignore what these writes trigger. The
            // finally block clears both flags even if a game call throws.
            IsApplyingSync = true;
            try
            {
                // Merge materials
                if (player.m_knownMaterial != null)
                {
                    foreach (string mat in catalog.Materials)
                    {
                        player.m_knownMaterial.Add(mat);
                    }
                }

                // Merge recipes
                if (player.m_knownRecipes != null)
                {
                    foreach (string rec in catalog.Recipes)
                    {
                        player.m_knownRecipes.Add(rec);
                    }
                }

                // Merge stations
                if (player.m_knownStations != null)
                {
                    foreach (KeyValuePair<string, int> kvp in catalog.Stations)
                    {
                        // Uses the same station rule as CatalogData: a higher level replaces a
                        // lower one, and a lower level is ignored.
                        if (!player.m_knownStations.TryGetValue(kvp.Key, out int current) || kvp.Value > current)
                        {
                            player.m_knownStations[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // Merge texts
                if (player.m_knownTexts != null)
                {
                    foreach (KeyValuePair<string, string> kvp in catalog.Texts)
                    {
                        // A text the player already has is kept, matching CatalogData.MergeFrom.
                        if (!player.m_knownTexts.ContainsKey(kvp.Key))
                        {
                            player.m_knownTexts[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // Recalculate known recipe objects safely
                if (ObjectDB.instance != null)
                {
                    player.UpdateKnownRecipesList();
                }
                // These updates run even when the recipe list refresh above is skipped because
                // ObjectDB is not loaded.
                player.UpdateAvailablePiecesList();
                player.UpdateEvents();
            }
            finally
            {
                IsApplyingSync = false;
                SuppressUnlockNotifications = false;
            }

            // Force UI refresh on client if crafting panel is open
            if (InventoryGui.IsVisible() && InventoryGui.instance != null)
            {
                InventoryGui.instance.UpdateCraftingPanel(false);
            }

            // Sync notification banner
            if (GlobalRecipesPlugin.Instance.ShowSyncNotification.Value && MessageHud.instance != null)
            {
                // The banner is shown after the flags are reset and uses the count from before the
                // writes.
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.TopLeft,
                    $"[GlobalRecipes] Synced {newCount} new discoveries",
                    0,
                    null,
                    false,
                    true
                );
            }

            GlobalRecipesPlugin.Log($"Applied {newCount} new discoveries to local player.");
            return newCount;
        }

        /// <summary>
        /// Applies the same rules as ApplyToLocalPlayer, so it predicts how many entries that
        /// method adds or raises. Categories whose collection is null on the player are neither
        /// counted nor written.
        /// </summary>
        public static int CountNewUnlocks(Player player, CatalogData catalog)
        {
            if (player == null || catalog == null) return 0;
            int count = 0;

            if (player.m_knownMaterial != null)
            {
                foreach (string mat in catalog.Materials)
                {
                    if (!player.m_knownMaterial.Contains(mat)) count++;
                }
            }

            if (player.m_knownRecipes != null)
            {
                foreach (string rec in catalog.Recipes)
                {
                    if (!player.m_knownRecipes.Contains(rec)) count++;
                }
            }

            if (player.m_knownStations != null)
            {
                foreach (KeyValuePair<string, int> kvp in catalog.Stations)
                {
                    if (!player.m_knownStations.TryGetValue(kvp.Key, out int cur) || kvp.Value > cur) count++;
                }
            }

            if (player.m_knownTexts != null)
            {
                foreach (KeyValuePair<string, string> kvp in catalog.Texts)
                {
                    if (!player.m_knownTexts.ContainsKey(kvp.Key)) count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds new collections, so later changes to the player do not alter the returned
        /// catalog. Without a local player the result is an empty catalog.
        /// </summary>
        public static CatalogData GetLocalPlayerCatalog()
        {
            CatalogData catalog = new CatalogData();
            Player player = Player.m_localPlayer;
            if (player == null) return catalog;

            if (player.m_knownMaterial != null) 
            {
                foreach (string m in player.m_knownMaterial) catalog.Materials.Add(m);
            }
            if (player.m_knownRecipes != null) 
            {
                foreach (string r in player.m_knownRecipes) catalog.Recipes.Add(r);
            }
            if (player.m_knownStations != null) 
            {
                foreach (KeyValuePair<string, int> kvp in player.m_knownStations) catalog.Stations[kvp.Key] = kvp.Value;
            }
            if (player.m_knownTexts != null) 
            {
                foreach (KeyValuePair<string, string> kvp in player.m_knownTexts) catalog.Texts[kvp.Key] = kvp.Value;
            }

            return catalog;
        }

        /// <summary>
        /// Clears the pending batch under the lock, stops all three timers, and lets the next
        /// HandleSpawnSync run again.
        /// </summary>
        public static void ResetSession()
        {
            lock (_pendingLock)
            {
                _pendingDelta.Clear();
                _nextDebounceTime = -1f;
            }
            _deferredFullSyncTime = -1f;
            _nextPeriodicSyncTime = -1f;
            _hasCompletedInitialSync = false;
            IsApplyingSync = false;
            SuppressUnlockNotifications = false;
        }
    }
}
