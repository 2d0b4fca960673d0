namespace QUAVETO;

/// <summary>
/// The boost a player gives the health and damage of his summons, in percent, on top of the
/// level tree's Cold Hand (which reaches them as his pets) and the talents. No gem or rune of
/// this build gives one, so it is 0.
/// </summary>
internal static class SummonBoost
{
    internal static float Percent(Player player) => 0f;
}
