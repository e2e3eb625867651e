/*
 * Registers the smoke grenade item and thrown entity classes under fixed names; Start runs on both
 * client and server.
 */
using Vintagestory.API.Common;

namespace belvarex.Grenades;

public class GrenadeModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass("ItemSmokeGrenade", typeof(ItemSmokeGrenade));
        api.RegisterEntity("EntityThrownSmokeGrenade", typeof(EntityThrownSmokeGrenade));
    }
}
