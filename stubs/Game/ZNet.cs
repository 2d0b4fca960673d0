// Stands in for the game's ZNet: this machine as the server of its world, with the world's name and id, the clock, the peers and the players.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public class PlayerInfo
    {
        public string m_name = "";
        public ZDOID m_characterID = ZDOID.None;
    }

    public static ZNet instance;

    public string m_worldName = "World";

    private readonly List<string> m_adminList = new List<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;

    // A world's start brings its object store, its remote calls and its generator.
    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
        new WorldGenerator();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(GetTimeSeconds()).Ticks);

    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldName.GetStableHashCode();

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    // The players of the session: the local player and the player of each connected peer.
    public List<PlayerInfo> GetPlayerList()
    {
        var players = new List<PlayerInfo>();
        Player player = Player.m_localPlayer;
        if (player != null) players.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_characterID = player.GetZDOID() });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        return players;
    }

    public int GetNrOfPlayers() => GetPlayerList().Count;

    public List<ZDO> GetAllCharacterZDOS()
    {
        var zdos = new List<ZDO>();
        foreach (PlayerInfo player in GetPlayerList())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(player.m_characterID);
            if (zdo != null) zdos.Add(zdo);
        }
        return zdos;
    }
}
