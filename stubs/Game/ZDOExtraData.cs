// Stands in for the game's ZDOExtraData: lists a ZDO's keyed values by type, and the kinds of link between ZDOs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZDOExtraData
{
    public enum ConnectionType { None, Spawned }

    public static void GetData(ZDOID zid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out List<KeyValuePair<int, ZDOID>> zdoids)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(zid);
        floats = zdo?.m_floats.ToList();
        vecs = zdo?.m_vec3.ToList();
        quats = zdo?.m_quats.ToList();
        ints = zdo?.m_ints.ToList();
        longs = zdo?.m_longs.ToList();
        strings = zdo?.m_strings.ToList();
        byteArrays = zdo?.m_byteArrays.ToList();
        zdoids = zdo?.m_zdoids.ToList();
    }
}
