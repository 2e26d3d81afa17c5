using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The entry id of a record: the lowercase hex MD5 of its key text. The other names the jobs call
/// it by hand on to HashString; the names that ask for a GUID hand on to MachineIdentity.HashToGuid.
/// </summary>
static partial class EntryHashing
{
    /// <summary>
    /// Null hashes as the empty string, so null and "" give the same id.
    /// </summary>
    public static string HashString(string text)
    {
        // The text is hashed as UTF-8. The 16 MD5 bytes become 32 hex digits, lowered so that
        // every id is lowercase.
        return HexHelpers.XyKclXbLlk(MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLower();
    }

    /// <summary>
    /// This is the same one-way hash as HashString; the text can't be got back from it.
    /// </summary>
    public static string encrypt_string(string text) => HashString(text);
}

static partial class HexHelpers
{
    /// <summary>Bytes as upper-case hex.</summary>
    public static string XyKclXbLlk(byte[] bytes)
    {
        // Two hex digits per byte, so the capacity is exact.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
        {
            // X2 pads each byte to two digits, so 0x0A gives "0A", not "A", and every byte keeps
            // its place.
            sb.Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}

static partial class HashHelper
{
    /// <summary>
    /// All the text names here give HashString's id, so changing HashString changes every entry id
    /// at once.
    /// </summary>
    public static string ComputeHash(string text) => EntryHashing.HashString(text);
    public static string KUFPSnpb8S(string text) => EntryHashing.HashString(text);
    public static string NOB6oIZdlq(string text) => EntryHashing.HashString(text);
    public static string lIwcDvp8RG(string text) => EntryHashing.HashString(text);

    // File digests.
    public static string eSS33BljbA(string filePath) => FileHasher.Md5File(filePath);
    /// <summary>
    /// These digests read the file's contents, not the path text.
    /// </summary>
    public static string G3l3WoE3BV(string filePath) => FileHasher.Sha1File(filePath);
    public static string TiG3T5mXb5(string filePath) => FileHasher.Sha256File(filePath);

    /// <summary>
    /// This goes to MachineIdentity.HashToGuid, so its form differs from the hex ids.
    /// </summary>
    public static string U8qKOlk3vk(string text) => MachineIdentity.HashToGuid(text);

    /// <summary>
    /// This gives HashString's 32-digit hex id, the same as the MD5 names.
    /// </summary>
    public static string GenerateSHA1Guid(string text) => EntryHashing.HashString(text);
}

static partial class EntryIdentity
{
    public static string getMD5Hash(string text) => EntryHashing.HashString(text);
    /// <summary>
    /// The GUID-form id, unlike getMD5Hash's hex id for the same text.
    /// </summary>
    public static string CreateEntryGuid(string text) => MachineIdentity.HashToGuid(text);
}

static partial class EntryIdGenerator
{
    public static string md5(string text) => EntryHashing.HashString(text);
    public static string CreateEntryId(string text) => EntryHashing.HashString(text);
}

static partial class EntryHasher
{
    public static string MakeMD5(string text) => EntryHashing.HashString(text);
    public static string X80mBB7X26(string text) => EntryHashing.HashString(text);

    /// <summary>Lowercase hex SHA-256 of the text.</summary>
    public static string GetString2SHA2HashString(string text)
    {
        // 64 lowercase hex digits; null hashes as empty, as in HashString.
        return HexHelpers.XyKclXbLlk(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLower();
    }
}

static partial class Hashing
{
    public static string ComputeHash(string text) => EntryHashing.HashString(text);
    public static string CalculateHash(string text) => EntryHashing.HashString(text);
    public static string Md5(string text) => EntryHashing.HashString(text);
    public static string wo4sDxclnH(string text) => EntryHashing.HashString(text);
}

static partial class GuidHelper
{
    public static string infro8ChY5(string text) => MachineIdentity.HashToGuid(text);
    public static string zxjVtDmjxu(string text) => MachineIdentity.HashToGuid(text);

    /// <summary>
    /// This is an extension, so it is called as text.GenerateMD5HashAsGuid().
    /// </summary>
    public static string GenerateMD5HashAsGuid(this string text) => MachineIdentity.HashToGuid(text);
}

static partial class EntryIdHasher
{
    public static string ComputeHash(string text) => EntryHashing.HashString(text);
}

static partial class SignatureHasher
{
    public static string GetHash(string text) => EntryHashing.HashString(text);
}

static partial class HashUtility
{
    public static string MD5(string text) => EntryHashing.HashString(text);
}

static partial class EntryKeyHelper
{
    public static string wfj8zKyld0(string text) => EntryHashing.HashString(text);
}

namespace HashUtils
{
    static partial class HashCalculator
    {
        public static string ComputeHash(string text) => EntryHashing.HashString(text);
    }
}
