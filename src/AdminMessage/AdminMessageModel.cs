/*
 * Holds the admin message's text and visibility flags and notifies listeners on every change.
 * Version counts shown messages so that delayed close-button requests can be matched to the
 * message they were made for.
 */
using Gui.Widgets.Framework;

namespace belvarex.AdminMessage;

public class AdminMessageModel : ChangeNotifier
{
    public string Message { get; private set; } = "";
    public bool Visible { get; private set; }
    public bool CloseVisible { get; private set; }
    public long Version { get; private set; }

    public void Show(string message)
    {
        Message = message;
        Visible = true;
        CloseVisible = false;
        Version++;
        NotifyListeners();
    }

    public void ShowCloseButton(long version)
    {
        // Requests for an older message, or arriving after Hide, are ignored. Hide keeps Version,
        // so such requests fail on Visible instead.
        if (!Visible || Version != version) return;
        CloseVisible = true;
        NotifyListeners();
    }

    public void Hide()
    {
        Visible = false;
        CloseVisible = false;
        NotifyListeners();
    }
}
