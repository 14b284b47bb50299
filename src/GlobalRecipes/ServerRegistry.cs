using System.IO;
using BepInEx;

namespace GlobalRecipes
{
    /// <summary>
    /// The server's catalog of everything discovered in the current world, saved to one file per world.
    /// </summary>
    public static class ServerRegistry
    {
        private static string _worldName;
        private static string _savePath;

        public static CatalogData Catalog { get; private set; } = new CatalogData();

        /// <summary>
        /// Loads the saved catalog of <paramref name="worldName"/>; does nothing while that world is already loaded.
        /// A null <paramref name="saveDirectory"/> means the GlobalRecipes folder under the BepInEx config path.
        /// </summary>
        public static void Initialize(string worldName, string saveDirectory)
        {
            if (_savePath != null && _worldName == worldName) return;

            _worldName = worldName;
            _savePath = Path.Combine(saveDirectory ?? Path.Combine(Paths.ConfigPath, "GlobalRecipes"), worldName + ".dat");
            Catalog = new CatalogData();

            if (File.Exists(_savePath))
            {
                Catalog = ZPackageSerialization.Read(new ZPackage(File.ReadAllBytes(_savePath)));
                GlobalRecipesPlugin.Log($"[Server:Registry] Loaded {Catalog.TotalCount} discoveries of world '{worldName}' from {_savePath}.");
            }
            else
            {
                GlobalRecipesPlugin.Log($"[Server:Registry] No saved registry for world '{worldName}'; starting empty.");
            }
        }

        /// <summary>
        /// Merges <paramref name="incoming"/> into the catalog. Returns <c>true</c> if anything was new;
        /// <paramref name="newDiscoveries"/> then holds just the new items.
        /// </summary>
        public static bool Merge(CatalogData incoming, out CatalogData newDiscoveries)
        {
            newDiscoveries = incoming.ComputeDelta(Catalog);
            return Catalog.MergeFrom(incoming);
        }

        /// <summary>
        /// Writes the catalog to the current world's file.
        /// </summary>
        public static void RequestSave()
        {
            if (_savePath == null) return;

            ZPackage package = new ZPackage();
            ZPackageSerialization.Write(package, Catalog);
            Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
            File.WriteAllBytes(_savePath, package.GetArray());
        }

        public static CatalogData GetCatalogSnapshot()
        {
            CatalogData snapshot = new CatalogData();
            snapshot.MergeFrom(Catalog);
            return snapshot;
        }

        public static void ResetSession()
        {
            _worldName = null;
            _savePath = null;
            Catalog = new CatalogData();
        }
    }
}
