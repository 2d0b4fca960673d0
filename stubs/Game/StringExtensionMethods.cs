// Stands in for the game's string extensions: GetStableHashCode, a hash of a string's characters that is the same in every run.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        // FNV-1a over the UTF-16 code units.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
