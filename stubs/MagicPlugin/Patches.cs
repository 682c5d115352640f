// Stand-in for the partner mod MagicPlugin (blacks7ar.MagicPlugin): its projectile prefix on
// Attack.FireProjectileBurst and its teleport postfix on Player.TeleportTo, in plain form.
using System;
using System.Linq;
using HarmonyLib;
using MagicPlugin.Functions;
using UnityEngine;

namespace MagicPlugin.Patches
{
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class AttackPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Character = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// A player's elemental staff shoots at the set velocity and accuracy (the arctic staff and
        /// ice shards 1.2x and without spread); staff projectiles get their AoE and the heritage
        /// staves' spawned projectiles their damage. Scepters, flame and thunder staves and spell
        /// ammo keep the game's values.
        /// </summary>
        [HarmonyPrefix]
        public static bool FireProjectileBurst_Prefix(Attack __instance)
        {
            ItemDrop.ItemData.SharedData shared = Weapon(__instance)?.m_shared;
            if (!(Character(__instance) is Player player) || shared == null || shared.m_skillType != Skills.SkillType.ElementalMagic) return true;
            string name = shared.m_name;
            if (name.EndsWith("scepter", StringComparison.Ordinal) || name.Contains("flamestaff") || name.Contains("thunderstaff")
                || shared.m_ammoType.Contains("ammo_spells")
                || shared.m_secondaryAttack.m_attackProjectile?.name == "BDS_DvergerStaffFire_clusterbomb_projectile") return true;

            bool ice = name == "$bmp_arcticstaff" || name == "$item_stafficeshards";
            float velocity = ice ? 1.2f : Plugin._magicVelocity.Value, accuracy = ice ? 0f : Plugin._magciAccuracy.Value;
            __instance.m_projectileVel *= velocity;
            __instance.m_projectileVelMin *= velocity;
            __instance.m_projectileAccuracy *= accuracy;
            __instance.m_projectileAccuracyMin *= accuracy;

            GameObject prefab = __instance.m_attackProjectile;
            if (!prefab) return true;
            Projectile projectile = prefab.GetComponent<Projectile>();
            float skill = player.GetSkillFactor(Skills.SkillType.ElementalMagic);
            string lower = prefab.name.ToLowerInvariant();
            foreach (var (key, aoe) in new[] { ("surtlingstaff", ConfigSetup._surtlingStaffAOE), ("eikthyrsstaff", ConfigSetup._eikthyrStaffAOE),
                ("lightningstaff", ConfigSetup._lightningStaffAOE), ("poisonstaff", ConfigSetup._poisonStaffAOE), ("arcticstaff", ConfigSetup._arcticStaffAOE) })
                if (lower.Contains(key) && projectile) projectile.m_aoe = aoe.Value + 2f * skill;

            Projectile spawned = projectile?.m_spawnOnHit?.GetComponent<SpawnAbility>()?.m_spawnPrefab.FirstOrDefault()?.GetComponent<Projectile>();
            if (!spawned) return true;
            if (prefab.name == "bmp_modersheritage_projectile")
            {
                spawned.m_aoe = ConfigSetup._modersAoeRange.Value + 2f * skill;
                spawned.m_damage.m_chop = ConfigSetup._modersChopDamage.Value;
                spawned.m_damage.m_frost = ConfigSetup._modersFrostDamage.Value * (1f + skill);
                spawned.m_damage.m_pickaxe = ConfigSetup._modersPickaxeDamage.Value;
                spawned.m_damage.m_pierce = ConfigSetup._modersPierceDamage.Value;
            }
            if (prefab.name == "bmp_yagluthsheritage_projectile")
            {
                spawned.m_aoe = ConfigSetup._yagluthAoeRange.Value + 2f * skill;
                spawned.m_damage.m_blunt = ConfigSetup._yagluthBluntDamage.Value;
                spawned.m_damage.m_chop = ConfigSetup._yagluthChopDamage.Value;
                spawned.m_damage.m_fire = ConfigSetup._yagluthFireDamage.Value * (1f + skill);
                spawned.m_damage.m_pickaxe = ConfigSetup._yagluthPickaxeDamage.Value;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    public static class PlayerPatch
    {
        /// <summary>The player's tamed summons that follow it arrive one step ahead of it.</summary>
        [HarmonyPostfix]
        public static void TeleportTo_Postfix(Player __instance, ref Vector3 pos, ref Quaternion rot)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView nview = character.GetComponent<ZNetView>();
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (!nview || !nview.IsValid() || !character.name.StartsWith("BMP_", StringComparison.Ordinal) || !character.IsTamed()
                    || !ai || ai.GetFollowTarget() != __instance.gameObject) continue;
                character.transform.position = pos + __instance.transform.forward;
                character.transform.rotation = rot;
            }
        }
    }
}
