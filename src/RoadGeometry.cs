/*
 * Keeps a map of square zone rasters keyed by origin and indexes each zone into the tiles whose
 * padded window it reaches. Nothing is computed when zones change: SetZone only records the zone
 * and marks tiles dirty through Touch. Rebuild then runs Work on each dirty tile, caches the
 * non-empty pixel lists in _tileLines, clears the dirty set and calls Trace. Trace merges every
 * cached tile into one global pixel map, walks it with Paths and Neighbors, prunes short spurs,
 * groups paths with Root to drop small networks, and passes each survivor to Split and Simplified.
 * The four collections are state shared across calls, so zones edited between two Rebuild calls
 * are all picked up by the next one.
 */
using System;
using System.Collections.Generic;

namespace QUAVETO
{
    // Turns the player's drawn zones into continuous road geometry. Zones rasterise per tile, the
    // covered area is opened (eroded by half a road and dilated back a little further), the
    // result is skeletonised to one-pixel centrelines, those are traced joint to joint, and each
    // is simplified back to the nodes that give it its shape.
    //
    // The world is split into 256m tiles, each rebuilt with a 16m overlap of its own. A zone edit
    // only dirties the tiles its window reaches; the whole network is then traced again from the
    // stored per-tile centrelines.
    internal sealed class RoadGeometry
    {
        /// <summary>
        /// Zero means an empty cell in zone types and in the working grid; Paved is numerically
        /// above Dirt, so taking the maximum where zones overlap lets paved win.
        /// </summary>
        internal const byte Dirt = 1;
        internal const byte Paved = 2;
        /// <summary>
        /// Tile side in world pixels; with the overlap on both sides, Work's grid is 256 + 2 * 16 =
        /// 288 pixels across.
        /// </summary>
        private const int Tile = 256;
        private const int Overlap = 16;
        private const int SpurPixels = 6;   // branches this short are stamp nubs, not roads
        private const int MinTypeRun = 5;   // type runs this short repaint to a neighbour
        /// <summary>
        /// Largest perpendicular deviation, in pixels, that Simplified lets a dropped point have
        /// from its chord.
        /// </summary>
        private const float Simplify = 0.75f;

        /// <summary>
        /// Keyed by Pack(X0, Z0), so a second zone with the same origin replaces the first.
        /// </summary>
        private readonly Dictionary<long, Zone> _zones = new Dictionary<long, Zone>();
        /// <summary>
        /// Tile key to the zone keys reaching that tile; sets can become empty but stay in the
        /// dictionary, which keeps the tile listed for a full rebuild.
        /// </summary>
        private readonly Dictionary<long, HashSet<long>> _tileZones = new Dictionary<long, HashSet<long>>();
        /// <summary>
        /// Cached centreline pixels per tile, core pixels only; tiles that produce nothing have no
        /// entry.
        /// </summary>
        private readonly Dictionary<long, List<Pixel>> _tileLines = new Dictionary<long, List<Pixel>>();
        private readonly HashSet<long> _dirty = new HashSet<long>();

        /// <summary>
        /// The low half is cast through uint so a negative b does not sign-extend over a. Example:
        /// Pack(-1, -2) puts -1 in the high word, and High/Low give back -1 and -2.
        /// </summary>
        internal static long Pack(int a, int b)
        {
            return ((long)a << 32) | (uint)b;
        }

        internal static int High(long key)
        {
            return (int)(key >> 32);
        }

        internal static int Low(long key)
        {
            return (int)key;
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike integer division: FloorDiv(-1, 256) is -1, while
        /// -1 / 256 is 0, so negative coordinates land in the correct tile.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            return (int)Math.Floor(a / (double)b);
        }

        private struct Pixel
        {
            internal int X;
            internal int Z;
            internal byte Type;
        }

        private sealed class Zone
        {
            /// <summary>
            /// World origin of the zone; Types is read row-major, index i sitting at column i %
            /// Side and row i / Side.
            /// </summary>
            internal int X0;
            internal int Z0;
            internal int Side;
            internal byte[] Types;
        }

        internal sealed class Line
        {
            internal byte Type;
            /// <summary>
            /// Flat x, z pairs at pixel centres, already reduced by Simplified.
            /// </summary>
            internal float[] Points;
        }

        // ----- zone maintenance -----

