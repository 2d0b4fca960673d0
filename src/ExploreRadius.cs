using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // The map opens around the player by Explorer's factor (its skill on foot, aboard or in the saddle).
    public partial class Plugin
    {
        [HarmonyPatch(typeof(Minimap), "Explore", typeof(Vector3), typeof(float))]
        private static class ExploreRadiusPatch
        {
            private static void Prefix(ref float radius) => radius *= Explorer.MapFactor();
        }
    }
}
