/// <summary>
/// The one is-empty check and the one blank check; the other names the files call them by hand on
/// to these two.
/// </summary>
static partial class TextChecks
{
    /// <summary>
    /// Every is-empty name goes through this. White space is not empty here, so " " gives false.
    /// </summary>
    public static bool IsNullOrEmpty(string text)
    {
        return string.IsNullOrEmpty(text);
    }

    /// <summary>Null, empty or only white space.</summary>
    public static bool IsNullOrBlank(string text)
    {
        // Here " " and "\t" give true, unlike IsNullOrEmpty.
        return string.IsNullOrWhiteSpace(text);
    }

    public static bool IsEmpty(string text) => IsNullOrEmpty(text);

    /// <summary>
    /// This is an extension, so it can be called on a null string; it returns true without
    /// throwing.
    /// </summary>
    public static bool IsEmptyOrNull(this string text) => IsNullOrEmpty(text);

    public static bool PknQur8RUW(this string text) => IsNullOrEmpty(text);
}

static partial class StringHelpers
{
    public static bool flMutiRHG2(string text) => TextChecks.IsNullOrEmpty(text);

    public static bool JurtW9LunK(string text) => TextChecks.IsNullOrEmpty(text);

    public static class Checks
    {
        /// <summary>
        /// This is a blank check, not an empty check.
        /// </summary>
        public static bool AsOmoot7gI(string text) => TextChecks.IsNullOrBlank(text);
    }

    /// <summary>A CSV field as text, null when it is empty.</summary>
    public static string g73t9qdCpo(string text) => TextChecks.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// string has no instance IsNullOrEmpty, so text.IsNullOrEmpty() resolves to this extension.
    /// </summary>
    public static bool IsNullOrEmpty(this string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class StringValidator
{
    public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class StringChecks
{
    public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool IsEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool isEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool isEmptyString(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool is_null_or_empty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool NqPlJi9Gcs(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool Uwih96JwTv(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool cmah8SYcGP(string text) => TextChecks.IsNullOrEmpty(text);
    /// <summary>
    /// This is the one blank check in this class; the others count white space as not empty.
    /// </summary>
    public static bool zUSuML9y59(string text) => TextChecks.IsNullOrBlank(text);
}

static partial class StringHelper
{
    public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    /// <summary>
    /// This is a blank check, like the two after it.
    /// </summary>
    public static bool IsNullOrWhiteSpace(string text) => TextChecks.IsNullOrBlank(text);
    public static bool vActCufVvw(string text) => TextChecks.IsNullOrBlank(text);
    public static bool UJGKyxWIiv(string text) => TextChecks.IsNullOrBlank(text);

    public static class TextHelpers
    {
        public static bool IsNullOrWhiteSpace(string text) => TextChecks.IsNullOrBlank(text);
    }
}

static partial class StringUtils
{
    public static bool IsEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool pXQg6vAhby(string text) => TextChecks.IsNullOrEmpty(text);

    public static partial class StringChecks
    {
        /// <summary>
        /// This nested class is StringUtils.StringChecks, apart from the top-level StringChecks.
        /// </summary>
        public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    }
}

static partial class TextValidator
{
    public static bool IsEmpty(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool I9qBxHBOee(string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class PathHelper
{
    public static bool IsNOE(string text) => TextChecks.IsNullOrEmpty(text);
    public static bool xE23tF2Wrj(string text) => TextChecks.IsNullOrEmpty(text);
    /// <summary>
    /// For example, "  C:\Temp " gives "c:\temp", and null stays null.
    /// </summary>
    public static string m053CBNfBB(string path) => path?.Trim().ToLowerInvariant();
}

static partial class TextHelper
{
    public static bool IsEmpty(string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class FileHelper
{
    public static bool RYVN5mPWuQ(string text) => TextChecks.IsNullOrEmpty(text);
}

static partial class StringUtility
{
    public static bool IsNullOrEmpty(string text) => TextChecks.IsNullOrEmpty(text);
}
