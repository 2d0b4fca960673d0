// Stands in for Jotunn.Entities.CustomItemConversion: an item a station of the game turns into another.
using Jotunn.Configs;

namespace Jotunn.Entities
{
    public class CustomItemConversion
    {
        public CustomItemConversion(CookingConversionConfig config)
        {
            Config = config;
        }

        internal CookingConversionConfig Config { get; }
    }
}
