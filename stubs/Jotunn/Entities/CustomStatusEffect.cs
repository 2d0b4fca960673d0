// Stands in for Jotunn.Entities.CustomStatusEffect: a status effect of a mod, to be listed in the game's ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        internal StatusEffect StatusEffect { get; }
    }
}
