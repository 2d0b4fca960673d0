// Stands in for the game's ShaderProps: the ids of the shader properties src sets.
public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}