        internal void SetZone(int x0, int z0, int side, byte[] types)
        {
            // The old zone at this origin is unindexed before anything else, so tiles it reached
            // are dirtied even if the new zone is smaller or different.
            long key = Pack(x0, z0);
            Zone existing;
            if (_zones.TryGetValue(key, out existing))
            {
                Touch(existing, key, false);
                _zones.Remove(key);
            }
            // Null types or a non-positive side removes the zone without replacing it.
            if (types == null || side <= 0)
            {
                return;
            }
            // The types array is stored by reference, so the next rebuild reads whatever it then
            // holds.
            Zone zone = new Zone { X0 = x0, Z0 = z0, Side = side, Types = types };
            _zones[key] = zone;
            Touch(zone, key, true);
        }

        internal int ZoneCount
        {
            get { return _zones.Count; }
        }

        // A zone reaches every tile whose working window (core plus overlap) it covers; those
        // tiles are marked dirty and record or forget the zone.
        private void Touch(Zone zone, long key, bool add)
        {
            // Overlap widens the reach on each side. Example: X0 = 250, Side = 10 gives
            // FloorDiv(234, 256) = 0 and FloorDiv(275, 256) = 1, so tiles 0 and 1 in x.
            int firstTx = FloorDiv(zone.X0 - Overlap, Tile);
            int lastTx = FloorDiv(zone.X0 + zone.Side - 1 + Overlap, Tile);
            int firstTz = FloorDiv(zone.Z0 - Overlap, Tile);
            int lastTz = FloorDiv(zone.Z0 + zone.Side - 1 + Overlap, Tile);
            for (int tx = firstTx; tx <= lastTx; tx++)
            {
                for (int tz = firstTz; tz <= lastTz; tz++)
                {
                    long tk = Pack(tx, tz);
                    // A tile is dirtied even on removal when it has no set, which only costs a
                    // rebuild of an empty tile.
                    _dirty.Add(tk);
                    HashSet<long> set;
                    if (!_tileZones.TryGetValue(tk, out set))
                    {
                        // Removing from a tile that never recorded a zone creates no empty set.
                        if (!add)
                        {
                            continue;
                        }
                        set = new HashSet<long>();
                        _tileZones[tk] = set;
                    }
                    if (add)
                    {
                        set.Add(key);
                    }
                    else
                    {
                        set.Remove(key);
                    }
                }
            }
        }

        // ----- rebuild: returns the complete network as renderable lines -----

        internal List<Line> Rebuild(float maxWidth, float minLength, bool all)
        {
            // A full rebuild dirties every tile that has ever held a zone, including those whose
            // sets are now empty; their rebuild then clears their cached lines.
            if (all)
            {
                foreach (long key in _tileZones.Keys)
                {
                    _dirty.Add(key);
                }
            }
            foreach (long key in _dirty)
            {
                List<Pixel> pixels = Work(key, maxWidth);
                if (pixels.Count > 0)
                {
                    _tileLines[key] = pixels;
                }
                else
                {
                    _tileLines.Remove(key);
                }
            }
            _dirty.Clear();
            // Tracing always covers the whole cached network, even when nothing was dirty.
            return Trace(minLength);
        }

