// Stands in for the game's ShipControlls: a ship's rudder, which keeps the player steering it.
using UnityEngine;

public class ShipControlls : MonoBehaviour, IDoodadController
{
    private long m_user;

    public bool HaveValidUser() => m_user != 0L;

    public long GetUser() => m_user;
}
