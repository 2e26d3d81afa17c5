using System;

/// <summary>
/// The text forms the threat monitoring results carry: the normalized (lower-case, trimmed) form of
/// paths and command lines, a cleaned command line, and the user name with or without its domain.
/// </summary>
static partial class StringUtils
{
    public static string PK9glaQdN7(string text) => text?.Trim().ToLowerInvariant();

    public static string I9cgqaojsn(string text) => text?.Trim();

    public static string cJAg5IFrgx(string userName, bool withDomain) => withDomain && !string.IsNullOrEmpty(userName) ? Environment.UserDomainName + "\\" + userName : userName;
}

/// <summary>A rule's query is its Sysmon XPath filter, placeholders and all.</summary>
static partial class ExpressionFormatter
{
    public static string asVr1GvXdX(string query) => query;
}
