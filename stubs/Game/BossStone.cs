// Stands in for the game's BossStone (the stone that lights up once a boss is beaten).
using UnityEngine;

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public bool m_active;

    public void SetActivated(bool active) => m_active = active;
}
