// Stand-in for Valheim's StringExtensionMethods: GetStableHashCode, the string hash the game keys
// prefabs, ZDO values and RPC names with. Here it is a 32-bit FNV-1a over the UTF-16 chars, so it
// is the same on every run and machine (string.GetHashCode is randomised per process in .NET).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            if (s != null)
            {
                foreach (char c in s)
                {
                    h ^= c;
                    h *= 16777619;
                }
            }
            return (int)h;
        }
    }
}
