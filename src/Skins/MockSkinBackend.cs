/*
 * Keeps each player's skin loadout in memory and allows every skin. The player-based methods pass
 * the player's UID to the UID-based ones.
 */
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace belvarex.Skins
{
    // Dev/test backend: in-memory, not persisted across restarts.
    public class MockSkinBackend : ISkinBackend
    {
        /// <summary>
        /// Maps player UID to a map of entry id to skin id, so one skin is held per entry and a
        /// later save replaces it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _data = new Dictionary<string, Dictionary<string, string>>();

        public bool CanUse(IServerPlayer player, string entryId, string skinId)
        {
            return true;
        }

        public IReadOnlyDictionary<string, string> Load(IServerPlayer player)
        {
            return LoadByUid(player.PlayerUID);
        }

        public void Save(IServerPlayer player, string entryId, string skinId)
        {
            SaveByUid(player.PlayerUID, entryId, skinId);
        }

        public IReadOnlyDictionary<string, string> LoadByUid(string uid)
        {
            // An unknown UID gets a fresh empty map that is not stored. A known UID gets the live
            // stored map, so later saves show through it.
            return _data.TryGetValue(uid, out Dictionary<string, string> loadout) ? loadout : new Dictionary<string, string>();
        }

        public void SaveByUid(string uid, string entryId, string skinId)
        {
            // The first save for a UID creates and stores that player's map.
            if (!_data.TryGetValue(uid, out Dictionary<string, string> loadout))
            {
                loadout = new Dictionary<string, string>();
                _data[uid] = loadout;
            }
            loadout[entryId] = skinId;
        }
    }
}
