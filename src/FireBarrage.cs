using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // "Огненный шквал" (ульт): шквал быстрой перезарядки с разрывными болтами.
    internal sealed class FireBarrage : BarrageUlt
    {
        /// <summary>
        /// Variant 1 makes RapidReload fire explosive bolts.
        /// </summary>
        internal FireBarrage() : base("FireBarrage", "ability_fire_barrage", 1)
        {
        }

        protected override string English => "Fire Barrage";
        protected override string Russian => "Огненный шквал";
    }
}
