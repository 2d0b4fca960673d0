// Stands in for the game's ZNetPeer: another machine in the session, with its id, player name and character, socket and position.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public ISocket m_socket;

    public bool IsReady() => m_uid != 0L;
}
