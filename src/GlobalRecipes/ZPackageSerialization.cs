/*
 * Turns a CatalogData into ZPackage bytes and back; both the sync calls and the registry file that
 * ServerRegistry saves use this format. The layout is four sections in a fixed order (materials,
 * recipes, stations, texts), each an int count followed by its entries: one string per material or
 * recipe, a name and an int level per station, and a label and a string per text. Read must take
 * the fields in exactly the order Write puts them, so a change to one needs the same change to the
 * other.
 */
using System.Collections.Generic;

namespace GlobalRecipes
{
    public static class ZPackageSerialization
    {
        /// <summary>
        /// Writes the materials, recipes, station levels and texts of <paramref name="catalog"/> to <paramref name="package"/>.
        /// </summary>
        public static void Write(ZPackage package, CatalogData catalog)
        {
            package.Write(catalog.Materials.Count);
            foreach (string mat in catalog.Materials)
            {
                package.Write(mat);
            }

            package.Write(catalog.Recipes.Count);
            foreach (string rec in catalog.Recipes)
            {
                package.Write(rec);
            }

            package.Write(catalog.Stations.Count);
            foreach (KeyValuePair<string, int> kvp in catalog.Stations)
            {
                package.Write(kvp.Key);
                package.Write(kvp.Value);
            }

            package.Write(catalog.Texts.Count);
            foreach (KeyValuePair<string, string> kvp in catalog.Texts)
            {
                package.Write(kvp.Key);
                package.Write(kvp.Value);
            }
        }

        /// <summary>
        /// Reads a catalog written by <see cref="Write"/>.
        /// </summary>
        public static CatalogData Read(ZPackage package)
        {
            CatalogData catalog = new CatalogData();

            // A count of zero or less leaves that section empty.
            int materialCount = package.ReadInt();
            for (int i = 0; i < materialCount; i++)
            {
                catalog.Materials.Add(package.ReadString());
            }

            int recipeCount = package.ReadInt();
            for (int i = 0; i < recipeCount; i++)
            {
                catalog.Recipes.Add(package.ReadString());
            }

            int stationCount = package.ReadInt();
            for (int i = 0; i < stationCount; i++)
            {
                string station = package.ReadString();
                // Assigned by key, so a station name repeated in the data keeps its last level.
                catalog.Stations[station] = package.ReadInt();
            }

            int textCount = package.ReadInt();
            for (int i = 0; i < textCount; i++)
            {
                string label = package.ReadString();
                catalog.Texts[label] = package.ReadString();
            }

            return catalog;
        }
    }
}
