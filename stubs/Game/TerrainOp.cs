// Stands in for the game's TerrainOp: a terrain tool's component, holding the settings of what it does to the ground. Placed, it
// does it to the ground under it and goes: the operation reaches the ground's terrain compiler by the tool's name, with the
// settings the game's lists hold for that name.
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_smooth;
        public float m_smoothRadius = 3f;
        public float m_smoothPower = 3f;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        // A placement ghost has no network object and does nothing.
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        Settings settings = ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(Utils.GetPrefabName(gameObject), out TerrainOp op)
            ? op.m_settings : m_settings;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, settings.m_smoothRadius, maps);
        foreach (Heightmap map in maps)
        {
            TerrainComp compiler = map.GetAndCreateTerrainCompiler();
            if (compiler != null) compiler.DoOperation(transform.position, settings);
        }
        view.Destroy();
    }
}
