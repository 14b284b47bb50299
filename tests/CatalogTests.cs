/*
 * Checks CatalogData merging, delta computation and ZPackage round-trips, then
 * ServerRegistry.Merge on top of them. Sample always holds the same material and recipe and varies
 * only the forge level and the lore text, so the tests exercise the two keyed rules: a higher
 * station level wins, and a text already present is kept.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GlobalRecipes.Tests
{
    public class CatalogTests
    {
        private static CatalogData Sample(int forgeLevel, string lore) => new CatalogData
        {
            Materials = { "$item_copper" },
            Recipes = { "$item_bronze" },
            Stations = { ["$piece_forge"] = forgeLevel },
            Texts = { ["$lore_1"] = lore }
        };

        [Fact]
        public void MergeAndDeltaKeepTheHigherStationLevelAndTheFirstText()
        {
            CatalogData known = Sample(2, "first");

            // Merging a lower forge level and a different text changes nothing, so MergeFrom
            // returns false.
            Assert.False(known.MergeFrom(Sample(1, "second")));
            // known holds the forge at level 2 against the sample's 1, so known's delta over the
            // sample still lists it. In the reverse direction nothing in the level-1 sample beats
            // known, so that delta is empty.
            Assert.True(known.ComputeDelta(Sample(1, "second")).Stations.ContainsKey("$piece_forge"));
            Assert.True(Sample(1, "second").ComputeDelta(known).IsEmpty);

            // Level 3 raises the forge and MergeFrom reports true, but the lore entry keeps
            // "first" because its key already existed.
            Assert.True(known.MergeFrom(Sample(3, "second")));
            Assert.Equal(3, known.Stations["$piece_forge"]);
            Assert.Equal("first", known.Texts["$lore_1"]);
        }

        [Fact]
        public void SerializationGivesBackWhatWasWritten()
        {
            ZPackage package = new ZPackage();
            ZPackageSerialization.Write(package, Sample(2, "Odin"));
            CatalogData read = ZPackageSerialization.Read(new ZPackage(package.GetArray()));

            Assert.Equal(new[] { "$item_copper" }, read.Materials);
            Assert.Equal(new[] { "$item_bronze" }, read.Recipes);
            Assert.Equal(new Dictionary<string, int> { ["$piece_forge"] = 2 }, read.Stations);
            Assert.Equal(new Dictionary<string, string> { ["$lore_1"] = "Odin" }, read.Texts);
        }

        [Fact]
        public void RegistryMergeGivesOnlyTheNewItems()
        {
            // ResetSession at the end clears the saved world, so a later Initialize does not
            // return early on a world that is still loaded. No save is requested here.
            ServerRegistry.Initialize("Merge", Path.Combine(Path.GetTempPath(), "GlobalRecipesTests", "merge"));
            ServerRegistry.Merge(Sample(1, "first"), out _);

            // Level 2 beats the stored 1, so the station is the only new item: the material and
            // recipe are already known, which makes TotalCount 1.
            Assert.True(ServerRegistry.Merge(Sample(2, "second"), out CatalogData newDiscoveries));
            Assert.Equal(new Dictionary<string, int> { ["$piece_forge"] = 2 }, newDiscoveries.Stations);
            Assert.Equal(1, newDiscoveries.TotalCount);
            // Same level and only a different text under an existing key, so nothing is new and
            // the out delta is empty.
            Assert.False(ServerRegistry.Merge(Sample(2, "third"), out newDiscoveries));
            Assert.True(newDiscoveries.IsEmpty);

            ServerRegistry.ResetSession();
        }
    }
}
