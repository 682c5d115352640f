/*
 * Swaps two Harmony patches that the plugin registered under MagicPluginGuid puts on
 * Attack.FireProjectileBurst and the three-argument Player.TeleportTo for local equivalents. It
 * also adds a prefix on that plugin's Update that prunes dead entries from the character list.
 * TryInstall resolves the plugin's assembly and runs each capability separately, so one failure
 * does not stop the others. A swap happens only after the other plugin's patch set, the target
 * method's signature, the contract check and the needed config fields all match; the new patch
 * keeps the external one's priority and ordering. The static fields carry the config, accessors
 * and swap records that the patches and RestoreExternalPatchesAndReset read.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes
{
    /// <summary>
    /// All state is static, so one installation is shared per process; the install guards below
    /// keep repeated TryInstall calls from patching twice.
    /// </summary>
    internal static class MagicPluginCompatibility
    {
        /// <summary>
        /// Full type names looked up in the other plugin's assembly with throwOnError false, so a
        /// missing type yields null and the capability is skipped rather than throwing.
        /// </summary>
        private const string PluginTypeName = "MagicPlugin.Plugin";
        private const string ConfigTypeName = "MagicPlugin.Functions.ConfigSetup";
        private const string AttackPatchTypeName = "MagicPlugin.Patches.AttackPatch";
        private const string PlayerPatchTypeName = "MagicPlugin.Patches.PlayerPatch";
        /// <summary>
        /// Published only after the projectile swap succeeds; FireProjectileBurstPrefix does
        /// nothing while it is null, which also covers the moment between patching and assignment.
        /// </summary>
        private static ProjectileConfiguration _projectileConfiguration;
        /// <summary>
        /// Install guard for the Update prefix; set only after harmony.Patch returns without
        /// throwing.
        /// </summary>
        private static bool _registryGuardInstalled;
        /// <summary>
        /// These three flags make each kind of runtime failure log a warning once;
        /// RestoreExternalPatchesAndReset clears them so the next install can report again.
        /// </summary>
        private static bool _reportedProjectileRuntimeError;
        private static bool _reportedTeleportRuntimeError;
        private static bool _reportedRegistryRuntimeError;
        /// <summary>
        /// A non-null value means the external patch was removed and the local one added; it is
        /// both the install guard and the record used to put the external patch back.
        /// </summary>
        private static PatchReplacement _projectileReplacement;
        private static PatchReplacement _teleportReplacement;
        /// <summary>
        /// Accessors for the private fields m_nview and m_monsterAI; created during teleport
        /// install and read by IsFollowedMagicSummon, which returns false whenever the first is
        /// null.
        /// </summary>
        private static AccessTools.FieldRef<Character, ZNetView> _characterNViewAccessor;
        private static AccessTools.FieldRef<Tameable, MonsterAI> _tameableMonsterAiAccessor;

        /// <summary>
        /// enableNetworkCosmetics defaults to false, so the cosmetic ZDO prevention is opt-in while
        /// the other three capabilities are always attempted.
        /// </summary>
        internal static void TryInstall(Harmony harmony, bool enableNetworkCosmetics = false)
        {
            // An absent plugin is the normal case, so it is logged only at debug level and nothing
            // is patched.
            if (!Chainloader.PluginInfos.TryGetValue(InteropFixesPlugin.MagicPluginGuid, out var magicInfo))
            {
                InteropFixesPlugin.ModLogger.LogDebug("MagicPlugin is not loaded; MagicPlugin-specific compatibility fixes are inactive.");
                return;
            }

            // Prefers the assembly of the live plugin instance; if Instance is null it falls back
            // to scanning the AppDomain for the plugin type name.
            var magicAssembly = magicInfo.Instance?.GetType().Assembly ?? FindAssemblyWithType(PluginTypeName);
            if (magicAssembly is null)
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin compatibility skipped: the plugin assembly could not be resolved.");
                return;
            }

            // The version string is used only in log messages.
            var version = magicInfo.Metadata.Version?.ToString() ?? "unknown";
            // Each capability goes through TryInstallCapability so an exception thrown while
            // probing one still lets the later ones install; order is projectile, teleport,
            // registry guard, then cosmetics.
            TryInstallCapability("projectile compatibility", () => TryInstallProjectilePatch(harmony, magicAssembly, version));
            TryInstallCapability("teleport compatibility", () => TryInstallTeleportPatch(harmony, magicAssembly, version));
            TryInstallCapability("Character registry guard", () => TryInstallRegistryGuard(harmony, magicAssembly, version));
            if (enableNetworkCosmetics)
            {
                TryInstallCapability(
                    "cosmetic peer-ZDO prevention",
                    () => MagicPluginCosmeticZdoPrevention.TryInstall(harmony, version));
            }
            else
            {
                InteropFixesPlugin.ModLogger.LogDebug(
                    "MagicPlugin cosmetic network optimization is off; original network effects are preserved.");
            }
        }

        /// <summary>
        /// Returns true only when both swap records end up null, meaning each replaced external
        /// patch is back in place or none was replaced. A record whose restore fails is kept, so a
        /// later call can retry it.
        /// </summary>
        internal static bool RestoreExternalPatchesAndReset()
        {
            if (RestoreExternalPatch(_projectileReplacement))
            {
                _projectileReplacement = null;
            }

            if (RestoreExternalPatch(_teleportReplacement))
            {
                _teleportReplacement = null;
            }

            // Cleared even when a restore failed, so a local patch still attached becomes inert:
            // the projectile prefix skips with a null config and IsFollowedMagicSummon returns
            // false with a null accessor.
            _projectileConfiguration = null;
            _characterNViewAccessor = null;
            _tameableMonsterAiAccessor = null;
            _registryGuardInstalled = false;
            _reportedProjectileRuntimeError = false;
            _reportedTeleportRuntimeError = false;
            _reportedRegistryRuntimeError = false;
            MagicPluginCosmeticZdoPrevention.Reset();
            return _projectileReplacement is null && _teleportReplacement is null;
        }

        /// <summary>
        /// Runs its checks in order and patches only after all of them pass, so any early return
        /// leaves the other plugin's patch untouched.
        /// </summary>
        private static void TryInstallProjectilePatch(Harmony harmony, Assembly magicAssembly, string version)
        {
            if (_projectileReplacement != null) { return; }

            var original = AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst");
            // The expected patch is a static method taking exactly one Attack and returning bool,
            // the shape of a Harmony prefix that can skip the original.
            var target = magicAssembly.GetType(AttackPatchTypeName, throwOnError: false)?
                .GetMethod("FireProjectileBurst_Prefix", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Attack) }, null);
            if (original is null || target is null || target.ReturnType != typeof(bool))
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin projectile compatibility skipped: the expected FireProjectileBurst patch structure was not found.");
                return;
            }

            // FindOwnedPatch gets the Patch entry whose priority and ordering get copied.
            // HasExpectedOwnedPatchSet then requires it to be the plugin's only patch of any kind
            // on this method, so removing it cannot leave a partial set behind.
            var external = FindOwnedPatch(original, HarmonyPatchType.Prefix, target);
            if (external is null || !HasExpectedOwnedPatchSet(original, HarmonyPatchType.Prefix, target))
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin projectile compatibility skipped: the complete MagicPlugin FireProjectileBurst patch set did not match.");
                return;
            }
            if (!MagicPatchContract.Matches(target, MagicPatchContract.ProjectileContract, out var contractFailure))
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility skipped: {contractFailure}");
                return;
            }

            // Config fields are read before any patching, so a missing field aborts with nothing
            // changed.
            var magicType = magicAssembly.GetType(PluginTypeName, throwOnError: false);
            var configType = magicAssembly.GetType(ConfigTypeName, throwOnError: false);
            if (!ProjectileConfiguration.TryCreate(magicType, configType, out var configuration, out var missingField))
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility skipped: required float config '{missingField}' was not found.");
                return;
            }

            var replacement = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(FireProjectileBurstPrefix));
            // Default text for the case where the replacement method itself is null, because then
            // TryReplacePatch never runs to set the out value.
            string replacementFailure = "the InteropFixes replacement prefix was not found.";
            if (replacement is null || !TryReplacePatch(harmony, original, external, replacement, HarmonyPatchType.Prefix, out replacementFailure))
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility skipped: {replacementFailure}");
                return;
            }

            // Assigned only after the swap succeeded; a failed swap leaves both fields null so a
            // later TryInstall can retry.
            _projectileConfiguration = configuration;
            _projectileReplacement = new PatchReplacement(original, external, HarmonyPatchType.Prefix);
            InteropFixesPlugin.ModLogger.LogInfo($"Installed MagicPlugin FireProjectileBurst compatibility for MagicPlugin {version}.");
        }

        private static void TryInstallTeleportPatch(Harmony harmony, Assembly magicAssembly, string version)
        {
            if (_teleportReplacement != null) { return; }

            // The three-parameter overload is named explicitly so reflection cannot match a
            // different TeleportTo overload.
            var original = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.TeleportTo), new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
            // The postfix must be static, void, and take the Player plus Vector3 and Quaternion by
            // reference, matching the parameters TeleportToPostfix declares.
            var target = magicAssembly.GetType(PlayerPatchTypeName, throwOnError: false)?
                .GetMethod("TeleportTo_Postfix", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() }, null);
            if (original is null || target is null || target.ReturnType != typeof(void))
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin teleport compatibility skipped: the expected Player.TeleportTo patch structure was not found.");
                return;
            }

            var external = FindOwnedPatch(original, HarmonyPatchType.Postfix, target);
            if (external is null || !HasExpectedOwnedPatchSet(original, HarmonyPatchType.Postfix, target))
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin teleport compatibility skipped: the complete MagicPlugin TeleportTo patch set did not match.");
                return;
            }
            if (!MagicPatchContract.Matches(target, MagicPatchContract.TeleportContract, out var contractFailure))
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility skipped: {contractFailure}");
                return;
            }

            AccessTools.FieldRef<Character, ZNetView> characterNView;
            AccessTools.FieldRef<Tameable, MonsterAI> tameableMonsterAi;
            // FieldRefAccess throws when the field is missing or mistyped; catching it here skips
            // the capability before anything is unpatched.
            try
            {
                characterNView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
                tameableMonsterAi = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility skipped: required Valheim field accessors could not be created ({ex.Message}).");
                return;
            }

            var replacement = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(TeleportToPostfix));
            string replacementFailure = "the InteropFixes replacement postfix was not found.";
            // The accessors are published before patching because the postfix could run as soon as
            // Patch returns; they are cleared again on failure.
            _characterNViewAccessor = characterNView;
            _tameableMonsterAiAccessor = tameableMonsterAi;
            if (replacement is null || !TryReplacePatch(harmony, original, external, replacement, HarmonyPatchType.Postfix, out replacementFailure))
            {
                _characterNViewAccessor = null;
                _tameableMonsterAiAccessor = null;
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility skipped: {replacementFailure}");
                return;
            }

            _teleportReplacement = new PatchReplacement(original, external, HarmonyPatchType.Postfix);
            InteropFixesPlugin.ModLogger.LogInfo($"Installed MagicPlugin safe teleport compatibility for MagicPlugin {version}.");
        }

        /// <summary>
        /// Unlike the two swaps, this one adds a prefix to the other plugin's own Update and
        /// removes nothing.
        /// </summary>
        private static void TryInstallRegistryGuard(Harmony harmony, Assembly magicAssembly, string version)
        {
            if (_registryGuardInstalled) { return; }

            // Looks for an instance Update with no parameters, public or not, on the plugin type.
            var original = magicAssembly.GetType(PluginTypeName, throwOnError: false)?
                .GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            var replacement = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(MagicPluginUpdatePrefix));
            if (original is null || original.ReturnType != typeof(void) || replacement is null)
            {
                InteropFixesPlugin.ModLogger.LogWarning("MagicPlugin Character registry guard skipped: MagicPlugin.Plugin.Update did not match the expected structure.");
                return;
            }

            try
            {
                // Priority.First puts this prefix ahead of other prefixes on that Update, so the
                // list is pruned before they run.
                harmony.Patch(original, prefix: new HarmonyMethod(replacement) { priority = Priority.First });
                _registryGuardInstalled = true;
                InteropFixesPlugin.ModLogger.LogInfo($"Installed MagicPlugin Character registry guard for MagicPlugin {version}.");
            }
            catch (Exception ex)
            {
                // Removes this prefix in case the failing Patch call had already applied it,
                // leaving Update as it was.
                harmony.Unpatch(original, replacement);
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin Character registry guard skipped after a patching failure: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony fills __instance and the private fields m_character and m_weapon through the
        /// triple-underscore parameter names. It always returns true, so FireProjectileBurst runs,
        /// and an exception in the adjustments is logged once and never reaches the game.
        /// </summary>
        private static bool FireProjectileBurstPrefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                var configuration = _projectileConfiguration;
                if (configuration != null)
                {
                    ApplyFireProjectileBurstAdjustments(__instance, ___m_character, ___m_weapon, configuration);
                }
            }
            catch (Exception ex)
            {
                if (!_reportedProjectileRuntimeError)
                {
                    _reportedProjectileRuntimeError = true;
                    InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility failed while applying an adjustment: {ex.Message}");
                }
            }

            return true;
        }

        /// <summary>
        /// Changes the attack and projectile objects just before the burst fires; anything that is
        /// not a player with an ElementalMagic weapon returns early untouched.
        /// </summary>
        private static void ApplyFireProjectileBurstAdjustments(
            Attack attack,
            Humanoid character,
            ItemDrop.ItemData weapon,
            ProjectileConfiguration configuration)
        {
            if (attack is null || character is not Player player) { return; }
            var weaponData = weapon?.m_shared;
            if (weaponData is null || weaponData.m_skillType != Skills.SkillType.ElementalMagic) { return; }

            var name = weaponData.m_name ?? "";
            // Weapons whose name ends in "scepter" (ordinal), contains flamestaff or thunderstaff,
            // or whose ammo type contains ammo_spells are left alone, as is one specific secondary
            // projectile below.
            if (name.EndsWith("scepter", StringComparison.Ordinal) ||
                name.Contains("flamestaff") || name.Contains("thunderstaff") ||
                (weaponData.m_ammoType?.Contains("ammo_spells") ?? false)) { return; }
            var secondaryProjectile = weaponData.m_secondaryAttack?.m_attackProjectile;
            if (secondaryProjectile != null && secondaryProjectile.name == "BDS_DvergerStaffFire_clusterbomb_projectile") { return; }

            // These two weapon names get fixed values instead of the config: velocity times 1.2
            // (40 becomes 48) and both accuracy fields set to zero by multiplying by 0.
            if (name == "$bmp_arcticstaff" || name == "$item_stafficeshards")
            {
                attack.m_projectileVel *= 1.2f;
                attack.m_projectileVelMin *= 1.2f;
                attack.m_projectileAccuracy *= 0f;
                attack.m_projectileAccuracyMin *= 0f;
            }
            else
            {
                // The other staffs scale by the config values read now, so a MagicVelocity of 1.5
                // turns a velocity of 20 into 30.
                attack.m_projectileVel *= configuration.MagicVelocity.Value;
                attack.m_projectileVelMin *= configuration.MagicVelocity.Value;
                attack.m_projectileAccuracy *= configuration.MagicAccuracy.Value;
                attack.m_projectileAccuracyMin *= configuration.MagicAccuracy.Value;
            }

            var projectilePrefab = attack.m_attackProjectile;
            // Unity's bool conversion also treats a destroyed object as absent.
            if (!projectilePrefab) { return; }
            var projectileName = projectilePrefab.name ?? "";
            // The staff checks run against a lowercased name, while the two heritage checks below
            // compare the original name exactly.
            var lowerName = projectileName.ToLowerInvariant();
            var skillFactor = player.GetSkillFactor(Skills.SkillType.ElementalMagic);

            // These are independent ifs, so a name matching several keys has each applied in turn
            // and the last one sets m_aoe.
            if (lowerName.Contains("surtlingstaff"))
            {
                ApplyProjectileAoe(projectilePrefab, configuration.SurtlingStaffAoe, skillFactor);
            }
            if (lowerName.Contains("eikthyrsstaff"))
            {
                ApplyProjectileAoe(projectilePrefab, configuration.EikthyrStaffAoe, skillFactor);
            }
            if (lowerName.Contains("lightningstaff"))
            {
                ApplyProjectileAoe(projectilePrefab, configuration.LightningStaffAoe, skillFactor);
            }
            if (lowerName.Contains("poisonstaff"))
            {
                ApplyProjectileAoe(projectilePrefab, configuration.PoisonStaffAoe, skillFactor);
            }
            if (lowerName.Contains("arcticstaff"))
            {
                ApplyProjectileAoe(projectilePrefab, configuration.ArcticStaffAoe, skillFactor);
            }

            if (projectileName == "bmp_modersheritage_projectile")
            {
                ApplyModersHeritage(projectilePrefab, skillFactor, configuration);
            }
            if (projectileName == "bmp_yagluthsheritage_projectile")
            {
                ApplyYagluthsHeritage(projectilePrefab, skillFactor, configuration);
            }
        }

        /// <summary>
        /// Sets m_aoe to the config value plus twice the skill factor: a config of 3 and a factor
        /// of 0.5 give 4. It writes to the Projectile component on the object that
        /// m_attackProjectile references.
        /// </summary>
        private static void ApplyProjectileAoe(
            GameObject projectilePrefab,
            ConfigEntry<float> aoeConfig,
            float elementalSkillFactor)
        {
            var projectile = projectilePrefab.GetComponent<Projectile>();
            // A projectile object without a Projectile component is skipped silently.
            if (projectile)
            {
                projectile.m_aoe = aoeConfig.Value + 2f * elementalSkillFactor;
            }
        }

        /// <summary>
        /// Adjusts the projectile spawned on hit, not the fired one. Chop, pickaxe and pierce are
        /// set to the config values; frost is scaled by 1 plus the skill factor, so 20 frost at
        /// factor 0.5 becomes 30.
        /// </summary>
        private static void ApplyModersHeritage(
            GameObject projectilePrefab,
            float elementalSkillFactor,
            ProjectileConfiguration configuration)
        {
            var projectile = TryGetSpawnedProjectile(projectilePrefab);
            if (!projectile) { return; }

            projectile.m_aoe = configuration.ModersAoeRange.Value + 2f * elementalSkillFactor;
            projectile.m_damage.m_chop = configuration.ModersChopDamage.Value;
            projectile.m_damage.m_frost = configuration.ModersFrostDamage.Value * (1f + elementalSkillFactor);
            projectile.m_damage.m_pickaxe = configuration.ModersPickaxeDamage.Value;
            projectile.m_damage.m_pierce = configuration.ModersPierceDamage.Value;
        }

        /// <summary>
        /// Same approach as ApplyModersHeritage: blunt, chop and pickaxe come straight from config,
        /// and fire is scaled by 1 plus the skill factor (10 at factor 1 becomes 20).
        /// </summary>
        private static void ApplyYagluthsHeritage(
            GameObject projectilePrefab,
            float elementalSkillFactor,
            ProjectileConfiguration configuration)
        {
            var projectile = TryGetSpawnedProjectile(projectilePrefab);
            if (!projectile) { return; }

            projectile.m_aoe = configuration.YagluthAoeRange.Value + 2f * elementalSkillFactor;
            projectile.m_damage.m_blunt = configuration.YagluthBluntDamage.Value;
            projectile.m_damage.m_chop = configuration.YagluthChopDamage.Value;
            projectile.m_damage.m_fire = configuration.YagluthFireDamage.Value * (1f + elementalSkillFactor);
            projectile.m_damage.m_pickaxe = configuration.YagluthPickaxeDamage.Value;
        }

        /// <summary>
        /// Follows Projectile, then m_spawnOnHit, then SpawnAbility, then the first entry of
        /// m_spawnPrefab, then its Projectile. It returns null at any missing link or an empty
        /// array; only index 0 is ever used.
        /// </summary>
        private static Projectile TryGetSpawnedProjectile(GameObject projectilePrefab)
        {
            return projectilePrefab
                .GetComponent<Projectile>()?
                .m_spawnOnHit?
                .GetComponent<SpawnAbility>()?
                .m_spawnPrefab is { Length: > 0 } spawnedPrefabs
                    ? spawnedPrefabs[0]?.GetComponent<Projectile>()
                    : null;
        }

        /// <summary>
        /// __result is TeleportTo's return value; when it is false no teleport began, so no summon
        /// is moved.
        /// </summary>
        private static void TeleportToPostfix(Player __instance, ref Vector3 pos, ref Quaternion rot, bool __result)
        {
            if (!__result) { return; }

            try
            {
                // Exceptions are caught so a bad summon cannot break the teleport; only the first
                // is logged.
                TeleportFollowingMagicSummons(__instance, pos, rot);
            }
            catch (Exception ex)
            {
                if (!_reportedTeleportRuntimeError)
                {
                    _reportedTeleportRuntimeError = true;
                    InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility failed while moving followed summons: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Puts every matching summon on one point, one unit ahead of the destination along the
        /// player's current forward vector, and gives all of them the destination rotation.
        /// </summary>
        private static void TeleportFollowingMagicSummons(Player player, Vector3 position, Quaternion rotation)
        {
            if (!player) { return; }

            var owner = player.gameObject;
            if (!owner) { return; }

            var followPosition = position + player.transform.forward;
            // The list is only read here, by index, so nothing is removed during the loop.
            var characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                var character = characters[i];
                if (!IsFollowedMagicSummon(character, owner)) { continue; }

                var transform = character.transform;
                transform.position = followPosition;
                transform.rotation = rotation;
            }
        }

        /// <summary>
        /// True only for a live character with a valid ZNetView whose object name starts with
        /// "BMP_" (ordinal), is tamed, and whose MonsterAI follow target is this owner.
        /// </summary>
        private static bool IsFollowedMagicSummon(Character character, GameObject owner)
        {
            if (!character || !character.gameObject) { return false; }
            var nviewAccessor = _characterNViewAccessor;
            // A null accessor means teleport support is not installed or was reset, so nothing
            // counts as a summon.
            if (nviewAccessor is null) { return false; }

            var nview = nviewAccessor(character);
            if (!nview || !nview.IsValid()) { return false; }

            if (!(character.gameObject.name ?? "").StartsWith("BMP_", StringComparison.Ordinal) ||
                !character.IsTamed())
            {
                return false;
            }

            var tameable = character.GetComponent<Tameable>();
            var tameableAccessor = _tameableMonsterAiAccessor;
            // With no Tameable or no accessor, monsterAi stays null, so the comparison below is
            // null == owner and is false for a live owner.
            var monsterAi = tameable && tameableAccessor is not null
                ? tameableAccessor(tameable)
                : null;
            return (monsterAi ? monsterAi.GetFollowTarget() : null) == owner;
        }

        /// <summary>
        /// Runs before every call of the other plugin's Update. It walks the list backward so
        /// RemoveAt(i) never shifts an element that has not been checked yet.
        /// </summary>
        private static void MagicPluginUpdatePrefix()
        {
            try
            {
                var characters = Character.GetAllCharacters();
                for (int i = characters.Count - 1; i >= 0; i--)
                {
                    var character = characters[i];
                    // Unity's overloaded != and bool conversion both treat a destroyed Character
                    // as null, so only live characters are kept.
                    if (character != null && character) { continue; }

                    characters.RemoveAt(i);
                    // A plain reference test: a destroyed object that still exists as a managed
                    // object gets its HUD entry removed, while a true null skips that step.
                    if (character is not null) { TryRemoveCharacterHud(character); }
                }
            }
            catch (Exception ex)
            {
                ReportRegistryRuntimeError(ex);
            }
        }

        /// <summary>
        /// HUD removal has its own try so one failure does not stop pruning; unlike the one-shot
        /// warning, every failure is logged at debug level.
        /// </summary>
        private static void TryRemoveCharacterHud(Character character)
        {
            try
            {
                if (EnemyHud.instance)
                {
                    EnemyHud.instance.RemoveCharacterHud(character);
                }
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogDebug($"Failed to repair a removed MagicPlugin Character HUD reference: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs only the first pruning failure until a reset clears the flag.
        /// </summary>
        private static void ReportRegistryRuntimeError(Exception ex)
        {
            if (_reportedRegistryRuntimeError) { return; }
            _reportedRegistryRuntimeError = true;
            InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin Character registry guard failed while pruning stale references: {ex.Message}");
        }

        /// <summary>
        /// Scans all four patch kinds and counts only patches owned by MagicPluginGuid. Any owned
        /// patch of another kind or method returns false, and the total must be exactly one. For
        /// example, an owned prefix plus an owned transpiler fails, while patches from other owners
        /// are ignored.
        /// </summary>
        private static bool HasExpectedOwnedPatchSet(MethodBase original, HarmonyPatchType expectedType, MethodInfo expectedMethod)
        {
            var patchInfo = Harmony.GetPatchInfo(original);
            // A method with no Harmony patches has no patch info, which counts as no match.
            if (patchInfo is null) { return false; }

            int ownedPatchCount = 0;
            foreach (var group in new[]
            {
                (HarmonyPatchType.Prefix, patchInfo.Prefixes),
                (HarmonyPatchType.Postfix, patchInfo.Postfixes),
                (HarmonyPatchType.Transpiler, patchInfo.Transpilers),
                (HarmonyPatchType.Finalizer, patchInfo.Finalizers)
            })
            {
                foreach (var patch in group.Item2)
                {
                    if (patch.owner != InteropFixesPlugin.MagicPluginGuid) { continue; }
                    if (group.Item1 != expectedType || !IsSameMethod(patch.PatchMethod, expectedMethod))
                    {
                        return false;
                    }
                    ownedPatchCount++;
                }
            }

            return ownedPatchCount == 1;
        }

        /// <summary>
        /// Searches only prefixes or postfixes; any type other than Prefix falls to the postfix
        /// list. Returns the first entry owned by MagicPluginGuid whose method matches.
        /// </summary>
        private static Patch FindOwnedPatch(MethodBase original, HarmonyPatchType patchType, MethodInfo expectedMethod)
        {
            var patchInfo = Harmony.GetPatchInfo(original);
            if (patchInfo is null) { return null; }

            var patches = patchType == HarmonyPatchType.Prefix ? patchInfo.Prefixes : patchInfo.Postfixes;
            foreach (var patch in patches)
            {
                if (patch.owner == InteropFixesPlugin.MagicPluginGuid && IsSameMethod(patch.PatchMethod, expectedMethod))
                {
                    return patch;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the external patch by its method, checks the patch list to confirm it is gone,
        /// then adds the replacement with the same priority, before and after lists so its order
        /// among other patches is kept.
        /// </summary>
        private static bool TryReplacePatch(
            Harmony harmony,
            MethodInfo original,
            Patch externalPatch,
            MethodInfo replacement,
            HarmonyPatchType patchType,
            out string failure)
        {
            bool externalRemoved = false;
            try
            {
                harmony.Unpatch(original, externalPatch.PatchMethod);
                // Success is judged by the patch list, not by Unpatch returning: the step fails if
                // an owned patch with that method is still listed.
                externalRemoved = FindOwnedPatch(original, patchType, externalPatch.PatchMethod) is null;
                if (!externalRemoved)
                {
                    failure = $"the exact external {patchType} could not be removed.";
                    return false;
                }

                var replacementPatch = new HarmonyMethod(replacement)
                {
                    priority = externalPatch.priority,
                    before = externalPatch.before,
                    after = externalPatch.after
                };

                if (patchType == HarmonyPatchType.Prefix)
                {
                    harmony.Patch(original, prefix: replacementPatch);
                }
                else
                {
                    harmony.Patch(original, postfix: replacementPatch);
                }

                failure = "";
                return true;
            }
            catch (Exception ex)
            {
                // Remove any replacement that the failing Patch call may have completed before trying to restore the exact external one.
                try { harmony.Unpatch(original, replacement); }
                catch { }
                // The external patch is re-added only if it had been confirmed removed; if Unpatch
                // itself threw, externalRemoved is still false and the patch was never taken off.
                bool restored = !externalRemoved || TryRestoreExternalPatch(original, externalPatch, patchType);
                failure = $"patch replacement failed ({ex.Message}).";
                if (!restored) { failure += " The original MagicPlugin patch could not be restored."; }
                return false;
            }
        }

        /// <summary>
        /// Re-adds the external method through a Harmony instance created with the patch's original
        /// owner ID, so FindOwnedPatch sees it as owned again. Success is judged by the patch list:
        /// a throwing Patch still counts as success if the patch shows up, and that case is logged
        /// as a warning.
        /// </summary>
        private static bool TryRestoreExternalPatch(MethodInfo original, Patch externalPatch, HarmonyPatchType patchType)
        {
            Exception patchFailure = null;
            try
            {
                var restoredPatch = new HarmonyMethod(externalPatch.PatchMethod)
                {
                    priority = externalPatch.priority,
                    before = externalPatch.before,
                    after = externalPatch.after
                };
                var owner = new Harmony(externalPatch.owner);
                if (patchType == HarmonyPatchType.Prefix)
                {
                    owner.Patch(original, prefix: restoredPatch);
                }
                else
                {
                    owner.Patch(original, postfix: restoredPatch);
                }
            }
            catch (Exception ex)
            {
                patchFailure = ex;
            }

            try
            {
                if (FindOwnedPatch(original, patchType, externalPatch.PatchMethod) is not null)
                {
                    if (patchFailure != null) { InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin patch restoration reported an error, but the exact {patchType} was found in the Harmony patch inventory: {patchFailure.Message}"); }
                    return true;
                }
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogError($"Could not verify the restored MagicPlugin {patchType} on {original.DeclaringType?.FullName}.{original.Name}: {ex}");
                return false;
            }
            // Reached when the patch is absent after restoring; any exception from the Patch
            // attempt is added to the error.
            InteropFixesPlugin.ModLogger.LogError($"The restored MagicPlugin {patchType} on {original.DeclaringType?.FullName}.{original.Name} was not found in the Harmony patch inventory.{(patchFailure is null ? string.Empty : $" Restoration also reported: {patchFailure}")}");
            return false;
        }

        /// <summary>
        /// A null record needs nothing and returns true. A patch that is already present again is
        /// left alone and also returns true, so nothing is added twice.
        /// </summary>
        private static bool RestoreExternalPatch(PatchReplacement replacement)
        {
            if (replacement is null) { return true; }

            try
            {
                if (FindOwnedPatch(replacement.Original, replacement.PatchType, replacement.ExternalPatch.PatchMethod) is null)
                {
                    return TryRestoreExternalPatch(replacement.Original, replacement.ExternalPatch, replacement.PatchType);
                }
                return true;
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogError($"Failed to restore a replaced MagicPlugin patch while InteropFixes was shutting down: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Turns any exception from an install delegate into a warning, so the calls in TryInstall
        /// stay independent.
        /// </summary>
        private static void TryInstallCapability(string capability, Action install)
        {
            try
            {
                install();
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogWarning($"MagicPlugin {capability} skipped after a structural probe failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Two MethodInfo objects for the same method may not compare equal, for example when
        /// reflected through different types. The fallback compares module and metadata token, and
        /// any exception counts as not the same.
        /// </summary>
        private static bool IsSameMethod(MethodInfo left, MethodInfo right)
        {
            if (ReferenceEquals(left, right) || left.Equals(right)) { return true; }

            try
            {
                return left.Module.Equals(right.Module) && left.MetadataToken == right.MetadataToken;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first assembly, in GetAssemblies order, that defines the full type name, or
        /// null.
        /// </summary>
        private static Assembly FindAssemblyWithType(string fullTypeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetType(fullTypeName, throwOnError: false) != null) { return assembly; }
            }
            return null;
        }

        /// <summary>
        /// Holds the ConfigEntry objects rather than their values, so each shot reads .Value and
        /// picks up config changes made at runtime.
        /// </summary>
        private sealed class ProjectileConfiguration
        {
            private ProjectileConfiguration(
                ConfigEntry<float> magicVelocity,
                ConfigEntry<float> magicAccuracy,
                ConfigEntry<float> surtlingStaffAoe,
                ConfigEntry<float> eikthyrStaffAoe,
                ConfigEntry<float> lightningStaffAoe,
                ConfigEntry<float> poisonStaffAoe,
                ConfigEntry<float> arcticStaffAoe,
                ConfigEntry<float> modersAoeRange,
                ConfigEntry<float> modersChopDamage,
                ConfigEntry<float> modersFrostDamage,
                ConfigEntry<float> modersPickaxeDamage,
                ConfigEntry<float> modersPierceDamage,
                ConfigEntry<float> yagluthAoeRange,
                ConfigEntry<float> yagluthBluntDamage,
                ConfigEntry<float> yagluthChopDamage,
                ConfigEntry<float> yagluthFireDamage,
                ConfigEntry<float> yagluthPickaxeDamage)
            {
                MagicVelocity = magicVelocity;
                MagicAccuracy = magicAccuracy;
                SurtlingStaffAoe = surtlingStaffAoe;
                EikthyrStaffAoe = eikthyrStaffAoe;
                LightningStaffAoe = lightningStaffAoe;
                PoisonStaffAoe = poisonStaffAoe;
                ArcticStaffAoe = arcticStaffAoe;
                ModersAoeRange = modersAoeRange;
                ModersChopDamage = modersChopDamage;
                ModersFrostDamage = modersFrostDamage;
                ModersPickaxeDamage = modersPickaxeDamage;
                ModersPierceDamage = modersPierceDamage;
                YagluthAoeRange = yagluthAoeRange;
                YagluthBluntDamage = yagluthBluntDamage;
                YagluthChopDamage = yagluthChopDamage;
                YagluthFireDamage = yagluthFireDamage;
                YagluthPickaxeDamage = yagluthPickaxeDamage;
            }

            internal ConfigEntry<float> MagicVelocity { get; }
            internal ConfigEntry<float> MagicAccuracy { get; }
            internal ConfigEntry<float> SurtlingStaffAoe { get; }
            internal ConfigEntry<float> EikthyrStaffAoe { get; }
            internal ConfigEntry<float> LightningStaffAoe { get; }
            internal ConfigEntry<float> PoisonStaffAoe { get; }
            internal ConfigEntry<float> ArcticStaffAoe { get; }
            internal ConfigEntry<float> ModersAoeRange { get; }
            internal ConfigEntry<float> ModersChopDamage { get; }
            internal ConfigEntry<float> ModersFrostDamage { get; }
            internal ConfigEntry<float> ModersPickaxeDamage { get; }
            internal ConfigEntry<float> ModersPierceDamage { get; }
            internal ConfigEntry<float> YagluthAoeRange { get; }
            internal ConfigEntry<float> YagluthBluntDamage { get; }
            internal ConfigEntry<float> YagluthChopDamage { get; }
            internal ConfigEntry<float> YagluthFireDamage { get; }
            internal ConfigEntry<float> YagluthPickaxeDamage { get; }

            /// <summary>
            /// missingField is updated step by step: first it names a missing type, then each
            /// TryGetFloatConfig replaces it with the qualified field name. Because &amp;&amp;
            /// stops at the first failure, a missing _poisonStaffAOE reports
            /// MagicPlugin.Functions.ConfigSetup._poisonStaffAOE. The first two fields come from
            /// the plugin type, the rest from the config type.
            /// </summary>
            internal static bool TryCreate(Type pluginType, Type configType, out ProjectileConfiguration configuration, out string missingField)
            {
                configuration = null;
                missingField = PluginTypeName;
                if (pluginType is null) { return false; }
                missingField = ConfigTypeName;
                if (configType is null) { return false; }
                if (TryGetFloatConfig(pluginType, "_magicVelocity", out var magicVelocity, out missingField) &&
                    TryGetFloatConfig(pluginType, "_magciAccuracy", out var magicAccuracy, out missingField) &&
                    TryGetFloatConfig(configType, "_surtlingStaffAOE", out var surtlingStaffAoe, out missingField) &&
                    TryGetFloatConfig(configType, "_eikthyrStaffAOE", out var eikthyrStaffAoe, out missingField) &&
                    TryGetFloatConfig(configType, "_lightningStaffAOE", out var lightningStaffAoe, out missingField) &&
                    TryGetFloatConfig(configType, "_poisonStaffAOE", out var poisonStaffAoe, out missingField) &&
                    TryGetFloatConfig(configType, "_arcticStaffAOE", out var arcticStaffAoe, out missingField) &&
                    TryGetFloatConfig(configType, "_modersAoeRange", out var modersAoeRange, out missingField) &&
                    TryGetFloatConfig(configType, "_modersChopDamage", out var modersChopDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_modersFrostDamage", out var modersFrostDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_modersPickaxeDamage", out var modersPickaxeDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_modersPierceDamage", out var modersPierceDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_yagluthAoeRange", out var yagluthAoeRange, out missingField) &&
                    TryGetFloatConfig(configType, "_yagluthBluntDamage", out var yagluthBluntDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_yagluthChopDamage", out var yagluthChopDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_yagluthFireDamage", out var yagluthFireDamage, out missingField) &&
                    TryGetFloatConfig(configType, "_yagluthPickaxeDamage", out var yagluthPickaxeDamage, out missingField))
                {
                    configuration = new ProjectileConfiguration(
                        magicVelocity,
                        magicAccuracy,
                        surtlingStaffAoe,
                        eikthyrStaffAoe,
                        lightningStaffAoe,
                        poisonStaffAoe,
                        arcticStaffAoe,
                        modersAoeRange,
                        modersChopDamage,
                        modersFrostDamage,
                        modersPickaxeDamage,
                        modersPierceDamage,
                        yagluthAoeRange,
                        yagluthBluntDamage,
                        yagluthChopDamage,
                        yagluthFireDamage,
                        yagluthPickaxeDamage);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The field must be static, declared exactly as ConfigEntry&lt;float&gt;, and hold a
            /// non-null value right now. A field that is still null fails just like a missing one.
            /// </summary>
            private static bool TryGetFloatConfig(Type ownerType, string fieldName, out ConfigEntry<float> entry, out string missingField)
            {
                missingField = ownerType.FullName + "." + fieldName;
                if (AccessTools.Field(ownerType, fieldName) is { IsStatic: true, FieldType: Type fieldType } field &&
                    fieldType == typeof(ConfigEntry<float>) &&
                    field.GetValue(null) is ConfigEntry<float> configEntry)
                {
                    entry = configEntry;
                    return true;
                }

                entry = null;
                return false;
            }
        }

        /// <summary>
        /// Immutable record of one swap: the patched method, the external Patch that was removed
        /// (with its owner, priority and ordering), and whether it was a prefix or a postfix.
        /// </summary>
        private sealed class PatchReplacement
        {
            internal PatchReplacement(MethodInfo original, Patch externalPatch, HarmonyPatchType patchType)
            {
                Original = original;
                ExternalPatch = externalPatch;
                PatchType = patchType;
            }

            internal MethodInfo Original { get; }
            internal Patch ExternalPatch { get; }
            internal HarmonyPatchType PatchType { get; }
        }

    }
}
