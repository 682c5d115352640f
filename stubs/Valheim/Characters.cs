// Stand-in for the game Valheim (assembly assembly_valheim): characters, the player and the
// enemy HUD in plain form, written from the plugin's calls.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Clubs = 3,
        BloodMagic = 9,
        ElementalMagic = 10
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    protected ZNetView m_nview;
    public bool m_tamed;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public bool IsTamed() => m_tamed;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new Dictionary<Skills.SkillType, float>();
    /// <summary>Every message shown on the HUD, newest last.</summary>
    public readonly List<(MessageHud.MessageType Type, string Text)> m_messages = new List<(MessageHud.MessageType, string)>();

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// Reads m_skillFactors and gives 0 for an unset skill, while the game derives the factor from
    /// the player's skill level.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.TryGetValue(skill, out float factor) ? factor : 0f;

    /// <summary>Moves the player and reports that it teleported.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves the player at once and always returns true, while the game's TeleportTo carries
        // out the move over later frames and returns false while a teleport is under way.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
        => m_messages.Add((type, msg));

    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class Tameable : MonoBehaviour
{
    private MonsterAI m_monsterAI;

    private void Awake() => m_monsterAI = GetComponent<MonsterAI>();
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    /// <summary>One HUD entry per character shown.</summary>
    public readonly Dictionary<Character, GameObject> m_huds = new Dictionary<Character, GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void RemoveCharacterHud(Character character)
    {
        if (!m_huds.TryGetValue(character, out GameObject hud)) return;
        Destroy(hud);
        m_huds.Remove(character);
    }
}
