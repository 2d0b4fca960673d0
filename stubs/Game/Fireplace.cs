// Stands in for the game's Fireplace: a fire whose fuel is kept in its ZDO.
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;
    private bool m_wet;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => !m_wet && (m_infiniteFuel || GetFuel() > 0f);

    private void CheckWet()
    {
    }

    /// <summary>
    /// With this and CheckWet empty, fuel never burns down and m_wet stays false; the game spends
    /// fuel every m_secPerFuel seconds.
    /// </summary>
    private void UpdateFireplace()
    {
    }

    private void RPC_SetFuelAmount(long sender, float fuel)
    {
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }
}
