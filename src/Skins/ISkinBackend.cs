/*
 * Server contract for skins: check whether a skin may be used, load a player's saved choices, and
 * save one choice.
 */
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace belvarex.Skins;

public interface ISkinBackend
{
    bool CanUse(IServerPlayer player, string entryId, string skinId);

    IReadOnlyDictionary<string, string> Load(IServerPlayer player);

    void Save(IServerPlayer player, string entryId, string skinId);
}
