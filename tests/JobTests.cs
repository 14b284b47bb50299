using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static GlobalRecipes.RecipeSyncManager;
using static GlobalRecipes.Tests.TestGame;

namespace GlobalRecipes.Tests
{
    /// <summary>
    /// Each job started as the game starts it, through the patched stand-ins.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadBindsSettingsAndPatchesUnloadRemovesThem()
        {
            var awake = AccessTools.Method(typeof(ZNet), "Awake");
            using (new TestGame(config: "[Network]\nDebounceSeconds = 4.5\n"))
            {
                // The configured DebounceSeconds is read from the file, while SyncIntervalSeconds
                // keeps its default of 300.
                Assert.Equal(4.5f, GlobalRecipesPlugin.Instance.DebounceSeconds.Value);
                Assert.Equal(300f, GlobalRecipesPlugin.Instance.SyncIntervalSeconds.Value);
                Assert.Single(Harmony.GetPatchInfo(awake).Postfixes);
            }
            // Disposing the game unloads the plug-in, which must remove the postfix it put on
            // ZNet.Awake.
            Assert.Empty(Harmony.GetPatchInfo(awake).Postfixes);
        }

        [Fact]
        public void DisabledPluginLeavesTheGameUnpatched()
        {
            // With Enabled false, neither spawning, a discovery nor 1000 seconds of updates may
            // produce any routed call.
            using var game = new TestGame(isServer: false, localUID: 2, config: "[General]\nEnabled = false\n");
            game.AddPeer(1);
            game.Player.OnSpawned();
            game.Player.AddKnownItem(Item("$item_copper").m_itemData);
            game.Advance(1000f);

            Assert.Empty(ZRoutedRpc.instance.m_sentCalls);
        }

        [Fact]
        public void DedicatedServerRegistersRpcsAndAnswersAJoinSync()
        {
            // Dedicated server with no local player: the RPCs must still be registered, and the
            // reply goes back to the requesting peer.
            using var game = new TestGame(withPlayer: false);
            game.AddPeer(2);
            game.Receive(2, RPC_RequestFullSync, Catalog("$item_copper"));

            Assert.Equal(new[] { "$item_copper" }, game.Sent(2, RPC_FullSync).Single().Materials);
        }

        [Fact]
        public void ServerMergesJoinSyncForwardsToOtherPeersAndSaves()
        {
            using var game = new TestGame();
            game.AddPeer(2);
            game.AddPeer(3);
            // The host's own wood was never sent, so the full-sync reply to peer 2 holds only the
            // registry's copper.
            game.Player.m_knownMaterial.Add("$item_wood");
            game.Receive(2, RPC_RequestFullSync, Catalog("$item_copper"));

            // Copper is new, so it is forwarded as a delta to the other peer 3 but not echoed to
            // its sender 2.
            Assert.Equal(new[] { "$item_copper" }, game.Sent(3, RPC_DeltaSync).Single().Materials);
            Assert.Empty(game.Sent(2, RPC_DeltaSync));
            Assert.Equal(new[] { "$item_copper" }, game.Sent(2, RPC_FullSync).Single().Materials);
            Assert.Contains("$item_copper", game.Player.m_knownMaterial);
            // The registry is saved under the test's working folder as the world's .dat file.
            Assert.True(System.IO.File.Exists("BepInEx/config/GlobalRecipes/Midgard.dat"));
        }

        [Fact]
        public void ClientJoinSyncSendsItsCatalogOnceAndAppliesTheAnswer()
        {
            using var game = new TestGame(isServer: false, localUID: 2);
            game.AddPeer(1);
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.Show();
            game.Player.m_knownMaterial.Add("$item_wood");
            // Spawning twice must still send only one join request.
            game.Player.OnSpawned();
            game.Player.OnSpawned();

            Assert.Equal(new[] { "$item_wood" }, game.Sent(1, RPC_RequestFullSync).Single().Materials);

            // Wood is already known, so only copper and tin count as new. That gives the "2" in
            // the HUD message, while bronze becomes known through ObjectDB's recipe, which needs
            // exactly those two.
            game.Receive(1, RPC_FullSync, Catalog("$item_wood", "$item_copper", "$item_tin"));

            Assert.Superset(new[] { "$item_copper", "$item_tin" }.ToHashSet(), game.Player.m_knownMaterial);
            Assert.Contains("$item_bronze", game.Player.m_knownRecipes);
            // The inventory is shown, so the crafting panel is refreshed once.
            Assert.Equal(1, gui.m_craftingPanelUpdates);
            Assert.Equal(new[] { "[GlobalRecipes] Synced 2 new discoveries" }, game.Hud.m_messages);

            game.EnterWorld("Midgard");
            game.AddPeer(1);
            game.Player.OnSpawned();

            Assert.Single(game.Sent(1, RPC_RequestFullSync));
        }

