using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes;

/// <summary>
/// Tracks the cosmetic mask agreed on by the local side and every tracked peer.
/// A peer counts only after it has reported for the current session and is ready.
/// </summary>
internal sealed class CosmeticAgreement
{
    /// <summary>
    /// 127 covers the seven low bits, so a valid mask lies in the range 0 to 127.
    /// </summary>
    internal const int AllMask = 127;
    internal long Session { get; private set; }
    internal long Revision { get; private set; }
    internal int LocalMask { get; private set; }
    internal bool LocalReady { get; private set; }
    internal int Mask { get; private set; }

    private sealed class Peer
    {
        internal long ReportRevision;
        internal int Mask;
        internal bool Ready;
    }

    private readonly Dictionary<long, Peer> _peers =
        new Dictionary<long, Peer>();

    internal void Reset(long session)
    {
        if (session <= 0L)
        {
            throw new ArgumentOutOfRangeException("session");
        }
        // A subsequent session may see the same nonzero revision again. Keep revision
        // freshness continuous so an already-observed report cannot masquerade as new.
        Session = session;
        Revision = checked(Revision + 1L);
        _peers.Clear();
        LocalMask = 0;
        LocalReady = false;
        Mask = 0;
    }

    internal void SetLocal(int mask, bool ready)
    {
        // An out-of-range local mask is treated as empty and not ready instead of being rejected.
        if (!IsValidMask(mask))
        {
            mask = 0;
            ready = false;
        }
        if (LocalMask == mask && LocalReady == ready)
        {
            return;
        }
        LocalMask = mask;
        LocalReady = ready;
        Recompute();
    }

    internal void AddPeer(long token)
    {
        // Non-positive and duplicate tokens are ignored. A new peer starts unreported, which
        // forces Mask to 0 until it reports.
        if (token <= 0L || _peers.ContainsKey(token))
        {
            return;
        }
        _peers.Add(token, new Peer());
        Recompute();
    }

    internal void RemovePeer(long token)
    {
        if (_peers.Remove(token))
        {
            Recompute();
        }
    }

    internal bool Report(
        long token, long session, long reportRevision, int mask, bool ready)
    {
        // Reports from another session, with a non-positive revision, or with an out-of-range mask
        // are dropped.
        if (session <= 0L || session != Session
            || reportRevision <= 0L
            || !IsValidMask(mask))
        {
            return false;
        }
        Peer peer;
        // Unknown peers and revisions that are not newer than the last accepted one are dropped,
        // so a replayed or reordered report cannot overwrite newer state.
        if (!_peers.TryGetValue(token, out peer)
            || reportRevision <= peer.ReportRevision)
        {
            return false;
        }
        peer.ReportRevision = reportRevision;
        peer.Mask = mask;
        peer.Ready = ready;
        Recompute();
        return true;
    }

    /// <summary>
    /// Mask is the bitwise AND of the local mask and every peer mask. For example, local 7 with
    /// peers 5 and 13 gives 5.
    /// </summary>
    private void Recompute()
    {
        // Before the first Reset, Session is 0, so Mask stays 0.
        int value = Session > 0L && LocalReady ? LocalMask : 0;
        foreach (Peer peer in _peers.Values)
        {
            // Require both a report for this session and its ready flag.
            if (peer.ReportRevision == 0L || !peer.Ready)
            {
                value = 0;
                break;
            }
            value &= peer.Mask;
        }
        Mask = value;
        // Every recompute advances Revision. The checked addition throws on overflow instead of
        // wrapping.
        Revision = checked(Revision + 1L);
    }

    internal static bool IsValidMask(int mask)
    {
        return mask >= 0 && (mask & ~AllMask) == 0;
    }
}
