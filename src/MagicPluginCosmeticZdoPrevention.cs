/*
 * Creates the launch, hit, ice-block-destroyed and nova-ring effects of four staff items with
 * ZNetView.m_forceDisableInit raised instead of as ordinary networked objects, and replays them on
 * other clients. TryInstall checks the version and the exact shape of the hooked game members,
 * patches, attaches an RPC handler and probes the scene; each ZNetScene.Awake re-probes and
 * records which features match. Burst and hit hooks set thread-static context that the
 * EffectList.Create prefix reads to pick lists to localize. Receivers replay launch and nova
 * effects from an int marker on the carrier ZDO, and hit and ice-block effects from a routed RPC
 * packet, with ReplayHistory dropping repeats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes
{
    internal static class MagicPluginCosmeticZdoPrevention
    {
        /// <summary>
        /// TryInstall compares against this after TryParseVersion strips any pre-release or build
        /// suffix, so "2.1.9-beta" compares as 2.1.9 and passes, while "2.1.8" is refused.
        /// </summary>
        private static readonly System.Version MinimumCosmeticPatchVersion = new System.Version(2, 1, 9);
        /// <summary>
        /// Every prefab name below is matched ordinally both through ZNetScene.GetPrefab and
        /// against GameObject.name, so a renamed prefab makes only the probe for the feature that
        /// uses it reject, leaving that feature's effects unchanged.
        /// </summary>
        private const string FlameStaffName = "BMP_FlameStaff";
        private const string ThunderStaffName = "BMP_ThunderStaff";
        private const string ArcticStaffName = "BMP_ArcticStaff";
        private const string IceScepterName = "BMP_IceScepter";
        private const string FlameProjectileName = "bmp_flamewand_projectile";
        private const string ThunderProjectileName = "bmp_lightningwand_projectile";
        private const string ArcticProjectileName = "BMP_ArcticStaff_Ice_Projectile";
        private const string ArcticIceblockerName = "BMP_ArcticStaff_Iceblocker";
        private const string IceScepterNovaAoeName = "BMP_DvergerStaffNova_aoe";
        private const string FlameLaunchEffectName = "BMP_Fx_FlameStaff_Launch";
        private const string ThunderLaunchEffectName = "BMP_Fx_ThunderStaff_Launch";
        private const string ArcticLaunchEffectName = "BMP_Fx_ArcticStaff_Iceshard_Launch";
        private const string ThunderExplosionEffectName = "bmp_lightningwand_explosion";
        private const string ArcticHitEffectName = "BMP_Vfx_ArcticStaff_Ice_Hit";
        private const string ColdHitSoundName = "BMP_Sfx_Dragon_Coldball_Explode";
        private const string ArcticDestroyedEffectName = "BMP_Vfx_ArcticStaff_Iceblocker_Destroyed";
        private const string ArcticDestroyedSoundName = "BMP_Sfx_ArcticStaff_Ice_Destroyed";
        private const string IceScepterNovaRingName = "bmp_fx_DvergerMage_Nova_ring";
        /// <summary>
        /// Expected TimedDestruction timeouts for the networked cosmetic prefabs;
        /// IsSafeNetworkCosmetic accepts a timeout within 0.01 seconds of these, so 8.005 passes
        /// for a launch effect and 8.02 is rejected.
        /// </summary>
        private const float LaunchEffectLifetime = 8f;
        private const float ArcticHitEffectLifetime = 8f;
        private const float ColdHitSoundLifetime = 3f;
        private const float ArcticDestroyedEffectLifetime = 5f;
        private const float ArcticDestroyedSoundLifetime = 4f;
        /// <summary>
        /// Upper bound on the nova Aoe m_ttl, which is reused as the Destroy delay of each
        /// localized ring, so an accepted lifetime lies in (0, 30] seconds.
        /// </summary>
        private const float MaximumExplicitCosmeticLifetime = 30f;
        /// <summary>
        /// A start-effect registration stores Time.time plus this value; the Aoe setup postfix must
        /// consume the token before that moment for the nova carrier to be marked.
        /// </summary>
        private const float NovaSuppressionTokenLifetime = 3f;
        /// <summary>
        /// Name of the routed RPC used for hit and ice-block events; its hash is the key looked up
        /// in ZRoutedRpc.m_functions, and AttachEventReceiver refuses to register if another
        /// handler already owns that key.
        /// </summary>
        private const string CosmeticEventRpc = "zenritor.InteropFixes.MagicCosmeticEvent.v1";
        /// <summary>
        /// The session long (8), feature int (4), Vector3 (12) and Quaternion (16) take 40 bytes,
        /// leaving 12 for the ZDOID; TryDecodeCosmeticEvent drops any package of another length
        /// before reading a field.
        /// </summary>
        private const int CosmeticEventPacketSize = 52;
        /// <summary>
        /// These hashes are compared with ZDO.GetPrefab() and ZNetScene.GetPrefab(int), so they
        /// must equal the prefab hashes the scene registers; TryResolveExactScenePrefab checks that
        /// by requiring both lookups to return the same object.
        /// </summary>
        private static readonly int FlameProjectileHash = FlameProjectileName.GetStableHashCode();
        private static readonly int ThunderProjectileHash = ThunderProjectileName.GetStableHashCode();
        private static readonly int ArcticProjectileHash = ArcticProjectileName.GetStableHashCode();
        private static readonly int ArcticIceblockerHash = ArcticIceblockerName.GetStableHashCode();
        private static readonly int IceScepterNovaAoeHash = IceScepterNovaAoeName.GetStableHashCode();
        /// <summary>
        /// Key of an int stored on a carrier ZDO; the value is a CosmeticCarrierKind, and a missing
        /// key reads as 0 (None), which CosmeticNetworkObjectCreatePostfix treats as no replay.
        /// </summary>
        private static readonly int CosmeticCarrierMarkerHash =
            "BlastedSwimmingTarredBugFix_MagicCosmeticCarrier".GetStableHashCode();
        /// <summary>
        /// Maps a caster to the Time.time at which its nova token expires; consuming removes the
        /// entry, a later registration overwrites it, and ClearCosmeticFeatureState empties the
        /// whole map.
        /// </summary>
        private static readonly Dictionary<Character, float> PendingNovaSuppressions =
            new Dictionary<Character, float>();
        /// <summary>
        /// Remembers up to 4096 (source ZDOID, feature) pairs for the current session so a local or
        /// received replay is spawned at most once per pair while it stays in the window.
        /// </summary>
        private static readonly CosmeticReplayHistory ReplayHistory =
            new CosmeticReplayHistory(4096);

        /// <summary>
        /// Set only after every Harmony patch succeeded; each hook checks it, directly or through
        /// HasCosmeticFeature, so clearing it makes patched hooks fall through to original
        /// behavior.
        /// </summary>
        private static bool _cosmeticZdoPatchInstalled;
        /// <summary>
        /// Limits ReportCosmeticRuntimeError to one warning until Reset clears this flag.
        /// </summary>
        private static bool _reportedCosmeticRuntimeError;
        /// <summary>
        /// Scene whose probe result is held in _cosmeticFeatures; HasCosmeticFeature demands it be
        /// the current ZNetScene.instance, so a newer scene disables every feature until it has
        /// been probed.
        /// </summary>
        private static ZNetScene _probedCosmeticScene;
        /// <summary>
        /// Bit set of CosmeticFeature values that passed the last probe.
        /// </summary>
        private static CosmeticFeature _cosmeticFeatures = CosmeticFeature.None;
        /// <summary>
        /// Item shared data of each accepted staff; the burst, setup and Aoe hooks compare an
        /// item's m_shared to these by reference rather than by name.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _flameStaffSharedData;
        private static ItemDrop.ItemData.SharedData _thunderStaffSharedData;
        private static ItemDrop.ItemData.SharedData _arcticStaffSharedData;
        private static ItemDrop.ItemData.SharedData _iceScepterSharedData;
        /// <summary>
        /// The accepted attacks' burst and start effect lists; the Create prefix and the burst
        /// prefix localize only these exact instances, compared by reference.
        /// </summary>
        private static EffectList _flameLaunchEffects;
        private static EffectList _thunderLaunchEffects;
        private static EffectList _arcticLaunchEffects;
        private static EffectList _iceScepterNovaEffects;
        /// <summary>
        /// Validated prefabs used both for reference checks against effect entries and as the
        /// templates SpawnLocalCosmetic instantiates on receivers.
        /// </summary>
        private static GameObject _flameLaunchEffectPrefab;
        private static GameObject _thunderLaunchEffectPrefab;
        private static GameObject _arcticLaunchEffectPrefab;
        private static GameObject _thunderExplosionEffectPrefab;
        private static GameObject _arcticHitEffectPrefab;
        private static GameObject _coldHitSoundPrefab;
        private static GameObject _arcticDestroyedEffectPrefab;
        private static GameObject _arcticDestroyedSoundPrefab;
        private static GameObject _iceScepterNovaRingPrefab;
        /// <summary>
        /// Copied from the nova Aoe m_ttl; used as the Destroy delay for rings created locally by
        /// the caster and by receivers.
        /// </summary>
        private static float _iceScepterNovaRingLifetime;
        /// <summary>
        /// The routed RPC instance our handler is registered on, and below it the exact handler
        /// object stored in its m_functions, kept so DetachEventReceiver removes only an entry it
        /// still owns.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        private static object _registeredHandler;
        // Stores the ZRoutedRpc.m_functions field, used only to add/remove our own registration.
        private static FieldInfo _rpcFunctions;

        /// <summary>
        /// Hashes with two accumulators, one over even-index and one over odd-index characters,
        /// each step multiplying by 33 and XOR-ing the character, then combines them with wrapping
        /// arithmetic. For "ab": h1 = 5381 * 33 ^ 'a' = 177573 ^ 97 = 177604 and h2 = 177573 ^ 98 =
        /// 177607.
        /// </summary>
        private static int GetStableHashCode(this string value)
        {
            unchecked
            {
                uint h1 = 5381u;
                uint h2 = h1;

                // Stops at the end of the string or at the first NUL character, so anything after
                // a '\0' does not affect the result.
                for (int i = 0; i < value.Length && value[i] != '\0'; i += 2)
                {
                    h1 = ((h1 << 5) + h1) ^ value[i];
                    // For an odd-length string the last character reaches only h1, and h2 keeps
                    // the value it had after the previous pair.
                    if (i == value.Length - 1 || value[i + 1] == '\0')
                    {
                        break;
                    }

                    h2 = ((h2 << 5) + h2) ^ value[i + 1];
                }

                // unchecked lets the multiply and add wrap modulo 2^32 before the cast, giving a
                // negative int whenever the top bit is set.
                return (int)(h1 + (h2 * 1566083941u));
            }
        }

        /// <summary>
        /// Clears the installed flag first, so the hooks that stay patched fall through, then drops
        /// the RPC registration and all probe state. The thread-static burst and hit context is
        /// reset only on the calling thread.
        /// </summary>
        internal static void Reset()
        {
            _cosmeticZdoPatchInstalled = false;
            DetachEventReceiver();
            _reportedCosmeticRuntimeError = false;
            _probedCosmeticScene = null;
            ClearCosmeticFeatureState();
            _projectileHitContext = CosmeticFeature.None;
            _projectileHitView = null;
            _insideCosmeticProjectileBurst = false;
            _suppressedLaunchMarker = CosmeticCarrierKind.None;
        }

        /// <summary>
        /// Runs once per install: version gate, reflection lookup of every hooked member, a
        /// structural check of their signatures, patching, then attaching to an existing routed RPC
        /// and probing an already awake scene. Any failure leaves original behavior in place.
        /// </summary>
        internal static void TryInstall(Harmony harmony, string version)
        {
            if (_cosmeticZdoPatchInstalled)
            {
                return;
            }

            // A version string Version.TryParse cannot read, such as one with a single component,
            // is refused the same way as a version below the minimum.
            if (!TryParseVersion(version, out System.Version parsed) ||
                parsed.CompareTo(MinimumCosmeticPatchVersion) < 0)
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    $"MagicPlugin cosmetic peer-ZDO prevention requires MagicPlugin {MinimumCosmeticPatchVersion} or later; " +
                    $"MagicPlugin {version} keeps its original cosmetic ZDO behavior.");
                return;
            }

            MethodInfo scenePatch =
                AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake", new Type[0]);
            MethodInfo burstPatch =
                AccessTools.DeclaredMethod(
                    typeof(Attack),
                    "FireProjectileBurst",
                    new Type[0]);
            MethodInfo effectCreatePatch = AccessTools.DeclaredMethod(
                typeof(EffectList),
                nameof(EffectList.Create),
                new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) });
            ConstructorInfo rpcPatch = AccessTools.Constructor(
                typeof(ZRoutedRpc),
                new[] { typeof(bool) },
                false);
            MethodInfo networkObjectCreatePatch = AccessTools.DeclaredMethod(
                typeof(ZNetScene),
                "CreateObject",
                new[] { typeof(ZDO) });
            MethodInfo hitPatch =
                AccessTools.DeclaredMethod(
                    typeof(Projectile),
                    "OnHit",
                    new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) });
            MethodInfo projectileSetupPatch =
                AccessTools.DeclaredMethod(
                    typeof(Projectile),
                    nameof(Projectile.Setup),
                    new[]
                    {
                        typeof(Character),
                        typeof(Vector3),
                        typeof(float),
                        typeof(HitData),
                        typeof(ItemDrop.ItemData),
                        typeof(ItemDrop.ItemData)
                    });
            MethodInfo aoeSetupPatch =
                AccessTools.DeclaredMethod(
                    typeof(Aoe),
                    nameof(Aoe.Setup),
                    new[]
                    {
                        typeof(Character),
                        typeof(Vector3),
                        typeof(float),
                        typeof(HitData),
                        typeof(ItemDrop.ItemData),
                        typeof(ItemDrop.ItemData)
                    });
            FieldInfo forceDisableInitField =
                AccessTools.Field(typeof(ZNetView), nameof(ZNetView.m_forceDisableInit));
            FieldInfo projectileNetworkViewField =
                AccessTools.Field(typeof(Projectile), "m_nview");
            FieldInfo aoeNetworkViewField =
                AccessTools.Field(typeof(Aoe), "m_nview");
            FieldInfo rpcFunctionsField =
                AccessTools.Field(typeof(ZRoutedRpc), "m_functions");

            // The null-conditional comparisons are true for a missing member, so an absent method
            // fails here just like a changed return type. m_functions must be a Dictionary<int, X>
            // whose value type is named RoutedMethodBase, because the attach and detach code
            // reaches it through the non-generic IDictionary with int keys.
            if (scenePatch?.ReturnType != typeof(void) ||
                burstPatch?.ReturnType != typeof(void) ||
                effectCreatePatch?.ReturnType != typeof(GameObject[]) ||
                rpcPatch == null ||
                networkObjectCreatePatch?.ReturnType != typeof(GameObject) ||
                hitPatch?.ReturnType != typeof(void) ||
                projectileSetupPatch?.ReturnType != typeof(void) ||
                aoeSetupPatch?.ReturnType != typeof(void) ||
                forceDisableInitField == null ||
                !forceDisableInitField.IsStatic ||
                forceDisableInitField.FieldType != typeof(bool) ||
                projectileNetworkViewField?.FieldType != typeof(ZNetView) ||
                aoeNetworkViewField?.FieldType != typeof(ZNetView) ||
                rpcFunctionsField == null ||
                !typeof(System.Collections.IDictionary).IsAssignableFrom(rpcFunctionsField.FieldType) ||
                !rpcFunctionsField.FieldType.IsGenericType ||
                rpcFunctionsField.FieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>) ||
                rpcFunctionsField.FieldType.GetGenericArguments()[0] != typeof(int) ||
                rpcFunctionsField.FieldType.GetGenericArguments()[1].FullName !=
                    "RoutedMethodBase")
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    "MagicPlugin cosmetic peer-ZDO prevention skipped: the expected Valheim effect, scene, or projectile structure was not found.");
                return;
            }

            try
            {
                // Stored before the constructor is patched, because RoutedRpcCreatedPostfix
                // attaches through this field as soon as a routed RPC is constructed.
                _rpcFunctions = rpcFunctionsField;
                harmony.Patch(rpcPatch,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(RoutedRpcCreatedPostfix)));
                // The Awake prefix runs very early to clear stale state; the postfix runs last and
                // after the listed patch owners, so prefabs they register during Awake are already
                // in the scene when it is probed.
                harmony.Patch(scenePatch,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProbeZNetSceneAwakePrefix)) { priority = Priority.VeryHigh },
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProbeZNetSceneAwakePostfix))
                    {
                        priority = Priority.Last,
                        after = new[] { "org.bepinex.helpers.ItemManager", "com.jotunn.jotunn", InteropFixesPlugin.MagicPluginGuid }
                    });
                // The Create prefix runs after other prefixes and sees their final arguments,
                // while the postfix and finalizer run early so m_forceDisableInit is lowered
                // before other postfixes or finalizers run.
                harmony.Patch(effectCreatePatch,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreatePrefix)) { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreatePostfix)) { priority = Priority.VeryHigh },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreateCleanup)) { priority = Priority.VeryHigh });
                harmony.Patch(networkObjectCreatePatch,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticNetworkObjectCreatePostfix)) { priority = Priority.Last });
                // The hit context is set before other prefixes run and restored by the last
                // finalizer, so every effect created anywhere inside OnHit sees it, even when
                // OnHit throws.
                harmony.Patch(hitPatch,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileHitContextPrefix)) { priority = Priority.VeryHigh },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileHitContextFinalizer)) { priority = Priority.Last });
                // Runs after other setup postfixes so the ZDO marker is written once the
                // projectile is fully set up.
                harmony.Patch(projectileSetupPatch,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileSetupPostfix)) { priority = Priority.Last });
                harmony.Patch(aoeSetupPatch,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticAoeSetupPostfix)) { priority = Priority.Last });
                harmony.Patch(burstPatch,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileBurstContextPrefix)) { priority = Priority.VeryHigh },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileBurstContextFinalizer)) { priority = Priority.Last });
                // The flag is raised only after all patches succeeded; attaching here covers a
                // routed RPC that already existed, since the constructor postfix only sees later
                // instances.
                _cosmeticZdoPatchInstalled = true;
                if (ZRoutedRpc.instance != null)
                {
                    AttachEventReceiver(ZRoutedRpc.instance);
                }

                InteropFixesPlugin.ModLogger.LogInfo(
                    $"Installed structurally gated MagicPlugin cosmetic peer-ZDO prevention for MagicPlugin {version}.");
                // ZNetScene.Awake has already run for an existing scene, so its probe would
                // otherwise wait for the next scene.
                ZNetScene existingScene = ZNetScene.instance;
                if (existingScene)
                {
                    TryProbeCosmeticFeatures(existingScene);
                }
            }
            catch (Exception ex)
            {
                // Rollback: clears the flag and state, removes the two burst hooks by method, then
                // unpatches every other hooked member, so a partial install never leaves features
                // active.
                _cosmeticZdoPatchInstalled = false;
                DetachEventReceiver();
                _probedCosmeticScene = null;
                ClearCosmeticFeatureState();
                TryUnpatchCosmeticBurstContext(harmony, burstPatch);
                TryUnpatchCosmeticMethods(harmony, scenePatch, effectCreatePatch, rpcPatch,
                    networkObjectCreatePatch, hitPatch, projectileSetupPatch, aoeSetupPatch);
                InteropFixesPlugin.ModLogger.LogWarning(
                    "MagicPlugin cosmetic peer-ZDO prevention skipped after a patching failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the text before the first '-' or '+', so "2.2.0+build" parses as 2.2.0;
        /// Version.TryParse then needs two to four numeric components.
        /// </summary>
        private static bool TryParseVersion(string value, out System.Version version)
        {
            int suffix = value.IndexOfAny(new[] { '-', '+' });
            string numeric = suffix >= 0 ? value.Substring(0, suffix) : value;
            return System.Version.TryParse(numeric, out version);
        }

        /// <summary>
        /// Clears the previous scene's prefabs, tokens and replay history before any Awake code
        /// runs, so no hook acts on references from a scene being replaced.
        /// </summary>
        private static void CosmeticProbeZNetSceneAwakePrefix()
        {
            _probedCosmeticScene = null;
            ClearCosmeticFeatureState();
        }

        private static void CosmeticProbeZNetSceneAwakePostfix(ZNetScene __instance)
        {
            TryProbeCosmeticFeatures(__instance);
        }

        /// <summary>
        /// Skipped when not installed, for a destroyed scene, or when this scene was already
        /// probed. Each feature is probed independently inside ProbeCosmeticFeature, so one
        /// throwing or failing probe leaves the other features acceptable.
        /// </summary>
        private static void TryProbeCosmeticFeatures(ZNetScene scene)
        {
            if (!_cosmeticZdoPatchInstalled || !scene || ReferenceEquals(_probedCosmeticScene, scene))
            {
                return;
            }

            _probedCosmeticScene = scene;
            ClearCosmeticFeatureState();
            CosmeticFeature accepted = CosmeticFeature.None;

            // The launch probes write straight into the static fields through their out
            // parameters, which TryProbeLaunchFeature first sets to null, so a rejected launch
            // leaves its fields empty.
            if (ProbeCosmeticFeature(CosmeticFeature.FlameLaunch, () =>
                    TryProbeLaunchFeature(
                        scene, FlameStaffName, FlameProjectileName, FlameProjectileHash,
                        FlameLaunchEffectName, out _flameStaffSharedData, out _flameLaunchEffects,
                        out _flameLaunchEffectPrefab)))
            {
                accepted |= CosmeticFeature.FlameLaunch;
            }
            if (ProbeCosmeticFeature(CosmeticFeature.ThunderLaunch, () =>
                    TryProbeLaunchFeature(
                        scene, ThunderStaffName, ThunderProjectileName, ThunderProjectileHash,
                        ThunderLaunchEffectName, out _thunderStaffSharedData, out _thunderLaunchEffects,
                        out _thunderLaunchEffectPrefab)))
            {
                accepted |= CosmeticFeature.ThunderLaunch;
            }
            // ThunderHit and ArcticHit both assign _coldHitSoundPrefab from the same name lookup
            // on the same scene, so either probe stores the same object.
            if (ProbeCosmeticFeature(CosmeticFeature.ThunderHit, () => TryProbeThunderHitFeature(scene)))
            {
                accepted |= CosmeticFeature.ThunderHit;
            }
            if (ProbeCosmeticFeature(CosmeticFeature.ArcticLaunch, () =>
                    TryProbeLaunchFeature(
                        scene, ArcticStaffName, ArcticProjectileName, ArcticProjectileHash,
                        ArcticLaunchEffectName, out _arcticStaffSharedData, out _arcticLaunchEffects,
                        out _arcticLaunchEffectPrefab)))
            {
                accepted |= CosmeticFeature.ArcticLaunch;
            }
            if (ProbeCosmeticFeature(CosmeticFeature.ArcticHit, () => TryProbeArcticHitFeature(scene)))
            {
                accepted |= CosmeticFeature.ArcticHit;
            }
            if (ProbeCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed,
                    () => TryProbeArcticIceblockDestroyedFeature(scene)))
            {
                accepted |= CosmeticFeature.ArcticIceblockDestroyed;
            }
            if (ProbeCosmeticFeature(CosmeticFeature.IceScepterNovaRing, () => TryProbeIceScepterNovaFeature(scene)))
            {
                accepted |= CosmeticFeature.IceScepterNovaRing;
            }

            // Capabilities are published after the mask is final; PublishLocalCapabilities
            // withholds the event-based features while no receiver is registered.
            _cosmeticFeatures = accepted;
            PublishLocalCapabilities();
            if (accepted != CosmeticFeature.None)
            {
                InteropFixesPlugin.ModLogger.LogInfo(
                    "MagicPlugin cosmetic structural probe enabled: " +
                    FormatCosmeticFeatures(accepted) + ".");
            }

            // Example: with FlameLaunch, ThunderLaunch and ArcticLaunch accepted (1 | 2 | 8 = 11),
            // rejected is 127 & ~11 = 116, logged as ThunderHit, ArcticHit,
            // ArcticIceblockDestroyed, IceScepterNovaRing.
            CosmeticFeature rejected = CosmeticFeature.All & ~accepted;
            if (rejected != CosmeticFeature.None)
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    "MagicPlugin cosmetic structural probe kept original behavior for: " +
                    FormatCosmeticFeatures(rejected) + ".");
            }
        }

        /// <summary>
        /// Turns an exception in one probe into a rejection of that feature with its own warning,
        /// so the remaining probes still run.
        /// </summary>
        private static bool ProbeCosmeticFeature(CosmeticFeature feature, Func<bool> probe)
        {
            try
            {
                return probe();
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    $"MagicPlugin cosmetic structural probe rejected {FormatCosmeticFeatures(feature)}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Also tells CosmeticNetworkCoordinator that no feature is available, drops pending nova
        /// tokens and resets the replay history, because all of these refer to the scene being
        /// replaced.
        /// </summary>
        private static void ClearCosmeticFeatureState()
        {
            _cosmeticFeatures = CosmeticFeature.None;
            CosmeticNetworkCoordinator.SetLocalCapabilities(0);
            _flameStaffSharedData = null;
            _thunderStaffSharedData = null;
            _arcticStaffSharedData = null;
            _iceScepterSharedData = null;
            _flameLaunchEffects = null;
            _thunderLaunchEffects = null;
            _arcticLaunchEffects = null;
            _iceScepterNovaEffects = null;
            _flameLaunchEffectPrefab = null;
            _thunderLaunchEffectPrefab = null;
            _arcticLaunchEffectPrefab = null;
            _thunderExplosionEffectPrefab = null;
            _arcticHitEffectPrefab = null;
            _coldHitSoundPrefab = null;
            _arcticDestroyedEffectPrefab = null;
            _arcticDestroyedSoundPrefab = null;
            _iceScepterNovaRingPrefab = null;
            _iceScepterNovaRingLifetime = 0f;
            PendingNovaSuppressions.Clear();
            ReplayHistory.Clear();
        }

        /// <summary>
        /// Accepts a launch only when the staff's primary attack fires exactly this projectile, the
        /// carrier has one network view, one sync transform and one projectile component, there is
        /// at least one burst, and the burst effect list holds exactly one variant-0 entry for a
        /// networked cosmetic with an 8 second timer and particles.
        /// </summary>
        private static bool TryProbeLaunchFeature(
            ZNetScene scene,
            string itemName,
            string projectileName,
            int projectileHash,
            string effectName,
            out ItemDrop.ItemData.SharedData sharedData,
            out EffectList effects,
            out GameObject effectPrefab)
        {
            sharedData = null;
            effects = null;
            effectPrefab = null;

            if (!TryResolveAttackGraph(scene, itemName, false, projectileName, projectileHash,
                out ItemDrop.ItemData.SharedData attackData, out Attack attack, out GameObject carrier)) return false;
            if (!TryGetSafeNetworkProjectile(carrier, out _) || attack.m_projectileBursts <= 0) return false;

            GameObject effectObject = TryResolveExactScenePrefab(scene, effectName);
            if (!effectObject || !IsExactSingleEffectList(attack.m_burstEffect, effectObject, effectName, 0) ||
                !IsSafeNetworkCosmetic(effectObject, effectName, LaunchEffectLifetime, false))
            {
                return false;
            }

            sharedData = attackData;
            effects = attack.m_burstEffect;
            effectPrefab = effectObject;
            return true;
        }

        /// <summary>
        /// The explosion must be local-only, with no ZNetView, while the cold sound must be a
        /// networked cosmetic with a 3 second timer and an AudioSource; the receiver replays only
        /// the cold sound for this feature.
        /// </summary>
        private static bool TryProbeThunderHitFeature(ZNetScene scene)
        {
            GameObject carrier = TryResolveExactScenePrefab(scene, ThunderProjectileName, ThunderProjectileHash);
            GameObject explosion = TryResolveExactScenePrefab(scene, ThunderExplosionEffectName);
            GameObject cold = TryResolveExactScenePrefab(scene, ColdHitSoundName);
            if (!TryGetSafeNetworkProjectile(carrier, out Projectile projectile) ||
                !explosion || !cold || !IsExactPairEffectList(projectile.m_hitEffects,
                    explosion, ThunderExplosionEffectName, cold, ColdHitSoundName) ||
                !IsSafeLocalOnlyCosmetic(explosion, ThunderExplosionEffectName) ||
                !IsSafeNetworkCosmetic(cold, ColdHitSoundName, ColdHitSoundLifetime, true))
            {
                return false;
            }

            _thunderExplosionEffectPrefab = explosion;
            _coldHitSoundPrefab = cold;
            return true;
        }

        /// <summary>
        /// Both entries of the arctic hit list must be networked cosmetics with their own timers,
        /// and the receiver replays both of them.
        /// </summary>
        private static bool TryProbeArcticHitFeature(ZNetScene scene)
        {
            GameObject carrier = TryResolveExactScenePrefab(scene, ArcticProjectileName, ArcticProjectileHash);
            GameObject hit = TryResolveExactScenePrefab(scene, ArcticHitEffectName);
            GameObject cold = TryResolveExactScenePrefab(scene, ColdHitSoundName);
            if (!TryGetSafeNetworkProjectile(carrier, out Projectile projectile) ||
                !hit || !cold || !IsExactPairEffectList(projectile.m_hitEffects,
                    hit, ArcticHitEffectName, cold, ColdHitSoundName) ||
                !IsSafeNetworkCosmetic(hit, ArcticHitEffectName, ArcticHitEffectLifetime, false) ||
                !IsSafeNetworkCosmetic(cold, ColdHitSoundName, ColdHitSoundLifetime, true))
            {
                return false;
            }

            _arcticHitEffectPrefab = hit;
            _coldHitSoundPrefab = cold;
            return true;
        }

        /// <summary>
        /// The iceblocker itself must be a persistent, non-distant network object with exactly one
        /// Destructible on its root, whose destroyed-effect list is exactly the expected effect and
        /// sound pair.
        /// </summary>
        private static bool TryProbeArcticIceblockDestroyedFeature(ZNetScene scene)
        {
            GameObject carrier = TryResolveExactScenePrefab(scene, ArcticIceblockerName, ArcticIceblockerHash);
            GameObject effect = TryResolveExactScenePrefab(scene, ArcticDestroyedEffectName);
            GameObject sound = TryResolveExactScenePrefab(scene, ArcticDestroyedSoundName);
            if (!TryGetSafePersistentDestructible(
                    carrier, out Destructible destructible) ||
                !effect || !sound || !IsExactPairEffectList(destructible.m_destroyedEffect,
                    effect, ArcticDestroyedEffectName, sound, ArcticDestroyedSoundName) ||
                !IsSafeNetworkCosmetic(effect, ArcticDestroyedEffectName, ArcticDestroyedEffectLifetime, false) ||
                !IsSafeNetworkCosmetic(sound, ArcticDestroyedSoundName, ArcticDestroyedSoundLifetime, true))
            {
                return false;
            }

            _arcticDestroyedEffectPrefab = effect;
            _arcticDestroyedSoundPrefab = sound;
            return true;
        }

        /// <summary>
        /// Uses the secondary attack with exactly one burst; the Aoe carrier must have a finite ttl
        /// in (0, 30]. The start effect must be one variant-0 entry that inherits parent rotation,
        /// and the ring must carry its own ZSyncTransform and no TimedDestruction, since its
        /// lifetime comes from aoe.m_ttl.
        /// </summary>
        private static bool TryProbeIceScepterNovaFeature(ZNetScene scene)
        {
            if (!TryResolveAttackGraph(scene, IceScepterName, true, IceScepterNovaAoeName, IceScepterNovaAoeHash,
                    out ItemDrop.ItemData.SharedData sharedData, out Attack attack, out GameObject carrier) ||
                attack.m_projectileBursts != 1 || !TryGetSafeNetworkAoe(carrier, out Aoe aoe))
            {
                return false;
            }

            GameObject ring = TryResolveExactScenePrefab(scene, IceScepterNovaRingName);
            if (!ring || !IsExactSingleEffectList(attack.m_startEffect, ring, IceScepterNovaRingName, 0, true) ||
                !IsSafeExplicitLifetimeCosmetic(ring, IceScepterNovaRingName))
            {
                return false;
            }

            _iceScepterSharedData = sharedData;
            _iceScepterNovaEffects = attack.m_startEffect;
            _iceScepterNovaRingPrefab = ring;
            _iceScepterNovaRingLifetime = aoe.m_ttl;
            return true;
        }

        /// <summary>
        /// The item prefab needs an ItemDrop, and the chosen attack must be a projectile attack
        /// whose m_attackProjectile is the very scene prefab found by name and hash, firing one
        /// projectile per burst and using no ammo type.
        /// </summary>
        private static bool TryResolveAttackGraph(
            ZNetScene scene,
            string itemName,
            bool secondaryAttack,
            string projectileName,
            int projectileHash,
            out ItemDrop.ItemData.SharedData sharedData,
            out Attack attack,
            out GameObject projectilePrefab)
        {
            sharedData = null;
            attack = null;
            projectilePrefab = null;
            GameObject itemObject = TryResolveExactScenePrefab(scene, itemName);
            GameObject carrier = TryResolveExactScenePrefab(scene, projectileName, projectileHash);
            ItemDrop itemDrop = itemObject ? itemObject.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData data = itemDrop?.m_itemData?.m_shared;
            Attack candidateAttack = secondaryAttack ? data?.m_secondaryAttack : data?.m_attack;
            if (!itemObject || !carrier || itemDrop == null || data == null || candidateAttack == null ||
                candidateAttack.m_attackType != Attack.AttackType.Projectile ||
                !ReferenceEquals(candidateAttack.m_attackProjectile, carrier) || candidateAttack.m_projectiles != 1 ||
                !string.IsNullOrEmpty(data.m_ammoType))
            {
                return false;
            }

            sharedData = data;
            attack = candidateAttack;
            projectilePrefab = carrier;
            return true;
        }

        /// <summary>
        /// The name lookup must return an object with exactly that name; when a hash is given, the
        /// hash lookup must return the same object, so a different prefab registered under that
        /// hash causes rejection.
        /// </summary>
        private static GameObject TryResolveExactScenePrefab(ZNetScene scene, string expectedName, int? expectedHash = null)
        {
            GameObject byName = scene.GetPrefab(expectedName);
            if (!byName || !string.Equals(byName.name, expectedName, StringComparison.Ordinal) ||
                (expectedHash.HasValue && !ReferenceEquals(scene.GetPrefab(expectedHash.Value), byName)))
            {
                return null;
            }

            return byName;
        }

        /// <summary>
        /// Searches inactive children too; the single Projectile must sit on the root and be the
        /// only IProjectile anywhere in the prefab.
        /// </summary>
        private static bool TryGetSafeNetworkProjectile(GameObject prefab, out Projectile projectile)
        {
            projectile = null;
            if (!prefab || !TryGetSafeNetworkCarrier(prefab)) return false;
            Projectile[] descendants = prefab.GetComponentsInChildren<Projectile>(true);
            if (descendants.Length != 1 || !ReferenceEquals(descendants[0].gameObject, prefab) ||
                !IsOnlyProjectileImplementation(prefab, descendants[0])) return false;
            projectile = descendants[0];
            return true;
        }

        /// <summary>
        /// Besides the carrier shape, the Aoe ttl must be finite and in (0, 30], with no random ttl
        /// maximum, not attached to the caster, and with empty hit and initiate effect lists.
        /// </summary>
        private static bool TryGetSafeNetworkAoe(GameObject prefab, out Aoe aoe)
        {
            aoe = null;
            if (!prefab || !TryGetSafeNetworkCarrier(prefab)) return false;
            Aoe[] descendants = prefab.GetComponentsInChildren<Aoe>(true);
            if (descendants.Length != 1 || !ReferenceEquals(descendants[0].gameObject, prefab) ||
                !IsOnlyProjectileImplementation(prefab, descendants[0]) ||
                float.IsNaN(descendants[0].m_ttl) || float.IsInfinity(descendants[0].m_ttl) ||
                descendants[0].m_ttl <= 0f || descendants[0].m_ttl > MaximumExplicitCosmeticLifetime ||
                descendants[0].m_ttlMax != 0f || descendants[0].m_attachToCaster ||
                !IsEmptyEffectList(descendants[0].m_hitEffects) || !IsEmptyEffectList(descendants[0].m_initiateEffect))
            {
                return false;
            }
            aoe = descendants[0];
            return true;
        }

        /// <summary>
        /// Counts every MonoBehaviour implementing IProjectile, including inactive children, and
        /// fails on the first that is not the expected one; the result needs exactly one, so a
        /// prefab with none fails too.
        /// </summary>
        private static bool IsOnlyProjectileImplementation(GameObject prefab, Component expectedImplementation)
        {
            MonoBehaviour[] components = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            int projectiles = 0;
            for (int index = 0; index < components.Length; index++)
            {
                if (!(components[index] is IProjectile candidate))
                {
                    continue;
                }

                projectiles++;
                if (!ReferenceEquals(candidate, expectedImplementation))
                {
                    return false;
                }
            }

            return projectiles == 1;
        }

        /// <summary>
        /// Requires exactly one persistent, non-distant ZNetView and exactly one Destructible, both
        /// on the prefab root.
        /// </summary>
        private static bool TryGetSafePersistentDestructible(
            GameObject prefab,
            out Destructible destructible)
        {
            destructible = null;
            if (!prefab)
            {
                return false;
            }

            ZNetView[] networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            Destructible[] destructibles = prefab.GetComponentsInChildren<Destructible>(true);
            if (networkViews.Length != 1 || !ReferenceEquals(networkViews[0].gameObject, prefab) ||
                !networkViews[0].m_persistent || networkViews[0].m_distant ||
                destructibles.Length != 1 || !ReferenceEquals(destructibles[0].gameObject, prefab))
            {
                return false;
            }

            destructible = destructibles[0];
            return true;
        }

        /// <summary>
        /// Requires exactly one ZNetView and one ZSyncTransform, both on the root, with the view
        /// neither persistent nor distant.
        /// </summary>
        private static bool TryGetSafeNetworkCarrier(GameObject prefab)
        {
            ZNetView[] networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            ZSyncTransform[] transforms = prefab.GetComponentsInChildren<ZSyncTransform>(true);
            return networkViews.Length == 1 && ReferenceEquals(networkViews[0].gameObject, prefab) &&
                   !networkViews[0].m_persistent && !networkViews[0].m_distant &&
                   transforms.Length == 1 && ReferenceEquals(transforms[0].gameObject, prefab);
        }

        /// <summary>
        /// The expected variant is passed as the requested variant too, so this probe check reduces
        /// to an exact match of the entry's own variant.
        /// </summary>
        private static bool IsExactSingleEffectList(
            EffectList effects,
            GameObject expectedPrefab,
            string expectedName,
            int expectedVariant,
            bool expectedInheritParentRotation = false)
        {
            EffectList.EffectData[] data = effects?.m_effectPrefabs;
            return data != null && data.Length == 1 && ReferenceEquals(data[0].m_prefab, expectedPrefab) &&
                   IsExactEffectEntry(data[0], expectedName, expectedVariant, expectedVariant, expectedInheritParentRotation);
        }

        /// <summary>
        /// Order matters: the first entry must be the first prefab and the second the second, each
        /// with variant -1; a list in reverse order is rejected.
        /// </summary>
        private static bool IsExactPairEffectList(
            EffectList effects,
            GameObject firstPrefab,
            string firstName,
            GameObject secondPrefab,
            string secondName)
        {
            EffectList.EffectData[] data = effects?.m_effectPrefabs;
            return data != null && data.Length == 2 &&
                   IsExactEffectEntry(data[0], firstName, -1, -1) &&
                   IsExactEffectEntry(data[1], secondName, -1, -1) &&
                   ReferenceEquals(data[0].m_prefab, firstPrefab) &&
                   ReferenceEquals(data[1].m_prefab, secondPrefab);
        }

        /// <summary>
        /// A null list, a null array or an empty array all count as empty.
        /// </summary>
        private static bool IsEmptyEffectList(EffectList effects)
        {
            return effects?.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0;
        }

        /// <summary>
        /// Allows the cosmetic component set including Animator, requires no ZNetView anywhere, and
        /// needs at least one ParticleSystem or AudioSource so the prefab produces something.
        /// </summary>
        private static bool IsSafeLocalOnlyCosmetic(GameObject prefab, string expectedName)
        {
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal) ||
                !HasOnlySafeCosmeticComponents(prefab, false, true) ||
                prefab.GetComponentsInChildren<ZNetView>(true).Length != 0)
            {
                return false;
            }

            return HasComponentType(prefab, "UnityEngine.ParticleSystem") ||
                   HasComponentType(prefab, "UnityEngine.AudioSource");
        }

        /// <summary>
        /// Whitelist check over every component including inactive children. A missing-script
        /// component compares as null and rejects. Types are matched exactly, so a subclass of an
        /// allowed type fails; the Unity types are compared by full name.
        /// </summary>
        private static bool HasOnlySafeCosmeticComponents(
            GameObject prefab,
            bool allowSyncTransform,
            bool allowAnimator)
        {
            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (!component)
                {
                    return false;
                }

                Type type = component.GetType();
                if (type == typeof(Transform) || type == typeof(ZNetView) || type == typeof(TimedDestruction) ||
                    type == typeof(ZSFX) || type == typeof(CamShaker) || type == typeof(LightFlicker) ||
                    (allowSyncTransform && type == typeof(ZSyncTransform)))
                {
                    continue;
                }

                string fullName = type.FullName;
                if (allowAnimator && string.Equals(fullName, "UnityEngine.Animator", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.Equals(fullName, "UnityEngine.ParticleSystem", StringComparison.Ordinal) &&
                    !string.Equals(fullName, "UnityEngine.ParticleSystemRenderer", StringComparison.Ordinal) &&
                    !string.Equals(fullName, "UnityEngine.AudioSource", StringComparison.Ordinal) &&
                    !string.Equals(fullName, "UnityEngine.Light", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires every bit of the requested feature, the installed flag, and a probe of the
        /// scene that is current now.
        /// </summary>
        private static bool HasCosmeticFeature(CosmeticFeature feature)
        {
            return _cosmeticZdoPatchInstalled &&
                   ReferenceEquals(_probedCosmeticScene, ZNetScene.instance) &&
                   (_cosmeticFeatures & feature) == feature;
        }

        /// <summary>
        /// Adds the coordinator's consent for this feature; the capturing side uses this, while
        /// receivers only need HasCosmeticFeature.
        /// </summary>
        private static bool CanOptimizeFeature(CosmeticFeature feature)
        {
            return HasCosmeticFeature(feature) &&
                   CosmeticNetworkCoordinator.CanOptimize((int)feature);
        }

        /// <summary>
        /// True only when our handler is registered on the routed RPC that is current now; a new
        /// ZRoutedRpc instance makes it false until AttachEventReceiver runs for it.
        /// </summary>
        private static bool EventReceiverReady => _registeredHandler != null &&
                                                   ReferenceEquals(_registeredRpc, ZRoutedRpc.instance);

        /// <summary>
        /// Launch and nova replays travel on ZDO markers, so only the three RPC-based features are
        /// withheld when no receiver is ready.
        /// </summary>
        private static void PublishLocalCapabilities()
        {
            CosmeticFeature features = _cosmeticFeatures;
            if (!EventReceiverReady)
            {
                features &= ~(CosmeticFeature.ThunderHit |
                              CosmeticFeature.ArcticHit |
                              CosmeticFeature.ArcticIceblockDestroyed);
            }

            CosmeticNetworkCoordinator.SetLocalCapabilities((int)features);
        }

        /// <summary>
        /// Attaches to every routed RPC constructed after install, so a new session gets a handler
        /// without reinstalling.
        /// </summary>
        private static void RoutedRpcCreatedPostfix(ZRoutedRpc __instance)
        {
            if (_cosmeticZdoPatchInstalled)
            {
                AttachEventReceiver(__instance);
            }
        }

        /// <summary>
        /// A no-op when already registered on this instance; otherwise removes any older
        /// registration, refuses a hash already in m_functions, registers, and keeps the exact
        /// stored handler object for later identity checks.
        /// </summary>
        private static void AttachEventReceiver(ZRoutedRpc rpc)
        {
            if (ReferenceEquals(_registeredRpc, rpc) && _registeredHandler != null)
            {
                return;
            }

            DetachEventReceiver();
            try
            {
                if (_rpcFunctions == null)
                {
                    return;
                }
                System.Collections.IDictionary functions =
                    (System.Collections.IDictionary)_rpcFunctions.GetValue(rpc);
                int hash = CosmeticEventRpc.GetStableHashCode();
                if (functions.Contains(hash))
                {
                    ReportCosmeticRuntimeError(
                        "registering cosmetic events",
                        new InvalidOperationException("the RPC identifier is already owned"));
                    return;
                }

                rpc.Register<ZPackage>(CosmeticEventRpc, ReceiveCosmeticEvent);
                _registeredRpc = rpc;
                _registeredHandler = functions[hash];
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("registering cosmetic events", ex);
            }
            finally
            {
                // Runs on success, refusal and failure alike, so the advertised capabilities
                // always match whether a receiver is registered.
                PublishLocalCapabilities();
            }
        }

        /// <summary>
        /// Removes the dictionary entry only while it is still the handler we stored, then clears
        /// both fields in finally even if reflection throws; such an exception still reaches the
        /// caller.
        /// </summary>
        private static void DetachEventReceiver()
        {
            try
            {
                if (_registeredRpc != null && _registeredHandler != null && _rpcFunctions != null)
                {
                    System.Collections.IDictionary functions = (System.Collections.IDictionary)
                        _rpcFunctions.GetValue(_registeredRpc);
                    int hash = CosmeticEventRpc.GetStableHashCode();
                    if (ReferenceEquals(functions[hash], _registeredHandler))
                    {
                        functions.Remove(hash);
                    }
                }
            }
            finally
            {
                _registeredRpc = null;
                _registeredHandler = null;
            }
        }

        /// <summary>
        /// Captures an event only for the owner of a valid view, with a nonzero session, a ready
        /// receiver and an optimizable feature. The view's ZDO prefab must be the feature's
        /// carrier, and the values must pass the same check receivers apply.
        /// </summary>
        private static bool TryCaptureCosmeticEvent(
            ZNetView view,
            CosmeticFeature feature,
            Vector3 position,
            Quaternion rotation,
            out CosmeticEvent? replay)
        {
            replay = null;
            long session = CosmeticNetworkCoordinator.SessionToken;
            if (session == 0L || !EventReceiverReady || !CanOptimizeFeature(feature) ||
                !view || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo.GetPrefab() != EventPrefabHash(feature) ||
                !IsValidCosmeticEvent((int)feature, zdo.m_uid, position, rotation))
            {
                return false;
            }

            replay = new CosmeticEvent(session, zdo.m_uid, feature, position, rotation);
            return true;
        }

        /// <summary>
        /// Only the three RPC-based features map to a carrier hash; any other value, including a
        /// combination of bits, gives 0, which IsValidCosmeticEvent rejects.
        /// </summary>
        private static int EventPrefabHash(CosmeticFeature feature)
        {
            if (feature == CosmeticFeature.ThunderHit)
            {
                return ThunderProjectileHash;
            }
            if (feature == CosmeticFeature.ArcticHit)
            {
                return ArcticProjectileHash;
            }
            return feature == CosmeticFeature.ArcticIceblockDestroyed ? ArcticIceblockerHash : 0;
        }

        /// <summary>
        /// Rejects a null source, a feature without a carrier hash, and NaN, infinite or
        /// out-of-range values: each position axis is limited to 1,000,000 and each quaternion
        /// component to 1.01. A feature of 20 (ThunderHit | ArcticHit) fails because it maps to
        /// hash 0.
        /// </summary>
        private static bool IsValidCosmeticEvent(
            int feature,
            ZDOID source,
            Vector3 position,
            Quaternion rotation)
        {
            if (source == ZDOID.None || EventPrefabHash((CosmeticFeature)feature) == 0 ||
                !Bounded(position.x, 1000000f) || !Bounded(position.y, 1000000f) ||
                !Bounded(position.z, 1000000f) || !Bounded(rotation.x, 1.01f) ||
                !Bounded(rotation.y, 1.01f) || !Bounded(rotation.z, 1.01f) ||
                !Bounded(rotation.w, 1.01f))
            {
                return false;
            }

            // The squared length must lie strictly between 0.9 and 1.1: (0, 0, 0, 1) gives 1 and
            // passes, (0, 0, 0, 0.9) gives 0.81 and fails.
            float magnitude = (rotation.x * rotation.x) + (rotation.y * rotation.y) +
                              (rotation.z * rotation.z) + (rotation.w * rotation.w);
            return magnitude > 0.9f && magnitude < 1.1f;

            bool Bounded(float value, float limit) =>
                !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit;
        }

        private static ZPackage EncodeCosmeticEvent(CosmeticEvent replay)
        {
            // The write order must mirror TryDecodeCosmeticEvent exactly, since the receiver reads
            // fields positionally after checking the total size.
            var package = new ZPackage();
            package.Write(replay.Session);
            package.Write(replay.Source);
            package.Write((int)replay.Feature);
            package.Write(replay.Position);
            package.Write(replay.Rotation);
            return package;
        }

        /// <summary>
        /// Checks the length before reading anything, then requires the packet's session to equal
        /// the receiver's own token and the fields to pass IsValidCosmeticEvent.
        /// </summary>
        private static bool TryDecodeCosmeticEvent(
            ZPackage package,
            long session,
            out CosmeticEvent replay)
        {
            replay = default;
            if (session == 0L || package.Size() != CosmeticEventPacketSize)
            {
                return false;
            }

            long packetSession = package.ReadLong();
            ZDOID source = package.ReadZDOID();
            int feature = package.ReadInt();
            Vector3 position = package.ReadVector3();
            Quaternion rotation = package.ReadQuaternion();
            if (packetSession != session ||
                !IsValidCosmeticEvent(feature, source, position, rotation))
            {
                return false;
            }

            replay = new CosmeticEvent(
                session,
                source,
                (CosmeticFeature)feature,
                position,
                rotation);
            return true;
        }

        /// <summary>
        /// A replay captured under one session is not sent once the token has changed; receivers
        /// drop packets that come from their own UID.
        /// </summary>
        private static void BroadcastCosmeticEvent(CosmeticEvent replay)
        {
            if (!EventReceiverReady || replay.Session != CosmeticNetworkCoordinator.SessionToken)
            {
                return;
            }

            _registeredRpc.InvokeRoutedRPC(0L, CosmeticEventRpc, EncodeCosmeticEvent(replay));
        }

        /// <summary>
        /// Ignores packets unless installed and registered, on a client with a scene, from another
        /// participant. Decoding, the receiver's own feature acceptance and the active area are
        /// checked next; a source ZDO known locally must be owned by the sender and be the
        /// feature's carrier, while an unknown one is accepted.
        /// </summary>
        private static void ReceiveCosmeticEvent(long sender, ZPackage package)
        {
            if (!_cosmeticZdoPatchInstalled || !EventReceiverReady ||
                IsDedicatedServer() || ZNet.instance == null ||
                ZNetScene.instance == null || sender == ZNet.GetUID() ||
                !CosmeticNetworkCoordinator.IsParticipant(sender))
            {
                return;
            }

            try
            {
                if (!TryDecodeCosmeticEvent(
                        package,
                        CosmeticNetworkCoordinator.SessionToken,
                        out CosmeticEvent replay) ||
                    !HasCosmeticFeature(replay.Feature) ||
                    ZNetScene.instance.OutsideActiveArea(replay.Position))
                {
                    return;
                }
                ZDO sourceZdo = ZDOMan.instance?.GetZDO(replay.Source);
                if (sourceZdo != null &&
                    (sourceZdo.GetOwner() != sender || sourceZdo.GetPrefab() != EventPrefabHash(replay.Feature)))
                {
                    return;
                }
                // Records the (source, feature) pair for the packet's session; a repeat of a pair
                // already seen in that session spawns nothing.
                if (!ReplayHistory.TryRecord(
                        replay.Session,
                        replay.Source,
                        (int)replay.Feature))
                {
                    return;
                }

                // Only the cold sound is replayed for a thunder hit; the explosion entry has no
                // ZNetView to replace.
                if (replay.Feature == CosmeticFeature.ThunderHit)
                {
                    SpawnLocalCosmetic(_coldHitSoundPrefab, ColdHitSoundName,
                        replay.Position, replay.Rotation);
                }
                else if (replay.Feature == CosmeticFeature.ArcticHit)
                {
                    SpawnLocalCosmetic(_arcticHitEffectPrefab, ArcticHitEffectName,
                        replay.Position, replay.Rotation);
                    SpawnLocalCosmetic(_coldHitSoundPrefab, ColdHitSoundName,
                        replay.Position, replay.Rotation);
                }
                else if (replay.Feature == CosmeticFeature.ArcticIceblockDestroyed)
                {
                    SpawnLocalCosmetic(_arcticDestroyedEffectPrefab, ArcticDestroyedEffectName,
                        replay.Position, replay.Rotation);
                    SpawnLocalCosmetic(_arcticDestroyedSoundPrefab, ArcticDestroyedSoundName,
                        replay.Position, replay.Rotation);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("receiving a committed cosmetic event", ex);
            }
        }

        /// <summary>
        /// Walks the single flags in a fixed order, so All prints all seven names and 20 prints
        /// "ThunderHit, ArcticHit"; no matching bit yields an empty string.
        /// </summary>
        private static string FormatCosmeticFeatures(CosmeticFeature features)
        {
            var names = new List<string>();
            CosmeticFeature[] order =
            {
                CosmeticFeature.FlameLaunch,
                CosmeticFeature.ThunderLaunch,
                CosmeticFeature.ThunderHit,
                CosmeticFeature.ArcticLaunch,
                CosmeticFeature.ArcticHit,
                CosmeticFeature.ArcticIceblockDestroyed,
                CosmeticFeature.IceScepterNovaRing
            };
            foreach (CosmeticFeature feature in order)
            {
                if ((features & feature) != 0)
                {
                    names.Add(feature.ToString());
                }
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Carries the Create prefix's decision into the postfix and finalizer; the default value
        /// has Kind None, meaning nothing to undo and nothing to broadcast.
        /// </summary>
        private readonly struct CosmeticEffectState
        {
            internal CosmeticEffectState(
                LocalizedEffectKind kind,
                CosmeticEvent? replay)
            {
                Kind = kind;
                Replay = replay;
            }
            internal LocalizedEffectKind Kind { get; }
            internal CosmeticEvent? Replay { get; }
        }

        /// <summary>
        /// One hit or ice-block event: the session it belongs to, the carrier ZDO, the feature and
        /// the effect's position and rotation.
        /// </summary>
        private readonly struct CosmeticEvent
        {
            internal CosmeticEvent(
                long session,
                ZDOID source,
                CosmeticFeature feature,
                Vector3 position,
                Quaternion rotation)
            {
                Session = session;
                Source = source;
                Feature = feature;
                Position = position;
                Rotation = rotation;
            }

            internal long Session { get; }
            internal ZDOID Source { get; }
            internal CosmeticFeature Feature { get; }
            internal Vector3 Position { get; }
            internal Quaternion Rotation { get; }
        }

        /// <summary>
        /// Per-session set of seen pairs with first-in, first-out eviction: a pair is refused while
        /// it is still in the window, and a new session token clears everything.
        /// </summary>
        private sealed class CosmeticReplayHistory
        {
            private readonly int _capacity;
            private readonly HashSet<(ZDOID Source, int Feature)> _seen =
                new HashSet<(ZDOID Source, int Feature)>();
            private readonly Queue<(ZDOID Source, int Feature)> _order =
                new Queue<(ZDOID Source, int Feature)>();
            /// <summary>
            /// Starts at long.MinValue, so the first TryRecord always clears and adopts the session
            /// it is given.
            /// </summary>
            private long _session = long.MinValue;

            internal CosmeticReplayHistory(int capacity)
            {
                _capacity = capacity > 0
                    ? capacity
                    : throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            internal int Count => _seen.Count;

            internal bool TryRecord(long session, ZDOID source, int feature)
            {
                if (_session != session)
                {
                    Clear();
                    _session = session;
                }

                (ZDOID, int) key = (source, feature);
                // A duplicate returns false without moving its key in the queue, so a pair
                // repeated often still leaves at its original turn.
                if (!_seen.Add(key)) return false;
                // Once the queue exceeds capacity the oldest keys leave the set too; with 4096,
                // the 4097th new pair evicts the first, which could then be replayed again.
                _order.Enqueue(key);
                while (_order.Count > _capacity) _seen.Remove(_order.Dequeue());
                return true;
            }

            internal void Clear()
            {
                _seen.Clear();
                _order.Clear();
                _session = long.MinValue;
            }
        }

        /// <summary>
        /// Values are written singly as a ZDO int; the create postfix compares by equality, so any
        /// combined value matches no replay branch.
        /// </summary>
        [Flags]
        private enum CosmeticCarrierKind
        {
            None = 0,
            FlameStaffLaunch = 1,
            ThunderStaffLaunch = 2,
            ArcticStaffLaunch = 4,
            IceScepterNovaRing = 8,
            ArcticIceblockDestroyed = 16
        }

        /// <summary>
        /// Saved by the burst prefix so nested bursts restore the outer flag and marker in the
        /// finalizer.
        /// </summary>
        private readonly struct CosmeticProjectileBurstState
        {
            internal CosmeticProjectileBurstState(
                bool wasInside,
                CosmeticCarrierKind previousMarker)
            {
                WasInside = wasInside;
                PreviousMarker = previousMarker;
            }
            internal bool WasInside { get; }
            internal CosmeticCarrierKind PreviousMarker { get; }
        }

        /// <summary>
        /// Cast to int for the coordinator and the packet; All is 127, the sum of the seven single
        /// bits.
        /// </summary>
        [Flags]
        private enum CosmeticFeature
        {
            None = 0,
            FlameLaunch = 1,
            ThunderLaunch = 2,
            ThunderHit = 4,
            ArcticLaunch = 8,
            ArcticHit = 16,
            ArcticIceblockDestroyed = 32,
            IceScepterNovaRing = 64,
            All = 127
        }

        /// <summary>
        /// DefaultLifetime leaves removal to the prefab's own timer; ExplicitLifetime makes the
        /// Create postfix schedule Destroy after the nova ring lifetime.
        /// </summary>
        private enum LocalizedEffectKind
        {
            None = 0,
            DefaultLifetime = 1,
            ExplicitLifetime = 2
        }

        /// <summary>
        /// Saved by the hit prefix so a nested OnHit restores the outer context and view in its
        /// finalizer.
        /// </summary>
        private readonly struct CosmeticProjectileHitState
        {
            internal CosmeticProjectileHitState(
                CosmeticFeature previousContext,
                ZNetView previousView)
            {
                PreviousContext = previousContext;
                PreviousView = previousView;
            }
            internal CosmeticFeature PreviousContext { get; }
            internal ZNetView PreviousView { get; }
        }

        /// <summary>
        /// The entry must be enabled, point at a prefab with this exact name, carry the expected
        /// variant, and not be attached, following, scaled, randomly rotated or bound to a child
        /// transform. A negative variant on either side skips the requested-variant match;
        /// otherwise an entry of variant 0 created with variant 1 is rejected.
        /// </summary>
        private static bool IsExactEffectEntry(
            EffectList.EffectData entry,
            string expectedName,
            int expectedVariant,
            int requestedVariant,
            bool expectedInheritParentRotation = false)
        {
            return entry != null && entry.m_enabled && entry.m_prefab &&
                   string.Equals(entry.m_prefab.name, expectedName, StringComparison.Ordinal) &&
                   entry.m_variant == expectedVariant &&
                   (requestedVariant < 0 || expectedVariant < 0 || requestedVariant == expectedVariant) &&
                   !entry.m_attach && !entry.m_follow &&
                   entry.m_inheritParentRotation == expectedInheritParentRotation &&
                   !entry.m_inheritParentScale && !entry.m_multiplyParentVisualScale &&
                   !entry.m_randomRotation && !entry.m_scale &&
                   string.IsNullOrEmpty(entry.m_childTransform);
        }

        /// <summary>
        /// Allows no Animator or ZSyncTransform, requires one non-persistent, non-distant ZNetView
        /// on the root and a TimedDestruction that triggers on Awake with a finite timeout within
        /// 0.01 of the expected lifetime, then requires an AudioSource or a ParticleSystem as
        /// selected.
        /// </summary>
        private static bool IsSafeNetworkCosmetic(
            GameObject prefab, string expectedName, float expectedLifetime, bool requireAudio)
        {
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal) ||
                !HasOnlySafeCosmeticComponents(prefab, false, false))
            {
                return false;
            }

            ZNetView[] networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            TimedDestruction timer = prefab.GetComponent<TimedDestruction>();
            if (networkViews.Length != 1 || !ReferenceEquals(networkViews[0].gameObject, prefab) ||
                networkViews[0].m_persistent || networkViews[0].m_distant ||
                !timer || !timer.m_triggerOnAwake || float.IsNaN(timer.m_timeout) ||
                float.IsInfinity(timer.m_timeout) || Mathf.Abs(timer.m_timeout - expectedLifetime) > 0.01f)
            {
                return false;
            }

            return HasComponentType(
                prefab, requireAudio ? "UnityEngine.AudioSource" : "UnityEngine.ParticleSystem");
        }

        /// <summary>
        /// The inverse timer rule: a root ZNetView and ZSyncTransform are required and a root
        /// TimedDestruction rejects, because this prefab's lifetime is supplied by the caller.
        /// </summary>
        private static bool IsSafeExplicitLifetimeCosmetic(GameObject prefab, string expectedName)
        {
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal) ||
                !HasOnlySafeCosmeticComponents(prefab, true, false))
            {
                return false;
            }

            ZNetView[] networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            ZSyncTransform[] transforms = prefab.GetComponentsInChildren<ZSyncTransform>(true);
            if (networkViews.Length != 1 || !ReferenceEquals(networkViews[0].gameObject, prefab) ||
                networkViews[0].m_persistent || networkViews[0].m_distant ||
                transforms.Length != 1 || !ReferenceEquals(transforms[0].gameObject, prefab) ||
                prefab.GetComponent<TimedDestruction>())
            {
                return false;
            }

            return HasComponentType(prefab, "UnityEngine.ParticleSystem") ||
                   HasComponentType(prefab, "UnityEngine.AudioSource");
        }

        /// <summary>
        /// Searches inactive children too and matches the exact runtime type by full name.
        /// </summary>
        private static bool HasComponentType(GameObject prefab, string fullTypeName)
        {
            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            for (int index = 0; index < components.Length; index++)
            {
                if (components[index] && string.Equals(
                        components[index].GetType().FullName,
                        fullTypeName,
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throws when a validated prefab has gone, which the callers' catch blocks report once.
        /// The previous m_forceDisableInit is restored in finally, so nested or failing
        /// instantiation leaves the flag as it was; a lifetime, when given, schedules Destroy.
        /// </summary>
        private static void SpawnLocalCosmetic(
            GameObject prefab,
            string expectedName,
            Vector3 position,
            Quaternion rotation,
            float? lifetime = null)
        {
            if (!prefab)
            {
                throw new InvalidOperationException("the validated " + expectedName + " prefab is unavailable");
            }

            bool oldForceDisable = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (lifetime.HasValue)
                {
                    UnityEngine.Object.Destroy(instance, lifetime.Value);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = oldForceDisable;
            }
        }

        /// <summary>
        /// The caster is the first Player found upward from the effect's parent; a new registration
        /// replaces an earlier token for the same player.
        /// </summary>
        private static bool TryRegisterNovaSuppression(Transform baseParent)
        {
            Player owner = baseParent ? baseParent.GetComponentInParent<Player>() : null;
            if (!owner)
            {
                return false;
            }

            PendingNovaSuppressions[owner] = Time.time + NovaSuppressionTokenLifetime;
            return true;
        }

        /// <summary>
        /// Removes the token whether or not it has expired: registered at 10.0 it expires at 13.0,
        /// so a consume at 12.5 returns true and one at 13.5 returns false.
        /// </summary>
        private static bool TryConsumeNovaSuppression(Character owner)
        {
            if (!owner || !PendingNovaSuppressions.TryGetValue(owner, out float expiresAt))
            {
                return false;
            }

            PendingNovaSuppressions.Remove(owner);
            return Time.time <= expiresAt;
        }

        /// <summary>
        /// Returns the first player whose network owner equals the given ID; an owner of 0 never
        /// matches.
        /// </summary>
        private static bool TryFindPlayerOwnedBy(long owner, out Player player)
        {
            if (owner != 0L)
            {
                List<Player> players = Player.GetAllPlayers();
                for (int index = 0; index < players.Count; index++)
                {
                    Player candidate = players[index];
                    if (candidate && candidate.GetOwner() == owner)
                    {
                        player = candidate;
                        return true;
                    }
                }
            }

            player = null;
            return false;
        }

        private static bool IsDedicatedServer()
        {
            return ZNet.instance != null && ZNet.instance.IsDedicated();
        }

        /// <summary>
        /// Only the first runtime failure since the last Reset is logged; later ones return
        /// silently.
        /// </summary>
        private static void ReportCosmeticRuntimeError(string operation, Exception ex)
        {
            if (_reportedCosmeticRuntimeError)
            {
                return;
            }

            _reportedCosmeticRuntimeError = true;
            InteropFixesPlugin.ModLogger.LogWarning(
                "MagicPlugin cosmetic peer-ZDO prevention failed safely while " + operation + ": " + ex.Message);
        }

        /// <summary>
        /// Removes every patch of this Harmony ID from each listed member and swallows errors, so
        /// the warning logged afterwards carries the exception that started the rollback.
        /// </summary>
        private static void TryUnpatchCosmeticMethods(Harmony harmony, params MethodBase[] originals)
        {
            for (int index = 0; index < originals.Length; index++)
            {
                try
                {
                    harmony.Unpatch(originals[index], HarmonyPatchType.All, harmony.Id);
                }
                catch
                {
                    // Preserve the original partial-install exception.
                }
            }
        }

        /// <summary>
        /// Removes the two burst hooks individually by method, swallowing errors like the general
        /// rollback.
        /// </summary>
        private static void TryUnpatchCosmeticBurstContext(Harmony harmony, MethodBase original)
        {
            string[] names =
            {
                nameof(CosmeticProjectileBurstContextFinalizer),
                nameof(CosmeticProjectileBurstContextPrefix)
            };
            foreach (string name in names)
            {
                try
                {
                    MethodInfo hook = AccessTools.DeclaredMethod(
                        typeof(MagicPluginCosmeticZdoPrevention), name);
                    if (hook != null)
                    {
                        harmony.Unpatch(original, hook);
                    }
                }
                catch
                {
                    // Preserve the original partial-install exception.
                }
            }
        }

        /// <summary>
        /// Feature whose hit effects the current OnHit may localize; set by the hit prefix and
        /// restored by its finalizer.
        /// </summary>
        [ThreadStatic]
        private static CosmeticFeature _projectileHitContext;

        /// <summary>
        /// Network view of the projectile inside the current OnHit, used to capture the event
        /// source.
        /// </summary>
        [ThreadStatic]
        private static ZNetView _projectileHitView;

        /// <summary>
        /// True while a burst of an accepted, optimizable staff is firing on this thread.
        /// </summary>
        [ThreadStatic]
        private static bool _insideCosmeticProjectileBurst;

        /// <summary>
        /// Launch kind whose effect was just localized in this burst; the next matching projectile
        /// setup writes it to its ZDO and clears it.
        /// </summary>
        [ThreadStatic]
        private static CosmeticCarrierKind _suppressedLaunchMarker;

        /// <summary>
        /// Acts only inside a marked burst after a launch effect was localized, on the owner of a
        /// valid view. The marker kind, the projectile's prefab hash and the item's shared data
        /// must all agree, and only the first matching projectile consumes the marker.
        /// </summary>
        private static void CosmeticProjectileSetupPostfix(
            ZNetView ___m_nview,
            ItemDrop.ItemData item)
        {
            if (!_cosmeticZdoPatchInstalled || !_insideCosmeticProjectileBurst ||
                _suppressedLaunchMarker == CosmeticCarrierKind.None || item?.m_shared == null ||
                !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
            {
                return;
            }

            try
            {
                ZDO zdo = ___m_nview.GetZDO();
                int prefab = zdo.GetPrefab();
                CosmeticCarrierKind launchKind = _suppressedLaunchMarker;
                bool accepted =
                    (launchKind == CosmeticCarrierKind.FlameStaffLaunch &&
                        prefab == FlameProjectileHash &&
                        ReferenceEquals(item.m_shared, _flameStaffSharedData)) ||
                    (launchKind == CosmeticCarrierKind.ThunderStaffLaunch &&
                        prefab == ThunderProjectileHash &&
                        ReferenceEquals(item.m_shared, _thunderStaffSharedData)) ||
                    (launchKind == CosmeticCarrierKind.ArcticStaffLaunch &&
                        prefab == ArcticProjectileHash &&
                        ReferenceEquals(item.m_shared, _arcticStaffSharedData));
                if (accepted)
                {
                    _suppressedLaunchMarker = CosmeticCarrierKind.None;
                    zdo.Set(CosmeticCarrierMarkerHash, (int)launchKind);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("marking a staff projectile", ex);
            }
        }

        /// <summary>
        /// Re-checks that the item's secondary start effect is still the accepted list and shape,
        /// then marks the Aoe only when its prefab is the nova carrier and a pending token for the
        /// same owner is consumed in time.
        /// </summary>
        private static void CosmeticAoeSetupPostfix(
            Aoe __instance,
            ZNetView ___m_nview,
            Character owner,
            ItemDrop.ItemData item)
        {
            if (!_cosmeticZdoPatchInstalled ||
                !HasCosmeticFeature(CosmeticFeature.IceScepterNovaRing) ||
                item?.m_shared == null || !ReferenceEquals(item.m_shared, _iceScepterSharedData) ||
                !ReferenceEquals(item.m_shared.m_secondaryAttack?.m_startEffect,
                    _iceScepterNovaEffects) ||
                !IsExactSingleEffectList(item.m_shared.m_secondaryAttack.m_startEffect,
                    _iceScepterNovaRingPrefab, IceScepterNovaRingName, 0, true) ||
                !__instance || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
            {
                return;
            }

            try
            {
                ZDO zdo = ___m_nview.GetZDO();
                if (zdo.GetPrefab() == IceScepterNovaAoeHash && TryConsumeNovaSuppression(owner))
                {
                    zdo.Set(CosmeticCarrierMarkerHash, (int)CosmeticCarrierKind.IceScepterNovaRing);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("marking an Ice Scepter Nova", ex);
            }
        }

        /// <summary>
        /// Saves the outer state, raises the burst flag only when the weapon's shared data and this
        /// attack's burst effect list are an accepted, optimizable launch, and clears any marker
        /// left by an outer burst.
        /// </summary>
        private static void CosmeticProjectileBurstContextPrefix(
            Attack __instance,
            ItemDrop.ItemData ___m_weapon,
            out CosmeticProjectileBurstState __state)
        {
            __state = new CosmeticProjectileBurstState(
                _insideCosmeticProjectileBurst, _suppressedLaunchMarker);
            ItemDrop.ItemData.SharedData sharedData = ___m_weapon?.m_shared;
            _insideCosmeticProjectileBurst =
                (CanOptimizeFeature(CosmeticFeature.FlameLaunch) &&
                    ReferenceEquals(sharedData, _flameStaffSharedData) &&
                    ReferenceEquals(__instance.m_burstEffect, _flameLaunchEffects)) ||
                (CanOptimizeFeature(CosmeticFeature.ThunderLaunch) &&
                    ReferenceEquals(sharedData, _thunderStaffSharedData) &&
                    ReferenceEquals(__instance.m_burstEffect, _thunderLaunchEffects)) ||
                (CanOptimizeFeature(CosmeticFeature.ArcticLaunch) &&
                    ReferenceEquals(sharedData, _arcticStaffSharedData) &&
                    ReferenceEquals(__instance.m_burstEffect, _arcticLaunchEffects));
            _suppressedLaunchMarker = CosmeticCarrierKind.None;
        }

        /// <summary>
        /// Restores the saved state even when the burst throws.
        /// </summary>
        private static void CosmeticProjectileBurstContextFinalizer(
            CosmeticProjectileBurstState __state)
        {
            _insideCosmeticProjectileBurst = __state.WasInside;
            _suppressedLaunchMarker = __state.PreviousMarker;
        }

        /// <summary>
        /// Decides before EffectList.Create runs whether the list is one of the accepted cosmetics;
        /// when it is, it raises m_forceDisableInit and returns the kind and any captured event
        /// through __state.
        /// </summary>
        private static void CosmeticEffectListCreatePrefix(
            EffectList __instance,
            Vector3 basePos,
            Quaternion baseRot,
            Transform baseParent,
            int variant,
            ZDOID gamepadEffectsExclusiveToPlayer,
            out CosmeticEffectState __state)
        {
            __state = default;

            // Targeted effects and active object initialization/ownership transfer remain original.
            if (gamepadEffectsExclusiveToPlayer != ZDOID.None)
            {
                return;
            }

            // Leaves creation untouched when nothing was accepted, when init is already forced or
            // an init ZDO is in use, or when the network or scene is missing.
            if (!_cosmeticZdoPatchInstalled || _cosmeticFeatures == CosmeticFeature.None ||
                ZNetView.m_forceDisableInit || ZNetView.m_useInitZDO || ZNetView.m_initZDO != null ||
                ZNet.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            try
            {
                LocalizedEffectKind kind = ClassifyLocalCosmeticEffectList(
                    __instance, baseParent, variant, basePos, baseRot,
                    out CosmeticEvent? replay);
                if (kind == LocalizedEffectKind.None)
                {
                    return;
                }

                // Raised only after classification succeeded; the cleanup can lower it back to
                // false because the check above returned whenever it was already true.
                ZNetView.m_forceDisableInit = true;
                __state = new CosmeticEffectState(kind, replay);
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("classifying an effect list", ex);
            }
        }

        /// <summary>
        /// Lowers the flag first so broadcasting and Destroy run with normal initialization. The
        /// event is sent only when Create produced objects; the finalizer's later cleanup call sets
        /// the same false value again.
        /// </summary>
        private static void CosmeticEffectListCreatePostfix(
            CosmeticEffectState __state,
            GameObject[] __result)
        {
            CosmeticEffectListCreateCleanup(__state);
            if (__result == null || __result.Length == 0)
            {
                return;
            }

            try
            {
                if (__state.Replay.HasValue)
                {
                    BroadcastCosmeticEvent(__state.Replay.Value);
                }

                if (__state.Kind != LocalizedEffectKind.ExplicitLifetime)
                {
                    return;
                }

                // Every created ring instance gets the nova Aoe's ttl as its Destroy delay, since
                // the ring prefab has no timer of its own.
                for (int index = 0; index < __result.Length; index++)
                {
                    GameObject instance = __result[index];
                    if (instance)
                    {
                        UnityEngine.Object.Destroy(instance, _iceScepterNovaRingLifetime);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("finalizing a localized MagicPlugin effect", ex);
            }
        }

        private static void CosmeticEffectListCreateCleanup(CosmeticEffectState __state)
        {
            if (__state.Kind != LocalizedEffectKind.None)
            {
                ZNetView.m_forceDisableInit = false;
            }
        }

        /// <summary>
        /// Saves and clears the outer context, then ignores terrain-only projectiles and
        /// non-owners. A thunder or arctic carrier whose hit list is still the accepted pair sets
        /// the context and records the view for event capture.
        /// </summary>
        private static void CosmeticProjectileHitContextPrefix(
            Projectile __instance,
            ZNetView ___m_nview,
            out CosmeticProjectileHitState __state)
        {
            __state = new CosmeticProjectileHitState(_projectileHitContext, _projectileHitView);
            _projectileHitContext = CosmeticFeature.None;
            _projectileHitView = null;

            if (!_cosmeticZdoPatchInstalled || __instance.m_onlyStopOnTerrain ||
                !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
            {
                return;
            }

            try
            {
                int prefab = ___m_nview.GetZDO().GetPrefab();
                if (prefab == ThunderProjectileHash &&
                    CanOptimizeFeature(CosmeticFeature.ThunderHit) &&
                    IsExactPairEffectList(__instance.m_hitEffects,
                        _thunderExplosionEffectPrefab, ThunderExplosionEffectName,
                        _coldHitSoundPrefab, ColdHitSoundName))
                {
                    _projectileHitContext = CosmeticFeature.ThunderHit;
                }
                else if (prefab == ArcticProjectileHash &&
                         CanOptimizeFeature(CosmeticFeature.ArcticHit) &&
                         IsExactPairEffectList(__instance.m_hitEffects,
                             _arcticHitEffectPrefab, ArcticHitEffectName,
                             _coldHitSoundPrefab, ColdHitSoundName))
                {
                    _projectileHitContext = CosmeticFeature.ArcticHit;
                }

                if (_projectileHitContext != CosmeticFeature.None)
                {
                    _projectileHitView = ___m_nview;
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("entering a MagicPlugin projectile hit", ex);
            }
        }

        private static void CosmeticProjectileHitContextFinalizer(
            CosmeticProjectileHitState __state)
        {
            _projectileHitContext = __state.PreviousContext;
            _projectileHitView = __state.PreviousView;
        }

        /// <summary>
        /// Runs when an object is built from a ZDO; only a remote copy (not the owner) carrying a
        /// marker is considered, and never on a dedicated server. The marker, prefab hash and local
        /// feature must agree, and each carrier ZDO replays once per session.
        /// </summary>
        private static void CosmeticNetworkObjectCreatePostfix(ZDO zdo, GameObject __result)
        {
            if (!_cosmeticZdoPatchInstalled || !__result || IsDedicatedServer())
            {
                return;
            }

            try
            {
                int prefab = zdo.GetPrefab();
                CosmeticCarrierKind marker = (CosmeticCarrierKind)zdo.GetInt(
                    CosmeticCarrierMarkerHash);
                if (marker == CosmeticCarrierKind.None)
                {
                    return;
                }

                ZNetView networkView = __result.GetComponent<ZNetView>();
                if (!networkView || !networkView.IsValid() || networkView.IsOwner())
                {
                    return;
                }

                // Launch effects are spawned at the remote projectile's position and rotation,
                // where its owner's localized copy appeared.
                if (marker == CosmeticCarrierKind.FlameStaffLaunch &&
                    prefab == FlameProjectileHash &&
                    HasCosmeticFeature(CosmeticFeature.FlameLaunch) &&
                    ReplayHistory.TryRecord(
                        CosmeticNetworkCoordinator.SessionToken,
                        zdo.m_uid,
                        (int)CosmeticFeature.FlameLaunch))
                {
                    SpawnLocalCosmetic(_flameLaunchEffectPrefab, FlameLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (marker == CosmeticCarrierKind.ThunderStaffLaunch &&
                         prefab == ThunderProjectileHash &&
                         HasCosmeticFeature(CosmeticFeature.ThunderLaunch) &&
                         ReplayHistory.TryRecord(
                             CosmeticNetworkCoordinator.SessionToken,
                             zdo.m_uid,
                             (int)CosmeticFeature.ThunderLaunch))
                {
                    SpawnLocalCosmetic(_thunderLaunchEffectPrefab, ThunderLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (marker == CosmeticCarrierKind.ArcticStaffLaunch &&
                         prefab == ArcticProjectileHash &&
                         HasCosmeticFeature(CosmeticFeature.ArcticLaunch) &&
                         ReplayHistory.TryRecord(
                             CosmeticNetworkCoordinator.SessionToken,
                             zdo.m_uid,
                             (int)CosmeticFeature.ArcticLaunch))
                {
                    SpawnLocalCosmetic(_arcticLaunchEffectPrefab, ArcticLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (marker == CosmeticCarrierKind.IceScepterNovaRing &&
                         prefab == IceScepterNovaAoeHash &&
                         HasCosmeticFeature(CosmeticFeature.IceScepterNovaRing) &&
                         TryFindPlayerOwnedBy(zdo.GetOwner(), out Player owner) &&
                         ReplayHistory.TryRecord(
                             CosmeticNetworkCoordinator.SessionToken,
                             zdo.m_uid,
                             (int)CosmeticFeature.IceScepterNovaRing))
                {
                    SpawnLocalCosmetic(_iceScepterNovaRingPrefab, IceScepterNovaRingName,
                        owner.transform.position, owner.transform.rotation,
                        _iceScepterNovaRingLifetime);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("replaying a remote MagicPlugin effect", ex);
            }
        }

        /// <summary>
        /// Checks in order: the three launch lists (only inside a marked burst, setting the launch
        /// marker), the two hit pairs (only in a hit context, capturing an event from the
        /// projectile view), the ice-block pair (capturing from the parent's ZNetView), and the
        /// nova start list (registering a caster token). The first match wins; anything else stays
        /// networked.
        /// </summary>
        private static LocalizedEffectKind ClassifyLocalCosmeticEffectList(
            EffectList effects,
            Transform baseParent,
            int variant,
            Vector3 position,
            Quaternion rotation,
            out CosmeticEvent? replay)
        {
            replay = null;
            EffectList.EffectData[] data = effects?.m_effectPrefabs;
            if (data == null)
            {
                return LocalizedEffectKind.None;
            }

            // Launch entries must match the variant passed to Create as well as variant 0, so a
            // call with another variant keeps the original behavior.
            if (_insideCosmeticProjectileBurst &&
                CanOptimizeFeature(CosmeticFeature.FlameLaunch) &&
                ReferenceEquals(effects, _flameLaunchEffects) && data.Length == 1 &&
                IsExactEffectEntry(data[0], FlameLaunchEffectName, 0, variant) &&
                ReferenceEquals(data[0].m_prefab, _flameLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.FlameStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }
            if (_insideCosmeticProjectileBurst &&
                CanOptimizeFeature(CosmeticFeature.ThunderLaunch) &&
                ReferenceEquals(effects, _thunderLaunchEffects) && data.Length == 1 &&
                IsExactEffectEntry(data[0], ThunderLaunchEffectName, 0, variant) &&
                ReferenceEquals(data[0].m_prefab, _thunderLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.ThunderStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }
            if (_insideCosmeticProjectileBurst &&
                CanOptimizeFeature(CosmeticFeature.ArcticLaunch) &&
                ReferenceEquals(effects, _arcticLaunchEffects) && data.Length == 1 &&
                IsExactEffectEntry(data[0], ArcticLaunchEffectName, 0, variant) &&
                ReferenceEquals(data[0].m_prefab, _arcticLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.ArcticStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }
            if (_projectileHitContext == CosmeticFeature.ThunderHit &&
                HasCosmeticFeature(CosmeticFeature.ThunderHit) &&
                IsExactPairEffectList(effects, _thunderExplosionEffectPrefab, ThunderExplosionEffectName,
                    _coldHitSoundPrefab, ColdHitSoundName) &&
                TryCaptureCosmeticEvent(_projectileHitView, CosmeticFeature.ThunderHit,
                    position, rotation, out replay))
            {
                return LocalizedEffectKind.DefaultLifetime;
            }
            if (_projectileHitContext == CosmeticFeature.ArcticHit &&
                HasCosmeticFeature(CosmeticFeature.ArcticHit) &&
                IsExactPairEffectList(effects, _arcticHitEffectPrefab, ArcticHitEffectName,
                    _coldHitSoundPrefab, ColdHitSoundName) &&
                TryCaptureCosmeticEvent(_projectileHitView, CosmeticFeature.ArcticHit,
                    position, rotation, out replay))
            {
                return LocalizedEffectKind.DefaultLifetime;
            }
            // The ice-block source is the ZNetView on the effect's parent, so a call without a
            // parent cannot capture an event and the effect stays networked.
            if (HasCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed) &&
                IsExactPairEffectList(effects, _arcticDestroyedEffectPrefab, ArcticDestroyedEffectName,
                    _arcticDestroyedSoundPrefab, ArcticDestroyedSoundName) &&
                TryCaptureCosmeticEvent(
                    baseParent ? baseParent.GetComponent<ZNetView>() : null,
                    CosmeticFeature.ArcticIceblockDestroyed,
                    position,
                    rotation,
                    out replay))
            {
                return LocalizedEffectKind.DefaultLifetime;
            }
            else if (CanOptimizeFeature(CosmeticFeature.IceScepterNovaRing) &&
                     ReferenceEquals(effects, _iceScepterNovaEffects) && data.Length == 1 &&
                     IsExactEffectEntry(data[0], IceScepterNovaRingName, 0, variant, true) &&
                     ReferenceEquals(data[0].m_prefab, _iceScepterNovaRingPrefab) &&
                     TryRegisterNovaSuppression(baseParent))
            {
                return LocalizedEffectKind.ExplicitLifetime;
            }

            return LocalizedEffectKind.None;
        }
    }
}
