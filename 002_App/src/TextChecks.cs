/// <summary>
/// The one is-empty check; the other names the files call it by hand on to it.
/// </summary>
static partial class TextChecks
{
    public static bool IsNullOrEmpty(string text)
    {
        return string.IsNullOrEmpty(text);
    }

    public static bool IsEmptyOrNull(this string text)
    {
        return IsNullOrEmpty(text);
    }
}

static partial class StringHelpers
{
    public static bool flMutiRHG2(string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class StringValidator
{
    public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
}
