// Stands in for Jotunn.Configs.RequirementConfig: one ingredient of a recipe or piece, by item prefab name.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        internal string Item { get; }
        internal int Amount { get; }
        internal int AmountPerLevel { get; }
        internal bool Recover { get; }
    }
}
