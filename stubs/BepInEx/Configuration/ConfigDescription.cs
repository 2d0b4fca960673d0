// Stands in for BepInEx.Configuration.ConfigDescription: a setting's description, its acceptable values and tags.
namespace BepInEx.Configuration
{
    internal class ConfigDescription
    {
        internal ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
        internal object[] Tags { get; }
    }
}
