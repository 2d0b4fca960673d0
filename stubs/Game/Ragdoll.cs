// Stands in for the game's Ragdoll: the body a creature leaves behind, removed after a while.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public EffectList m_removeEffect = new EffectList();

    private ZNetView m_nview;

    protected virtual void Awake()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.GetZDO() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
