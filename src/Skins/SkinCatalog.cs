/*
 * Holds skin definitions read from JSON assets and answers two lookups: which catalog entry
 * applies to a collectible code, and which skin has a given entry id and skin id. LoadFromAssets
 * parses every file under config/skins in the belvarex domain and skips bad entries and unparsable
 * files one at a time. Resolve tests the Match patterns in the order entries were added and caches
 * the answer per code.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace belvarex.Skins
{
    // One equippable skin.
    public class SkinDef
    {
        public string Id { get; set; }
        public string Shape { get; set; }
        public Dictionary<string, string> Textures { get; set; } = new Dictionary<string, string>();
    }

    // One collectible the skin system applies to (e.g. belvarex:sword-*). Match is a wildcard AssetLocation pattern.
    public class SkinCatalogEntry
    {
        public string Id { get; set; }
        public string Match { get; set; }
        /// <summary>
        /// Skin ids are looked up only inside their own entry, so the same skin id may appear under
        /// different entries.
        /// </summary>
        public List<SkinDef> Skins { get; set; } = new List<SkinDef>();
    }

    // One file under assets/belvarex/config/skins/.
    public class SkinCatalogFile
    {
        public List<SkinCatalogEntry> Entries { get; set; } = new List<SkinCatalogEntry>();
    }

    /// <summary>
    /// The resolved skin catalog: every entry loaded from the config/skins asset files, matched onto
    /// collectibles by their Match pattern.
    /// </summary>
    public class SkinCatalog
    {
        private readonly List<SkinCatalogEntry> _entries = new List<SkinCatalogEntry>();
        /// <summary>
        /// Misses are cached as null, so a code that matched nothing is never scanned again.
        /// Entries added after a lookup do not change answers that are already cached.
        /// </summary>
        private readonly Dictionary<string, SkinCatalogEntry> _resolveCache = new Dictionary<string, SkinCatalogEntry>();

        public IReadOnlyList<SkinCatalogEntry> Entries => _entries;

        public void Add(SkinCatalogEntry entry)
        {
            _entries.Add(entry);
        }

        // Entry whose Match wildcard-resolves the collectible code, or null. File order decides on overlap.
        public SkinCatalogEntry Resolve(AssetLocation code)
        {
            if (code == null) return null;
            string key = code.ToString();            // snapshot - never mutate a collectible's Code
            if (_resolveCache.TryGetValue(key, out SkinCatalogEntry hit)) return hit;

            SkinCatalogEntry found = null;
            foreach (SkinCatalogEntry entry in _entries)
            {
                // The pattern is parsed again on each pass. Example: Match belvarex:sword-*
                // matches belvarex:sword-iron, and the first matching entry wins.
                if (WildcardUtil.Match(new AssetLocation(entry.Match), code))
                {
                    found = entry;
                    break;
                }
            }
            _resolveCache[key] = found;
            return found;
        }

        public SkinDef GetSkin(string entryId, string skinId)
        {
            // A null id gives null. Every entry with a matching id is searched in order, so a skin
            // missing from the first such entry can still be found in a later one.
            if (entryId == null || skinId == null) return null;
            foreach (SkinCatalogEntry entry in _entries)
            {
                if (entry.Id != entryId) continue;
                foreach (SkinDef skin in entry.Skins)
                {
                    if (skin.Id == skinId) return skin;
                }
            }
            return null;
        }

        public static SkinCatalog LoadFromAssets(ICoreAPI api)
        {
            var catalog = new SkinCatalog();
            foreach (IAsset asset in api.Assets.GetMany("config/skins", "belvarex", true))
            {
                try
                {
                    // An exception drops only this file, and entries already added from earlier
                    // files remain.
                    SkinCatalogFile file = asset.ToObject<SkinCatalogFile>();
                    if (file?.Entries == null) continue;
                    foreach (SkinCatalogEntry entry in file.Entries)
                    {
                        // Entries without an id or a match are skipped one by one, and their skins
                        // are not checked here.
                        if (string.IsNullOrEmpty(entry.Id) || string.IsNullOrEmpty(entry.Match))
                        {
                            api.Logger.Warning($"[belvarex skins] skipping catalog entry with missing id/match in {asset.Location}");
                            continue;
                        }
                        catalog.Add(entry);
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error($"[belvarex skins] failed to parse {asset.Location}: {ex.Message}");
                }
            }
            api.Logger.Notification($"[belvarex skins] loaded {catalog.Entries.Count} skin catalog entries");
            return catalog;
        }
    }
}
