/*
 * Checks the MagicPlugin compatibility module of InteropFixes against MagicPlugin's patches: the
 * guard on the game's character list, the refusal to replace a MagicPlugin patch whose body or
 * helpers differ from the expected contract, the projectile adjustments read from MagicPlugin's
 * live config, the move of following summons on teleport, and the return of a replaced patch to
 * its owner on quit. Private members of MagicPluginCompatibility are reached by reflection through
 * Call and Set, and static accessors the module normally fills are set by hand where a test needs
 * them. Dispose clears the static character list and ZDOMan.instance that tests leave behind.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MagicPlugin.Functions;
using UnityEngine;
using Xunit;
using Plugin = MagicPlugin.Plugin;

namespace InteropFixes.Tests;

public sealed class MagicPluginTests : PluginTest
{
    private const string Owner = "blacks7ar.MagicPlugin";
    private static readonly Type Compat = typeof(MagicPluginCompatibility);
    private static readonly MethodInfo Burst = AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst");
    private static readonly MethodInfo Teleport = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.TeleportTo));

    /// <summary>
    /// AccessTools searches non-public members too, so private static methods of the module can be
    /// invoked by name.
    /// </summary>
    private static object Call(string method, params object[] args) => AccessTools.Method(Compat, method).Invoke(null, args);
    private static void Set(string field, object value) => AccessTools.Field(Compat, field).SetValue(null, value);
    /// <summary>
    /// T is added last, after the listed components, so their Awake has already run when T wakes.
    /// </summary>
    private static T Make<T>(string name, params Type[] parts) => new GameObject(name, parts.Append(typeof(T)).ToArray()).GetComponent<T>();
    /// <summary>
    /// Throws for a method never patched, since GetPatchInfo then gives null.
    /// </summary>
    private static Patch[] Hooks(MethodBase method) => Harmony.GetPatchInfo(method).Prefixes.Concat(Harmony.GetPatchInfo(method).Postfixes).ToArray();
    /// <summary>
    /// Empty prefix used as another owner's patch in the contract test.
    /// </summary>
    private static void Hook() { }

    private InteropFixes.Example.Host StartBoth() => Start(typeof(Plugin), typeof(InteropFixesPlugin));

    public override void Dispose()
    {
        base.Dispose();
        // Destroyed characters compare equal to null in Unity and are pruned here; clearing
        // ZDOMan.instance means later ZNetViews get no ZDO, as Awake returns early without it.
        Character.GetAllCharacters().RemoveAll(c => !c);
        ZDOMan.instance = null;
    }

    [Fact]
    public void RegistryGuardPrunesDestroyedCharactersBeforeMagicPluginUpdate()
    {
        StartBoth();
        Assert.Contains("Installed MagicPlugin Character registry guard for MagicPlugin 2.1.9.", Lines(LogLevel.Info));
        var hud = Make<EnemyHud>("EnemyHud");
        var character = Make<Character>("Greyling");
        var entry = new GameObject("hud");
        hud.m_huds[character] = entry;
        // Unity defers Destroy to the end of the frame, so the character and its HUD entry still
        // exist until Host.Frames runs.
        UnityEngine.Object.Destroy(character.gameObject);
        // A stale reference and a null entry left in the game's list.
        var all = Character.GetAllCharacters();
        all.Add(character);
        all.Add(null);

        Host.Frames();

        // The guard removed the stale and null entries, the HUD dropped its destroyed character,
        // and the entry GameObject is destroyed, which Unity's bool check shows as false.
        Assert.Empty(all);
        Assert.Empty(hud.m_huds);
        Assert.False(entry);
    }

    [Fact]
    public void ContractsRefuseTheStandInsPatchesAndHookedTargets()
    {
        StartBoth();
        // The MagicPlugin patches here do not match the module's contracts, so for both targets it
        // logs the skip, keeps MagicPlugin's patch and adds none of its own.
        foreach (var (method, hook, job) in new[] { (Burst, "FireProjectileBurst_Prefix", "projectile"), (Teleport, "TeleportTo_Postfix", "teleport") })
        {
            Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith($"MagicPlugin {job} compatibility skipped: the {hook} body/helper contract changed (")
                && l.EndsWith("); its original MagicPlugin patch is retained"));
            Assert.Contains(Hooks(method), p => p.owner == Owner && p.PatchMethod.Name == hook);
            Assert.DoesNotContain(Hooks(method), p => p.PatchMethod.DeclaringType == Compat);
        }

        var target = AccessTools.Method(typeof(MagicPlugin.Patches.PlayerPatch), "TeleportTo_Postfix");
        var other = new Harmony("someone.else");
        // A prefix from another Harmony owner on MagicPlugin's patch method itself makes that body
        // unreadable as a contract.
        other.Patch(target, prefix: new HarmonyMethod(typeof(MagicPluginTests), nameof(Hook)));
        try
        {
            Assert.Throws<InvalidOperationException>(() => MagicPatchContract.Fingerprint(target));
            Assert.False(MagicPatchContract.Matches(target, MagicPatchContract.TeleportContract, out string failure));
            Assert.Contains("contract could not be read (The replaced method or a reachable helper already has Harmony hooks)", failure);
        }
        finally
        {
            // Unpatched in finally so the foreign prefix does not reach other tests.
            other.UnpatchSelf();
        }
    }

    [Fact]
    public void ProjectileAdjustmentFollowsTheLiveSettings()
    {
        StartBoth();
        // TryCreate(plugin type, config type, out configuration, out missing field): the out
        // values land in args[2] and args[3].
        var tryCreate = Compat.GetNestedType("ProjectileConfiguration", BindingFlags.NonPublic)!.GetMethod("TryCreate", BindingFlags.Static | BindingFlags.NonPublic)!;
        object[] args = { typeof(Plugin), typeof(ConfigSetup), null, null };
        Assert.True((bool)tryCreate.Invoke(null, args)!);
        object configuration = args[2];
        object[] missing = { typeof(Plugin), typeof(ConfigSetup), null, null };
        var last = ConfigSetup._yagluthPickaxeDamage;
        // Nulling one config field makes TryCreate fail and name that field; it is put back at
        // once for the rest of the test.
        ConfigSetup._yagluthPickaxeDamage = null;
        Assert.False((bool)tryCreate.Invoke(null, missing)!);
        ConfigSetup._yagluthPickaxeDamage = last;
        Assert.Equal("MagicPlugin.Functions.ConfigSetup._yagluthPickaxeDamage", missing[3]);

        Plugin._magicVelocity.Value = 1.5f;
        Plugin._magciAccuracy.Value = 0.5f;
        float value = 1f;
        // Every ConfigSetup float gets its own value 1, 2, 3 and so on in reflection order, so a
        // field read in place of another gives a different number.
        foreach (var field in typeof(ConfigSetup).GetFields()) ((ConfigEntry<float>)field.GetValue(null)!).Value = value++;
        var player = Make<Player>("Player");
        player.m_skillFactors[Skills.SkillType.ElementalMagic] = 0.25f;
        // Builds a staff attack with the given name and skill, optionally edited, and runs the
        // adjustment on it, by the player unless another Humanoid is given.
        Attack Fire(string staff, GameObject projectile = null, Humanoid by = null, Action<ItemDrop.ItemData.SharedData> edit = null)
        {
            var attack = new Attack { m_attackProjectile = projectile };
            var weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_name = staff;
            weapon.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            edit?.Invoke(weapon.m_shared);
            Call("ApplyFireProjectileBurstAdjustments", attack, by ?? player, weapon, configuration);
            return attack;
        }
        float[] Aim(Attack a) => new[] { a.m_projectileVel, a.m_projectileVelMin, a.m_projectileAccuracy, a.m_projectileAccuracyMin };

        // Fireball: the untouched values 10, 2, 10, 20 scaled by velocity 1.5 and accuracy 0.5
        // give 15, 3, 5, 10.
        Assert.Equal(new[] { 15f, 3f, 5f, 10f }, Aim(Fire("$item_staff_fireball")));
        // Arctic and ice-shard staves: both velocities become 1.2 times the untouched ones and
        // both accuracies 0.
        Assert.All(new[] { "$bmp_arcticstaff", "$item_stafficeshards" }, s => Assert.Equal(new[] { 12f, 2.4f, 0f, 0f }, Aim(Fire(s))));
        // MagicPlugin's own named staves, fire ammo, the dverger cluster-bomb secondary, blood
        // magic and a Humanoid other than the player all keep 10, 2, 10, 20.
        Assert.All(new[]
        {
            Fire("$bmp_icescepter"), Fire("$bmp_flamestaff"), Fire("$bmp_thunderstaff"),
            Fire("$item_staff", edit: s => s.m_ammoType = "$ammo_spells_fire"),
            Fire("$item_staff", edit: s => s.m_secondaryAttack.m_attackProjectile = new GameObject("BDS_DvergerStaffFire_clusterbomb_projectile")),
            Fire("$item_staff", edit: s => s.m_skillType = Skills.SkillType.BloodMagic),
            Fire("$item_staff", by: Make<Humanoid>("Dverger"))
        }, a => Assert.Equal(new[] { 10f, 2f, 10f, 20f }, Aim(a)));

        foreach (var (name, aoe) in new[] { ("BMP_SurtlingStaff_projectile", ConfigSetup._surtlingStaffAOE), ("bmp_eikthyrsstaff_projectile", ConfigSetup._eikthyrStaffAOE),
            ("LightningStaff_bolt", ConfigSetup._lightningStaffAOE), ("poisonstaff_ball", ConfigSetup._poisonStaffAOE), ("BMP_ArcticStaff_Ice_Projectile", ConfigSetup._arcticStaffAOE) })
        {
            var projectile = Make<Projectile>(name);
            Fire("$item_staff", projectile.gameObject);
            // Each named projectile's m_aoe becomes its AOE setting plus 0.5.
            Assert.Equal(aoe.Value + 0.5f, projectile.m_aoe);
        }

        // The staff projectile spawns another through SpawnAbility on hit; the settings go to that
        // spawned projectile, which is returned.
        Projectile Heritage(string name)
        {
            var spawned = Make<Projectile>("spawned");
            var prefab = Make<Projectile>(name);
            prefab.m_spawnOnHit = Make<SpawnAbility>("spawner").gameObject;
            prefab.m_spawnOnHit.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { spawned.gameObject };
            Fire("$item_staff", prefab.gameObject);
            return spawned;
        }
        var moder = Heritage("bmp_modersheritage_projectile");
        // Moder's: range plus 0.5, chop, pickaxe and pierce as set, frost times 1.25.
        Assert.Equal(new[] { ConfigSetup._modersAoeRange.Value + 0.5f, ConfigSetup._modersChopDamage.Value, ConfigSetup._modersFrostDamage.Value * 1.25f, ConfigSetup._modersPickaxeDamage.Value, ConfigSetup._modersPierceDamage.Value },
            new[] { moder.m_aoe, moder.m_damage.m_chop, moder.m_damage.m_frost, moder.m_damage.m_pickaxe, moder.m_damage.m_pierce });
        var yagluth = Heritage("bmp_yagluthsheritage_projectile");
        // Yagluth's: range plus 0.5, blunt, chop and pickaxe as set, fire times 1.25.
        Assert.Equal(new[] { ConfigSetup._yagluthAoeRange.Value + 0.5f, ConfigSetup._yagluthBluntDamage.Value, ConfigSetup._yagluthChopDamage.Value, ConfigSetup._yagluthFireDamage.Value * 1.25f, ConfigSetup._yagluthPickaxeDamage.Value },
            new[] { yagluth.m_aoe, yagluth.m_damage.m_blunt, yagluth.m_damage.m_chop, yagluth.m_damage.m_fire, yagluth.m_damage.m_pickaxe });
    }

    [Fact]
    public void TeleportMovesOnlyTamedMagicSummonsThatFollowThePlayer()
    {
        StartBoth();
        // The module's accessors for the private m_nview and m_monsterAI are set by hand.
        Set("_characterNViewAccessor", AccessTools.FieldRefAccess<Character, ZNetView>("m_nview"));
        Set("_tameableMonsterAiAccessor", AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI"));
        // A ZDOMan for session 1, so each ZNetView below gets a ZDO owned by this peer.
        new ZDOMan(1L);
        var player = Make<Player>("Player");
        Character Summon(string name, bool tamed = true, bool follows = true, bool networked = true)
        {
            // Skip(1) drops ZNetView for a summon that is not networked.
            var parts = new[] { typeof(ZNetView), typeof(MonsterAI), typeof(Tameable) }.Skip(networked ? 0 : 1).ToArray();
            var summon = Make<Character>(name, parts);
            summon.m_tamed = tamed;
            if (follows) summon.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            return summon;
        }
        var wolf = Summon("BMP_Wolf");
        // Each fails one condition: a plain name, untamed, not following, or no ZNetView.
        var others = new[] { Summon("Wolf"), Summon("BMP_Wolf", tamed: false), Summon("BMP_Wolf", follows: false), Summon("BMP_Wolf", networked: false) };
        var pos = new Vector3(100f, 0f, 0f);
        var rot = Quaternion.Euler(0f, 180f, 0f);

        Call("TeleportToPostfix", player, pos, rot, false);
        // With the last argument false the wolf stays at the origin.
        Assert.Equal(Vector3.zero, wolf.transform.position);
        Call("TeleportToPostfix", player, pos, rot, true);

        // rot turns the player to face -z, so (100, 0, 1) is 1 m behind the player at the new
        // point.
        Assert.Equal(new Vector3(100f, 0f, 1f), wolf.transform.position);
        // Unity's == for quaternions allows for rounding, unlike Assert.Equal.
        Assert.True(rot == wolf.transform.rotation);
        Assert.All(others, c => Assert.Equal(Vector3.zero, c.transform.position));
    }

    [Fact]
    public void QuitPutsAReplacedPatchBackUnderItsOwnerAndLeavesNoHook()
    {
        StartBoth();
        var interop = Host.Plugin<InteropFixesPlugin>();
        // The Harmony instance the module patches MagicPlugin targets with.
        var harmony = (Harmony)AccessTools.Field(typeof(InteropFixesPlugin), "_magicHarmony").GetValue(interop)!;
        var external = Harmony.GetPatchInfo(Teleport).Postfixes.Single(p => p.owner == Owner);
        // TryReplacePatch(harmony, target, MagicPlugin's patch, replacement, kind, out failure);
        // the failure text becomes the assert's message.
        object[] args = { harmony, Teleport, external, AccessTools.Method(Compat, "TeleportToPostfix"), HarmonyPatchType.Postfix, null };
        Assert.True((bool)Call("TryReplacePatch", args), (string)args[5]);
        Assert.Equal(("zenritor.InteropFixes.MagicPlugin", "TeleportToPostfix"), Hooks(Teleport).Select(p => (p.owner, p.PatchMethod.Name)).Single());
        // Records the replacement as the module would, so shutdown knows which patch to put back.
        Set("_teleportReplacement", Activator.CreateInstance(Compat.GetNestedType("PatchReplacement", BindingFlags.NonPublic)!,
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { Teleport, external, HarmonyPatchType.Postfix }, null));

        // Destroying the plugin's object runs its shutdown.
        UnityEngine.Object.Destroy(interop.gameObject);

        Assert.False(HasHook("zenritor.InteropFixes.MagicPlugin"));
        Assert.Equal((Owner, "TeleportTo_Postfix"), Hooks(Teleport).Select(p => (p.owner, p.PatchMethod.Name)).Single());
        // The projectile target was never replaced and keeps MagicPlugin's prefix alone.
        Assert.Equal((Owner, "FireProjectileBurst_Prefix"), Hooks(Burst).Select(p => (p.owner, p.PatchMethod.Name)).Single());
        // MagicPlugin goes after InteropFixes and takes its patches, the restored one too, with it.
        Host.Quit();
        // No MagicPlugin patch is left after quitting.
        Assert.False(HasHook(Owner));
    }
}
