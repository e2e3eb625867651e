/*
 * Stateful widget that carries the client API and mod system to SkinListState, which builds the
 * actual list.
 */
using Gui.Widgets.Framework;
using Vintagestory.API.Client;

namespace belvarex.Skins;

public class SkinList : StatefulWidget
{
    new public ICoreClientAPI Capi { get; }
    new public SkinModSystem System { get; }

    public SkinList(ICoreClientAPI capi, SkinModSystem system)
    {
        Capi = capi;
        System = system;
    }

    public override State CreateState() => new SkinListState();
}
