// Plays BepInEx and a Valheim listen server through the stand-ins in stubs/: hosts a world with one remote
// client (peer 2) and runs a short session. Arguments: [world name] [items the host picks up...]
using System;
using System.IO;
using System.Linq;
using GlobalRecipes;
using UnityEngine;
using UnityEngine.UI;

string worldName = args.Length > 0 ? args[0] : "Midgard";
string[] pickups = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "$item_copper", "$item_tin" };
// Counts the sent calls already printed, so each Step prints only the calls added since the
// previous one, ahead of its own heading.
int reported = 0;

ItemDrop Item(string name) => new ItemDrop { m_itemData = { m_shared = { m_name = name } } };

string Describe(CatalogData catalog) =>
    $"materials [{string.Join(", ", catalog.Materials)}], recipes [{string.Join(", ", catalog.Recipes)}], " +
    $"stations [{string.Join(", ", catalog.Stations.Select(s => $"{s.Key}={s.Value}"))}], texts [{string.Join(", ", catalog.Texts.Keys)}]";

void Step(string title)
{
    foreach (var call in ZRoutedRpc.instance.m_sentCalls.Skip(reported))
    {
        // Each call is decoded as a catalog from a fresh copy of its bytes, so the stored package
        // keeps its read position.
        Console.WriteLine($"    to peer {call.target}, {call.method}: {Describe(ZPackageSerialization.Read(new ZPackage(call.package.GetArray())))}");
    }
    reported = ZRoutedRpc.instance.m_sentCalls.Count;
    Console.WriteLine($"--- {title}");
}

GameObject game = new GameObject("Valheim");
Time.time = 1f;
Console.WriteLine("--- BepInEx loads GlobalRecipes");
GlobalRecipesPlugin plugin = game.AddComponent<GlobalRecipesPlugin>();
// Bronze needs copper and tin. With the default pickups, copper alone leaves tin unknown; tin then
// lets UpdateKnownRecipesList learn bronze through the patched AddKnownRecipe.
game.AddComponent<ObjectDB>().m_recipes.Add(new Recipe
{
    m_item = Item("$item_bronze"),
    m_resources = new[] { new Piece.Requirement { m_resItem = Item("$item_copper") }, new Piece.Requirement { m_resItem = Item("$item_tin") } }
});
game.AddComponent<MessageHud>();

Console.WriteLine($"--- The game hosts world '{worldName}'; peer 2 connects");
// Set before ZNet is added, because AddComponent runs Awake at once; with local UID 1, calls to
// peer 2 are recorded, not run.
ZNet.m_isServer = true;
ZNet.m_worldName = worldName;
ZNet.m_localUID = 1;
ZNet net = game.AddComponent<ZNet>();
net.m_peers.Add(new ZNetPeer { m_uid = 2 });
InventoryGui gui = game.AddComponent<InventoryGui>();

Step("The local player spawns");
Player player = new GameObject("Player").AddComponent<Player>();
player.m_knownMaterial.Add("$item_wood");
player.m_knownRecipes.Add("$piece_workbench");
// Set before OnSpawned, because the spawn patch does nothing for any player other than
// Player.m_localPlayer.
Player.m_localPlayer = player;
player.OnSpawned();

Step($"The player picks up {string.Join(", ", pickups)}; three seconds of frames pass");
foreach (string name in pickups)
{
    player.AddKnownItem(Item(name).m_itemData);
}
// Thirty frames of 0.1 s move Time.time from 1 to about 4; SendMessage calls Update on every
// component of the game object that has one.
for (int frame = 0; frame < 30; frame++)
{
    Time.time += 0.1f;
    game.SendMessage("Update");
}

Step("Peer 2 asks for a full sync, bringing its own discoveries");
CatalogData remote = new CatalogData
{
    Materials = { "$item_iron", "$item_coal" },
    Recipes = { "$item_ironnails", "$piece_forge" },
    Stations = { ["$piece_forge"] = 2 },
    Texts = { ["$lore_meadows"] = "Here the journey begins." }
};
ZPackage request = new ZPackage();
ZPackageSerialization.Write(request, remote);
// The copy starts reading at position 0, unlike the written request; the call arrives as if from
// peer 2.
ZRoutedRpc.instance.HandleRoutedRPC(2, RecipeSyncManager.RPC_RequestFullSync, new ZPackage(request.GetArray()));

Step("The crafting panel opens and the Sync button is clicked");
gui.Show();
gui.m_crafting.gameObject.GetComponentsInChildren<Button>(true).First(b => b.gameObject.name == "GlobalRecipes_SyncButton").onClick.Invoke();

Step("The game quits");
// Destroying ZNet runs its OnDestroy, whose patch resets the sync and registry sessions before the
// plug-in goes.
UnityEngine.Object.Destroy(net);
UnityEngine.Object.Destroy(plugin);

Console.WriteLine($"Player knows: {Describe(RecipeSyncManager.GetLocalPlayerCatalog())}");
string registryFile = Path.Combine(BepInEx.Paths.ConfigPath, "GlobalRecipes", worldName + ".dat");
Console.WriteLine($"World registry {registryFile}: {Describe(ZPackageSerialization.Read(new ZPackage(File.ReadAllBytes(registryFile))))}");
