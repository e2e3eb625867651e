/*
 * Widget for the mail screen that carries the client API and mail system for MailPageState, which
 * CreateState makes.
 */
using Gui.Widgets.Framework;
using Vintagestory.API.Client;

namespace belvarex.Mail;

public class MailPage : StatefulWidget
{
    public MailPage(ICoreClientAPI capi, MailModSystem system)
    {
        this.Capi = capi;
        this.System = system;
    }

    public ICoreClientAPI Capi { get; }
    
    public MailModSystem System { get; }
    
    public override State CreateState() => new MailPageState();
}
