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
    /// <summary>Short forms of the command builder's calls.</summary>
    public static class CmdAbbreviations
    {
        public static IChatCommand BeginSub(this IChatCommand cmd, string name) => cmd.BeginSubCommand(name);
        public static IChatCommand EndSub(this IChatCommand cmd) => cmd.EndSubCommand();
    }
}

namespace Cairo
{
    /// <summary>A drawing context; nothing is drawn here.</summary>
    public class Context : IDisposable
    {
        public void Dispose() { }
    }
}
