using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The entry id of a record: the lowercase hex MD5 of its key text. The other names the jobs call
/// it by hand on to HashString.
/// </summary>
static partial class EntryHashing
{
    public static string HashString(string text)
    {
        var sb = new StringBuilder();
        foreach (byte b in MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")))
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }
}
