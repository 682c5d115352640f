/*
 * Drives the plugin's cosmetic negotiation over an in-memory socket pair. Each test starts the
 * plugin as host or client with a local capability mask, plays the other end through its own ZRpc,
 * and pumps a plugin frame before reading what arrived. Hello, Report and Grant packages all open
 * with the version int 2, the session long and the nonce long. The host answers ready Reports with
 * a Grant carrying the AND of the masks and the participant uids, and the client adopts a
 * well-formed, newer Grant. The last test drives CosmeticAgreement directly, with no connection.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static InteropFixes.CosmeticNetworkCoordinator;

namespace InteropFixes.Tests;

/// <summary>The plugin is one end of a connection; the test plays the peer at the socket's other end.</summary>
public sealed class NegotiationTests(ITestOutputHelper output) : PluginTest
{
    const string Hello = "zenritor.InteropFixes.Cosmetics.Hello.v2", Report = "zenritor.InteropFixes.Cosmetics.Report.v2",
        Grant = "zenritor.InteropFixes.Cosmetics.Grant.v2", Info = "PeerInfo";
    /// <summary>
    /// Session and Nonce are what the test sends when it plays the host; HostUid and PeerUid are
    /// the uids it claims as host or as peer.
    /// </summary>
    const long Session = 77, Nonce = 99, HostUid = 1001, PeerUid = 2002;

    /// <summary>
    /// The test's end of the socket pair. It records every package received under the four message
    /// names in arrival order, and it sends packages built from loose values.
    /// </summary>
    sealed class Remote
    {
        public readonly ZRpc Rpc;
        public readonly Dictionary<string, List<ZPackage>> Got = new();

        public Remote()
        {
            // near goes to the plugin's ZNet; far stays with the test's ZRpc.
            var (near, far) = ZMemorySocket.CreatePair();
            Rpc = new ZRpc(far);
            foreach (var name in new[] { Info, Hello, Report, Grant })
            {
                Got[name] = new();
                Rpc.Register<ZPackage>(name, (_, p) => Got[name].Add(p));
            }
            ZNet.instance.Connect(near);
        }

        public void Send(string name, params object[] values)
        {
            var p = new ZPackage();
            // Which write is used follows the C# type, so revisions and uids must be passed as
            // long literals (1L) and versions, masks and counts as int. Any other value is cast to
            // bool and throws if it is not one.
            foreach (var v in values)
                if (v is int i) p.Write(i); else if (v is long l) p.Write(l); else p.Write((bool)v);
            Rpc.Invoke(name, p);
        }

        /// <summary>
        /// Throws if nothing has arrived under that name, since Last is called on an empty list.
        /// </summary>
        public ZPackage Last(string name) => Got[name].Last();
    }

    /// <summary>
    /// The plugin is started before the ZNet and ZNetScene objects exist, and the role flag is set
    /// before they are created, so they come up as host or client.
    /// </summary>
    Remote Open(bool server, int mask)
    {
        Start(typeof(InteropFixesPlugin));
        ZNet.m_isServer = server;
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        // With 7 on the host and 5 on the peer, the agreed mask is 7 & 5 = 5.
        SetLocalCapabilities(mask);
        return new Remote();
    }

    /// <summary>
    /// One half round trip: the plugin runs a frame and sends, then the test's ZRpc handles what
    /// reached its end. A reply to what the test just sent needs a further Pump.
    /// </summary>
    void Pump(Remote remote)
    {
        Host.Frames();
        remote.Rpc.Update();
    }

    /// <summary>A host with local mask 7 and a peer that has its Hello: the session and the peer's nonce.</summary>
    Remote HostPeer(out long session, out long nonce)
    {
        var remote = Open(true, 7);
        Pump(remote);
        var hello = remote.Last(Hello);
        // The session and nonce read here must be echoed in every later Report and Grant.
        Assert.Equal(2, hello.ReadInt());
        session = hello.ReadLong();
        nonce = hello.ReadLong();
        return remote;
    }

    static (long Revision, int Mask, long[] Uids) ReadGrant(ZPackage grant, long session, long nonce)
    {
        // Grant layout: version, session, nonce, revision, mask, uid count and that many uids. The
        // size check proves that no bytes trail the list.
        Assert.Equal((2, session, nonce), (grant.ReadInt(), grant.ReadLong(), grant.ReadLong()));
        var read = (grant.ReadLong(), grant.ReadInt(), Enumerable.Range(0, grant.ReadInt()).Select(_ => grant.ReadLong()).ToArray());
        Assert.Equal(grant.Size(), grant.GetPos());
        return read;
    }

    /// <summary>A client with local mask 5 that got the test host's Hello and peer info.</summary>
    Remote Client()
    {
        var remote = Open(false, 5);
        remote.Send(Hello, 2, Session, Nonce);
        Pump(remote);
        remote.Send(Info, HostUid);
        Pump(remote);
        return remote;
    }

    public override void Dispose()
    {
        base.Dispose();
        // m_isServer is static and Open changes it, so it goes back to host for the next test.
        ZNet.m_isServer = true;
    }

    [Fact]
    public void HostGrantsTheAndOfReadyMasksToItsClient()
    {
        var remote = HostPeer(out long session, out long nonce);
        remote.Send(Info, PeerUid);
        // After the header come revision 1, mask 5 and ready; the peer info was sent first, so a
        // Grant can follow at once.
        remote.Send(Report, 2, session, nonce, 1L, 5, true);
        Pump(remote);

        var (revision, mask, uids) = ReadGrant(remote.Last(Grant), session, nonce);
        output.WriteLine($"host local 7, peer {PeerUid} reports 5 -> Grant revision {revision}, mask {mask}, uids [{string.Join(", ", uids)}] (host uid {ZNet.GetUID()})");
        Assert.Equal(5, mask);
        // Both the host's own uid and the peer's are listed, in any order.
        Assert.Equal(new[] { ZNet.GetUID(), PeerUid }.Order(), uids.Order());
        // CanOptimize holds for the granted 5 but not for 2, a bit outside it (010 against 101).
        Assert.True(CanOptimize(5));
        Assert.False(CanOptimize(2));
    }

    [Fact]
    public void ClientReportsItsMaskOnceReadyAndTakesTheGrant()
    {
        var remote = Client();
        // The client answers the host's peer info with its own uid.
        Assert.Equal(ZNet.GetUID(), remote.Last(Info).ReadLong());
        // Before the host's peer info: mask 0, not ready; then its mask, ready.
        Assert.Equal(new[] { (2, Session, Nonce, 1L, 0, false), (2, Session, Nonce, 2L, 5, true) },
            remote.Got[Report].Select(r => (r.ReadInt(), r.ReadLong(), r.ReadLong(), r.ReadLong(), r.ReadInt(), r.ReadBool())));
        // Until a Grant arrives the client does not optimize, even though it has reported ready
        // with 5.
        Assert.False(CanOptimize(5));

        remote.Send(Grant, 2, Session, Nonce, 1L, 5, 2, HostUid, ZNet.GetUID());
        Pump(remote);
        Assert.True(CanOptimize(5));
        Assert.True(IsParticipant(HostUid));
    }

    [Fact]
    public void HostHoldsEarlyReportsDropsBadOnesWarnsOnceOnClashAndKeepsLeaversThirtySeconds()
    {
        var remote = HostPeer(out long s, out long n);
        // A Report that arrives before the peer's info gets no Grant; it is held and answered as
        // soon as the info arrives.
        remote.Send(Report, 2, s, n, 1L, 5, true);
        Pump(remote);
        Assert.Empty(remote.Got[Grant]);
        Assert.False(CanOptimize(5));
        remote.Send(Info, PeerUid);
        Pump(remote);
        Assert.Equal(5, ReadGrant(remote.Last(Grant), s, n).Mask);

        int grants = remote.Got[Grant].Count;
        // Three bad Reports: revision 1 is not newer than the accepted 1, the second carries a
        // trailing int, and mask 128 is refused. None of them produces a Grant, and 5 still holds.
        remote.Send(Report, 2, s, n, 1L, 1, true);
        remote.Send(Report, 2, s, n, 2L, 1, true, 0);
        remote.Send(Report, 2, s, n, 2L, 128, true);
        Pump(remote);
        Assert.Equal(grants, remote.Got[Grant].Count);
        Assert.True(CanOptimize(5));
        // Revision 2 with mask 1 is accepted: 7 & 1 = 1.
        remote.Send(Report, 2, s, n, 2L, 1, true);
        Pump(remote);
        Assert.Equal(1, ReadGrant(remote.Last(Grant), s, n).Mask);
        Assert.True(CanOptimize(1));

        // Two connections whose ZRpc already has a handler under the Hello name.
        for (int i = 0; i < 2; i++)
        {
            var peer = new ZNetPeer(ZMemorySocket.CreatePair().Item1, false);
            peer.m_rpc.Register<ZPackage>(Hello, (_, _) => { });
            ZNet.instance.OnNewConnection(peer);
        }
        Pump(remote);
        // The clash makes negotiation fail. The warning is written once for both connections,
        // optimizing stops, and a Grant with mask 0 is sent to the peer.
        Assert.Single(Lines(LogLevel.Warning), l => l.StartsWith("Cosmetic negotiation failed"));
        Assert.False(CanOptimize(1));
        Assert.Equal(0, ReadGrant(remote.Last(Grant), s, n).Mask);

        // Closing the test's end makes the peer leave. Its uid stays a participant after 29
        // further seconds and is gone once 31 have passed.
        remote.Rpc.Dispose();
        Host.Frames();
        Assert.True(IsParticipant(PeerUid));
        Host.Frames(1, 29f);
        Assert.True(IsParticipant(PeerUid));
        Host.Frames(1, 2f);
        Assert.False(IsParticipant(PeerUid));
    }

    [Fact]
    public void ClientIgnoresMalformedAndStaleGrants()
    {
        var remote = Client();
        long me = ZNet.GetUID();
        remote.Send(Grant, 2, Session, Nonce, 5L, 5, 2, HostUid, me);
        remote.Send(Grant, 2, Session, Nonce, 6L, 1, 2, HostUid, 0L);
        remote.Send(Grant, 2, Session, Nonce, 6L, 1, 2, HostUid, HostUid);
        remote.Send(Grant, 2, Session, Nonce, 6L, 1, 0);
        remote.Send(Grant, new object[] { 2, Session, Nonce, 6L, 1, 129 }.Concat(Enumerable.Range(1, 129).Select(i => (object)(long)i)).ToArray());
        remote.Send(Grant, 2, Session, Nonce, 5L, 1, 1, 7L);
        remote.Send(Grant, 2, Session, Nonce, 6L, 1, 1, 7L, 0);
        Pump(remote);
        Assert.True(CanOptimize(5));
        Assert.False(IsParticipant(7));

        remote.Send(Grant, 2, Session, Nonce, 6L, 1, 1, 7L);
        Pump(remote);
        Assert.False(CanOptimize(5));
        Assert.True(CanOptimize(1) && IsParticipant(7));
    }

    [Fact]
    public void AgreementAndsLocalAndReadyPeersAndKeepsRevisionRising()
    {
        Start(typeof(InteropFixesPlugin));
        // Reset(3) opens session 3; Report takes the peer, session, revision, mask and ready flag.
        var a = new CosmeticAgreement();
        a.Reset(3);
        a.SetLocal(7, true);
        a.AddPeer(1);
        a.AddPeer(2);
        Assert.True(a.Report(1, 3, 1, 5, true));
        Assert.Equal(0, a.Mask);
        // Peer 2 is known but not ready, so no mask is agreed yet.
        Assert.True(a.Report(2, 3, 1, 13, false));
        Assert.Equal(0, a.Mask);
        // All parties are ready now: 7 & 5 & 13 = 0111 & 0101 & 1101 = 0101 = 5.
        Assert.True(a.Report(2, 3, 2, 13, true));
        Assert.Equal(5, a.Mask);
        // Each is refused: revision 2 repeats the last one, session 4 is not the open session 3,
        // and mask 128 is not taken.
        Assert.False(a.Report(2, 3, 2, 1, true) || a.Report(2, 4, 3, 1, true) || a.Report(2, 3, 3, 128, true));
        // A new local mask recomputes at once: 6 & 5 & 13 = 0110 & 0101 & 1101 = 0100 = 4.
        a.SetLocal(6, true);
        Assert.Equal(4, a.Mask);

        long revision = a.Revision;
        // Reset clears the mask but raises the revision by one each time, even for the same
        // session, so revisions issued after a reset still count as newer.
        a.Reset(3);
        Assert.Equal(revision + 1, a.Revision);
        Assert.Equal(0, a.Mask);
        a.Reset(4);
        Assert.Equal(revision + 2, a.Revision);
    }
}
