// Stand-in for the partner mod MagicPlugin (blacks7ar.MagicPlugin): its staves, their projectiles, the
// Ice Scepter's Nova, the iceblocker and their effects, registered into ZNetScene as its item manager does.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagicPlugin
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class Prefabs
    {
        /// <summary>Built once and kept, as prefabs are, until the game quits and destroys them.</summary>
        private static readonly List<GameObject> s_prefabs = new List<GameObject>();

        /// <summary>Every prefab goes into the scene's lists and its table by stable hash of its name.</summary>
        [HarmonyPostfix]
        private static void Register(ZNetScene __instance)
        {
            if (s_prefabs.Count == 0 || !s_prefabs[0]) Build();
            foreach (GameObject prefab in s_prefabs)
            {
                (prefab.GetComponent<ZNetView>() ? __instance.m_prefabs : __instance.m_nonNetViewPrefabs).Add(prefab);
                __instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        private static void Build()
        {
            s_prefabs.Clear();
            // A prefab's own ZNetView makes no ZDO; its instances do.
            bool disabled = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject cold = Effect("BMP_Sfx_Dragon_Coldball_Explode", 3f, typeof(AudioSource));
                Staff("BMP_FlameStaff", "$bmp_flamestaff", Carrier("bmp_flamewand_projectile"), "BMP_Fx_FlameStaff_Launch");
                Staff("BMP_ThunderStaff", "$bmp_thunderstaff",
                    Carrier("bmp_lightningwand_projectile", Effect("bmp_lightningwand_explosion", 3f, typeof(ParticleSystem), false), cold),
                    "BMP_Fx_ThunderStaff_Launch");
                Staff("BMP_ArcticStaff", "$bmp_arcticstaff",
                    Carrier("BMP_ArcticStaff_Ice_Projectile", Effect("BMP_Vfx_ArcticStaff_Ice_Hit", 8f, typeof(ParticleSystem)), cold),
                    "BMP_Fx_ArcticStaff_Iceshard_Launch");

                GameObject blocker = Add("BMP_ArcticStaff_Iceblocker", typeof(ZNetView), typeof(Destructible));
                blocker.GetComponent<ZNetView>().m_persistent = true;
                blocker.GetComponent<Destructible>().m_destroyedEffect = Effects(-1, false,
                    Effect("BMP_Vfx_ArcticStaff_Iceblocker_Destroyed", 5f, typeof(ParticleSystem)),
                    Effect("BMP_Sfx_ArcticStaff_Ice_Destroyed", 4f, typeof(AudioSource)));

                // The secondary attack casts the Nova: the ring at the caster, then the area effect.
                Attack nova = Item("BMP_IceScepter", "$bmp_icescepter").m_secondaryAttack;
                nova.m_attackType = Attack.AttackType.Projectile;
                nova.m_attackProjectile = Add("BMP_DvergerStaffNova_aoe", typeof(ZNetView), typeof(ZSyncTransform), typeof(Aoe));
                nova.m_startEffect = Effects(0, true,
                    Add("bmp_fx_DvergerMage_Nova_ring", typeof(ZNetView), typeof(ZSyncTransform), typeof(ParticleSystem)));
            }
            finally
            {
                ZNetView.m_forceDisableInit = disabled;
            }
        }

        private static GameObject Add(string name, params Type[] components)
        {
            var prefab = new GameObject(name, components);
            s_prefabs.Add(prefab);
            return prefab;
        }

        private static ItemDrop.ItemData.SharedData Item(string name, string token)
        {
            ItemDrop.ItemData.SharedData shared = Add(name, typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_skillType = Skills.SkillType.ElementalMagic;
            return shared;
        }

        /// <summary>A staff whose primary attack fires one projectile a burst, with its launch effect.</summary>
        private static void Staff(string name, string token, GameObject projectile, string launch)
        {
            Attack attack = Item(name, token).m_attack;
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = projectile;
            attack.m_burstEffect = Effects(0, false, Effect(launch, 8f, typeof(ParticleSystem)));
        }

        private static GameObject Carrier(string name, params GameObject[] hitEffects)
        {
            GameObject carrier = Add(name, typeof(ZNetView), typeof(ZSyncTransform), typeof(Projectile));
            carrier.GetComponent<Projectile>().m_hitEffects = Effects(-1, false, hitEffects);
            return carrier;
        }

        /// <summary>Particles or a sound that destroy themselves after the timeout; networked unless told otherwise.</summary>
        private static GameObject Effect(string name, float timeout, Type kind, bool networked = true)
        {
            GameObject effect = networked ? Add(name, typeof(ZNetView), typeof(TimedDestruction), kind) : Add(name, typeof(TimedDestruction), kind);
            var timer = effect.GetComponent<TimedDestruction>();
            timer.m_timeout = timeout;
            timer.m_triggerOnAwake = true;
            return effect;
        }

        private static EffectList Effects(int variant, bool inheritParentRotation, params GameObject[] prefabs)
            => new EffectList
            {
                m_effectPrefabs = Array.ConvertAll(prefabs, prefab => new EffectList.EffectData
                    { m_prefab = prefab, m_variant = variant, m_inheritParentRotation = inheritParentRotation })
            };
    }
}
