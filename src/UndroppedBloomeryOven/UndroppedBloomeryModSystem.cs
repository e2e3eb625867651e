/*
 * Registers the bloomery override under a code so that block definitions can use it, on both
 * client and server.
 */
using belvarex.UndroppedBloomeryOven;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace belvarex.UndroppedBloomeryOven
{
    public class UndroppedBloomeryModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("belvarex:undroppedbloomery", typeof(BlockBloomeryOven));
        }
    }
}
