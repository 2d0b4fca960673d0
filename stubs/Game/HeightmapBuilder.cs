// Stands in for the game's HeightmapBuilder: only its build data, the base heights a heightmap was made from.
using System.Collections.Generic;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public List<float> m_baseHeights;
    }
}
