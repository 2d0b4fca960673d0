// Stands in for the game's map (Minimap): its pins, the explored area (each frame the fog opens around the local player)
// and the map images.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each Update explores around the local player, setting the explored bits inside a circle. Those
/// bits belong to a square texture centred on the world origin, with m_pixelSize world units per
/// texel. If m_explored is null, only the last explored spot is recorded. Pins are kept in a plain
/// list.
/// </summary>
public class Minimap : MonoBehaviour
{
    // The last spot explored, with its radius.
    public KeyValuePair<Vector3, float> m_lastExplored;

    // Marks the fog's texels within the radius explored.
    public void Explore(Vector3 p, float radius)
    {
        m_lastExplored = new KeyValuePair<Vector3, float>(p, radius);
        if (m_explored == null) return;
        int cx = (int)(p.x / m_pixelSize + m_textureSize / 2), cy = (int)(p.z / m_pixelSize + m_textureSize / 2), r = (int)(radius / m_pixelSize);
        for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        None,
        Player,
        Ping,
        Shout,
        EventArea,
        RandomEvent,
        Boss,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public MapMode m_mode;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public Material m_mapLargeShader;
    public TMP_Text m_biomeNameSmall;
    public int m_textureSize;
    public float m_pixelSize;
    public float m_exploreRadius;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Start()
    {
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }
}
