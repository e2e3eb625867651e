/*
 * Runs the client end of the GM-password exchange. Start creates the model, hooks the channel's
 * challenge and result handlers, and sends a hello once the level is finalized. Challenges and
 * results go into the model first and then open, rebuild or close the single screen, which shares
 * the model and this client. Submit seals the typed passwords with the public key and nonce the
 * model holds and sends one attempt packet, while an empty packet stands for Cancel. Start must
 * run before any handler fires, because the handlers dereference the model with the null-forgiving
 * operator.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace belvarex.GmPass;

/// <summary>
/// Client side of GmPass: channel, dialogs, seals, submits.
///
/// The UI adds *no* gating: it only shows what the server sends and seals what
/// the player types. Enforcement is on the server.
/// </summary>
public sealed class GmPassClient : IDisposable
{
    private readonly ICoreClientAPI _capi;
    private GmPassModel? _model;
    private GmPassScreen? _screen;

    public GmPassClient(ICoreClientAPI capi)
    {
        _capi = capi;
    }

    public GmPassModel? Model => _model;

    public void Start()
    {
        _model = new GmPassModel();

        var channel = _capi.Network.GetChannel(GmPassModSystem.ChannelName);
        channel.SetMessageHandler<GmPassChallengePacket>(OnChallenge);
        channel.SetMessageHandler<GmPassResultPacket>(OnResult);

        _capi.Event.LevelFinalize += SendHello;
        _capi.Event.LeftWorld += OnDisconnected;
    }

    /// <summary>
    /// Tells the server that GM access was given up while still connected, so the
    /// server can lock immediately.
    /// </summary>
    internal void RequestDisconnect()
    {
        var channel = _capi.Network.GetChannel(GmPassModSystem.ChannelName);
        if (channel.Connected)
        {
            channel.SendPacket(new GmPassLeavePacket());
        }
    }

    private void SendHello()
    {
        var channel = _capi.Network.GetChannel(GmPassModSystem.ChannelName);
        if (!channel.Connected)
        {
            return;
        }
        channel.SendPacket(new GmPassHelloPacket { ClientVersion = ModVersion() });
    }

    private string ModVersion()
    {
        foreach (var mod in _capi.ModLoader.Mods)
        {
            if (mod.Info?.ModID == GmPassModSystem.ModId)
            {
                // A matching mod with no version string yields an empty version, the same as when
                // no mod matches.
                return mod.Info.Version ?? "";
            }
        }
        return "";
    }

    private void OnDisconnected()
    {
        _screen?.ForceClose();
        _screen = null;
        // The screen reference is cleared before the model is hidden, so a challenge after
        // reconnecting builds a new screen instead of rebuilding a closed one.
        _model!.Hide();
    }

    private void OnChallenge(GmPassChallengePacket packet)
    {
        _model!.ApplyChallenge(packet);
        if (packet.Mode == GmPassMode.Off)
        {
            CloseScreen();
            return;
        }
        // Only one screen exists at a time: the first non-Off challenge opens it, and later ones
        // repaint it with the model's new values.
        if (_screen == null)
        {
            _screen = new GmPassScreen(_capi, _model!, this);
            _screen.TryOpen();
        }
        else
        {
            _screen.ForceRebuild();
        }
    }

    private void OnResult(GmPassResultPacket packet)
    {
        _model!.ApplyResult(packet);
        if (packet.Outcome == GmPassOutcome.Accepted)
        {
            CloseScreen();
            return;
        }
        // Refused: repaint the dialog in place.
        _screen?.ForceRebuild();
    }

    internal void CloseScreen()
    {
        _screen?.ForceClose();
        _screen = null;
    }

    /// <summary>Cancel: an empty attempt.</summary>
    internal void CancelRotation() => Send(new GmPassAttemptPacket());

    /// <summary>
    /// Seals and sends the rotation. Plaintexts are sealed as provided, nothing
    /// trimmed.
    /// </summary>
    internal void Submit(string proposed, string current)
    {
        var model = _model!;
        // No key or nonce: nothing worth sending.
        if (string.IsNullOrEmpty(model.PublicKey) || string.IsNullOrEmpty(model.Nonce))
        {
            return;
        }

        var packet = new GmPassAttemptPacket();
        Seal(model, proposed, proposed: true, packet);
        // The current password is sealed only when one was typed; otherwise the four Current
        // fields stay empty strings.
        if (!string.IsNullOrEmpty(current))
        {
            Seal(model, current, proposed: false, packet);
        }
        Send(packet);
    }

    private static void Seal(GmPassModel model, string password, bool proposed, GmPassAttemptPacket packet)
    {
        // Both passwords are sealed under the same live nonce, but each Seal call draws its own
        // session key and IV.
        var envelope = GmPassCrypto.Seal(model.PublicKey, model.Nonce, password);
        if (proposed)
        {
            packet.ProposedEncryptedKey = envelope.EncryptedKey;
            packet.ProposedNonce = envelope.Nonce;
            packet.ProposedCiphertext = envelope.Ciphertext;
            packet.ProposedTag = envelope.Tag;
        }
        else
        {
            packet.CurrentEncryptedKey = envelope.EncryptedKey;
            packet.CurrentNonce = envelope.Nonce;
            packet.CurrentCiphertext = envelope.Ciphertext;
            packet.CurrentTag = envelope.Tag;
        }
    }

    private void Send(GmPassAttemptPacket packet)
    {
        var channel = _capi.Network.GetChannel(GmPassModSystem.ChannelName);
        // A packet sent while the channel is disconnected is dropped without a retry or an error.
        if (channel.Connected)
        {
            channel.SendPacket(packet);
        }
    }

    public void Dispose()
    {
        _capi.Event.LevelFinalize -= SendHello;
        _capi.Event.LeftWorld -= OnDisconnected;
        CloseScreen();
        _model?.Dispose();
        _model = null;
    }
}