        // The working grid is one tile's core plus its overlap. Every zone reaching within the
        // overlap is rasterised in, but only pixels inside the core are emitted, so each pixel
        // belongs to exactly one tile.
        private List<Pixel> Work(long tile, float maxWidth)
        {
            List<Pixel> output = new List<Pixel>();
            HashSet<long> near;
            if (!_tileZones.TryGetValue(tile, out near) || near.Count == 0)
            {
                return output;
            }
            // ox, oz are the world coordinates of grid cell (0, 0). Example: tile (1, -1) gives ox
            // = 240 and oz = -272.
            const int side = Tile + 2 * Overlap;
            int ox = High(tile) * Tile - Overlap;
            int oz = Low(tile) * Tile - Overlap;
            byte[] grid = new byte[side * side];
            bool any = false;
            bool paved = false;
            foreach (long key in near)
            {
                Zone zone;
                if (!_zones.TryGetValue(key, out zone))
                {
                    continue;
                }
                for (int i = 0; i < zone.Types.Length; i++)
                {
                    byte type = zone.Types[i];
                    if (type == 0)
                    {
                        continue;
                    }
                    int x = zone.X0 + i % zone.Side - ox;
                    int z = zone.Z0 + i / zone.Side - oz;
                    // Zone cells outside the 288-pixel window are skipped, so a large zone only
                    // contributes its part near this tile.
                    if (x < 0 || z < 0 || x >= side || z >= side)
                    {
                        continue;
                    }
                    int at = z * side + x;
                    if (type > grid[at])
                    {
                        grid[at] = type;
                    }
                    any = true;
                    paved |= type == Paved;
                }
            }
            if (!any)
            {
                return output;
            }
            // Width corrections: the shape is opened by half a road, then dilated back by a
            // little more than it was eroded.
            float reach = Math.Max(2f, maxWidth / 2f + 1f);
            float spread = reach + 1.5f;
            bool[] mask = new bool[side * side];
            for (int i = 0; i < mask.Length; i++)
            {
                mask[i] = grid[i] != 0;
            }
            // road can extend beyond mask, because the dilation ignores coverage; it is only read
            // together with mask or core below.
            bool[] road = Area(mask, side, reach, spread);
            bool[] walk = new bool[side * side];
            bool anyRoad = false;
            for (int i = 0; i < walk.Length; i++)
            {
                // walk holds the covered pixels that the opening does not cover, and it is walk,
                // not road, that Thin reduces.
                walk[i] = mask[i] && !road[i];
                anyRoad |= road[i];
            }
            // In a mixed area the paved pixels are opened on their own as well; paved road pixels
            // that this paved-only opening drops are added to the walk.
            if (paved && anyRoad)
            {
                bool[] core = new bool[side * side];
                for (int i = 0; i < core.Length; i++)
                {
                    core[i] = grid[i] == Paved;
                }
                bool[] pavedArea = Area(core, side, reach, spread);
                for (int i = 0; i < walk.Length; i++)
                {
                    if (core[i] && road[i] && !pavedArea[i])
                    {
                        walk[i] = true;
                    }
                }
            }
            // Thin changes walk in place and never touches the outermost row or column, which lie
            // in the overlap and are not emitted.
            Thin(walk, side);
            // Only core pixels are emitted, each typed by its neighbourhood.
            for (int z = Overlap; z < Overlap + Tile; z++)
            {
                for (int x = Overlap; x < Overlap + Tile; x++)
                {
                    int at = z * side + x;
                    if (walk[at])
                    {
                        // The type comes from the zone grid around the pixel, not from walk, so it
                        // reflects what was drawn there.
                        output.Add(new Pixel { X = ox + x, Z = oz + z, Type = TypeAround(grid, side, x, z) });
                    }
                }
            }
            return output;
        }

        // Road by opening: a pixel stays when its distance to the background reaches half a
        // road, then the kept shape is dilated by the larger spread.
        private static bool[] Area(bool[] mask, int n, float reach, float spread)
        {
            // Cells beyond the grid edge are not background, so a shape running off the window is
            // not eroded from that side.
            bool[] background = new bool[mask.Length];
            for (int i = 0; i < mask.Length; i++)
            {
                background[i] = !mask[i];
            }
            float[] toBackground = Distance(background, n);
            bool[] kept = new bool[mask.Length];
            bool any = false;
            for (int i = 0; i < mask.Length; i++)
            {
                // A pixel survives when it is at least reach from uncovered cells. Example: with
                // reach 5, a straight strip 8 wide peaks at distance 4 and vanishes, while a strip
                // 10 wide keeps its middle at distance 5.
                kept[i] = mask[i] && toBackground[i] >= reach;
                any |= kept[i];
            }
            bool[] road = new bool[mask.Length];
            // With nothing kept, every pixel is returned as non-road rather than measuring
            // distance to an empty seed set.
            if (!any)
            {
                return road;
            }
            float[] toKept = Distance(kept, n);
            for (int i = 0; i < mask.Length; i++)
            {
                road[i] = toKept[i] <= spread;
            }
            return road;
        }

