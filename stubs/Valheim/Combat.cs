// Stand-in for the game Valheim (assembly assembly_valheim): attacks, projectiles, area effects,
// destructibles and effect lists in plain working form, written from the plugin's calls.
using System;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled entry that plays for this variant (-1 plays for any).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        var created = new System.Collections.Generic.List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            Quaternion rotation = baseParent != null && effect.m_inheritParentRotation ? baseParent.rotation : baseRot;
            // Only rotation inheritance and attaching are applied here. The game's EffectList also
            // uses the scale argument, m_scale, m_randomRotation, m_follow, m_childTransform and
            // the parent-scale flags, which this stub ignores.
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_attach && baseParent != null) instance.transform.SetParent(baseParent);
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts this attack for a character with a weapon, as Humanoid.StartAttack does.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        // Projectiles fire at once and Start always returns true, while in the game they are
        // released later from the attack animation and Start can fail, for example for lack of
        // stamina.
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        return true;
    }

    /// <summary>The burst effect, then each projectile set up with the weapon.</summary>
    private void FireProjectileBurst()
    {
        Transform origin = m_character.transform;
        Vector3 position = origin.position + origin.forward;
        m_burstEffect.Create(position, origin.rotation);
        for (int index = 0; index < m_projectiles; index++)
        {
            GameObject projectile = UnityEngine.Object.Instantiate(m_attackProjectile, position, origin.rotation);
            // Each projectile gets forward times m_projectileVel and an empty HitData, and
            // accuracy, the minimum values and m_projectileBursts go unused, while the game
            // spreads its shots and varies their speed.
            projectile.GetComponent<IProjectile>()?.Setup(m_character, origin.forward * m_projectileVel, 0f, new HitData(), m_weapon, null);
        }
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_aoe;
    public HitData.DamageTypes m_damage;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    public bool m_onlyStopOnTerrain;
    private ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    /// <summary>The hit effects at the point of impact, then the object is gone.</summary>
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f;
    public float m_ttlMax;
    public bool m_attachToCaster;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_initiateEffect = new EffectList();
    private ZNetView m_nview;
    private Character m_owner;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        Destroy(gameObject, m_ttl);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
}

public class Destructible : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Its destroyed effects, with itself as parent, then the object is gone.</summary>
    public void Destroy(HitData hit = null)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Destroy(gameObject, m_timeout);
    }
}

public class ZSFX : MonoBehaviour { }
public class CamShaker : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
