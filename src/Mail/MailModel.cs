/*
 * Keeps the client's latest mailbox snapshot and the last refused action; each change notifies
 * listeners so screens can redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;

namespace belvarex.Mail;

/// <summary>Почта игрока: последний снимок ящика от сервера и последний отказ действия.</summary>
public class MailModel : ChangeNotifier
{
    private MailListPacket _snapshot;

    public MailListPacket Snapshot => this._snapshot;
    
    /// <summary>
    /// False until the first list packet arrives.
    /// </summary>
    public bool HasMail => this._snapshot != null;
    
    /// <summary>
    /// Zero before the first snapshot arrives.
    /// </summary>
    public int Unread => this._snapshot?.Entries.Count(e => e.State == (int)MailEntryState.Unread) ?? 0;

    /// <summary>
    /// Gives an empty list rather than null before any snapshot.
    /// </summary>
    public IReadOnlyList<MailEntryPacket> Entries => (IReadOnlyList<MailEntryPacket>)this._snapshot?.Entries ?? Array.Empty<MailEntryPacket>();

    /// <summary>Последний отказ действия, чтобы экран показал причину.</summary>
    public MailStatus? LastRefusal { get; private set; }

    public void Apply(MailListPacket packet)
    {
        this._snapshot = packet;
        // A fresh snapshot clears the old refusal so a stale reason is not shown.
        this.LastRefusal = null;
        this.NotifyListeners();
    }

    public void ApplyRefusal(MailStatus status)
    {
        this.LastRefusal = status;
        this.NotifyListeners();
    }
}
