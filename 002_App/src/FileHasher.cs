/*
 * Computes MD5, SHA-1 or SHA-256 digests of a whole file and returns each one as the string that
 * HexHelpers.XyKclXbLlk makes from the digest bytes. The three core methods follow one pattern:
 * read the entire file into memory, hash it, format it, and return null if any step throws, such
 * as for a missing or locked file. GetMD5, GetSHA1, GetSHA256, the FileHashCalculator members and
 * FileHashing.ComputeFileHash all forward to those three.
 */
using System.IO;
using System.Security.Cryptography;

class FileHasher
{
    public static string Md5File(string filePath)
    {
        // Stays null unless reading, hashing and formatting all succeed, so callers must test for
        // null rather than catch exceptions.
        string hash = null;
        try
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ReadAllBytes loads the whole file at once, so memory use grows with file size.
            byte[] retVal = File.ReadAllBytes(filePath);
            hash = HexHelpers.XyKclXbLlk(md5.ComputeHash(retVal));
        }
        catch { }
        return hash;
    }

    public static string Sha256File(string filePath)
    {
        string hash = null;
        try
        {
            System.Security.Cryptography.SHA256 md5 = System.Security.Cryptography.SHA256.Create();
            byte[] retVal = File.ReadAllBytes(filePath);
            hash = HexHelpers.XyKclXbLlk(md5.ComputeHash(retVal));
        }
        catch { }
        return hash;
    }

    public static string Sha1File(string filePath)
    {
        string hash = null;
        try
        {
            System.Security.Cryptography.SHA1 md5 = System.Security.Cryptography.SHA1.Create();
            byte[] retVal = File.ReadAllBytes(filePath);
            hash = HexHelpers.XyKclXbLlk(md5.ComputeHash(retVal));
        }
        catch { }
        return hash;
    }

    public static string GetMD5(string filePath) => Md5File(filePath);
    public static string GetSHA1(string filePath) => Sha1File(filePath);
    public static string GetSHA256(string filePath) => Sha256File(filePath);
}

static partial class FileHashCalculator
{
    public static string lRY1VOcV6J(string filePath) => FileHasher.Md5File(filePath);
    public static string fGn1GWhVUu(string filePath) => FileHasher.Sha1File(filePath);
    public static string VSC1EFqDBj(string filePath) => FileHasher.Sha256File(filePath);
}

static partial class FileHashing
{
    /// <summary>
    /// SHA-256 is the digest this single-method entry point uses.
    /// </summary>
    public static string ComputeFileHash(string filePath) => FileHasher.Sha256File(filePath);
}
