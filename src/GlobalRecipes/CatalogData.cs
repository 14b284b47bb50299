/*
 * Holds one set of discoveries as four ordinal-keyed collections: material names, recipe names,
 * station names mapped to a level, and text labels mapped to text. MergeFrom folds another catalog
 * into this one and reports whether anything was added. ComputeDelta builds a new catalog of what
 * this one holds beyond a baseline. Both follow the same rules: a set entry counts once, a station
 * counts only when its level is higher, and a text label counts only when it is absent. The
 * property accessors swap a null collection for an empty one, so callers can read and add without
 * null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GlobalRecipes
{
    public class CatalogData
    {
        /// <summary>
        /// Ordinal comparers make keys case-sensitive and culture-independent, so "Wood" and "wood"
        /// are two separate entries.
        /// </summary>
        private HashSet<string> _materials = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> _recipes = new HashSet<string>(StringComparer.Ordinal);
        private Dictionary<string, int> _stations = new Dictionary<string, int>(StringComparer.Ordinal);
        private Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.Ordinal);

        public HashSet<string> Materials
        {
            // Recreates the set if the field is null, so this getter never returns null.
            get => _materials ?? (_materials = new HashSet<string>(StringComparer.Ordinal));
            // Assigning null yields an empty ordinal set. Assigning a set keeps that instance as
            // given, including its own comparer, which need not be ordinal.
            set => _materials = value ?? new HashSet<string>(StringComparer.Ordinal);
        }

        public HashSet<string> Recipes
        {
            get => _recipes ?? (_recipes = new HashSet<string>(StringComparer.Ordinal));
            set => _recipes = value ?? new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Maps a station name to a level. Merging keeps the highest level seen.
        /// </summary>
        public Dictionary<string, int> Stations
        {
            get => _stations ?? (_stations = new Dictionary<string, int>(StringComparer.Ordinal));
            set => _stations = value ?? new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public Dictionary<string, string> Texts
        {
            get => _texts ?? (_texts = new Dictionary<string, string>(StringComparer.Ordinal));
            set => _texts = value ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// True only when all four collections have no entries. The sync code uses it to skip empty
        /// batches.
        /// </summary>
        public bool IsEmpty => Materials.Count == 0 && Recipes.Count == 0 && Stations.Count == 0 && Texts.Count == 0;

        /// <summary>
        /// Sums the entry counts. For example, 3 materials, 2 recipes, 1 station and 0 texts give
        /// 6. A station counts as one entry whatever its level.
        /// </summary>
        public int TotalCount => Materials.Count + Recipes.Count + Stations.Count + Texts.Count;

        /// <summary>
        /// Clears all stored discoveries.
        /// </summary>
        public void Clear()
        {
            Materials.Clear();
            Recipes.Clear();
            Stations.Clear();
            Texts.Clear();
        }

        /// <summary>
        /// Merges discoveries from <paramref name="other"/> into this catalog.
        /// Returns <c>true</c> if at least one new item was added.
        /// </summary>
        public bool MergeFrom(CatalogData other)
        {
            // A null source adds nothing and returns false rather than throwing.
            if (other == null) return false;

            bool changed = false;

            foreach (string mat in other.Materials)
            {
                // HashSet.Add returns false for a name already present, so only new names flag a
                // change.
                if (Materials.Add(mat)) changed = true;
            }

            foreach (string rec in other.Recipes)
            {
                if (Recipes.Add(rec)) changed = true;
            }

            foreach (KeyValuePair<string, int> kvp in other.Stations)
            {
                // A station is taken when it is unknown here or the incoming level is higher. With
                // current level 2, an incoming 3 is stored and flags a change, while an incoming 1
                // leaves 2 and no change.
                if (!Stations.TryGetValue(kvp.Key, out int currentLevel) || kvp.Value > currentLevel)
                {
                    Stations[kvp.Key] = kvp.Value;
                    changed = true;
                }
            }

            foreach (KeyValuePair<string, string> kvp in other.Texts)
            {
                // Existing texts win. An incoming value for a known label is ignored even if it
                // differs, and it does not count as a change.
                if (!Texts.ContainsKey(kvp.Key))
                {
                    Texts[kvp.Key] = kvp.Value;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Computes the difference between this catalog and a baseline catalog.
        /// Returns a new catalog containing only items present in <c>this</c> but missing in <paramref name="baseline"/>.
        /// </summary>
        public CatalogData ComputeDelta(CatalogData baseline)
        {
            // The result is a fresh catalog; this catalog and the baseline are only read.
            CatalogData delta = new CatalogData();

            foreach (string mat in Materials)
            {
                // A null baseline makes every entry count as missing, so the delta becomes a full
                // copy of this catalog.
                if (baseline == null || !baseline.Materials.Contains(mat))
                {
                    delta.Materials.Add(mat);
                }
            }

            foreach (string rec in Recipes)
            {
                if (baseline == null || !baseline.Recipes.Contains(rec))
                {
                    delta.Recipes.Add(rec);
                }
            }

            foreach (KeyValuePair<string, int> kvp in Stations)
            {
                // A station enters the delta with this catalog's level when the baseline lacks it
                // or holds a lower level. A baseline level of 3 against a local 2 leaves it out.
                if (baseline == null || !baseline.Stations.TryGetValue(kvp.Key, out int baseLevel) || kvp.Value > baseLevel)
                {
                    delta.Stations[kvp.Key] = kvp.Value;
                }
            }

            foreach (KeyValuePair<string, string> kvp in Texts)
            {
                // Only label presence is compared, so a label found in both catalogs with
                // different texts is left out.
                if (baseline == null || !baseline.Texts.ContainsKey(kvp.Key))
                {
                    delta.Texts[kvp.Key] = kvp.Value;
                }
            }

            return delta;
        }
    }
}
