// Game stand-in: utility namespaces the mods import (wildcard matching, command abbreviations, the Cairo drawing library).
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        public static bool Match(AssetLocation wildCard, AssetLocation inputString) => wildCard.WildCardMatch(inputString);
    }
}

namespace Vintagestory.API.Common.CommandAbbr
{
    /// <summary>Short forms of the command builder's calls; the mods import the namespace but call none.</summary>
    public static class CmdAbbreviations { }
}

namespace Cairo
{
    /// <summary>A drawing context; the mods import the namespace but draw nothing.</summary>
    public class Context { }
}
