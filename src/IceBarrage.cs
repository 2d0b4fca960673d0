using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // "Ледяной шквал" (ульт): тот же шквал быстрой перезарядки, что «Огненный шквал», но с
    // ледяными болтами.
    internal sealed class IceBarrage : BarrageUlt
    {
        /// <summary>
        /// Variant 2 makes RapidReload fire frost bolts; everything else is shared with
        /// FireBarrage.
        /// </summary>
        internal IceBarrage() : base("IceBarrage", "ability_ice_barrage", 2)
        {
        }

        protected override string English => "Ice Barrage";
        protected override string Russian => "Ледяной шквал";
    }
}
