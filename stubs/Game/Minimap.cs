// Stands in for the game's map (Minimap): its pins, the explored area and the map images.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    // The last spot explored, with its radius.
    public KeyValuePair<Vector3, float> m_lastExplored;

    public void Explore(Vector3 p, float radius) => m_lastExplored = new KeyValuePair<Vector3, float>(p, radius);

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