        private static float[] Distance(bool[] seeds, int n)
        {
            // Two-pass chamfer distance: 1 per orthogonal step and 1.4142135 per diagonal,
            // approximating Euclidean distance; cells no seed reaches stay at 1e9.
            float[] cost = new float[n * n];
            for (int i = 0; i < cost.Length; i++)
            {
                cost[i] = seeds[i] ? 0f : 1e9f;
            }
            // The forward pass reads only the left, upper-left, upper and upper-right cells, which
            // this scan has already finalised.
            for (int z = 0; z < n; z++)
            {
                for (int x = 0; x < n; x++)
                {
                    int i = z * n + x;
                    float value = cost[i];
                    // Only seeds hold zero, so they are never overwritten.
                    if (value == 0f)
                    {
                        continue;
                    }
                    if (x > 0) { value = Math.Min(value, cost[i - 1] + 1f); }
                    if (z > 0)
                    {
                        value = Math.Min(value, cost[i - n] + 1f);
                        if (x > 0) { value = Math.Min(value, cost[i - n - 1] + 1.4142135f); }
                        if (x < n - 1) { value = Math.Min(value, cost[i - n + 1] + 1.4142135f); }
                    }
                    cost[i] = value;
                }
            }
            // The backward pass mirrors the forward one, so distances can also flow from the right
            // and from below.
            for (int z = n - 1; z >= 0; z--)
            {
                for (int x = n - 1; x >= 0; x--)
                {
                    int i = z * n + x;
                    float value = cost[i];
                    if (value == 0f)
                    {
                        continue;
                    }
                    if (x < n - 1) { value = Math.Min(value, cost[i + 1] + 1f); }
                    if (z < n - 1)
                    {
                        value = Math.Min(value, cost[i + n] + 1f);
                        if (x < n - 1) { value = Math.Min(value, cost[i + n + 1] + 1.4142135f); }
                        if (x > 0) { value = Math.Min(value, cost[i + n - 1] + 1.4142135f); }
                    }
                    cost[i] = value;
                }
            }
            return cost;
        }

        // Zhang-Suen thinning on the 8-connected mask, down to one-pixel centrelines.
        private static void Thin(bool[] m, int n)
        {
            // Pixels are flagged during the scan and cleared afterwards, so every decision in a
            // phase reads the same snapshot.
            List<int> flagged = new List<int>();
            bool more = true;
            // Repeats until a full pair of phases removes nothing.
            while (more)
            {
                more = false;
                for (int phase = 0; phase < 2; phase++)
                {
                    flagged.Clear();
                    for (int z = 1; z < n - 1; z++)
                    {
                        for (int x = 1; x < n - 1; x++)
                        {
                            int i = z * n + x;
                            if (!m[i])
                            {
                                continue;
                            }
                            // p2 is the cell at z - 1; p3 to p9 then go round the ring in order,
                            // ending with the diagonal at x - 1, z - 1.
                            bool p2 = m[i - n];
                            bool p3 = m[i - n + 1];
                            bool p4 = m[i + 1];
                            bool p5 = m[i + n + 1];
                            bool p6 = m[i + n];
                            bool p7 = m[i + n - 1];
                            bool p8 = m[i - 1];
                            bool p9 = m[i - n - 1];
                            int surviving = (p2 ? 1 : 0) + (p3 ? 1 : 0) + (p4 ? 1 : 0) + (p5 ? 1 : 0)
                                + (p6 ? 1 : 0) + (p7 ? 1 : 0) + (p8 ? 1 : 0) + (p9 ? 1 : 0);
                            // One neighbour marks a line end and seven or eight an interior pixel;
                            // both are kept.
                            if (surviving < 2 || surviving > 6)
                            {
                                continue;
                            }
                            // Counts empty-to-filled steps around the ring; exactly one means the
                            // filled neighbours form a single arc, so removing the pixel cannot
                            // split the shape.
                            int to01 = (!p2 && p3 ? 1 : 0) + (!p3 && p4 ? 1 : 0) + (!p4 && p5 ? 1 : 0)
                                + (!p5 && p6 ? 1 : 0) + (!p6 && p7 ? 1 : 0) + (!p7 && p8 ? 1 : 0)
                                + (!p8 && p9 ? 1 : 0) + (!p9 && p2 ? 1 : 0);
                            if (to01 != 1)
                            {
                                continue;
                            }
                            // The two phases use mirrored conditions, so opposite sides are peeled
                            // in turn and the line stays centred.
                            bool remove = !(phase == 0
                                ? (p2 && p4 && p6) || (p4 && p6 && p8)
                                : (p2 && p4 && p8) || (p2 && p6 && p8));
                            if (remove)
                            {
                                flagged.Add(i);
                            }
                        }
                    }
                    foreach (int i in flagged)
                    {
                        m[i] = false;
                    }
                    more |= flagged.Count > 0;
                }
            }
        }

