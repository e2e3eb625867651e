/*
 * Registers the guidebook item class and, on the client, opens a HUD whose callback toggles the
 * guide window. Opening asks the daily-reward and mail systems for fresh state just before the
 * window shows. GuideScreen builds a draggable, resizable framed window around GuideRoot, and
 * OpenUrl routes links either to a registered protocol handler or to the system opener.
 */
using System;
using Gui;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using belvarex.DailyRewards;
using belvarex.Mail;
using belvarex.ShipWidgets;
using Gui.Widgets.Basic;

namespace belvarex.Guide;

public class GuideModSystem : ModSystem
{
    private ICoreClientAPI _capi;
    private GuideScreen _screen;
    private ServerMenuHudGui _hud;

    /// <summary>
    /// Set in Start on both sides. Dispose clears it only while it still points at this instance.
    /// </summary>
    public static GuideModSystem Instance { get; private set; }

    public override void Start(ICoreAPI api)
    {
        Instance = this;
        api.RegisterItemClass("guidebook", typeof(ItemGuideBook));
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        // The HUD is handed Open as its callback, so its button toggles the window.
        _hud = new ServerMenuHudGui(api, Open);
        _hud.TryOpen();
    }

    // Toggles the window: open it when closed, close it when already open.
    public void Open()
    {
        if (_capi == null) return;
        // Created once on first use and reused on later toggles.
        if (_screen == null) _screen = new GuideScreen(_capi);
        if (_screen.IsOpened())
        {
            _screen.TryClose();
            return;
        }

        // State requests go out before the window opens. A missing system is skipped through the
        // null check.
        DailyRewardModSystem.Instance?.RequestState();
        MailModSystem.Instance?.RequestState();
        _screen.TryOpen();
    }

    public override void Dispose()
    {
        _hud?.TryClose();
        _hud?.Dispose();
        _screen?.TryClose();
        _screen?.Dispose();
        // Leaves a newer instance in place if one has already replaced this one.
        if (Instance == this) Instance = null;
        base.Dispose();
    }
}

public class GuideScreen : GuiBase
{
    internal const string ServerWikiUrl = "https://wiki.example/wiki";

    private readonly ICoreClientAPI _capi;
    public GuideScreen(ICoreClientAPI capi) : base(capi) { _capi = capi; }

    protected override WindowConfig CreateWindowConfig() => new()
    {
        Size = new Vector2(1000, 640),
        Draggable = true,
        Resizable = true,
        Clip = true
    };

    protected override Widget Build()
    {
        // Title comes from the mod's language key and falls back to whatever Lang.Get returns for
        // a missing key.
        string title = Lang.Get("belvarex:servermenu-window-title");

        // The frame's close callback closes this screen, which lets Open reopen it later.
        return new WindowFrame(title, new GuideRoot(_capi), () => TryClose(),
            titleBarHeight: 34f,
            bodyColor: AtlasPalette.MidnightLeather,
            borderColor: AtlasPalette.BurnishedGold,
            cornerRadius: 16f);
    }

    // Opens a link: schemes with a registered link protocol go to that handler, anything else to the
    // system's link opener.
    internal static void OpenUrl(ICoreClientAPI capi, string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme > 0 && capi.LinkProtocols != null && capi.LinkProtocols.TryGetValue(url.Substring(0, scheme), out Action<LinkTextComponent> handler))
        {
            handler(new LinkTextComponent(url));
            return;
        }

        capi.Gui.OpenLink(url);
    }
}

public class GuideRoot : StatefulWidget
{
    /// <summary>
    /// Sidebar width and padding, in the same units as the window size.
    /// </summary>
    internal const float SidebarWidth = 248f;
    internal const float SidebarPadLeft = 16f;
    internal const float SidebarPadRight = 12f;

    /// <summary>
    /// The widget is built with a null key and carries the client API for its state to use.
    /// </summary>
    public GuideRoot(ICoreClientAPI capi) : base(null) => Capi = capi;
    public ICoreClientAPI Capi { get; }
    public override State CreateState() => new GuideRootState();
}
