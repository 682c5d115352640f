/*
 * Negotiates which cosmetic capability bits may be used for the current network session, over
 * three custom RPCs registered on each peer connection. Harmony patches on ZNet and ZNetScene
 * lifecycle methods drive all of it. The server makes a session and per-connection nonces, sends
 * Hello to each new peer, feeds client Report messages into the shared CosmeticAgreement, and
 * sends every reporting peer a Grant holding the mask and participant UIDs. Clients answer Hello
 * with a report and keep the granted mask. All state is static and shared by the callbacks,
 * Install must run first, and exceptions inside callbacks go to DisableTransmission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes
{
    internal static class CosmeticNetworkCoordinator
    {
        internal const int Protocol = 2;
        /// <summary>
        /// Caps server connections in CanOptimize and the UID count a client accepts; when Publish
        /// sees more UIDs, it sends a zero mask listing only the server.
        /// </summary>
        private const int MaxParticipants = 128;
        /// <summary>
        /// Every message starts with Protocol, session and nonce (see Header), so peers on another
        /// protocol version or another session drop it in ReadHeader.
        /// </summary>
        private const string HelloRpc = "zenritor.InteropFixes.Cosmetics.Hello.v2";
        private const string ReportRpc = "zenritor.InteropFixes.Cosmetics.Report.v2";
        private const string GrantRpc = "zenritor.InteropFixes.Cosmetics.Grant.v2";

        private static readonly CosmeticAgreement Agreement = new CosmeticAgreement();
        /// <summary>
        /// Keyed by ZRpc because the RPC callbacks receive only the ZRpc, and this lookup is how
        /// they find their per-peer state.
        /// </summary>
        private static readonly Dictionary<ZRpc, Connection> Connections = new Dictionary<ZRpc, Connection>();
        private static readonly HashSet<long> Participants = new HashSet<long>();
        /// <summary>
        /// Maps a UID to the realtime second when its grace period ends; IsParticipant still
        /// answers true until then.
        /// </summary>
        private static readonly Dictionary<long, float> RecentlyLeft = new Dictionary<long, float>();
        private static FieldInfo _rpcFunctions;
        private static Harmony _harmony;
        private static ZNet _net;
        private static ZNetScene _scene;
        private static bool _installed;
        private static bool _sceneReady;
        private static int _localMask;
        /// <summary>
        /// Client side only: the granted mask, already intersected with _localMask and narrowed
        /// again whenever a report lowers the local mask.
        /// </summary>
        private static int _clientGrant;
        private static long _session;
        private static long _lastGrantRevision;
        /// <summary>
        /// Server-side counter giving each Publish a fresh revision, so clients can drop stale or
        /// replayed grants by comparing against _lastGrantRevision.
        /// </summary>
        private static long _wireRevision;
        private static bool _warned;
        private static bool _transmissionFailed;
        /// <summary>
        /// Reads as 0 when not installed, the same value used throughout for "no session".
        /// </summary>
        internal static long SessionToken { get { return _installed ? _session : 0; } }

        /// <summary>
        /// Resolves the RPC table field and installs all patches before setting _installed. Any
        /// failure, including a changed method signature, lands in the catch, where Stop removes
        /// whatever was patched and the original behaviour stays.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            _harmony = harmony;
            try
            {
                _rpcFunctions = AccessTools.DeclaredField(typeof(ZRpc), "m_functions");
                // Register and Unregister read this dictionary through reflection to detect
                // clashes and to remove only handlers they added.
                if (_rpcFunctions == null || !typeof(IDictionary).IsAssignableFrom(_rpcFunctions.FieldType)) throw new MissingFieldException("ZRpc.m_functions");
                Patch(typeof(ZNet), "Awake", Type.EmptyTypes, null, "NetworkAwake");
                Patch(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }, "BeforeNewConnection", "AfterNewConnection");
                Patch(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }, null, "AfterPeerInfo");
                Patch(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) }, "BeforeDisconnect", null);
                Patch(typeof(ZNet), "StopAll", new[] { typeof(bool) }, "NetworkStopping", null);
                Patch(typeof(ZNetScene), "Awake", Type.EmptyTypes, "SceneStarting", "SceneReady");
                Patch(typeof(ZNetScene), "OnDestroy", Type.EmptyTypes, "SceneDestroying", null);
                _installed = true;
                // If ZNet or ZNetScene already woke before the patches existed, their Awake
                // postfixes will never fire, so the handlers are replayed here by hand.
                if (ZNet.instance != null) NetworkAwake(ZNet.instance);
                if (ZNetScene.instance != null) SceneReady(ZNetScene.instance);
            }
            catch (Exception error)
            {
                Stop();
                InteropFixesPlugin.ModLogger.LogWarning("Cosmetic capability negotiation is unavailable; original FX creation is retained. " + error);
            }
        }

        private static void Patch(Type type, string name, Type[] parameters, string prefix, string postfix)
        {
            var method = AccessTools.DeclaredMethod(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);
            // Only instance methods returning void are accepted, so a changed target signature
            // throws here instead of being patched wrongly.
            if (method.IsStatic || method.ReturnType != typeof(void)) throw new NotSupportedException(method.ToString());
            // Priority.First runs the prefix before normal-priority patches; Priority.Last runs
            // the postfix after them.
            _harmony.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(CosmeticNetworkCoordinator), prefix) { priority = Priority.First },
                postfix == null ? null : new HarmonyMethod(typeof(CosmeticNetworkCoordinator), postfix) { priority = Priority.Last });
        }

        // False until an exact reciprocal exists.
        internal static bool CanOptimize(int mask)
        {
            // Every local precondition must hold: installed, no transmission failure, a valid
            // non-zero mask, the tracked ZNet and scene are the live instances, all bits present
            // locally, and the plugin runtime active.
            if (!_installed || _transmissionFailed || mask == 0 || !CosmeticAgreement.IsValidMask(mask) || _net == null || _net != ZNet.instance ||
                !_sceneReady || _scene != ZNetScene.instance || (_localMask & mask) != mask || !InteropFixesPlugin.CosmeticRuntimeActive) return false;
            // The server needs room below MaxParticipants and all bits in the agreement. A client
            // needs a session and all bits granted. Example: mask 6 with grant 4 fails, because 6
            // & 4 = 4, not 6.
            return _net.IsServer() ? Connections.Count < MaxParticipants && (Agreement.Mask & mask) == mask
                : _session != 0 && (_clientGrant & mask) == mask;
        }

        internal static bool IsParticipant(long sender)
        {
            // The local UID always counts. A UID dropped from the grant still counts for 30
            // seconds, and expired entries are removed lazily on the next lookup.
            if (!_installed || _net == null || _session == 0 || sender == 0) return false;
            if (sender == ZNet.GetUID() || Participants.Contains(sender)) return true;
            float expires;
            if (!RecentlyLeft.TryGetValue(sender, out expires)) return false;
            if (Time.realtimeSinceStartup <= expires) return true;
            RecentlyLeft.Remove(sender);
            return false;
        }
        internal static void SetLocalCapabilities(int mask)
        {
            // An invalid mask becomes 0, which makes CanOptimize false for every mask.
            _localMask = CosmeticAgreement.IsValidMask(mask) ? mask : 0;
            RefreshReadiness();
        }

        /// <summary>
        /// The server refreshes its own agreement entry and republishes. A client reports, and
        /// Report sends only when mask or readiness changed.
        /// </summary>
        internal static void RefreshReadiness()
        {
            if (!_installed || _net == null) return;
            try
            {
                if (_net.IsServer())
                {
                    Agreement.SetLocal(_localMask, !_transmissionFailed && _sceneReady && InteropFixesPlugin.CosmeticRuntimeActive);
                    Publish();
                }
                else Report();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void NetworkAwake(ZNet __instance)
        {
            if (!_installed) return;
            try
            {
                // Clears the previous session first, unregistering RPCs from every old connection,
                // so no handlers linger from an earlier ZNet.
                ResetSession();
                _net = __instance;
                if (__instance.IsServer())
                {
                    // Only the server creates the session; clients take theirs from the Hello.
                    _session = NewNonce();
                    Agreement.Reset(_session);
                }
                _scene = ZNetScene.instance;
                _sceneReady = _scene != null;
                // Peers that already existed are run through both connection handlers so they get
                // RPCs and, on a server, a Hello.
                foreach (var peer in __instance.GetPeers())
                {
                    BeforeNewConnection(__instance, peer);
                    AfterNewConnection(peer);
                }
                RefreshReadiness();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void BeforeNewConnection(ZNet __instance, ZNetPeer peer)
        {
            // Early exit for known connections; the same check repeats below because NetworkAwake
            // may have just cleared and rebuilt Connections.
            if (!_installed || peer?.m_rpc == null || Connections.ContainsKey(peer.m_rpc)) return;
            try
            {
                if (_net != __instance) NetworkAwake(__instance);
                if (Connections.ContainsKey(peer.m_rpc)) return;
                var connection = new Connection(peer);
                Connections.Add(peer.m_rpc, connection);
                Register(connection, HelloRpc, ReceiveHello);
                Register(connection, ReportRpc, ReceiveReport);
                Register(connection, GrantRpc, ReceiveGrant);
                // The server gives each connection its own nonce and agreement slot. A client
                // drops its session and grant, and waits for a new Hello before reporting again.
                if (__instance.IsServer())
                {
                    connection.Nonce = NewNonce();
                    Agreement.AddPeer(connection.Nonce);
                    Publish();
                }
                else ClearSessionGrant();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void AfterNewConnection(ZNetPeer peer)
        {
            Connection connection;
            // Server only. Hello carries just the header; the client needs this session and nonce
            // before any of its reports can pass ReadHeader.
            if (!_installed || _net == null || !_net.IsServer() || !Connections.TryGetValue(peer.m_rpc, out connection)) return;
            try
            {
                var package = Header(connection);
                peer.m_rpc.Invoke(HelloRpc, new object[] { package });
                Publish();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void AfterPeerInfo(ZRpc rpc)
        {
            Connection connection;
            if (!_installed || _net == null || !Connections.TryGetValue(rpc, out connection) || !connection.Peer.IsReady()) return;
            try
            {
                // A report that arrived while the peer was not ready was parked in the Pending
                // fields; it is applied once peer info makes the connection ready.
                if (_net.IsServer() && connection.PendingRevision > 0)
                {
                    Agreement.Report(connection.Nonce, _session, connection.PendingRevision, connection.PendingMask, connection.PendingReady);
                    connection.PendingRevision = 0;
                }
                RefreshReadiness();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void BeforeDisconnect(ZNetPeer peer)
        {
            Connection connection;
            if (!_installed || peer?.m_rpc == null || !Connections.TryGetValue(peer.m_rpc, out connection)) return;
            // Removed before publishing so the departing peer is left out of the UID list and is
            // sent no grant. Unregistering and publishing sit in separate try blocks, so a failure
            // in one still lets the other run.
            Connections.Remove(peer.m_rpc);
            try { Unregister(connection); }
            catch (Exception error) { DisableTransmission(error); }
            try
            {
                if (_net != null && _net.IsServer())
                {
                    Agreement.RemovePeer(connection.Nonce);
                    Publish();
                }
                else ClearSessionGrant();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void NetworkStopping() { if (_installed) ResetSession(); }
        /// <summary>
        /// A starting scene withdraws readiness and the local mask, so CanOptimize stays false
        /// until SceneReady fires and SetLocalCapabilities supplies a mask again.
        /// </summary>
        private static void SceneStarting(ZNetScene __instance)
        {
            if (!_installed) return;
            _scene = __instance;
            _sceneReady = false;
            _localMask = 0;
            RefreshReadiness();
        }
        private static void SceneReady(ZNetScene __instance)
        {
            if (!_installed) return;
            _scene = __instance;
            _sceneReady = true;
            RefreshReadiness();
        }
        /// <summary>
        /// Acts only on the tracked scene. Readiness is refreshed while _scene is still set, and
        /// _scene is cleared afterwards.
        /// </summary>
        private static void SceneDestroying(ZNetScene __instance) { if (_installed && _scene == __instance) { _sceneReady = false; _localMask = 0; RefreshReadiness(); _scene = null; } }

        private static void ReceiveHello(ZRpc rpc, ZPackage message)
        {
            Connection connection;
            // Accepted only by a client and only from the server peer. The first valid Hello is
            // adopted, while later ones must repeat the same nonce and session exactly or be
            // ignored.
            if (!_installed || _net == null || _net.IsServer() || !Connections.TryGetValue(rpc, out connection) || !connection.Peer.m_server) return;
            try
            {
                int version = message.ReadInt();
                long session = message.ReadLong();
                long nonce = message.ReadLong();
                // The package must be read to its exact end, so a longer or shorter Hello is
                // discarded.
                if (version != Protocol || session <= 0 || nonce <= 0 || message.GetPos() != message.Size()) return;
                if (connection.Nonce != 0 && (connection.Nonce != nonce || _session != session)) return;
                _session = session;
                connection.Nonce = nonce;
                Report();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void Report()
        {
            if (_session == 0 || _net == null || _net.IsServer()) return;
            foreach (var connection in Connections.Values)
            {
                if (!connection.Peer.m_server || connection.Nonce == 0) continue;
                // A report sends mask 0 unless transmission works, the scene is ready, the server
                // peer is ready and the runtime is active.
                bool ready = !_transmissionFailed && _sceneReady && connection.Peer.IsReady() && InteropFixesPlugin.CosmeticRuntimeActive;
                int mask = ready ? _localMask : 0;
                if (connection.LastReportMask == mask && connection.LastReportReady == ready) continue;
                // The grant shrinks at once to what is being reported, so bits withdrawn locally
                // stop being used before the server answers.
                _clientGrant &= mask;
                connection.LastReportMask = mask; connection.LastReportReady = ready;
                var package = Header(connection);
                package.Write(++connection.ReportRevision);
                package.Write(mask);
                package.Write(ready);
                connection.Peer.m_rpc.Invoke(ReportRpc, new object[] { package });
            }
        }

        private static void ReceiveReport(ZRpc rpc, ZPackage message)
        {
            Connection connection;
            if (!_installed || _net == null || !_net.IsServer() || !Connections.TryGetValue(rpc, out connection)) return;
            try
            {
                if (!ReadHeader(message, connection)) return;
                long revision = message.ReadLong();
                int mask = message.ReadInt();
                bool ready = message.ReadBool();
                // Revisions must keep rising per connection. Example: after revision 3, a late
                // revision 2 is dropped.
                if (message.GetPos() != message.Size() || revision <= connection.ReportRevision || !CosmeticAgreement.IsValidMask(mask)) return;
                // Recorded before the readiness check, so even parked reports raise the bar for
                // later ones.
                connection.ReportRevision = revision;
                if (!connection.Peer.IsReady())
                {
                    // Only the newest parked report is kept while the peer is not ready.
                    if (revision > connection.PendingRevision) { connection.PendingRevision = revision; connection.PendingMask = mask; connection.PendingReady = ready; }
                    return;
                }
                if (Agreement.Report(connection.Nonce, _session, revision, mask, ready)) Publish();
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static void ReceiveGrant(ZRpc rpc, ZPackage message)
        {
            Connection connection;
            if (!_installed || _net == null || _net.IsServer() || !Connections.TryGetValue(rpc, out connection) || !connection.Peer.m_server) return;
            try
            {
                if (!ReadHeader(message, connection)) return;
                long revision = message.ReadLong();
                int mask = message.ReadInt();
                int count = message.ReadInt();
                // Validation happens before any state changes: a stale revision, invalid mask, or
                // count outside 1..128 rejects the whole grant.
                if (revision <= _lastGrantRevision || revision <= 0 || !CosmeticAgreement.IsValidMask(mask) || count < 1 || count > MaxParticipants) return;
                var uids = new HashSet<long>();
                for (int index = 0; index < count; index++)
                {
                    long uid = message.ReadLong();
                    // A zero or duplicate UID also rejects the whole grant.
                    if (uid == 0 || !uids.Add(uid)) return;
                }
                if (message.GetPos() != message.Size()) return;
                _lastGrantRevision = revision;
                // The granted mask is cut to local capabilities, and becomes 0 if transmission
                // failed or the server peer is not ready.
                _clientGrant = _transmissionFailed || !connection.Peer.IsReady() ? 0 : mask & _localMask;
                UpdateParticipants(uids);
            }
            catch (Exception error) { DisableTransmission(error); }
        }

        private static bool ReadHeader(ZPackage message, Connection connection)
        {
            // Fields are read in the order Header writes them, and a mismatch stops the check
            // early. A zero session or nonce never passes.
            return message.ReadInt() == Protocol && message.ReadLong() == _session && message.ReadLong() == connection.Nonce && _session != 0 && connection.Nonce != 0;
        }

        private static ZPackage Header(Connection connection)
        {
            var package = new ZPackage();
            package.Write(Protocol);
            package.Write(_session);
            package.Write(connection.Nonce);
            return package;
        }

        private static void Publish()
        {
            if (_net == null || !_net.IsServer() || _session == 0) return;
            // The UID set is the server plus every ready peer. The server's own Participants get
            // the full set even when the wire list is cut.
            var uids = new HashSet<long>(); uids.Add(ZNet.GetUID());
            foreach (var connection in Connections.Values) if (connection.Peer.IsReady()) uids.Add(connection.Peer.m_uid);
            UpdateParticipants(uids);
            int mask = uids.Count <= MaxParticipants ? Agreement.Mask : 0;
            // Example: 130 UIDs exceed 128, so the grant carries mask 0 and a count of 1 with only
            // the server's UID.
            if (uids.Count > MaxParticipants) { uids.Clear(); uids.Add(ZNet.GetUID()); }
            long revision = ++_wireRevision;
            Exception failure = null;
            foreach (var connection in Connections.Values)
            {
                // Grants go only to ready peers that have reported at least once, since a client
                // without a session would fail ReadHeader anyway.
                if (connection.Nonce == 0 || connection.ReportRevision == 0 || !connection.Peer.IsReady()) continue;
                try
                {
                    var package = Header(connection);
                    package.Write(revision);
                    package.Write(mask);
                    package.Write(uids.Count);
                    foreach (var uid in uids) package.Write(uid);
                    connection.Peer.m_rpc.Invoke(GrantRpc, new object[] { package });
                }
                catch (Exception error) { if (failure == null) failure = error; }
            }
            // Every connection is tried first; the first failure is then rethrown so the caller's
            // catch disables transmission.
            if (failure != null) throw new InvalidOperationException("A cosmetic grant could not be sent.", failure);
        }

        private static void UpdateParticipants(HashSet<long> current)
        {
            float now = Time.realtimeSinceStartup;
            // UIDs missing from the new set get a 30-second grace entry. Past 256 entries the
            // whole map is cleared, which also ends any grace early.
            foreach (var uid in Participants) if (!current.Contains(uid)) RecentlyLeft[uid] = now + 30f;
            if (RecentlyLeft.Count > 256) RecentlyLeft.Clear();
            Participants.Clear();
            foreach (var uid in current) Participants.Add(uid);
        }

        private static void Register(Connection connection, string name, Action<ZRpc, ZPackage> callback)
        {
            var functions = (IDictionary)_rpcFunctions.GetValue(connection.Peer.m_rpc);
            int hash = StableHash(name);
            // Refuses to replace an existing handler under the same hash. After registering, the
            // stored delegate is kept so Unregister can tell whether the slot still holds it.
            if (functions.Contains(hash)) throw new InvalidOperationException("Cosmetic RPC identifier already registered: " + name);
            connection.Peer.m_rpc.Register<ZPackage>(name, callback);
            connection.Handlers.Add(name, functions[hash]);
        }

        private static void Unregister(Connection connection)
        {
            if (_rpcFunctions == null) return;
            var functions = (IDictionary)_rpcFunctions.GetValue(connection.Peer.m_rpc);
            foreach (var pair in connection.Handlers)
                if (functions[StableHash(pair.Key)] == pair.Value) connection.Peer.m_rpc.Unregister(pair.Key);
            connection.Handlers.Clear();
        }

        private static void ResetSession()
        {
            foreach (var connection in Connections.Values)
            {
                try { Unregister(connection); }
                catch (Exception error) { InteropFixesPlugin.ModLogger.LogWarning("Could not remove own cosmetic RPC: " + error.Message); }
            }
            // _warned resets here, so each new session can log one failure warning.
            Connections.Clear(); _net = null; ClearSessionGrant(); _wireRevision = 0; _warned = false; _transmissionFailed = false;
        }

        private static void ClearSessionGrant()
        {
            _session = 0; _clientGrant = 0; _lastGrantRevision = 0;
            Participants.Clear(); RecentlyLeft.Clear();
        }

        /// <summary>
        /// The flags are set first so the Publish or Report below sends zero capabilities. Errors
        /// from that notice are swallowed, and only the first failure per session is logged.
        /// </summary>
        private static void DisableTransmission(Exception error)
        {
            _transmissionFailed = true; _clientGrant = 0;
            try
            {
                if (_net != null && _net.IsServer()) { Agreement.SetLocal(0, false); Publish(); }
                else if (_net != null) Report();
            }
            catch { }
            if (_warned) return; _warned = true;
            InteropFixesPlugin.ModLogger.LogWarning("Cosmetic negotiation failed; new local FX optimization is disabled. " + error);
        }

        internal static void Stop()
        {
            // Cleared first so every patched callback turns into a no-op. _harmony is kept if
            // unpatching does not succeed.
            _installed = false;
            ResetSession();
            _scene = null;
            _sceneReady = false; _localMask = 0;
            if (_harmony != null && ModuleIsolation.TryUnpatch(_harmony, "Cosmetic capability agreement")) _harmony = null;
        }

        private static long NewNonce()
        {
            // Clearing the sign bit and mapping 0 to 1 makes every nonce positive, which
            // ReceiveHello requires.
            long value = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            return value == 0 ? 1 : value;
        }
        /// <summary>
        /// Characters at even indexes feed hash1 and those at odd indexes feed hash2; for "abc",
        /// hash1 takes 'a' and 'c' and hash2 takes 'b'. A NUL character ends the input early.
        /// </summary>
        private static int StableHash(string text)
        {
            int hash1 = 5381, hash2 = hash1;
            for (int index = 0; index < text.Length && text[index] != 0; index += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[index];
                if (index == text.Length - 1 || text[index + 1] == 0) break;
                hash2 = ((hash2 << 5) + hash2) ^ text[index + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }

        /// <summary>
        /// Per-peer negotiation state. Handlers maps each RPC name to the delegate object placed in
        /// the RPC table by Register.
        /// </summary>
        private sealed class Connection
        {
            internal readonly ZNetPeer Peer;
            internal long Nonce, ReportRevision;
            internal bool LastReportReady;
            internal long PendingRevision;
            /// <summary>
            /// LastReportMask starts at -1, which no report sends, so the first Report for a
            /// connection always goes out.
            /// </summary>
            internal int PendingMask, LastReportMask = -1;
            internal bool PendingReady;
            internal readonly Dictionary<string, object> Handlers = new Dictionary<string, object>();
            internal Connection(ZNetPeer peer) { Peer = peer; }
        }
    }
}
