/*
 * Plays one remote client of a host over an in-memory socket pair and checks how InteropFixes
 * handles MagicPlugin's staff effects: they are created locally without a valid ZNetView, and
 * other peers see them again through markers on projectile ZDOs or through routed events. Session
 * starts the plugins, wakes ZNet and a ZNetScene, connects the pair and pumps until the client has
 * answered the host's Hello with a report and holds a Grant mask; everything the host marks or
 * replays depends on that mask. Remote builds ZDOs as if received from the client, and Client.Send
 * builds routed events, including bad ones that must be dropped. The last test checks that an
 * older MagicPlugin gets no patches and that quitting removes the event RPC and all hooks.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Plugin = MagicPlugin.Plugin;

namespace InteropFixes.Tests;

/// <summary>MagicPlugin's staff effects on a host whose one client the test plays.</summary>
public sealed class CosmeticTests : PluginTest
{
    private const string Flame = "BMP_Fx_FlameStaff_Launch", Cold = "BMP_Sfx_Dragon_Coldball_Explode", IceHit = "BMP_Vfx_ArcticStaff_Ice_Hit",
        Shards = "BMP_Vfx_ArcticStaff_Iceblocker_Destroyed", Crack = "BMP_Sfx_ArcticStaff_Ice_Destroyed",
        Ring = "bmp_fx_DvergerMage_Nova_ring", Nova = "BMP_DvergerStaffNova_aoe", EventRpc = "zenritor.InteropFixes.MagicCosmeticEvent.v1";
    /// <summary>
    /// Key of the int each carrier ZDO holds; an unmarked ZDO reads as 0, GetInt's default.
    /// </summary>
    private static readonly int Marker = "BlastedSwimmingTarredBugFix_MagicCosmeticCarrier".GetStableHashCode();
    private Client _client = null!;
    /// <summary>
    /// Counter for the ID part of Remote's ZDOIDs, so each ZDO built there is distinct.
    /// </summary>
    private uint _zdos;

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
    private static GameObject[] Clones(string name)
        => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name + "(Clone)").ToArray();
    /// <summary>
    /// True only for an object whose ZNetView holds a ZDO; the local cosmetic copies must give
    /// false.
    /// </summary>
    private static bool Valid(GameObject go) => go.GetComponent<ZNetView>()?.IsValid() == true;
    /// <summary>
    /// Throws if a clone has no ZNetView, so every carrier checked here must be networked.
    /// </summary>
    private static int[] Markers(string name) => Clones(name).Select(c => c.GetComponent<ZNetView>().GetZDO().GetInt(Marker)).ToArray();
    private static Player NewPlayer() => new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();

    private static void Fire(Player by, string staff, bool secondary = false)
    {
        var item = Prefab(staff).GetComponent<ItemDrop>().m_itemData.Clone();
        (secondary ? item.m_shared.m_secondaryAttack : item.m_shared.m_attack).Clone().Start(by, item);
    }

    /// <summary>Starts MagicPlugin and InteropFixes, wakes the host's ZNet and scene, and lets a client report its mask.</summary>
    private Client Session(int mask = 127)
    {
        Start(typeof(Plugin), typeof(InteropFixesPlugin));
        new GameObject("ZNet", typeof(ZNet));
        new GameObject("_ZNetScene", typeof(ZNetScene));
        // The host connects the local end; the client speaks only through the far end.
        var (local, far) = ZMemorySocket.CreatePair();
        ZNet.instance.Connect(local);
        _client = new Client(far, mask);
        Pump();
        return _client;
    }

    /// <summary>
    /// Client reads, the host runs its frames, the client reads again, so a host reply to what the
    /// client sent arrives within one call.
    /// </summary>
    private void Pump()
    {
        _client.Rpc.Update();
        Host.Frames();
        _client.Rpc.Update();
    }

    /// <summary>A ZDO of the client's, as the host receives it.</summary>
    private ZDO Remote(string prefab, int marker, Vector3 at)
    {
        // The user part is the client's Uid, as for an object it created; the ID part counts up
        // per test.
        var zdo = new ZDO { m_uid = new ZDOID(_client.Uid, ++_zdos) };
        zdo.SetPrefab(prefab.GetStableHashCode());
        // Owned by the client, so to the host this is another peer's object.
        zdo.SetOwner(_client.Uid);
        zdo.SetPosition(at);
        zdo.Set(Marker, marker);
        return zdo;
    }

    [Fact]
    public void ProbeAcceptsTheStandInPrefabsAndRejectsAChangedOneAlone()
    {
        var client = Session();
        Assert.Contains("MagicPlugin cosmetic structural probe enabled: FlameLaunch, ThunderLaunch, ThunderHit, ArcticLaunch, ArcticHit, "
            + "ArcticIceblockDestroyed, IceScepterNovaRing.", Lines(LogLevel.Info));
        Assert.DoesNotContain(Lines(LogLevel.Warning), l => l.Contains("cosmetic"));
        // All seven probed features are granted: 127 sets bits 1 through 64.
        Assert.Equal(127, client.Grant);

        // The next scene gets the same prefabs, one of them changed meanwhile.
        Prefab(Flame).GetComponent<TimedDestruction>().m_timeout = 9f;
        // Destroy is deferred, so the new scene's Awake takes instance first, and
        // ZNetScene.OnDestroy then leaves it, as it clears instance only while it points at the
        // old scene.
        Object.Destroy(ZNetScene.instance.gameObject);
        new GameObject("_ZNetScene", typeof(ZNetScene));
        Pump();

        // The grant loses one feature: 127 - 1 = 126, and the warning below names FlameLaunch.
        Assert.Equal(126, client.Grant);
        // A marker for the feature no longer probed replays nothing.
        ZNetScene.instance.CreateObject(Remote("bmp_flamewand_projectile", 1, Vector3.zero));
        Assert.Empty(Clones(Flame));
        Assert.Equal("MagicPlugin cosmetic structural probe kept original behavior for: FlameLaunch.",
            Assert.Single(Lines(LogLevel.Warning), l => l.Contains("cosmetic")));
    }

    [Fact]
    public void LaunchIsLocalAndMarksItsProjectileOnlyUnderAGrant()
    {
        var client = Session();
        var player = NewPlayer();
        Fire(player, "BMP_FlameStaff");
        // Reporting mask 0 makes the next grant 0, so the second shot runs MagicPlugin's own
        // effect.
        client.Report(0);
        Pump();
        Assert.Equal(0, client.Grant);
        Fire(player, "BMP_FlameStaff");

        // The first launch, made under the grant, has no valid ZNetView, while the second is
        // networked again; their projectiles carry markers 1 and 0 in the same order.
        Assert.Equal(new[] { false, true }, Clones(Flame).Select(Valid));
        Assert.Equal(new[] { 1, 0 }, Markers("bmp_flamewand_projectile"));
    }

    [Fact]
    public void MarkedProjectileOfAnotherPeerReplaysItsLaunchOnce()
    {
        Session();
        var at = new Vector3(5f, 1f, 2f);
        var zdo = Remote("bmp_flamewand_projectile", 1, at);
        // The same ZDO is created twice, yet there must be one replayed launch, at the ZDO's
        // position and with no ZDO of its own.
        ZNetScene.instance.CreateObject(zdo);
        ZNetScene.instance.CreateObject(zdo);

        var launch = Assert.Single(Clones(Flame));
        Assert.Equal(at, launch.transform.position);
        Assert.False(Valid(launch));
    }

    [Fact]
    public void HitsAndIceblockBreaksAreLocalSentOnceAndReplayedOnlyFromParticipants()
    {
        var client = Session();
        var at = new Vector3(3f, 0f, 4f);
        var up = Quaternion.identity;
        var onHit = AccessTools.Method(typeof(Projectile), "OnHit");
        foreach (string carrier in new[] { "bmp_lightningwand_projectile", "BMP_ArcticStaff_Ice_Projectile", "BMP_ArcticStaff_Iceblocker" })
        {
            var owned = Object.Instantiate(Prefab(carrier), at, up);
            // Iceblockers break through Destructible.Destroy; the projectiles hit through
            // Projectile.OnHit with no collider, the hit point, false and an up normal.
            if (owned.GetComponent<Destructible>() is { } block) block.Destroy();
            else onHit.Invoke(owned.GetComponent<Projectile>(), new object[] { null, at, false, Vector3.up });
            client.Rpc.Update();
            // Each local effect sends exactly one event, and 52 bytes is Send's unpadded layout:
            // session 8 + ZDOID 12 + feature 4 + position 12 + rotation 16.
            Assert.Equal(52, Assert.Single(client.Events).Length);
            client.Events.Clear();
        }
        string[] effects = { "bmp_lightningwand_explosion", Cold, IceHit, Shards, Crack };
        // Every effect exists locally and none of them is networked.
        Assert.Equal(new[] { 1, 2, 1, 1, 1 }, effects.Select(e => Clones(e).Length));
        Assert.DoesNotContain(effects.SelectMany(Clones), Valid);
        // Cleared so that the counts below come from replays only.
        foreach (var clone in effects.SelectMany(Clones)) Object.Destroy(clone);

        // Thunder hit, arctic hit, iceblock destroyed.
        int[] features = { 4, 16, 32 };
        foreach (int feature in features)
        {
            // Five bad events per feature: a routed sender other than the client, a wrong session,
            // one trailing byte, a position a million metres out, and a quaternion of length 0.5.
            client.Send(feature, at, up, sender: 999);
            client.Send(feature, at, up, session: client.Session + 1);
            client.Send(feature, at, up, padded: true);
            client.Send(feature, new Vector3(1000001f, 0f, 0f), up);
            client.Send(feature, at, new Quaternion(0f, 0f, 0f, 0.5f));
        }
        Pump();
        // All of them are dropped.
        Assert.Empty(effects.SelectMany(Clones));

        // Each good event is sent twice with the same ZDOID, (Uid, feature).
        foreach (int feature in features.Concat(features)) client.Send(feature, at, up);
        Pump();
        // The thunder explosion is not replayed while the arctic effects are, each at the sent
        // point and without a ZDO.
        Assert.Equal(new[] { 0, 2, 1, 1, 1 }, effects.Select(e => Clones(e).Length));
        Assert.DoesNotContain(effects.SelectMany(Clones), Valid);
        Assert.All(effects.SelectMany(Clones), c => Assert.Equal(at, c.transform.position));
    }

    [Fact]
    public void NovaRingIsLocalForTheAoeTtlAndReplaysAtTheCasterOfAMarkedAoe()
    {
        var client = Session();
        // Read first so the timing below follows the prefab's own Aoe ttl.
        float ttl = Prefab(Nova).GetComponent<Aoe>().m_ttl;
        Fire(NewPlayer(), "BMP_IceScepter", secondary: true);
        // The local ring has no ZDO, while the aoe it belongs to is networked and marked 8.
        Assert.False(Valid(Assert.Single(Clones(Ring))));
        Assert.Equal(new[] { 8 }, Markers(Nova));

        var caster = NewPlayer();
        caster.transform.position = new Vector3(9f, 0f, 9f);
        // The client owns this player's ZDO, and the replayed ring appears at this player's
        // position.
        caster.GetComponent<ZNetView>().GetZDO().SetOwner(client.Uid);
        // Created at the origin, yet the ring below is placed at the caster.
        ZNetScene.instance.CreateObject(Remote(Nova, 8, Vector3.zero));
        var replay = Clones(Ring).Last();
        Assert.Equal(caster.transform.position, replay.transform.position);
        Assert.False(Valid(replay));

        // At ttl - 0.1 both rings remain; one more frame of 0.2 s passes ttl and both are gone.
        Host.Frames(1, ttl - 0.1f);
        Assert.Equal(2, Clones(Ring).Length);
        Host.Frames(1, 0.2f);
        Assert.Empty(Clones(Ring));
    }

    [Fact]
    public void OlderMagicPluginKeepsItsEffectsAndQuitLeavesNoHookOrRegistration()
    {
        // The host is told MagicPlugin is 2.1.8 after starting; after two frames the module must
        // log that it keeps MagicPlugin's behaviour and leave EffectList.Create unpatched.
        using (var old = new InteropFixes.Example.Host(typeof(Plugin), typeof(InteropFixesPlugin)).Start())
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos["blacks7ar.MagicPlugin"].Metadata = new BepInPlugin("blacks7ar.MagicPlugin", "MagicPlugin", "2.1.8");
            old.Frames(2);
            Assert.Contains(old.Log, e => e.Data.ToString() == "MagicPlugin cosmetic peer-ZDO prevention requires MagicPlugin 2.1.9 or later; "
                + "MagicPlugin 2.1.8 keeps its original cosmetic ZDO behavior.");
            // GetPatchInfo gives null for a method never patched, so null and an empty owner list
            // both pass.
            Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(EffectList), "Create"))?.Owners.Count is null or 0);
        }

        Session();
        // ZRoutedRpc's private handler table shows the event RPC registered during the session and
        // gone after Quit.
        var functions = (Dictionary<int, RoutedMethodBase>)AccessTools.Field(typeof(ZRoutedRpc), "m_functions").GetValue(ZRoutedRpc.instance)!;
        Assert.Contains(EventRpc.GetStableHashCode(), functions.Keys);
        Host.Quit();
        Assert.DoesNotContain(EventRpc.GetStableHashCode(), functions.Keys);
        Assert.False(HasHook("zenritor.InteropFixes"));
    }

    /// <summary>The client, played through the far end of the connection as its ZNet and ZRoutedRpc would.</summary>
    private sealed class Client
    {
        private const string Cosmetics = "zenritor.InteropFixes.Cosmetics.";
        /// <summary>
        /// Fixed peer id, also the owner and user part of the ZDOs this test builds for the client.
        /// </summary>
        public readonly long Uid = 77;
        public readonly ZRpc Rpc;
        /// <summary>The cosmetic event packages routed to this client.</summary>
        public readonly List<byte[]> Events = new();
        /// <summary>
        /// Session and Nonce come from the host's Hello and are echoed in each report; Revision
        /// counts the reports.
        /// </summary>
        public long Session, Nonce, Revision;
        /// <summary>
        /// Stays -1 until a Grant arrives.
        /// </summary>
        public int Grant = -1;

        public Client(ISocket socket, int mask)
        {
            Rpc = new ZRpc(socket);
            // On Hello: skip the leading int, keep session and nonce, and answer at once with the
            // mask given to the constructor.
            Rpc.Register<ZPackage>(Cosmetics + "Hello.v2", (_, p) => { p.ReadInt(); Session = p.ReadLong(); Nonce = p.ReadLong(); Report(mask); });
            // On Grant: skip the int and three longs and keep the mask that follows.
            Rpc.Register<ZPackage>(Cosmetics + "Grant.v2", (_, p) => { p.ReadInt(); p.ReadLong(); p.ReadLong(); p.ReadLong(); Grant = p.ReadInt(); });
            // A routed call arrives as two longs, a method hash and the parameter package; the
            // event's own bytes are the byte array inside that package.
            Rpc.Register<ZPackage>("RoutedRPC", (_, p) => { p.ReadLong(); p.ReadLong(); p.ReadInt(); Events.Add(new ZPackage(p.ReadByteArray()).ReadByteArray()); });
            var info = new ZPackage();
            info.Write(Uid);
            // Announces Uid as this peer's id to the host.
            Rpc.Invoke("PeerInfo", info);
        }

        public void Report(int mask)
        {
            var report = new ZPackage();
            report.Write(CosmeticNetworkCoordinator.Protocol);
            report.Write(Session);
            report.Write(Nonce);
            // Incremented so each report is newer than the last.
            report.Write(++Revision);
            report.Write(mask);
            report.Write(true);
            Rpc.Invoke(Cosmetics + "Report.v2", report);
        }

        /// <summary>A cosmetic event from this client's ZDO (one per feature) routed to the host.</summary>
        public void Send(int feature, Vector3 at, Quaternion rot, long sender = 0, long session = 0, bool padded = false)
        {
            var e = new ZPackage();
            // A session of 0 means the one from Hello; any other value makes the event belong to a
            // different session.
            e.Write(session == 0 ? Session : session);
            // One ZDOID per feature, so repeats of a feature share an id.
            e.Write(new ZDOID(Uid, (uint)feature));
            e.Write(feature);
            e.Write(at);
            e.Write(rot);
            // Padding adds one byte after the fields, which the host must refuse.
            if (padded) e.Write(true);
            var data = new ZPackage();
            data.Write(e);
            var routed = new ZPackage();
            // sender lets the event claim a peer other than the client.
            routed.Write(sender == 0 ? Uid : sender);
            // Addressed to the host.
            routed.Write(ZNet.GetUID());
            routed.Write(EventRpc.GetStableHashCode());
            routed.Write(data);
            Rpc.Invoke("RoutedRPC", routed);
        }
    }
}
