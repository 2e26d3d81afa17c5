/// <summary>
/// Splits a dotted version ("10.0.19041.1") into its first four levels, null where a level is
/// absent or not a number.
/// </summary>
static partial class VersionParser
{
    public static int?[] SplitVersion(string version)
    {
        var levels = new int?[4];
        string[] parts = (version ?? "").Split('.');
        for (int i = 0; i < levels.Length && i < parts.Length; i++)
        {
            if (int.TryParse(parts[i].Trim(), out int level))
            {
                levels[i] = level;
            }
        }
        return levels;
    }

    public static int?[] LLstZLJHGX(string version) => SplitVersion(version);
    public static int?[] fI939utris(string version) => SplitVersion(version);
}