        // Paved claims a pixel wherever nearby paved pixels at least match the dirt ones.
        private static byte TypeAround(byte[] grid, int n, int i, int j)
        {
            // Counts a 5x5 window clipped to the grid, centre included. Example: 12 paved against
            // 12 dirt gives Paved; no paved at all gives Dirt.
            int paved = 0;
            int dirt = 0;
            for (int dz = -2; dz <= 2; dz++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    int x = i + dx;
                    int z = j + dz;
                    if (x < 0 || z < 0 || x >= n || z >= n)
                    {
                        continue;
                    }
                    byte type = grid[z * n + x];
                    if (type == Paved)
                    {
                        paved++;
                    }
                    else if (type == Dirt)
                    {
                        dirt++;
                    }
                }
            }
            return paved > 0 && paved >= dirt ? Paved : Dirt;
        }

        private static void Neighbors(Dictionary<long, byte> line, long key, List<long> output)
        {
            // Orthogonal neighbours always count; a diagonal counts only when neither orthogonal
            // cell at that corner is present. Example: with (0,0), (1,0), (1,1), pixel (0,0) lists
            // only (1,0), so a staircase step adds no extra degree.
            output.Clear();
            int i = High(key);
            int j = Low(key);
            bool east = line.ContainsKey(Pack(i + 1, j));
            bool west = line.ContainsKey(Pack(i - 1, j));
            bool north = line.ContainsKey(Pack(i, j + 1));
            bool south = line.ContainsKey(Pack(i, j - 1));
            if (east) output.Add(Pack(i + 1, j));
            if (west) output.Add(Pack(i - 1, j));
            if (north) output.Add(Pack(i, j + 1));
            if (south) output.Add(Pack(i, j - 1));
            if (!east && !north && line.ContainsKey(Pack(i + 1, j + 1))) output.Add(Pack(i + 1, j + 1));
            if (!east && !south && line.ContainsKey(Pack(i + 1, j - 1))) output.Add(Pack(i + 1, j - 1));
            if (!west && !north && line.ContainsKey(Pack(i - 1, j + 1))) output.Add(Pack(i - 1, j + 1));
            if (!west && !south && line.ContainsKey(Pack(i - 1, j - 1))) output.Add(Pack(i - 1, j - 1));
        }

        private static Tuple<long, long> Edge(long a, long b)
        {
            // Orders the pair so a step in either direction is the same undirected edge in the
            // used set.
            return a < b ? new Tuple<long, long>(a, b) : new Tuple<long, long>(b, a);
        }