        [Fact]
        public void FullSyncWaitsForTheServerPeerAndRetries()
        {
            using var game = new TestGame(isServer: false, localUID: 2);
            game.Player.OnSpawned();
            game.AddPeer(1);
            // The player spawned before the server peer existed. No request goes out within 2 s,
            // but one does by 3 s, so the join sync is retried rather than dropped.
            game.Advance(2f);

            Assert.Empty(game.Sent(1, RPC_RequestFullSync));

            game.Advance(1f);

            Assert.Single(game.Sent(1, RPC_RequestFullSync));
        }

        [Fact]
        public void NewDiscoveriesAreSentAsOneDeltaAfterTheDebounce()
        {
            using var game = new TestGame(isServer: false, localUID: 2);
            game.AddPeer(1);
            // Copper is already known before AddKnownItem, so it stays out of the delta. Tin
            // completes the bronze recipe, and the second forge call raises the level to 2.
            game.Player.m_knownMaterial.Add("$item_copper");
            game.Player.AddKnownItem(Item("$item_copper").m_itemData);
            game.Player.AddKnownItem(Item("$item_tin").m_itemData);
            game.Player.AddKnownPiece(new Piece { m_name = "$piece_bench" });
            game.Player.AddKnownStation(new CraftingStation { m_name = "$piece_forge" });
            game.Player.AddKnownStation(new CraftingStation { m_name = "$piece_forge", m_level = 2 });
            game.Player.AddKnownText("$lore_1", "Odin");
            // A player other than the local one discovers iron, and that discovery must not be
            // sent.
            new GameObject("Other").AddComponent<Player>().AddKnownItem(Item("$item_iron").m_itemData);
            game.Advance(1f);

            // Only 1 s has passed, inside the debounce, so nothing is sent yet; by 2.5 s
            // everything goes out as a single delta.
            Assert.Empty(game.Sent(1, RPC_DeltaSync));

            game.Advance(1.5f);
            CatalogData delta = game.Sent(1, RPC_DeltaSync).Single();

            Assert.Equal(new[] { "$item_tin" }, delta.Materials);
            Assert.Equal(new[] { "$item_bronze", "$piece_bench" }.ToHashSet(), delta.Recipes);
            Assert.Equal(2, delta.Stations["$piece_forge"]);
            Assert.Equal("Odin", delta.Texts["$lore_1"]);
        }

        [Fact]
        public void ServerMergesADeltaForwardsItAndAppliesItToTheHost()
        {
            using var game = new TestGame();
            game.AddPeer(2);
            game.AddPeer(3);
            game.Receive(2, RPC_DeltaSync, Catalog("$item_copper"));
            // Peer 3's copper is already in the registry, so nothing is forwarded a second time.
            // Peer 3 gets exactly the one delta from peer 2, and peer 2 gets none.
            game.Receive(3, RPC_DeltaSync, Catalog("$item_copper"));

            Assert.Equal(new[] { "$item_copper" }, game.Sent(3, RPC_DeltaSync).Single().Materials);
            Assert.Empty(game.Sent(2, RPC_DeltaSync));
            Assert.Contains("$item_copper", game.Player.m_knownMaterial);
        }

        [Fact]
        public void ClientAppliesAForwardedDeltaWithoutSendingItBack()
        {
            using var game = new TestGame(isServer: false, localUID: 2);
            game.AddPeer(1);
            game.Receive(1, RPC_DeltaSync, Catalog("$item_copper", "$item_tin"));
            // Ten seconds is past the debounce, so an applied delta that was queued to be sent
            // back would show up here.
            game.Advance(10f);

            Assert.Contains("$item_bronze", game.Player.m_knownRecipes);
            Assert.Empty(ZRoutedRpc.instance.m_sentCalls);
        }

