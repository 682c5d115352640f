// Stand-in for the game Valheim (assembly assembly_valheim): a chest in plain working form. Save
// writes its inventory into the ZDO; Load reads it back whenever the ZDO's data revision moved.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
    }

    private void Update() => Load();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastRevision) return;
        m_lastRevision = m_nview.GetZDO().DataRevision;
        byte[] bytes = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (bytes == null) return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(bytes));
        }
        finally
        {
            m_loading = false;
        }
    }

    public enum PrivacySetting { Private, Public }
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>The player who built the chest; only they may open it while it is private.</summary>
    public long m_creator;

    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_creator == playerID;

    /// <summary>A changed inventory is saved while this peer owns the chest, unless it is loading.</summary>
    private void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsOwner()) Save();
    }
}
