using System;
using System.IO;
using System.Linq;
using GlobalRecipes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlobalRecipes.Tests
{
    /// <summary>
    /// Plays the game's side for one test: loads the plug-in as BepInEx does, then brings up ObjectDB, MessageHud,
    /// ZNet and, unless told otherwise, the local player. Each test starts in a fresh working folder.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// This is taken before the constructor moves into the working folder, so Dispose can go
        /// back.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly GameObject _root = new GameObject("Game");

        public TestGame(bool isServer = true, long localUID = 1, string config = "", bool withPlayer = true)
        {
            // Each test gets a fresh folder, so relative paths such as the registry file never
            // carry over between tests.
            WorkingFolder = Path.Combine(Path.GetTempPath(), "GlobalRecipesTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(WorkingFolder, "BepInEx", "config"));
            // The config is written before the plug-in is added. An empty string leaves every
            // setting at its default.
            File.WriteAllText(Path.Combine(WorkingFolder, "BepInEx", "config", "com.ixrolia.globalrecipes.cfg"), config);
            Directory.SetCurrentDirectory(WorkingFolder);
            Time.time = 1f;

            // The plug-in comes before ZNet, so ZNet starts with its patches already in place.
            _root.AddComponent<GlobalRecipesPlugin>();
            // Bronze needs copper and tin. The tests count on knowing both to unlock it.
            _root.AddComponent<ObjectDB>().m_recipes.Add(new Recipe
            {
                m_item = Item("$item_bronze"),
                m_resources = new[] { new Piece.Requirement { m_resItem = Item("$item_copper") }, new Piece.Requirement { m_resItem = Item("$item_tin") } }
            });
            Hud = _root.AddComponent<MessageHud>();

            // These static fields are set before ZNet is added, so they already hold when it
            // starts.
            ZNet.m_isServer = isServer;
            ZNet.m_worldName = "Midgard";
            ZNet.m_localUID = localUID;
            Net = _root.AddComponent<ZNet>();

            if (withPlayer)
            {
                Player = new GameObject("Player").AddComponent<Player>();
                Player.m_localPlayer = Player;
            }
        }

        public string WorkingFolder { get; }
        public ZNet Net { get; private set; }
        public MessageHud Hud { get; }
        public Player Player { get; }

        public static ItemDrop Item(string name) => new ItemDrop { m_itemData = { m_shared = { m_name = name } } };

        public static CatalogData Catalog(params string[] materials) => new CatalogData { Materials = materials.ToHashSet() };

        /// <summary>Leaves the world and enters <paramref name="worldName"/>, as the game does on a restart.</summary>
        public void EnterWorld(string worldName)
        {
            // The replacement ZNet starts with no peers.
            UnityEngine.Object.Destroy(Net);
            ZNet.m_worldName = worldName;
            Net = _root.AddComponent<ZNet>();
        }

        public void AddPeer(long uid) => Net.m_peers.Add(new ZNetPeer { m_uid = uid });

        /// <summary>Delivers a remote peer's call carrying <paramref name="catalog"/>.</summary>
        public void Receive(long sender, string method, CatalogData catalog)
        {
            ZPackage package = new ZPackage();
            ZPackageSerialization.Write(package, catalog);
            // The package is rebuilt from its bytes so it arrives as a remote call would.
            ZRoutedRpc.instance.HandleRoutedRPC(sender, method, new ZPackage(package.GetArray()));
        }

        /// <summary>The catalog of each call sent to <paramref name="target"/> by <paramref name="method"/>.</summary>
        public CatalogData[] Sent(long target, string method) => ZRoutedRpc.instance.m_sentCalls
            .Where(call => call.target == target && call.method == method)
            .Select(call => ZPackageSerialization.Read(new ZPackage(call.package.GetArray())))
            .ToArray();

        /// <summary>Runs frames until <paramref name="seconds"/> have passed.</summary>
        public void Advance(float seconds)
        {
            Time.time += seconds;
            // Only components on the root get this one Update. The player lives on its own object
            // and is not updated.
            _root.SendMessage("Update");
        }

        public void Dispose()
        {
            // Destroying the root unloads the plug-in and its patches.
            UnityEngine.Object.Destroy(_root);
            // The static local player is cleared so the next test does not see this one.
            Player.m_localPlayer = null;
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(WorkingFolder, true);
        }
    }
}