        [Fact]
        public void PeriodicSyncRunsEveryIntervalUnlessZero()
        {
            using (var game = new TestGame(isServer: false, localUID: 2, config: "[Network]\nSyncIntervalSeconds = 10\n"))
            {
                game.AddPeer(1);
                // No spawn happens, so any request is the periodic one. At 9.1 s the 10 s interval
                // has not elapsed; at 12.1 s it has.
                game.Advance(0.1f);
                game.Advance(9f);
                Assert.Empty(game.Sent(1, RPC_RequestFullSync));
                game.Advance(3f);
                Assert.Single(game.Sent(1, RPC_RequestFullSync));
            }

            using (var game = new TestGame(isServer: false, localUID: 2, config: "[Network]\nSyncIntervalSeconds = 0\n"))
            {
                game.AddPeer(1);
                game.Advance(0.1f);
                // An interval of 0 turns periodic sync off entirely.
                game.Advance(1000f);
                Assert.Empty(ZRoutedRpc.instance.m_sentCalls);
            }
        }

        [Fact]
        public void SyncButtonIsACloneOfTheCraftButtonThatStartsAFullSync()
        {
            using var game = new TestGame(isServer: false, localUID: 2);
            game.AddPeer(1);
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Button sync = gui.m_crafting.gameObject.GetComponentsInChildren<Button>(true).Single(b => b.gameObject.name == "GlobalRecipes_SyncButton");

            // The clone gets its own label, while the craft button keeps "Craft". Its Localize and
            // UIGamePad components are removed and its navigation is disabled.
            Assert.Equal("Sync", sync.gameObject.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal("Craft", gui.m_craftButton.gameObject.GetComponentInChildren<TMP_Text>().text);
            Assert.Empty(sync.gameObject.GetComponentsInChildren<Localize>(true));
            Assert.Empty(sync.gameObject.GetComponentsInChildren<UIGamePad>(true));
            Assert.Equal(Navigation.Mode.None, sync.navigation.mode);

            sync.onClick.Invoke();

            Assert.Single(game.Sent(1, RPC_RequestFullSync));
        }

        [Fact]
        public void BatchAtTheThresholdHidesUnlockMessagesASmallerOneShowsThem()
        {
            // Each case has its own game. Three materials reach the threshold of 3 and hide the
            // unlock messages, while two show one; the summary message appears in both cases.
            foreach (var (materials, expectedUnlocks) in new[] { (new[] { "$item_copper", "$item_tin", "$item_iron" }, 0), (new[] { "$item_copper", "$item_tin" }, 1) })
            {
                using var game = new TestGame(isServer: false, localUID: 2, config: "[UI]\nSuppressThreshold = 3\n");
                game.AddPeer(1);
                game.Receive(1, RPC_DeltaSync, Catalog(materials));

                Assert.Equal(expectedUnlocks, game.Hud.m_unlockMessages.Count);
                Assert.Single(game.Hud.m_messages);
            }
        }

        [Fact]
        public void WorldRegistryIsReloadedAfterARestartAndKeptApartPerWorld()
        {
            using var game = new TestGame(withPlayer: false);
            game.AddPeer(2);
            game.Receive(2, RPC_RequestFullSync, Catalog("$item_copper"));
            // A different world starts with an empty registry. Returning to Midgard reloads the
            // copper saved to that world's file earlier in this test.
            game.EnterWorld("Valhalla");
            game.AddPeer(2);
            game.Receive(2, RPC_RequestFullSync, Catalog());

            Assert.True(game.Sent(2, RPC_FullSync).Single().IsEmpty);

            game.EnterWorld("Midgard");
            game.AddPeer(2);
            game.Receive(2, RPC_RequestFullSync, Catalog());

            Assert.Equal(new[] { "$item_copper" }, game.Sent(2, RPC_FullSync).Single().Materials);
        }

        [Fact]
        public void UnknownPeersAreIgnoredByServerAndClient()
        {
            using (var game = new TestGame())
            {
                // UID 9 was never added as a peer, so the server neither replies, forwards nor
                // applies anything.
                game.Receive(9, RPC_RequestFullSync, Catalog("$item_copper"));
                game.Receive(9, RPC_DeltaSync, Catalog("$item_copper"));

                Assert.Empty(ZRoutedRpc.instance.m_sentCalls);
                Assert.Empty(game.Player.m_knownMaterial);
            }

            using (var game = new TestGame(isServer: false, localUID: 2))
            {
                game.AddPeer(1);
                // The client accepts calls only from the server peer 1, so calls from peer 3 are
                // ignored.
                game.Receive(3, RPC_FullSync, Catalog("$item_copper"));
                game.Receive(3, RPC_DeltaSync, Catalog("$item_copper"));

                Assert.Empty(game.Player.m_knownMaterial);
            }
        }
    }
}
