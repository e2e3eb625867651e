/*
 * Tracks on the server which players are viewing a harbor atlas block and sends only the viewer
 * count to clients, where the count opens or closes the book animation. On the client, a shared
 * timer starts and stops a looping harbor sound for atlases near the local player. AddViewer and
 * RemoveViewer change the uid set and call PushViewerCount. That marks the entity dirty, so
 * ToTreeAttributes writes the count and FromTreeAttributes on each client runs SyncBookClip. Two
 * static lists hold every constructed instance until DropState removes it on remove, break or
 * unload. AttachAmbientTicker must run on the client before any sound can play.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace belvarex.ShipTrading;

// The harbor atlas block entity. Server owns presence: a viewer set keyed by player uid, whose count
// rides the tree attributes to the client, where the book's open/close clip follows it. The server never
// renders and never plays sound.
public class AtlasBlockEntity : BlockEntity
{
    // Client-only ambient state, driven by a static ticker.
    static readonly List<AtlasBlockEntity> AmbientSources = new();
    /// <summary>
    /// Instances not yet torn down, so PurgeViewerEverywhere can release one uid from every atlas
    /// at once.
    /// </summary>
    static readonly List<AtlasBlockEntity> LiveAtlases = new();
    /// <summary>
    /// Set by AttachAmbientTicker; EnsureAmbient does nothing while it is null.
    /// </summary>
    static ICoreClientAPI _ambientApi;
    /// <summary>
    /// Replaced on each attach after disposing the previous one, so only one ticker fires.
    /// </summary>
    static System.Threading.Timer _ambientTimer;
    /// <summary>
    /// Compared squared against squared distance: the limit is 196, so an atlas 10 blocks off
    /// horizontally and 10 vertically (200) is out of range.
    /// </summary>
    const float AmbientRange = 14; // comfortably inside the sound's own range: no edge-of-hearing warble
    static bool _loggedSources;

    /// <summary>
    /// Kept after a fade-out, so EnsureAmbient can detect and reload it.
    /// </summary>
    ILoadedSound _ambient;
    /// <summary>
    /// A set, so one player counts once however often they open the same atlas.
    /// </summary>
    readonly HashSet<string> _viewers = new();
    const string OpenClip = "open", CloseClip = "close", ViewerCountKey = "atlasViewerCount";
    /// <summary>
    /// On the server this mirrors the viewer set; on the client it holds the value received through
    /// tree attributes.
    /// </summary>
    int _viewerCount;

    public AtlasBlockEntity()
    {
        // Registered on both sides; the ticker skips server instances by checking Api.Side.
        lock (AmbientSources)
        {
            AmbientSources.Add(this);
            LiveAtlases.Add(this);
        }
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
        {
            // A server entity always starts with no viewers, and any count read earlier is reset
            // to zero.
            _viewers.Clear();
            _viewerCount = 0;
        }

        if (api is not ICoreClientAPI)
        {
            return;
        }

        BlockEntityAnimationUtil animUtil = GetBehavior<BEBehaviorAnimatable>()?.animUtil;
        if (animUtil == null || Block?.Code == null || Block.Shape == null)
        {
            return;
        }

        // The animator is keyed by the block's short code and rotated by the shape's rotateY, so
        // clips match the placed orientation.
        animUtil.InitializeAnimator(
            Block.Code.ToShortString(),
            null,
            null,
            new Vec3f(0f, Block.Shape.rotateY, 0f));
        // Applies a count that has already arrived, so an atlas loaded while being viewed appears
        // open at once.
        SyncBookClip();
    }

    // Server: the only door into the viewer count.
    internal bool AddViewer(string playerUid)
    {
        // Returns false without throwing on the client, before Initialize has set Api, or for an
        // empty uid.
        if (Api is not { Side: EnumAppSide.Server } || string.IsNullOrEmpty(playerUid))
        {
            return false;
        }

        // A duplicate add returns false and skips MarkDirty, so repeated opens cause no resync.
        if (!_viewers.Add(playerUid))
        {
            return false;
        }

        PushViewerCount();
        return true;
    }

    internal bool RemoveViewer(string playerUid)
    {
        if (Api is not { Side: EnumAppSide.Server } || string.IsNullOrEmpty(playerUid))
        {
            return false;
        }

        if (!_viewers.Remove(playerUid))
        {
            return false;
        }

        PushViewerCount();
        return true;
    }

    /// <summary>
    /// Returns how many atlases actually listed the uid; a player viewing two atlases yields 2, and
    /// each atlas pushes its own new count.
    /// </summary>
    internal static int PurgeViewerEverywhere(string playerUid)
    {
        int released = 0;
        foreach (AtlasBlockEntity atlas in Snapshot(LiveAtlases))
        {
            if (atlas.RemoveViewer(playerUid))
            {
                released++;
            }
        }

        return released;
    }

    // Sync path for the book: persisted with tree attributes, pushed to clients on MarkDirty. The count
    // rides the tree (atlasViewerCount); every client applies its own local clip transition. Rejoining
    // clients inherit it through the block entity packet.
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // Writes the set's live count rather than _viewerCount, so the serialized value always
        // matches the set.
        tree.SetInt(ViewerCountKey, _viewers.Count);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing key reads as 0, which shows the book closed.
        _viewerCount = tree.GetInt(ViewerCountKey, 0);
        if (Api is { Side: EnumAppSide.Client })
        {
            SyncBookClip();
        }
    }

    // Server: recompute the count and mark the block entity dirty so clients receive it.
    void PushViewerCount()
    {
        _viewerCount = _viewers.Count;
        MarkDirty();
    }
    void SyncBookClip()
    {
        BlockEntityAnimationUtil animUtil = GetBehavior<BEBehaviorAnimatable>()?.animUtil;
        if (animUtil?.animator == null)
        {
            return;
        }

        // An active open clip stands for an open book, so a change from 2 to 3 viewers leaves the
        // clip running without a restart.
        bool hasOpen = animUtil.activeAnimationsByAnimCode.ContainsKey(OpenClip);
        if (_viewerCount > 0)
        {
            if (!hasOpen)
            {
                // Close is stopped before open starts, so the two clips never play together.
                animUtil.StopAnimation(CloseClip);
                StartClip(animUtil, OpenClip);
            }

            return;
        }

        if (hasOpen)
        {
            animUtil.StopAnimation(OpenClip);
            StartClip(animUtil, CloseClip);
        }
    }
    void StartClip(BlockEntityAnimationUtil animUtil, string clip)
    {
        // A shape without the clip gets a warning, and the clip is skipped instead of started.
        if (animUtil.animator.GetAnimationState(clip) == null)
        {
            Api?.Logger.Warning($"[belvarex] atlas shape has no \"{clip}\" clip; skipped at {Pos}");
            return;
        }

        animUtil.StartAnimation(new AnimationMetaData { Animation = clip, Code = clip });
    }

    // Client: attach the ambient ticker.
    internal static void AttachAmbientTicker(ICoreClientAPI capi)
    {
        _ambientApi = capi;
        capi.Logger.Debug("[belvarex] harbor ambient ticker attached");
        _ambientTimer?.Dispose();
        // The callback runs on a thread-pool thread, so it only enqueues AmbientTick on the main
        // thread, where world and sound calls happen; it first fires after 400 ms, then every 400
        // ms.
        _ambientTimer = new System.Threading.Timer(_ =>
            capi.Event.EnqueueMainThreadTask(() => AmbientTick(), "belvarex-ambient-tick"),
            null,
            400,
            400);
        System.Threading.Timer timer = _ambientTimer;
        capi.Event.LeftWorld += () => timer.Dispose();
    }

    // Both lists are guarded by the AmbientSources lock, since server and client threads change them.
    static AtlasBlockEntity[] Snapshot(List<AtlasBlockEntity> list)
    {
        lock (AmbientSources)
        {
            return list.ToArray();
        }
    }

    static void AmbientTick()
    {
        if (!_loggedSources && AmbientSources.Count > 0)
        {
            _loggedSources = true;
            _ambientApi?.Logger.Debug("[belvarex] harbor ambient sources: " + AmbientSources.Count);
        }

        // With no local player entity, every sound is faded out.
        EntityPlayer player = _ambientApi?.World?.Player?.Entity;
        if (player == null)
        {
            foreach (AtlasBlockEntity atlas in Snapshot(AmbientSources))
            {
                atlas.StopAmbient();
            }

            return;
        }

        Vec3d playerPos = player.Pos.XYZ;
        foreach (AtlasBlockEntity atlas in Snapshot(AmbientSources))
        {
            if (atlas.Api is not { Side: EnumAppSide.Client })
            {
                continue;
            }

            // Measured from the block's position to the player's position, squared, so no square
            // root is taken.
            if (atlas.Pos.ToVec3d().SquareDistanceTo(playerPos) <= AmbientRange * AmbientRange)
            {
                atlas.EnsureAmbient();
            }
            else
            {
                atlas.StopAmbient();
            }
        }
    }
    void EnsureAmbient()
    {
        if (_ambientApi == null)
        {
            return;
        }

        // An already playing sound is left alone, so the frequent ticks cost little.
        if (_ambient != null && !_ambient.IsDisposed && _ambient.IsPlaying)
        {
            return;
        }

        // A faded-out sound is disposed and loaded again, not restarted.
        _ambient?.Dispose();
        ILoadedSound s = _ambientApi.World.LoadSound(new SoundParams(
            new AssetLocation("belvarex", "sounds/ui_ambient_harbor_loop.ogg"))
        {
            ShouldLoop = true,
            DisposeOnFinish = false,
            Volume = 0.45f,
            Range = 18,
            ReferenceDistance = 4,
            Position = Pos.ToVec3f(),
            RelativePosition = false,
            SoundType = EnumSoundType.Ambient
        });
        if (s == null)
        {
            _ambientApi.Logger.Warning("[belvarex] harbor ambient failed to load at " + Pos);
            return;
        }

        _ambient = s;
        _ambient.Start();
        // Starts the sound, then fades it in over 1.5 seconds.
        _ambient.FadeIn(1.5f, _ => { });
        _ambientApi.Logger.Debug("[belvarex] harbor ambient started at " + Pos);
    }
    void StopAmbient()
    {
        // Acts only on a playing sound, so repeated out-of-range ticks do not restart the fade;
        // the object stays until EnsureAmbient or DropAmbient disposes it.
        if (_ambient == null || _ambient.IsDisposed || !_ambient.IsPlaying)
        {
            return;
        }

        _ambient.FadeOutAndStop(1.2f);
        _ambientApi?.Logger.Debug("[belvarex] harbor ambient stopped at " + Pos);
    }
    void DropAmbient()
    {
        // Unlike StopAmbient, this stops at once, disposes, and removes the entity from the ticker
        // list.
        lock (AmbientSources)
        {
            AmbientSources.Remove(this);
        }
        if (_ambient != null && !_ambient.IsDisposed)
        {
            _ambient.Stop();
            _ambient.Dispose();
        }

        _ambient = null;
    }

    public override void OnBlockRemoved()
    {
        DropState();
        base.OnBlockRemoved();
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        DropState();
        base.OnBlockBroken(byPlayer);
    }

    public override void OnBlockUnloaded()
    {
        DropState();
        base.OnBlockUnloaded();
    }

    // Single teardown owner for the on-removed/broken/unloaded triad: after a block-entity reload the
    // replacement entity is a new reference that must never inherit this entity's live viewer set.
    void DropState()
    {
        // All three teardown overrides route here before calling base.
        lock (AmbientSources)
        {
            LiveAtlases.Remove(this);
        }
        _viewers.Clear();
        DropAmbient();
    }
}
