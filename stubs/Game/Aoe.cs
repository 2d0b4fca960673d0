// Stands in for the game's Aoe (an area that hits what stands in it).
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitParent = true;
    public bool m_hitProps = true;
    public bool m_ignorePVP;
    public bool m_useAttackSettings = true;
    public string m_statusEffect = "";
    public HitData.HitType m_hitTypeOverride;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
}
