// Stands in for the game's SE_Demister (the status effect that carries a mist-clearing ball).
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballInstance;

    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
}
