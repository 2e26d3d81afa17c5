using System;

namespace EndPointThreatAnalysis.Helpers
{
    enum FileHashType
    {
        MD5,
        SHA1,
        SHA256
    }

    enum SignatureValueType
    {
        Status,
        DN,
        Signature
    }

    /// <summary>A file's signature as CacheManager keeps it, by path and last write time.</summary>
    class SignatureCacheEntry
    {
        public string Path { get; set; }
        /// <summary>
        /// The file's last write time. A different time means the entry no longer holds.
        /// </summary>
        public long Time { get; set; }
        public string SignatureStatus { get; set; }
        public string SignatureDN { get; set; }
        public string Signature { get; set; }
    }

    class EntropyCacheEntry
    {
        public string Path { get; set; }
        public long Time { get; set; }
        public float Entropy { get; set; }
    }

    class FileHashCacheEntry
    {
        public string Path { get; set; }
        public long Time { get; set; }
        public string HashMD5 { get; set; }
        public string HashSHA1 { get; set; }
        public string HashSHA256 { get; set; }
    }

    static class DateTimeExtensions
    {
        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static long ToUnixUTCTime(this DateTime time)
        {
            // ToUniversalTime treats Unspecified kind as local time. For example, one minute past
            // the epoch in UTC gives 60.
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
