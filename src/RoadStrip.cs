/*
 * Levels and paints a straight road strip across every terrain component it overlaps. Send packs
 * the strip into a versioned package and raises the RPC on each touched heightmap's terrain
 * component. The Awake postfix registers the handler on each component, and Receive, which runs
 * only on the view's owner once the component is initialized, clamps the fields and hands them to
 * Apply. Apply walks the heightmap vertices within the strip's reach and asks Shape for a height
 * and a paint amount at each. It then writes the component's delta and paint arrays through the
 * reflected field references, saves, pokes the heightmap and resets grass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// The road tool's terrain leveling and its path paint as one terrain operation. The strip is sent to every
// terrain component it touches, and the owner of each levels and paints the part inside its own heightmap.
//
// The level deltas are taken against the heightmap's original heights, so ground that was leveled before is
// blended from where it stands now.
internal static class RoadStrip
{
    /// <summary>
    /// Field references into the terrain component's private state. Apply indexes the per-vertex
    /// arrays as z * (width + 1) + x and checks the lengths of the base heights, level deltas and
    /// paint mask before writing.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized = Shared.FieldRef<TerrainComp, bool>("m_initialized");
    private static readonly AccessTools.FieldRef<TerrainComp, int> Width = Shared.FieldRef<TerrainComp, int>("m_width");
    private static readonly AccessTools.FieldRef<TerrainComp, int> Operations = Shared.FieldRef<TerrainComp, int>("m_operations");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight = Shared.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = Shared.FieldRef<TerrainComp, float[]>("m_levelDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = Shared.FieldRef<TerrainComp, float[]>("m_smoothDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint = Shared.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");
    private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask = Shared.FieldRef<TerrainComp, Color[]>("m_paintMask");
    private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap = Shared.FieldRef<TerrainComp, Heightmap>("m_hmap");
    private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View = Shared.FieldRef<TerrainComp, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint = Shared.FieldRef<TerrainComp, Vector3>("m_lastOpPoint");
    private static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius = Shared.FieldRef<TerrainComp, float>("m_lastOpRadius");
    private static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> BuildData =
        Shared.FieldRef<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
    /// <summary>
    /// Called with false at the end of Apply, and only when some vertex changed.
    /// </summary>
    private static readonly Action<TerrainComp, bool> Save =
        Shared.BindMethod<Action<TerrainComp, bool>>(AccessTools.Method(typeof(TerrainComp), "Save", [typeof(bool)]));

    internal const string Rpc = "QUAVETO_RoadStrip";
    /// <summary>
    /// Written first in every package. Receive drops any package whose first int differs, so a
    /// change to the field order in Send needs a new number.
    /// </summary>
    private const int Version = 1;
    private const float PaintEdge = 1f; // metres over which the paint fades at the strip's edge

    /// <summary>
    /// Scratch list reused by Send and cleared before and after each search, so it holds no
    /// heightmaps between calls.
    /// </summary>
    private static readonly List<Heightmap> Maps = [];

    /// <summary>
    /// A and B are the centreline ends in world space, and their y values are the road heights at
    /// each end. Width is the fully leveled band, and Shoulder is the blend distance on each side
    /// beyond it.
    /// </summary>
    internal struct Strip
    {
        internal Vector3 A;
        internal Vector3 B;
        internal float Width;
        internal float Shoulder;
        internal Paint Paint;
        /// <summary>
        /// When set, Shape ignores every point that projects behind A.
        /// </summary>
        internal bool Joined;
        internal Vector3 Center => (A + B) * 0.5f;
        /// <summary>
        /// Horizontal distance from Center that covers the whole strip. For example, ends 10 m
        /// apart with width 4 and shoulder 2 give 5 + 2 + 2 = 9.
        /// </summary>
        internal float Reach => Flat(A - B).magnitude * 0.5f + Width * 0.5f + Shoulder;
    }

    internal enum Paint { Dirt, Paved }

    internal static Vector2 Flat(Vector3 v) => new(v.x, v.z);

    // The strip's height and paint at a point. Inside half the width it sets the strip's height and full paint;
    // over the shoulder the height fades back to the ground and the paint fades over PaintEdge. Past the
    // shoulder, and for a joined strip behind A, it has nothing to say and returns false.
    internal static bool Shape(in Strip strip, float x, float z, float ground, out float height, out float paint)
    {
        height = ground;
        paint = 0f;

        Vector2 origin = Flat(strip.A);
        Vector2 axis = Flat(strip.B) - origin;
        Vector2 point = new(x, z);

        float span = axis.sqrMagnitude;
        // Projection of the point onto AB as a fraction of its length, 0 at A and 1 at B. A strip
        // shorter than 1 cm horizontally is treated as a single point at A.
        float along = span > 0.0001f ? Vector2.Dot(point - origin, axis) / span : 0f;

        if (strip.Joined && along < 0f) return false; // behind A of a joined strip
        // Clamping after the joined test gives a plain strip round caps at both ends and a joined
        // strip a round cap only at B.
        along = Mathf.Clamp01(along);

        float distance = Vector2.Distance(point, origin + axis * along);
        float half = strip.Width * 0.5f;
        if (distance > half + strip.Shoulder) return false;

        // Road height along the centreline, interpolated linearly between the two ends' y.
        float node = Mathf.Lerp(strip.A.y, strip.B.y, along);
        float blend = 1f;
        if (distance > half)
        {
            // With width 4, shoulder 2 and distance 3, u = 0.5 and blend = 0.5, so the height
            // lands halfway between ground and road.
            float u = strip.Shoulder > 0f ? (distance - half) / strip.Shoulder : 1f;
            blend = 1f - u * u * (3f - 2f * u); // smoothstep fade over the shoulder
        }

        height = Mathf.Lerp(ground, node, blend);
        // The paint fade is independent of the shoulder. With a 1 m edge, a point 0.25 m past half
        // gets 0.75. A shoulder narrower than PaintEdge cuts the fade short, because points past
        // the shoulder have already returned false.
        paint = distance <= half ? 1f : Mathf.Clamp01(1f - (distance - half) / PaintEdge);
        return true;
    }

    internal static void Send(Strip strip)
    {
        ZPackage package = new();
        package.Write(Version);
        package.Write(strip.A);
        package.Write(strip.B);
        package.Write(strip.Width);
        package.Write(strip.Shoulder);
        package.Write((int)strip.Paint);
        package.Write(strip.Joined);
        // The bytes are built once, and each RPC below gets a fresh ZPackage over them.
        byte[] bytes = package.GetArray();

        // One invocation per terrain component the strip touches; each applies only the part inside its own
        // heightmap.
        Maps.Clear();
        Heightmap.FindHeightmap(strip.Center, strip.Reach, Maps);
        foreach (Heightmap map in Maps)
        {
            // Distant LOD heightmaps never get the strip.
            if (map == null || map.IsDistantLod) continue;

            TerrainComp? compiler = map.GetAndCreateTerrainCompiler();
            ZNetView? view = compiler != null ? View(compiler) : null;
            if (view != null && view.IsValid()) view.InvokeRPC(Rpc, new ZPackage(bytes));
        }
        Maps.Clear();
    }

    [HarmonyPatch(typeof(TerrainComp), "Awake")]
    private static class AwakePatch
    {
        private static void Postfix(TerrainComp __instance)
        {
            ZNetView? view = View(__instance);
            if (view == null || Hmap(__instance) == null) return; // no view or no heightmap to work on

            // The handler captures this component, so a strip sent to this view is applied to this
            // component only.
            view.Register<ZPackage>(Rpc, (_, package) => Receive(__instance, package));
        }
    }

    private static void Receive(TerrainComp compiler, ZPackage package)
    {
        ZNetView? view = compiler != null ? View(compiler) : null;
        // Only the view's owner writes, and only after the component is initialized. Other peers
        // return without reading the package.
        if (view == null || !view.IsValid() || !view.IsOwner() || !Initialized(compiler)) return;

        try
        {
            // Width and shoulder are clamped to 1–20 m and 0–10 m, which bounds how large Apply's
            // vertex box can grow.
            if (package.ReadInt() != Version) return;

            Strip strip = new()
            {
                A = package.ReadVector3(),
                B = package.ReadVector3(),
                Width = Mathf.Clamp(package.ReadSingle(), 1f, 20f),
                Shoulder = Mathf.Clamp(package.ReadSingle(), 0f, 10f),
                Paint = (Paint)package.ReadInt(),
                Joined = package.ReadBool()
            };

            Apply(compiler, strip);
        }
        catch (Exception exception)
        {
            // A failed read or an exception in Apply is logged as a warning, and the strip is
            // dropped.
            Shared.Log.LogWarning("QUAVETO: the road tool's strip failed: " + exception.Message);
        }
    }

    private static void Apply(TerrainComp compiler, Strip strip)
    {
        Heightmap? hmap = Hmap(compiler);
        // The heightmap's base heights. All level and smooth deltas are stored relative to them.
        List<float>? original = hmap != null ? BuildData(hmap)?.m_baseHeights : null;

        int width = Width(compiler);
        int samples = width + 1;
        bool[] modifiedHeight = ModifiedHeight(compiler);
        float[] levelDelta = LevelDelta(compiler);
        float[] smoothDelta = SmoothDelta(compiler);
        bool[] modifiedPaint = ModifiedPaint(compiler);
        Color[] paint = PaintMask(compiler);

        // If any checked array is missing or sized other than (width + 1) squared, the method
        // returns before anything is written.
        if (original == null || original.Count != samples * samples ||
            levelDelta == null || levelDelta.Length != samples * samples ||
            paint == null || paint.Length != samples * samples) return;

        Vector3 origin = hmap!.transform.position;
        float scale = hmap.m_scale;
        float reach = strip.Reach;
        Vector3 centre = strip.Center;

        int x0, z0;
        // The two corners of the reach square around the centre are converted to vertex indices.
        hmap.WorldToVertex(centre - new Vector3(reach, 0f, reach), out x0, out z0);
        int x1, z1;
        hmap.WorldToVertex(centre + new Vector3(reach, 0f, reach), out x1, out z1);

        // One vertex of slack each way, clamped to the heightmap.
        x0 = Mathf.Max(0, x0 - 1);
        z0 = Mathf.Max(0, z0 - 1);
        x1 = Mathf.Min(width, x1 + 1);
        z1 = Mathf.Min(width, z1 + 1);

        // Vertex index middle sits at the heightmap's transform position, so vertex x lies at
        // origin.x + (x - middle) * scale. With width 64 and scale 1, vertex 40 is 8 m east of the
        // origin.
        int middle = width / 2;

        Color target = strip.Paint == Paint.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
        bool any = false;

        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int index = z * samples + x;

                float worldX = origin.x + (x - middle) * scale;
                float worldZ = origin.z + (z - middle) * scale;

                float baseHeight = original[index];
                // The current ground is base plus both deltas, held within 8 m of base and moved
                // into world space by adding origin.y.
                float ground = Mathf.Clamp(baseHeight + levelDelta[index] + smoothDelta[index], baseHeight - 8f, baseHeight + 8f) + origin.y;

                if (Shape(in strip, worldX, worldZ, ground, out float height, out _))
                {
                    // Stored back as a delta relative to base, clamped to the same ±8 m range.
                    levelDelta[index] = Mathf.Clamp(height - origin.y - baseHeight, -8f, 8f);
                    smoothDelta[index] = 0f; // the strip replaces the smoothing where it leveled ground
                    modifiedHeight[index] = true;
                    any = true;
                }

                Vector3 vertex = hmap.VertexMaskToWorld(x, z);
                // The paint uses the vertex's mask position rather than worldX and worldZ, and a
                // ground of 0, because only the paint amount is kept.
                if (!Shape(in strip, vertex.x, vertex.z, 0f, out _, out float amount) || amount <= 0f) continue;

                // Blend from the current paint, the component's own where it has one, toward the road's.
                Color channels = modifiedPaint[index] ? paint[index] : hmap.GetPaintMask(x, z);
                // Only RGB blends toward the target, and alpha keeps its current value.
                channels.r = Mathf.Lerp(channels.r, target.r, amount);
                channels.g = Mathf.Lerp(channels.g, target.g, amount);
                channels.b = Mathf.Lerp(channels.b, target.b, amount);

                paint[index] = channels;
                modifiedPaint[index] = true;
                any = true;
            }

        // When no vertex changed, the operation count, save, poke and grass reset are all skipped.
        if (!any) return;

        ref int operations = ref Operations(compiler);
        operations++;
        LastOpPoint(compiler) = centre;
        LastOpRadius(compiler) = reach;

        Save?.Invoke(compiler, false);
        // The heightmap is poked, and the grass within the reach is reset so clutter follows the
        // new ground.
        hmap.Poke(1, false);

        ClutterSystem? grass = ClutterSystem.instance;
        if (grass != null) grass.ResetGrass(centre, reach);
    }
}
