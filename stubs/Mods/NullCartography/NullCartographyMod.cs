// Stand-in of the Null Cartography game mod: the mod's own system, present on both sides; it does nothing here.
using Vintagestory.API.Common;

[assembly: ModInfo("Null Cartography", "nullcartography")]

namespace NullCartography;

public class NullCartographyMod : ModSystem
{
}