        private static List<List<long>> Paths(Dictionary<long, byte> line, Dictionary<long, int> degree)
        {
            List<List<long>> output = new List<List<long>>();
            HashSet<Tuple<long, long>> used = new HashSet<Tuple<long, long>>();
            List<long> neighbors = new List<long>(8);
            List<long> hop = new List<long>(8);
            // Degree is filled into the caller's dictionary so Trace can read it for the spur test
            // after this returns.
            degree.Clear();
            foreach (long key in line.Keys)
            {
                Neighbors(line, key, neighbors);
                degree[key] = neighbors.Count;
            }
            // Paths start at ends and joints first; the second pass picks up the closed loops,
            // which have neither.
            foreach (bool loops in new[] { false, true })
            {
                foreach (long key in line.Keys)
                {
                    // The first pass starts only at ends, joints and isolated pixels; an isolated
                    // pixel has no neighbours and yields no path.
                    if ((degree[key] == 2) != loops)
                    {
                        continue;
                    }
                    Neighbors(line, key, neighbors);
                    foreach (long next in neighbors.ToArray())
                    {
                        // Each edge is walked once, so a chain between two joints is not produced
                        // from both of its ends.
                        if (!used.Add(Edge(key, next)))
                        {
                            continue;
                        }
                        List<long> path = new List<long> { key, next };
                        long back = key;
                        long at = next;
                        // The walk passes through degree-2 pixels and stops at an end, at a joint,
                        // or on returning to the start of a loop.
                        while (degree[at] == 2 && at != key)
                        {
                            Neighbors(line, at, hop);
                            // A degree-2 pixel has exactly two neighbours; the onward one is the
                            // one the walk did not come from.
                            long onward = hop[0] == back ? hop[1] : hop[0];
                            // An edge already used means the walk has closed a loop from the other
                            // direction.
                            if (!used.Add(Edge(at, onward)))
                            {
                                break;
                            }
                            path.Add(onward);
                            back = at;
                            at = onward;
                        }
                        output.Add(path);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Diagonal steps count as the square root of two, so length is in world pixels, not pixel
        /// count.
        /// </summary>
        private static float Length(List<long> path)
        {
            float sum = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                int x = High(path[i]) - High(path[i - 1]);
                int z = Low(path[i]) - Low(path[i - 1]);
                sum += (float)Math.Sqrt(x * (double)x + z * (double)z);
            }
            return sum;
        }

        /// <summary>
        /// Union-find lookup: a key with no parent entry is its own root. The second loop points
        /// every key visited on the way directly at the root, shortening later lookups.
        /// </summary>
        private static long Root(Dictionary<long, long> parent, long key)
        {
            long root = key;
            while (true)
            {
                long above;
                if (!parent.TryGetValue(root, out above) || above == root)
                {
                    break;
                }
                root = above;
            }
            while (true)
            {
                long above;
                if (!parent.TryGetValue(key, out above) || above == root)
                {
                    break;
                }
                parent[key] = root;
                key = above;
            }
            return root;
        }

        private List<Line> Trace(float minLength)
        {
            Dictionary<long, byte> line = new Dictionary<long, byte>();
            foreach (List<Pixel> pixels in _tileLines.Values)
            {
                foreach (Pixel pixel in pixels)
                {
                    // Each tile emits only its core pixels, so no pixel comes from two tiles.
                    line[Pack(pixel.X, pixel.Z)] = pixel.Type;
                }
            }
            Dictionary<long, int> degree = new Dictionary<long, int>();
            List<List<long>> paths = Paths(line, degree);

            // Spurs shorter than SpurPixels that hang off a joint are stamp nubs: they are
            // dropped, keeping the joint pixel, and the paths retraced, at most twice.
            for (int pass = 0; pass < 2; pass++)
            {
                bool dropped = false;
                foreach (List<long> path in paths)
                {
                    long a = path[0];
                    long b = path[path.Count - 1];
                    // Example: a path of 4 pixels from a degree-1 end to a degree-3 joint is a
                    // spur and is dropped, keeping the joint.
                    bool spur = path.Count < SpurPixels
                        && ((degree[a] == 1 && degree[b] >= 3) || (degree[b] == 1 && degree[a] >= 3));
                    if (!spur)
                    {
                        continue;
                    }
                    long keep = degree[a] >= 3 ? a : b;
                    foreach (long key in path)
                    {
                        if (key != keep)
                        {
                            line.Remove(key);
                        }
                    }
                    dropped = true;
                }
                if (!dropped)
                {
                    break;
                }
                // Retracing recomputes degree, so a joint that lost its spur becomes an ordinary
                // chain pixel and its two neighbouring paths join.
                paths = Paths(line, degree);
            }

            // Paths sharing an end belong to one network; networks shorter in total than
            // minLength are left out.
            Dictionary<long, long> parent = new Dictionary<long, long>();
            foreach (List<long> path in paths)
            {
                // Joining the two end roots links every path that shares an end pixel with another
                // into one set.
                long a = Root(parent, path[0]);
                long b = Root(parent, path[path.Count - 1]);
                // Registers a as a root so later Root calls stop on it.
                parent[a] = a;
                if (b != a)
                {
                    parent[b] = a;
                }
            }
            Dictionary<long, float> weight = new Dictionary<long, float>();
            foreach (List<long> path in paths)
            {
                long root = Root(parent, path[0]);
                float total;
                // Sums path lengths per network root. Example: two 30-pixel paths sharing a joint
                // weigh 60 together.
                weight[root] = (weight.TryGetValue(root, out total) ? total : 0f) + Length(path);
            }
            List<Line> output = new List<Line>();
            foreach (List<long> path in paths)
            {
                // A path is kept or left out together with its whole network.
                if (weight[Root(parent, path[0])] >= minLength)
                {
                    Split(path, line, output);
                }
            }
            return output;
        }

        private static void Split(List<long> path, Dictionary<long, byte> line, List<Line> output)
        {
            byte[] types = new byte[path.Count];
            for (int i = 0; i < path.Count; i++)
            {
                byte value;
                // A pixel missing from the map defaults to Dirt.
                types[i] = line.TryGetValue(path[i], out value) ? value : Dirt;
            }
            int start = 0;
            while (start < types.Length)
            {
                int end = start;
                while (end + 1 < types.Length && types[end + 1] == types[start])
                {
                    end += 1;
                }
                // A run shorter than MinTypeRun takes the type of the run before it, or of the run
                // after it when it opens the path; paths of at most MinTypeRun pixels keep their
                // types. Example: 6 dirt, 2 paved, 6 dirt repaints the 2 to dirt.
                if (end - start + 1 < MinTypeRun && types.Length > MinTypeRun)
                {
                    byte into = start > 0 ? types[start - 1] : end + 1 < types.Length ? types[end + 1] : types[start];
                    for (int a = start; a <= end; a++)
                    {
                        types[a] = into;
                    }
                }
                start = end + 1;
            }
            start = 0;
            // Cuts the path into one piece per type run. Example: 10 pixels, 5 dirt then 5 paved,
            // give a dirt piece over pixels 0 to 5 and a paved piece over 5 to 9; the loop stops
            // once only the final pixel is left.
            while (start < path.Count - 1)
            {
                int last = start;
                while (last + 1 < path.Count && types[last + 1] == types[start])
                {
                    last += 1;
                }
                // Each run reaches one pixel into the next, so the pieces meet.
                int end = Math.Min(path.Count - 1, last + 1);
                List<float> points = new List<float>((end - start + 1) * 2);
                for (int a = start; a <= end; a++)
                {
                    // Adding 0.5 puts each point at its pixel's centre.
                    points.Add(High(path[a]) + 0.5f);
                    points.Add(Low(path[a]) + 0.5f);
                }
                output.Add(new Line { Type = types[start], Points = Simplified(points) });
                start = end;
            }
        }

        // Iterative Douglas-Peucker: every chain shrinks to the nodes that give it its shape.
        private static float[] Simplified(List<float> points)
        {
            int count = points.Count / 2;
            // Two points or fewer have nothing to drop.
            if (count <= 2)
            {
                return points.ToArray();
            }
            bool[] keep = new bool[count];
            keep[0] = true;
            keep[count - 1] = true;
            Stack<Tuple<int, int>> pending = new Stack<Tuple<int, int>>();
            pending.Push(new Tuple<int, int>(0, count - 1));
            while (pending.Count > 0)
            {
                Tuple<int, int> range = pending.Pop();
                int first = range.Item1;
                int last = range.Item2;
                float ax = points[first * 2];
                float az = points[first * 2 + 1];
                float bx = points[last * 2];
                float bz = points[last * 2 + 1];
                float dx = bx - ax;
                float dz = bz - az;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                int worst = -1;
                // Starting at the threshold means only a point further than Simplify from the
                // chord splits the range.
                float deviation = Simplify;
                for (int i = first + 1; i < last; i++)
                {
                    float px = points[i * 2] - ax;
                    float pz = points[i * 2 + 1] - az;
                    // On a closed loop the chord has zero length, so distance to the start point
                    // is used instead.
                    float distance = length > 0.0001f
                        ? Math.Abs(px * dz - pz * dx) / length
                        : (float)Math.Sqrt(px * px + pz * pz);
                    if (distance > deviation)
                    {
                        deviation = distance;
                        worst = i;
                    }
                }
                if (worst >= 0)
                {
                    keep[worst] = true;
                    // An explicit stack replaces recursion; keep marks survivors, so the output
                    // stays in the original order.
                    pending.Push(new Tuple<int, int>(first, worst));
                    pending.Push(new Tuple<int, int>(worst, last));
                }
            }
            List<float> output = new List<float>();
            for (int i = 0; i < count; i++)
            {
                if (keep[i])
                {
                    output.Add(points[i * 2]);
                    output.Add(points[i * 2 + 1]);
                }
            }
            return output.ToArray();
        }
    }
}
