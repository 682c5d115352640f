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
    }

    private void Update() => Load();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_inventory.GetAllItems().Count);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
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
            m_inventory.GetAllItems().Clear();
            var pkg = new ZPackage(bytes);
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                var item = new ItemDrop.ItemData();
                item.m_shared.m_name = pkg.ReadString();
                item.m_stack = pkg.ReadInt();
                m_inventory.AddItem(item, pkg.ReadInt(), pkg.ReadInt());
            }
        }
        finally
        {
            m_loading = false;
        }
    }
}
